using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// What two PCs say to each other over one <see cref="SyncChannel"/>: a pairing (commit–reveal,
/// a code confirmed on both screens, then proof that both hold the same key) and an
/// authenticated, encrypted session. Both ends of each exchange live here, so one can be run
/// against the other; storage, the screens and the saves themselves belong to the caller.
/// </summary>
internal static class SyncProtocol
{
    private const int Version = 1;
    private const int NonceBytes = 32;
    /// <summary>File bytes travel in frames this big, which leaves room for the type byte and tag under MaxFrame.</summary>
    private const int Chunk = 1 << 20;

    /// <summary>What a finished pairing leaves on each side: the other PC and the key both now hold.</summary>
    public sealed record Paired(string PcId, string PcName, byte[] Key);

    /// <summary>The pairing as the PC whose player pressed Pair sees it.</summary>
    public static async Task<Paired> PairAsClientAsync(SyncChannel channel, string myId, string myName,
        Func<string, CancellationToken, Task<bool>> confirm, CancellationToken ct)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var mine = ecdh.ExportSubjectPublicKeyInfo();
        var nonce = SyncCrypto.Random(NonceBytes);
        await channel.SendAsync(new JsonObject
        {
            ["t"] = "pair", ["v"] = Version, ["id"] = myId, ["name"] = myName,
            ["commit"] = SyncCrypto.B64(SyncCrypto.Commit(mine, nonce)),
        }, ct).ConfigureAwait(false);

        var hello = await channel.ReceiveAsync(ct).ConfigureAwait(false);
        if ((string?)hello["t"] == "busy")
            throw new SaveSyncException(Loc.T("That PC is busy pairing, or save sync is off there. Try again in a moment."));
        Expect(hello, "pair");
        var serverId = IdOf(hello);
        var serverName = LanDiscovery.CleanName((string?)hello["name"]);
        var serverCommit = SyncCrypto.FromB64(hello, "commit", 32, 32);

        // Its public was committed before this side revealed its own, so neither could pick one
        // after seeing the other's.
        await channel.SendAsync(Reveal(mine, nonce), ct).ConfigureAwait(false);
        var (theirs, theirNonce) = ReadReveal(await channel.ReceiveAsync(ct).ConfigureAwait(false), serverCommit);

        var key = SyncCrypto.PairKey(ecdh, theirs, theirNonce, nonce, serverId, myId);
        var code = SyncCrypto.PairCode(theirs, mine, theirNonce, nonce);
        await DecideAsync(channel, key, "client", serverName, rc => confirm(code, rc), ct).ConfigureAwait(false);
        return new Paired(serverId, serverName, key);
    }

    /// <summary>The pairing as the listening PC sees it, from the request it has already read.</summary>
    public static async Task<Paired> PairAsServerAsync(SyncChannel channel, JsonObject request, string myId, string myName,
        Func<IncomingPair, Task<bool>> ask, CancellationToken ct)
    {
        var clientId = IdOf(request);
        var clientName = LanDiscovery.CleanName((string?)request["name"]);
        var clientCommit = SyncCrypto.FromB64(request, "commit", 32, 32);

        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var mine = ecdh.ExportSubjectPublicKeyInfo();
        var nonce = SyncCrypto.Random(NonceBytes);
        await channel.SendAsync(new JsonObject
        {
            ["t"] = "pair", ["id"] = myId, ["name"] = myName,
            ["commit"] = SyncCrypto.B64(SyncCrypto.Commit(mine, nonce)),
        }, ct).ConfigureAwait(false);

        var (theirs, theirNonce) = ReadReveal(await channel.ReceiveAsync(ct).ConfigureAwait(false), clientCommit);
        await channel.SendAsync(Reveal(mine, nonce), ct).ConfigureAwait(false);

        var key = SyncCrypto.PairKey(ecdh, theirs, nonce, theirNonce, myId, clientId);
        var code = SyncCrypto.PairCode(mine, theirs, nonce, theirNonce);
        await DecideAsync(channel, key, "server", clientName,
            rc => ask(new IncomingPair(clientId, clientName, code, rc)), ct).ConfigureAwait(false);
        return new Paired(clientId, clientName, key);
    }

    /// <summary>
    /// Both players answer at their own pace. The other side's answer is read while this one's
    /// is awaited, so a "no" or a dropped connection there ends the question here.
    /// </summary>
    private static async Task DecideAsync(SyncChannel channel, byte[] key, string role, string otherName,
        Func<CancellationToken, Task<bool>> askHere, CancellationToken ct)
    {
        var remoteGone = new CancellationTokenSource();
        async Task<JsonObject?> ListenAsync()
        {
            try
            {
                var answer = await channel.ReceiveAsync(ct).ConfigureAwait(false);
                if ((bool?)answer["ok"] != true) remoteGone.Cancel();
                return answer;
            }
            catch (Exception)
            {
                remoteGone.Cancel();
                return null;
            }
        }
        var remote = ListenAsync();

        var yes = await askHere(remoteGone.Token).ConfigureAwait(false);
        try
        {
            await channel.SendAsync(yes
                ? new JsonObject { ["t"] = "confirm", ["ok"] = true, ["proof"] = SyncCrypto.B64(SyncCrypto.Mac(key, "confirm", role)) }
                : new JsonObject { ["t"] = "confirm", ["ok"] = false }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException && remoteGone.IsCancellationRequested) { }

        var notConfirmed = Loc.F("{0} didn’t confirm the code.", otherName);
        if (remoteGone.IsCancellationRequested) throw new SaveSyncException(notConfirmed);
        if (!yes) throw new SaveSyncException(Loc.T("Pairing cancelled."));
        JsonObject? theirs;
        try { theirs = await remote.WaitAsync(TimeSpan.FromMinutes(3), ct).ConfigureAwait(false); }
        catch (TimeoutException) { throw new SaveSyncException(notConfirmed); }
        if (theirs is null || (bool?)theirs["ok"] != true) throw new SaveSyncException(notConfirmed);
        // Both saw the same code, so a proof that fails means the keys differ: someone sat between them.
        var expected = SyncCrypto.Mac(key, "confirm", role == "client" ? "server" : "client");
        if (!SyncCrypto.SameMac(SyncCrypto.FromB64(theirs, "proof", 32, 32), expected))
            throw new SaveSyncException(Loc.T("Pairing didn’t work. Make sure save sync is on in both PCs and try again."));
    }

    /// <summary>
    /// Opens a session with a paired PC: each side proves it holds the pairing key for fresh
    /// nonces, then the channel is encrypted with one session key per direction.
    /// </summary>
    public static async Task OpenAsync(SyncChannel channel, string myId, string pcId, byte[] pairKey, CancellationToken ct)
    {
        var notPaired = new SaveSyncException(Loc.T("That PC isn’t paired with this one any more. Pair them again in Settings."));
        var nonce = SyncCrypto.Random(NonceBytes);
        await channel.SendAsync(new JsonObject { ["t"] = "hello", ["v"] = Version, ["id"] = myId, ["nonce"] = SyncCrypto.B64(nonce) }, ct)
            .ConfigureAwait(false);
        var hello = await channel.ReceiveAsync(ct).ConfigureAwait(false);
        if ((string?)hello["t"] == "unknown") throw notPaired;
        Expect(hello, "hello");
        if (IdOf(hello) != pcId) throw new InvalidDataException("Another PC answered.");
        var theirNonce = SyncCrypto.FromB64(hello, "nonce", NonceBytes, NonceBytes);

        var parts = new[] { myId, pcId, SyncCrypto.B64(nonce), SyncCrypto.B64(theirNonce) };
        await channel.SendAsync(new JsonObject { ["t"] = "proof", ["mac"] = SyncCrypto.B64(SyncCrypto.Mac(pairKey, ["client", .. parts])) }, ct)
            .ConfigureAwait(false);
        var answer = await channel.ReceiveAsync(ct).ConfigureAwait(false);
        if ((string?)answer["t"] != "proof"
            || !SyncCrypto.SameMac(SyncCrypto.FromB64(answer, "mac", 32, 32), SyncCrypto.Mac(pairKey, ["server", .. parts])))
            throw notPaired;

        var (up, down) = SyncCrypto.SessionKeys(pairKey, nonce, theirNonce);
        channel.Secure(up, down);
    }

    /// <summary>
    /// The listening side of <see cref="OpenAsync"/>, from the hello it has already read. Returns the
    /// proven PC's id, or null when the PC is unknown here or its proof fails.
    /// </summary>
    public static async Task<string?> AcceptAsync(SyncChannel channel, JsonObject hello, string myId,
        Func<string, byte[]?> keyOf, CancellationToken ct)
    {
        var clientId = IdOf(hello);
        var clientNonce = SyncCrypto.FromB64(hello, "nonce", NonceBytes, NonceBytes);
        if (keyOf(clientId) is not { } pairKey)
        {
            await channel.SendAsync(new JsonObject { ["t"] = "unknown" }, ct).ConfigureAwait(false);
            return null;
        }
        var nonce = SyncCrypto.Random(NonceBytes);
        await channel.SendAsync(new JsonObject { ["t"] = "hello", ["id"] = myId, ["nonce"] = SyncCrypto.B64(nonce) }, ct)
            .ConfigureAwait(false);

        var parts = new[] { clientId, myId, SyncCrypto.B64(clientNonce), SyncCrypto.B64(nonce) };
        var proof = Expect(await channel.ReceiveAsync(ct).ConfigureAwait(false), "proof");
        if (!SyncCrypto.SameMac(SyncCrypto.FromB64(proof, "mac", 32, 32), SyncCrypto.Mac(pairKey, ["client", .. parts])))
        {
            await channel.SendAsync(new JsonObject { ["t"] = "refused" }, ct).ConfigureAwait(false);
            return null;
        }
        await channel.SendAsync(new JsonObject { ["t"] = "proof", ["mac"] = SyncCrypto.B64(SyncCrypto.Mac(pairKey, ["server", .. parts])) }, ct)
            .ConfigureAwait(false);

        var (up, down) = SyncCrypto.SessionKeys(pairKey, clientNonce, nonce);
        // Crossed: what the client sends up is what this side receives.
        channel.Secure(down, up);
        return clientId;
    }

    /// <summary>A snapshot as it travels, with the patterns that found it on the sending PC.</summary>
    public static JsonObject SnapshotMessage(SaveSnapshot snapshot, IEnumerable<string> patterns) => new()
    {
        ["t"] = "snapshot",
        ["files"] = JsonSerializer.SerializeToNode(snapshot.Files),
        ["patterns"] = JsonSerializer.SerializeToNode(patterns.ToList()),
    };

    /// <summary>Reads a snapshot another PC sent; only patterns this PC would itself accept are kept.</summary>
    public static (SaveSnapshot Snapshot, List<string> Patterns) ReadSnapshot(JsonObject message)
    {
        var files = Expect(message, "snapshot")["files"].Deserialize<List<SaveFile>>() ?? throw new InvalidDataException("No files.");
        if (files.Count > SavePaths.MaxFiles
            || files.Any(f => string.IsNullOrEmpty(f?.Path) || f.Size is < 0 or > SavePaths.MaxFileBytes || f.Hash?.Length != 64))
            throw new InvalidDataException("Bad snapshot.");
        var patterns = message["patterns"]?.Deserialize<List<string>>() ?? [];
        return (new SaveSnapshot(files), patterns.Where(p => p is not null && SavePaths.IsSafePattern(p)).ToList());
    }

    /// <summary>Sends one file: a header with its size, then its bytes in data frames.</summary>
    public static async Task SendFileAsync(SyncChannel channel, string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true);
        var length = stream.Length;
        await channel.SendAsync(new JsonObject { ["t"] = "file", ["size"] = length }, ct).ConfigureAwait(false);
        var buffer = new byte[Chunk];
        for (long sent = 0; sent < length;)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(Chunk, length - sent)), ct).ConfigureAwait(false);
            if (read == 0) throw new IOException("The file got shorter while it was sent.");
            await channel.SendDataAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            sent += read;
        }
    }

    /// <summary>
    /// Receives one file into <paramref name="destination"/>. A size or content that isn't the
    /// one the snapshot promised fails with the "couldn't be copied" sentence.
    /// </summary>
    public static async Task ReceiveFileAsync(SyncChannel channel, SaveFile expected, string destination,
        Action<long> received, CancellationToken ct)
    {
        var notCopied = new SaveSyncException(Loc.T("The save couldn’t be copied. Nothing was changed on this PC."));
        var size = (long?)Expect(await channel.ReceiveAsync(ct).ConfigureAwait(false), "file")["size"];
        if (size != expected.Size) throw notCopied;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
        {
            for (long got = 0; got < size;)
            {
                var data = await channel.ReceiveDataAsync(ct).ConfigureAwait(false);
                if (data.Length == 0 || got + data.Length > size) throw new InvalidDataException("Bad file data.");
                hash.AppendData(data);
                await output.WriteAsync(data, ct).ConfigureAwait(false);
                got += data.Length;
                received(data.Length);
            }
        }
        if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != expected.Hash) throw notCopied;
    }

    /// <summary>The message, when it is of the kind expected; anything else is a broken exchange.</summary>
    public static JsonObject Expect(JsonObject message, string type) =>
        (string?)message["t"] == type ? message : throw new InvalidDataException("Expected " + type + ".");

    /// <summary>A device id as another PC sent it: short, letters and digits only.</summary>
    private static string IdOf(JsonObject message) =>
        (string?)message["id"] is { Length: > 0 and <= 64 } id && id.All(char.IsAsciiLetterOrDigit)
            ? id : throw new InvalidDataException("Bad id.");

    private static JsonObject Reveal(byte[] publicKey, byte[] nonce) =>
        new() { ["t"] = "reveal", ["public"] = SyncCrypto.B64(publicKey), ["nonce"] = SyncCrypto.B64(nonce) };

    private static (byte[] Public, byte[] Nonce) ReadReveal(JsonObject message, byte[] commit)
    {
        Expect(message, "reveal");
        var publicKey = SyncCrypto.FromB64(message, "public");
        var nonce = SyncCrypto.FromB64(message, "nonce", NonceBytes, NonceBytes);
        return SyncCrypto.SameMac(SyncCrypto.Commit(publicKey, nonce), commit)
            ? (publicKey, nonce) : throw new InvalidDataException("The reveal doesn't match the commitment.");
    }
}
