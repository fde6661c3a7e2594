using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// Save sync between paired PCs on the local network: finds the other Melrizo PCs, pairs with
/// them, answers their questions about this PC's saves, offers a newer save before a game starts,
/// learns where unknown games save while they run, and keeps a backup of every save it replaces.
/// Nothing here touches WPF: <see cref="Changed"/> and the pairing questions reach the thread
/// the service was made on through its synchronization context.
/// </summary>
public sealed class SaveSyncService
{
    /// <summary>The TCP port the listener takes and the discovery announces, beside the UDP one.</summary>
    private const int TcpPort = LanDiscovery.UdpPort + 1;
    private const int HistoryLength = 20;

    private readonly SyncStateStore _state = new();
    private readonly LudusaviManifest _manifest = new();
    private readonly SaveLocator _locator;
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private volatile IReadOnlyList<Game> _library = [];
    private TcpListener? _listener;
    private LanDiscovery? _discovery;
    private CancellationTokenSource? _cts;
    private SaveWatcher? _watcher;
    private string? _watcherKey;
    private volatile string? _runningKey;
    private int _pairing;
    /// <summary>The ids on the network when <see cref="Changed"/> last told of them.</summary>
    private string _onlineIds = "";

    public SaveSyncService(AppSettings settings)
    {
        _locator = new SaveLocator(_state, _manifest, settings);
    }

    /// <summary>This PC's backups, opened in Explorer from Settings.</summary>
    public static string BackupsFolder => SyncFolders.BackupsDirectory;

    /// <summary>Raised on the UI thread whenever paired PCs, their presence or the service's state change.</summary>
    public event EventHandler? Changed;

    public bool IsRunning { get; private set; }

    public string ThisPcName { get; } = LanDiscovery.CleanName(Environment.MachineName);

    /// <summary>Why the service couldn't start, for the Settings panel; null when all is well.</summary>
    public string? Problem { get; private set; }

    /// <summary>Asks this PC's player about a pairing another PC started; true = pair.</summary>
    public Func<IncomingPair, Task<bool>>? IncomingPairHandler { get; set; }

    public IReadOnlyList<PairedPcStatus> PairedPcs
    {
        get
        {
            var online = OnlinePeers().Select(p => p.Id).ToHashSet();
            return _state.Use(s => s.Pcs.Select(p => new PairedPcStatus(p.Id, p.Name, online.Contains(p.Id), p.LastSeenUtc)).ToList());
        }
    }

    /// <summary>Melrizo PCs on this network that aren't paired with this one yet.</summary>
    public IReadOnlyList<LanPeer> PairablePeers
    {
        get
        {
            var paired = _state.Use(s => s.Pcs.Select(p => p.Id).ToHashSet());
            return OnlinePeers().Where(p => !paired.Contains(p.Id)).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    /// <summary>Opens the listener and the discovery; a port that can't be had becomes <see cref="Problem"/>.</summary>
    public void Start()
    {
        if (IsRunning) return;
        Problem = null;
        TcpListener? listener = null;
        LanDiscovery? discovery = null;
        try
        {
            listener = new TcpListener(IPAddress.Any, TcpPort);
            listener.Start();
            discovery = new LanDiscovery(_state.DeviceId, ThisPcName, TcpPort);
            discovery.PeersChanged += OnPeersChanged;
            discovery.Start();
        }
        catch (SocketException ex)
        {
            Log.Error("Save sync could not open its network connection", ex);
            listener?.Stop();
            discovery?.Dispose();
            Problem = Loc.T("Melrizo couldn’t open its network connection. Another program may be using it; restart the PC and try again.");
            RaiseChanged();
            return;
        }
        var cts = new CancellationTokenSource();
        (_listener, _discovery, _cts) = (listener, discovery, cts);
        _onlineIds = "";
        IsRunning = true;
        _ = AcceptLoopAsync(listener, cts.Token);
        _ = _manifest.RefreshAsync(_library, cts.Token);
        Log.Info("Save sync started");
        RaiseChanged();
    }

    public void Stop()
    {
        Problem = null;
        if (!IsRunning) return;
        IsRunning = false;
        _cts?.Cancel();
        _listener?.Stop();
        _discovery?.Dispose();
        Interlocked.Exchange(ref _watcher, null)?.Dispose();
        (_listener, _discovery, _cts) = (null, null, null);
        Log.Info("Save sync stopped");
        RaiseChanged();
    }

    /// <summary>Asks the network, right now, who is there.</summary>
    public void ProbeNetwork() => _discovery?.Probe();

    /// <summary>The games this PC has, so the other PCs' questions can be answered and the manifest matched.</summary>
    public void UpdateLibrary(IEnumerable<Game> games)
    {
        _library = games.ToList();
        if (_cts is not { } cts) return;
        // Without the network unless the list is missing or a week old.
        _ = _manifest.RefreshAsync(_library, cts.Token);
    }

    /// <summary>Hashes the selected game's saves ahead of time, so the check before launch is quick.</summary>
    public void Prefetch(Game game)
    {
        if (!IsRunning || SyncKeys.KeyOf(game) is not { } key) return;
        _ = Task.Run(() =>
        {
            try
            {
                var location = _locator.Locate(game, key);
                if (location.IsKnown && SavePaths.Collect(location.Patterns, location.Context) is { } files) SavePaths.Snapshot(files);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* logged by Snapshot */ }
        });
    }

    /// <summary>
    /// A game started: other PCs are told its save is busy, and a game whose save folder nobody
    /// knows is watched while it runs.
    /// </summary>
    public void GameStarted(Game game)
    {
        var key = SyncKeys.KeyOf(game);
        _runningKey = key;
        if (!IsRunning || key is null) return;
        try
        {
            var location = _locator.Locate(game, key);
            if (location.HandledByStoreCloud || location.IsKnown) return;
            Interlocked.Exchange(ref _watcher, new SaveWatcher(game, location.Context))?.Dispose();
            _watcherKey = key;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Error("Save sync could not watch " + game.Title, ex);
        }
    }

    /// <summary>The game stopped: what a watcher saw becomes the game's learned save folders.</summary>
    public void GameStopped()
    {
        _runningKey = null;
        if (Interlocked.Exchange(ref _watcher, null) is not { } watcher || _watcherKey is not { } key) return;
        _ = Task.Run(() =>
        {
            try
            {
                var learned = watcher.Conclude();
                if (learned.Count == 0) return;
                _state.Change(s =>
                {
                    var game = SyncStateStore.GameOf(s, key);
                    game.Learned = learned;
                    game.LearnedUtc = DateTime.UtcNow;
                });
                Log.Info("Save sync: learned where " + watcher.Game.Title + " saves: " + string.Join(", ", learned));
            }
            catch (Exception ex)
            {
                Log.Error("Save sync could not learn where " + watcher.Game.Title + " saves", ex);
            }
            finally { watcher.Dispose(); }
        });
    }

    /// <summary>
    /// Asks the paired PCs on this network, within <paramref name="budget"/>, for their save of the
    /// game. Null means just play: nobody answered, or nothing newer is there.
    /// </summary>
    public async Task<SaveOffer?> OfferBeforeLaunchAsync(Game game, TimeSpan budget)
    {
        if (!IsRunning || SyncKeys.KeyOf(game) is not { } key) return null;
        // Not disposed: a late answer may still hold its token when the budget runs out.
        var cts = new CancellationTokenSource(budget);
        try
        {
            return await Task.Run(() => OfferAsync(game, key, cts.Token), cts.Token).WaitAsync(budget).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            Log.Info("Save sync: no answer about " + game.Title + " in time");
            return null;
        }
    }

    private async Task<SaveOffer?> OfferAsync(Game game, string key, CancellationToken ct)
    {
        var location = _locator.Locate(game, key);
        if (location.HandledByStoreCloud) return null;
        var peers = OnlinePeers().ToDictionary(p => p.Id);
        var pcs = PairedCopies().Where(p => peers.ContainsKey(p.Id)).ToList();
        if (pcs.Count == 0) return null;

        var answers = await Task.WhenAll(pcs.Select(pc => AskAsync(pc, peers[pc.Id], key, ct))).ConfigureAwait(false);
        var (dismissed, history) = _state.Use(s => s.Games.TryGetValue(key, out var g)
            ? (g.DismissedHash, g.History.ToList()) : ((string?)null, new List<string>()));
        SaveOffer? best = null;
        foreach (var (pc, answer) in pcs.Zip(answers))
        {
            if (answer is not { } found) continue;
            var (remote, remotePatterns) = found;
            // A save only the other PC knows how to find is looked for in the same places here.
            var patterns = location.IsKnown ? location.Patterns : remotePatterns;
            if (patterns.Count == 0 || SavePaths.Collect(patterns, location.Context) is not { } files) continue;
            var local = SavePaths.Snapshot(files);
            if (remote.Hash == local.Hash) Remember(key, local.Hash);
            if (Decide(local, remote, dismissed, history) is not { } kind) continue;
            if (best?.Remote is { } other && other.NewestUtc >= remote.NewestUtc) continue;
            best = new SaveOffer(game, key, pc.Id, pc.Name, remote, local, patterns, kind);
        }
        return best;
    }

    /// <summary>
    /// Whether to offer the other PC's save: never the same save, one declined before, one this
    /// PC already had or an older one. Newer, with this PC's save untouched since the last sync,
    /// is a plain offer; when both changed since, the offer says so.
    /// </summary>
    internal static SaveOfferKind? Decide(SaveSnapshot local, SaveSnapshot remote, string? dismissedHash, IReadOnlyList<string> history)
    {
        if (remote.IsEmpty || remote.Hash == local.Hash || remote.Hash == dismissedHash) return null;
        if (history.Contains(remote.Hash) || remote.NewestUtc <= local.NewestUtc) return null;
        var untouched = local.IsEmpty || (history.Count > 0 && history[^1] == local.Hash);
        return untouched ? SaveOfferKind.RemoteNewer : SaveOfferKind.BothChanged;
    }

    private async Task<(SaveSnapshot Snapshot, List<string> Patterns)?> AskAsync(PairedPc pc, LanPeer peer, string key, CancellationToken ct)
    {
        try
        {
            if (SyncStateStore.KeyOf(pc) is not { } pairKey) return null;
            using var channel = await ConnectAsync(peer, ct).ConfigureAwait(false);
            await SyncProtocol.OpenAsync(channel, _state.DeviceId, pc.Id, pairKey, ct).ConfigureAwait(false);
            await channel.SendAsync(new JsonObject { ["t"] = "snapshot", ["key"] = key }, ct).ConfigureAwait(false);
            var reply = await channel.ReceiveAsync(ct).ConfigureAwait(false);
            return (string?)reply["t"] == "snapshot" ? SyncProtocol.ReadSnapshot(reply) : null;
        }
        catch (Exception ex)
        {
            Log.Info("Save sync: no save of " + key + " from " + pc.Name + " (" + ex.GetType().Name + ": " + ex.Message + ")");
            return null;
        }
    }

    /// <summary>
    /// Brings the offered save here: downloads it into staging, checks it, backs up this PC's save
    /// and swaps the files in. Throws <see cref="SaveSyncException"/> with the player's sentence.
    /// </summary>
    public async Task ApplyAsync(SaveOffer offer, IProgress<double> progress, CancellationToken ct)
    {
        var notCopied = Loc.T("The save couldn’t be copied. Nothing was changed on this PC.");
        if (offer.Remote is not { } remote || offer.PcId is null) throw new SaveSyncException(notCopied);
        var context = _locator.ContextOf(offer.Game);
        if (SaveFiles.TargetsOf(remote.Files.Select(f => f.Path), offer.Patterns, context) is null)
            throw new SaveSyncException(Loc.T("The other PC’s save has files in places this PC doesn’t use for this game. Nothing was changed."));
        var peer = OnlinePeers().FirstOrDefault(p => p.Id == offer.PcId)
            ?? throw new SaveSyncException(Loc.F("{0} isn’t reachable any more.", offer.PcName));
        var pc = PairedCopies().FirstOrDefault(p => p.Id == offer.PcId);
        if (pc is null || SyncStateStore.KeyOf(pc) is not { } pairKey)
            throw new SaveSyncException(Loc.T("That PC isn’t paired with this one any more. Pair them again in Settings."));

        var staging = Path.Combine(SyncFolders.StagingDirectory, Guid.NewGuid().ToString("N"));
        try
        {
            var incoming = await DownloadAsync(offer, remote, peer, pairKey, staging, progress, ct).ConfigureAwait(false);
            var local = _locator.Locate(offer.Game, offer.Key).Patterns;
            await Task.Run(() =>
            {
                SaveFiles.Place(offer.Key, offer.Game.Title, Loc.F("Before using the save from {0}", offer.PcName),
                    incoming, offer.Patterns, context);
                var now = SavePaths.Collect(offer.Patterns, context) is { } files ? SavePaths.Snapshot(files).Hash : null;
                _state.Change(s =>
                {
                    var game = SyncStateStore.GameOf(s, offer.Key);
                    AddHistory(game, remote.Hash);
                    if (now is not null) AddHistory(game, now);
                    // Folders that came from the other PC are looked in from now on.
                    foreach (var pattern in offer.Patterns.Where(p => !local.Contains(p, StringComparer.OrdinalIgnoreCase)))
                        if (!game.Shared.Contains(pattern, StringComparer.OrdinalIgnoreCase)) game.Shared.Add(pattern);
                });
            }, CancellationToken.None).ConfigureAwait(false);
            progress.Report(1);
        }
        finally
        {
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error("Could not clear " + staging, ex); }
        }
    }

    private async Task<List<SaveFiles.Incoming>> DownloadAsync(SaveOffer offer, SaveSnapshot remote, LanPeer peer, byte[] pairKey,
        string staging, IProgress<double> progress, CancellationToken ct)
    {
        SyncChannel channel;
        try { channel = await ConnectAsync(peer, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is SocketException or TimeoutException or OperationCanceledException)
        {
            throw new SaveSyncException(Loc.F("{0} isn’t reachable any more.", offer.PcName));
        }
        using (channel)
        {
            try
            {
                await SyncProtocol.OpenAsync(channel, _state.DeviceId, peer.Id, pairKey, ct).ConfigureAwait(false);
                await channel.SendAsync(new JsonObject
                {
                    ["t"] = "files", ["key"] = offer.Key,
                    ["paths"] = JsonSerializer.SerializeToNode(remote.Files.Select(f => f.Path).ToList()),
                }, ct).ConfigureAwait(false);
                var reply = await channel.ReceiveAsync(ct).ConfigureAwait(false);
                if ((string?)reply["t"] == "busy")
                    throw new SaveSyncException(Loc.F("{0} can’t share this save right now (the game may be open there).", offer.PcName));
                SyncProtocol.Expect(reply, "files");

                Directory.CreateDirectory(staging);
                var incoming = new List<SaveFiles.Incoming>();
                double total = Math.Max(1, remote.TotalBytes), done = 0;
                foreach (var file in remote.Files)
                {
                    var path = Path.Combine(staging, incoming.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    await SyncProtocol.ReceiveFileAsync(channel, file, path, n => progress.Report(0.9 * (done += n) / total), ct)
                        .ConfigureAwait(false);
                    incoming.Add(new SaveFiles.Incoming(file.Path, path, file.ModifiedTicks));
                }
                return incoming;
            }
            catch (Exception ex) when (ex is IOException or SocketException)
            {
                Log.Error("Save sync: the transfer from " + offer.PcName + " broke off", ex);
                throw new SaveSyncException(Loc.F("The connection with {0} was lost. Nothing was changed on this PC.", offer.PcName));
            }
            catch (Exception ex) when (ex is InvalidDataException or CryptographicException or JsonException
                or FormatException or InvalidOperationException or OperationCanceledException)
            {
                Log.Error("Save sync: the save from " + offer.PcName + " couldn't be copied", ex);
                throw new SaveSyncException(Loc.T("The save couldn’t be copied. Nothing was changed on this PC."));
            }
        }
    }

    /// <summary>The offered save stays on the other PC and isn't offered again.</summary>
    public void Dismiss(SaveOffer offer) =>
        _state.Change(s => SyncStateStore.GameOf(s, offer.Key).DismissedHash = offer.Remote?.Hash);

    public IReadOnlyList<SaveBackup> BackupsOf(Game game) =>
        SyncKeys.KeyOf(game) is { } key ? SaveFiles.BackupsOf(key) : [];

    /// <summary>Puts a backup back, after backing up the save it replaces. Throws <see cref="SaveSyncException"/>.</summary>
    public async Task RestoreAsync(Game game, SaveBackup backup)
    {
        var cannot = Loc.T("This game’s saves can’t be restored.");
        if (SyncKeys.KeyOf(game) is not { } key || key != backup.Key) throw new SaveSyncException(cannot);
        // With sync off the manifest isn't loaded; its local index is enough to know the folders.
        if (!IsRunning && _manifest.HasIndex) await _manifest.ReloadForAsync(_library, CancellationToken.None).ConfigureAwait(false);
        await Task.Run(() =>
        {
            var location = _locator.Locate(game, key);
            var files = SaveFiles.FilesOf(backup) ?? throw new SaveSyncException(Loc.T("That backup couldn’t be read."));
            if (SaveFiles.TargetsOf(files.Select(f => f.Path), location.Patterns, location.Context) is null)
                throw new SaveSyncException(cannot);
            SaveFiles.Place(key, game.Title, Loc.T("Before restoring a backup"), files, location.Patterns, location.Context);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Pairs with <paramref name="peer"/>. <paramref name="confirm"/> shows the code and returns the
    /// player's answer. Null means paired; anything else is the sentence to show.
    /// </summary>
    public async Task<string?> PairAsync(LanPeer peer, Func<string, CancellationToken, Task<bool>> confirm, CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _pairing, 1) == 1) return Loc.T("Another pairing is in progress.");
        try
        {
            using var channel = await ConnectAsync(peer, ct).ConfigureAwait(false);
            var paired = await SyncProtocol.PairAsClientAsync(channel, _state.DeviceId, ThisPcName,
                (code, remoteCancelled) => OnUiAsync(() => confirm(code, remoteCancelled)), ct).ConfigureAwait(false);
            Store(paired);
            return null;
        }
        catch (SaveSyncException ex) { return ex.Message; }
        catch (OperationCanceledException) { return Loc.T("Pairing cancelled."); }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused) { return Loc.T("That PC refused the connection."); }
        catch (Exception ex) when (ex is SocketException or TimeoutException)
        {
            return Loc.T("That PC didn’t answer. Make sure save sync is on there and that both PCs are on the same network.");
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or CryptographicException or JsonException or InvalidOperationException)
        {
            Log.Error("Save sync: unexpected answer while pairing with " + peer.Name, ex);
            return Loc.T("That PC answered in a way Melrizo didn’t expect.");
        }
        catch (IOException ex)
        {
            Log.Error("Save sync: pairing with " + peer.Name + " broke off", ex);
            return Loc.T("Pairing didn’t work. Make sure save sync is on in both PCs and try again.");
        }
        finally { Volatile.Write(ref _pairing, 0); }
    }

    public void Unpair(string pcId)
    {
        _state.Change(s => s.Pcs.RemoveAll(p => p.Id == pcId));
        Log.Info("Save sync: unpaired " + pcId);
        RaiseChanged();
    }

    private void Store(SyncProtocol.Paired paired)
    {
        var wrapped = SyncStateStore.ProtectKey(paired.Key);
        _state.Change(s =>
        {
            s.Pcs.RemoveAll(p => p.Id == paired.PcId);
            s.Pcs.Add(new PairedPc { Id = paired.PcId, Name = paired.PcName, ProtectedKey = wrapped, LastSeenUtc = DateTime.UtcNow });
        });
        Log.Info("Save sync: paired with " + paired.PcName);
        RaiseChanged();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (SocketException) when (!ct.IsCancellationRequested) { continue; }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { break; }
            _ = ServeAsync(client, ct);
        }
    }

    /// <summary>One connection from another PC: a pairing, or a session with one request.</summary>
    private async Task ServeAsync(TcpClient client, CancellationToken stopping)
    {
        using var channel = new SyncChannel(client);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        var ct = cts.Token;
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            var first = await channel.ReceiveAsync(ct).ConfigureAwait(false);
            switch ((string?)first["t"])
            {
                case "pair":
                    cts.CancelAfter(TimeSpan.FromMinutes(5));
                    await ServePairingAsync(channel, first, ct).ConfigureAwait(false);
                    break;
                case "hello":
                    if (await SyncProtocol.AcceptAsync(channel, first, _state.DeviceId, KeyOfPc, ct).ConfigureAwait(false) is null) break;
                    cts.CancelAfter(TimeSpan.FromMinutes(10));
                    await ServeRequestAsync(channel, ct).ConfigureAwait(false);
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error("Save sync: a request from " + channel.RemoteAddress + " failed", ex);
        }
    }

    private async Task ServePairingAsync(SyncChannel channel, JsonObject request, CancellationToken ct)
    {
        if (IncomingPairHandler is not { } ask || Interlocked.Exchange(ref _pairing, 1) == 1)
        {
            await channel.SendAsync(new JsonObject { ["t"] = "busy" }, ct).ConfigureAwait(false);
            return;
        }
        try
        {
            var paired = await SyncProtocol.PairAsServerAsync(channel, request, _state.DeviceId, ThisPcName,
                incoming => OnUiAsync(() => ask(incoming)), ct).ConfigureAwait(false);
            Store(paired);
        }
        catch (SaveSyncException ex) { Log.Info("Save sync: a pairing from another PC ended: " + ex.Message); }
        finally { Volatile.Write(ref _pairing, 0); }
    }

    /// <summary>
    /// Answers a paired PC: the snapshot of a game's save, or its files. A game running here is
    /// busy, and only files this PC's own patterns collect are ever sent.
    /// </summary>
    private async Task ServeRequestAsync(SyncChannel channel, CancellationToken ct)
    {
        var request = await channel.ReceiveAsync(ct).ConfigureAwait(false);
        var key = (string?)request["key"] ?? "";
        if (key == _runningKey)
        {
            await channel.SendAsync(new JsonObject { ["t"] = "busy" }, ct).ConfigureAwait(false);
            return;
        }
        var save = await Task.Run(() => LocalSave(key), ct).ConfigureAwait(false);
        var paths = (string?)request["t"] == "files" ? request["paths"]?.Deserialize<List<string>>() : null;
        if (save is not { } local || (paths is not null && paths.Any(p => p is null || !local.Files.ContainsKey(p))))
        {
            await channel.SendAsync(new JsonObject { ["t"] = "none" }, ct).ConfigureAwait(false);
            return;
        }
        var (patterns, files, snapshot) = local;
        if (paths is null)
        {
            await channel.SendAsync(SyncProtocol.SnapshotMessage(snapshot, patterns), ct).ConfigureAwait(false);
            return;
        }
        await channel.SendAsync(new JsonObject { ["t"] = "files" }, ct).ConfigureAwait(false);
        foreach (var path in paths) await SyncProtocol.SendFileAsync(channel, files[path], ct).ConfigureAwait(false);
        // The other PC now holds this save, so it counts as synced here too.
        Remember(key, snapshot.Hash);
    }

    private (IReadOnlyList<string> Patterns, Dictionary<string, string> Files, SaveSnapshot Snapshot)? LocalSave(string key)
    {
        var game = _library.FirstOrDefault(g => g.IsInstalled && SyncKeys.KeyOf(g) == key);
        if (game is null) return null;
        var location = _locator.Locate(game, key);
        if (!location.IsKnown || SavePaths.Collect(location.Patterns, location.Context) is not { } files) return null;
        try { return (location.Patterns, files, SavePaths.Snapshot(files)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private void Remember(string key, string hash)
    {
        if (_state.Use(s => s.Games.TryGetValue(key, out var g) && g.History.LastOrDefault() == hash)) return;
        _state.Change(s => AddHistory(SyncStateStore.GameOf(s, key), hash));
    }

    private static void AddHistory(GameSyncState game, string hash)
    {
        game.History.Remove(hash);
        game.History.Add(hash);
        if (game.History.Count > HistoryLength) game.History.RemoveRange(0, game.History.Count - HistoryLength);
    }

    private byte[]? KeyOfPc(string id) => PairedCopies().FirstOrDefault(p => p.Id == id) is { } pc ? SyncStateStore.KeyOf(pc) : null;

    /// <summary>Copies, so they can be read outside the state's lock.</summary>
    private List<PairedPc> PairedCopies() => _state.Use(s => s.Pcs
        .Select(p => new PairedPc { Id = p.Id, Name = p.Name, ProtectedKey = p.ProtectedKey, PairedUtc = p.PairedUtc, LastSeenUtc = p.LastSeenUtc })
        .ToList());

    private IReadOnlyList<LanPeer> OnlinePeers() => IsRunning && _discovery is { } discovery ? discovery.Peers : [];

    private void OnPeersChanged()
    {
        var seen = OnlinePeers().Select(p => p.Id).ToHashSet();
        var now = DateTime.UtcNow;
        // Written at most every few minutes; the discovery hears each PC every few seconds.
        if (_state.Use(s => s.Pcs.Any(p => seen.Contains(p.Id) && !(now - p.LastSeenUtc < TimeSpan.FromMinutes(5)))))
            _state.Change(s => s.Pcs.Where(p => seen.Contains(p.Id)).ToList().ForEach(p => p.LastSeenUtc = now));
        // The discovery reports every announcement; the panels rebuild their rows only when who is there changed.
        var ids = string.Join(",", seen.Order(StringComparer.Ordinal));
        if (Interlocked.Exchange(ref _onlineIds, ids) != ids) RaiseChanged();
    }

    private static async Task<SyncChannel> ConnectAsync(LanPeer peer, CancellationToken ct)
    {
        var client = new TcpClient(peer.Address.AddressFamily);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try { await client.ConnectAsync(peer.Address, peer.Port, timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException("No answer from " + peer.Address); }
            return new SyncChannel(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private void RaiseChanged()
    {
        if (_ui is null) Changed?.Invoke(this, EventArgs.Empty);
        else _ui.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
    }

    /// <summary>Runs a question to the player on the UI thread and hands back its answer.</summary>
    private Task<bool> OnUiAsync(Func<Task<bool>> ask)
    {
        if (_ui is null) return ask();
        var started = new TaskCompletionSource<Task<bool>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.Post(_ =>
        {
            try { started.SetResult(ask()); }
            catch (Exception ex) { started.SetException(ex); }
        }, null);
        return started.Task.Unwrap();
    }
}
