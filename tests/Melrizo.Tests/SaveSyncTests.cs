/*
 * Exercises save sync without a second PC: the key agreement and pairing code, the YAML reader for
 * save-location manifests, and the pairing and session handshakes over two loopback TCP channels.
 * It then checks the rule that decides when a save is offered. It also checks the file swap that
 * backs up, writes, rolls back and restores saves in a temporary folder. Each session test builds
 * fresh channels through JoinAsync and runs the listening side in Task.Run so both handshakes
 * progress together.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melrizo.Models;
using Melrizo.Services.SaveSync;
using Xunit;

namespace Melrizo.Tests;

/// <summary>Pairing two PCs and reading where games keep their saves.</summary>
public class SaveSyncTests
{
    [Fact]
    public void Both_sides_of_a_pairing_compute_the_same_code_and_keys()
    {
        // Each side has its own P-256 key pair; only the exported public keys and two random
        // 16-byte nonces pass between them.
        using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var client = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] serverPublic = server.ExportSubjectPublicKeyInfo(), clientPublic = client.ExportSubjectPublicKeyInfo();
        byte[] serverNonce = SyncCrypto.Random(16), clientNonce = SyncCrypto.Random(16);

        // Each side combines its own private key with the other's public key, so equal results
        // show the agreement works.
        var serverKey = SyncCrypto.PairKey(server, clientPublic, serverNonce, clientNonce, "pc-a", "pc-b");
        var clientKey = SyncCrypto.PairKey(client, serverPublic, serverNonce, clientNonce, "pc-a", "pc-b");

        Assert.Equal(serverKey, clientKey);
        // The code people compare is six digits in two groups of three, built from both public
        // keys and nonces.
        Assert.Matches(@"^\d{3} \d{3}$", SyncCrypto.PairCode(serverPublic, clientPublic, serverNonce, clientNonce));
        // Swapping the two PC ids changes the key, so both sides must pass them in the same order.
        Assert.NotEqual(serverKey, SyncCrypto.PairKey(server, clientPublic, serverNonce, clientNonce, "pc-b", "pc-a"));
        // The pair key yields one key per direction, and the two must differ; here the client
        // nonce is passed first.
        var (up, down) = SyncCrypto.SessionKeys(serverKey, clientNonce, serverNonce);
        Assert.NotEqual(up, down);
    }

    [Fact]
    public void A_save_location_manifest_entry_parses_into_nested_maps()
    {
        const string yaml = """
            ---
            Celeste:
              files:
                <base>/Saves:
                  tags:
                    - save
                  when:
                    - os: windows
              steam:
                id: 504230
            Hollow Knight:
              steam:
                id: 367520
            """;

        // Two top-level games give two blocks; ParseBlock turns one block into a map keyed by the
        // game title.
        var blocks = MiniYaml.TopLevelBlocks(new StringReader(yaml)).ToList();
        var celeste = MiniYaml.ParseBlock(blocks[0]);

        Assert.Equal(2, blocks.Count);
        // Mappings come back as Dictionary<string, object?>, lists as enumerables and scalars as
        // strings, so the id is compared as "504230".
        var game = Assert.IsType<Dictionary<string, object?>>(celeste["Celeste"]);
        var files = Assert.IsType<Dictionary<string, object?>>(game["files"]);
        var saves = Assert.IsType<Dictionary<string, object?>>(files["<base>/Saves"]);
        Assert.Equal("save", Assert.Single(Assert.IsAssignableFrom<IEnumerable<object?>>(saves["tags"])));
        Assert.Equal("504230", ((Dictionary<string, object?>)game["steam"]!)["id"]);
    }
}

/// <summary>Save sync through the service's own protocol, offer rule and file swaps.</summary>
public class SaveSyncSessionTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>Two channels joined over loopback: the PC that connects, and the one that listens.</summary>
    private static async Task<(SyncChannel Client, SyncChannel Server)> JoinAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // Stopping the listener in finally closes only the listening socket, not the
            // connection already accepted.
            return (new SyncChannel(client), new SyncChannel(await listener.AcceptTcpClientAsync()));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Pairing_leaves_both_pcs_with_one_key_and_a_session_with_another_key_is_refused()
    {
        byte[]? key = null;
        // First pass: the listening PC refuses the code and both sides must fail. Second pass: it
        // accepts, and the agreed key is kept for the session checks.
        foreach (var serverSaysYes in new[] { false, true })
        {
            var (client, server) = await JoinAsync();
            using (client)
            using (server)
            {
                IncomingPair? asked = null;
                // The server reads the client's first message itself and passes it to
                // PairAsServerAsync, while the client handshake runs on this thread.
                var serving = Task.Run(async () => await SyncProtocol.PairAsServerAsync(server, await server.ReceiveAsync(None),
                    "pcb", "Den PC", request => { asked = request; return Task.FromResult(serverSaysYes); }, None));
                string? shown = null;
                var pairing = SyncProtocol.PairAsClientAsync(client, "pca", "Desk PC",
                    (code, _) => { shown = code; return Task.FromResult(true); }, None);
                if (!serverSaysYes)
                {
                    // The refusal reaches the client as a SaveSyncException naming the other PC by
                    // its display name.
                    Assert.Equal("Den PC didn’t confirm the code.", (await Assert.ThrowsAsync<SaveSyncException>(() => pairing)).Message);
                    await Assert.ThrowsAsync<SaveSyncException>(() => serving);
                    continue;
                }
                var (here, there) = (await pairing, await serving);
                // Both PCs saw the same code, and each learned the other's id and name.
                Assert.Equal((shown, "pca", "Desk PC", "pcb"), (asked!.Code, there.PcId, there.PcName, here.PcId));
                Assert.Equal(here.Key, there.Key);
                key = here.Key;
            }
        }

        // The listening side holds the paired key on the first pass and a random 32-byte key on
        // the second.
        foreach (var serverKey in new[] { key!, SyncCrypto.Random(32) })
        {
            var (client, server) = await JoinAsync();
            using (client)
            using (server)
            {
                // AcceptAsync looks the key up by the connecting PC's id; the callback gives null
                // for any id but pca.
                var accepting = Task.Run(async () => await SyncProtocol.AcceptAsync(server, await server.ReceiveAsync(None), "pcb",
                    id => id == "pca" ? serverKey : null, None));
                var opening = SyncProtocol.OpenAsync(client, "pca", "pcb", key!, None);
                // With mismatched keys the opening side throws and AcceptAsync returns null
                // instead of an id.
                if (serverKey != key)
                {
                    await Assert.ThrowsAsync<SaveSyncException>(() => opening);
                    Assert.Null(await accepting);
                    continue;
                }
                await opening;
                Assert.Equal("pca", await accepting);
                // Encrypted from here on, with the keys crossed on the listening side.
                await client.SendAsync(new JsonObject { ["t"] = "snapshot", ["key"] = "steam:10" }, None);
                Assert.Equal("steam:10", (string?)(await server.ReceiveAsync(None))["key"]);
                var save = new SaveSnapshot([new SaveFile("<game>/slot.sav", 3, 1, new string('a', 64))]);
                // Only the <game>-relative pattern is expected back from ReadSnapshot; the
                // absolute path and the backslash <home> path are dropped.
                await server.SendAsync(SyncProtocol.SnapshotMessage(save, ["<game>/slot.sav", "C:/Windows", @"<home>\AppData\Local\Game\slot.sav"]), None);
                var (received, patterns) = SyncProtocol.ReadSnapshot(await client.ReceiveAsync(None));
                Assert.Equal((save.Hash, "<game>/slot.sav"), (received.Hash, Assert.Single(patterns)));
            }
        }
    }

    [Fact]
    public void A_save_is_offered_only_when_the_other_pc_has_something_newer()
    {
        static SaveSnapshot Save(string hash, int minutesAgo) =>
            new([new SaveFile("<game>/slot.sav", 10, DateTime.UtcNow.AddMinutes(-minutesAgo).Ticks, hash)]);
        var synced = Save("a", 60);
        var playedThere = Save("b", 5);
        var playedHere = Save("c", 30);
        // Only the last synced save, "a", is in the history.
        string[] history = [synced.Hash];

        // The first argument is this PC's save and the second is the other PC's; identical hashes
        // give no offer.
        Assert.Null(SaveSyncService.Decide(synced, Save("a", 60), null, history));
        // This PC still holds the synced save and the other one is newer: a plain RemoteNewer
        // offer.
        Assert.Equal(SaveOfferKind.RemoteNewer, SaveSyncService.Decide(synced, playedThere, null, history));
        // This PC's "c" isn't in the history either, so both changed since the sync.
        Assert.Equal(SaveOfferKind.BothChanged, SaveSyncService.Decide(playedHere, playedThere, null, history));
        // Passing the other save's hash as the third argument suppresses the offer for that exact
        // save.
        Assert.Null(SaveSyncService.Decide(playedHere, playedThere, playedThere.Hash, history));
        // When the other PC's save is older (30 minutes against 5), nothing is offered.
        Assert.Null(SaveSyncService.Decide(playedThere, playedHere, null, history));
    }

    [Fact]
    public async Task A_save_is_swapped_in_after_a_backup_a_failed_write_is_undone_and_the_backup_restores()
    {
        var dir = TestSetup.NewFolder();
        var game = new Game { Title = "Swap Test", Source = GameSource.Manual, ExecutablePath = Path.Combine(dir, "game", "game.exe") };
        // Patterns resolve <game> against the game folder; a.sav starts as "mine" and b.sav
        // doesn't exist.
        var context = new PathContext(Path.Combine(dir, "game"), null);
        string[] patterns = ["<game>/a.sav", "<game>/b.sav"];
        string a = SavePaths.Expand(patterns[0], context)!, b = SavePaths.Expand(patterns[1], context)!;
        Directory.CreateDirectory(Path.GetDirectoryName(a)!);
        File.WriteAllText(a, "mine");
        var incoming = new List<SaveFiles.Incoming>();
        foreach (var (path, text) in new[] { ("<game>/a.sav", "theirs"), ("<game>/b.sav", "theirs too") })
        {
            var staged = Path.Combine(dir, "staged" + incoming.Count);
            File.WriteAllText(staged, text);
            incoming.Add(new SaveFiles.Incoming(path, staged, DateTime.UtcNow.Ticks));
        }
        const string key = "title:swaptest";

        // A file whose pattern isn't learned is refused before anything is written.
        Assert.Throws<SaveSyncException>(() => SaveFiles.Place(key, game.Title, "x", [incoming[0] with { Path = "<game>/c.sav" }], patterns, context));
        // A path that only starts with a learned pattern doesn't match it, and TargetsOf gives
        // null.
        Assert.Null(SaveFiles.TargetsOf(["<game>/a.sav/x.dll."], patterns, context));
        // b.sav can't be written while a folder stands in its place: a.sav, already replaced, is put back.
        Directory.CreateDirectory(b);
        var failed = Assert.Throws<SaveSyncException>(() => SaveFiles.Place(key, game.Title, "x", incoming, patterns, context));
        Assert.Equal("The save couldn’t be written (a file may be in use). This PC’s save was put back as it was.", failed.Message);
        Assert.Equal("mine", File.ReadAllText(a));
        Directory.Delete(b);
        // With the folder gone the same swap succeeds and records a backup under the given reason.
        SaveFiles.Place(key, game.Title, "Before using the save from Den PC", incoming, patterns, context);
        Assert.Equal(("theirs", "theirs too"), (File.ReadAllText(a), File.ReadAllText(b)));

        // The service finds the game's folders in its state, as it would after learning them.
        Directory.CreateDirectory(SyncFolders.Root);
        File.WriteAllText(SyncFolders.StateFile, JsonSerializer.Serialize(new SyncState
        {
            DeviceId = "pca",
            Games = { [key] = new GameSyncState { Learned = [.. patterns] } },
        }));
        var sync = new SaveSyncService(new AppSettings());
        var backup = sync.BackupsOf(game).First(x => x.Reason == "Before using the save from Den PC");
        // Only a.sav existed before the swap, so the backup holds one file.
        Assert.Equal((key, 1), (backup.Key, backup.FileCount));
        await sync.RestoreAsync(game, backup);
        // Restoring puts a.sav back; b.sav, absent from the backup, keeps the incoming text.
        Assert.Equal(("mine", "theirs too"), (File.ReadAllText(a), File.ReadAllText(b)));
        // The restore first backs up the current saves, and that backup comes first in the list.
        Assert.Equal("Before restoring a backup", sync.BackupsOf(game)[0].Reason);
    }
}
