using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melrizo.Core;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// A computer this one exchanges saves with. Its key comes from pairing and is stored
/// wrapped under the current Windows account.
/// </summary>
public sealed class PairedPc
{
    /// <summary>
    /// A pairing whose Id or ProtectedKey is empty is removed on the next load.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The pairing key, wrapped by <see cref="ProtectedData"/> under this Windows account.</summary>
    public string ProtectedKey { get; set; } = "";

    /// <summary>
    /// This default applies only when an object is made new. On load, a stored value replaces it.
    /// </summary>
    public DateTime PairedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeenUtc { get; set; }
}

/// <summary>What one game remembers about where its saves live and what is synced.</summary>
public sealed class GameSyncState
{
    /// <summary>Folder patterns learned by watching the game write, not from a manifest.</summary>
    public List<string> Learned { get; set; } = [];
    public DateTime? LearnedUtc { get; set; }

    public List<string> Shared { get; set; } = [];

    /// <summary>Fingerprint the user chose not to be asked about again.</summary>
    public string DismissedHash { get; set; }

    public List<string> History { get; set; } = [];
}

/// <summary>
/// Everything persistent about sync: this device's identity, who it exchanges with, and
/// per-game state.
/// </summary>
public sealed class SyncState
{
    public int Version { get; set; } = 1;

    /// <summary>Random, made once.</summary>
    public string DeviceId { get; set; } = "";
    public List<PairedPc> Pcs { get; set; } = [];
    /// <summary>
    /// Keys come from SyncKeys.KeyOf and are compared exactly.
    /// </summary>
    public Dictionary<string, GameSyncState> Games { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Loads and saves <see cref="SyncState"/>.
/// </summary>
public sealed class SyncStateStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Entropy for <see cref="ProtectedData"/>, so the blob isn't useful copied elsewhere.</summary>
    private static readonly byte[] KeyEntropy = System.Text.Encoding.UTF8.GetBytes("Melrizo save sync pairing key");

    private SyncState _state;
    private readonly object _gate = new();

    /// <summary>Reads the state, creating it on first use.</summary>
    public SyncStateStore()
    {
        _state = Load();
        if (string.IsNullOrEmpty(_state.DeviceId))
        {
            // 16 random bytes give 32 lowercase hex characters. The value is saved at once so
            // every later run reads the same id.
            _state.DeviceId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Save();
        }
    }

    public string DeviceId { get { lock (_gate) return _state.DeviceId; } }

    /// <summary>Reads the state under the lock; changes go through <see cref="Change"/>.</summary>
    public T Use<T>(Func<SyncState, T> read)
    {
        // The lock ends when read returns. Return plain values, not GameSyncState or list objects
        // that stay live and unguarded.
        lock (_gate) return read(_state);
    }

    /// <summary>
    /// Every change is written to disk while the lock is held. Save only logs a failed write, so
    /// memory can then be ahead of the file.
    /// </summary>
    public void Change(Action<SyncState> change)
    {
        lock (_gate)
        {
            change(_state);
            Save();
        }
    }

    /// <summary>
    /// Creates the entry when missing. Call it inside Change so that new entry is saved.
    /// </summary>
    public static GameSyncState GameOf(SyncState state, string key)
    {
        if (!state.Games.TryGetValue(key, out var game))
            state.Games[key] = game = new GameSyncState();
        return game;
    }

    private static SyncState Load()
    {
        try
        {
            var state = SafeFile.ReadWithFallback(SyncFolders.StateFile,
                text => JsonSerializer.Deserialize<SyncState>(text)).Item1;
            if (state == null) return new SyncState();

            state.Pcs ??= [];
            // A pairing with no key is unusable and would only clutter the list.
            state.Pcs.RemoveAll(p => p == null || string.IsNullOrEmpty(p.Id) || string.IsNullOrEmpty(p.ProtectedKey));
            // The loaded dictionary is rebuilt with the ordinal comparer, and null entries are
            // dropped.
            state.Games = state.Games == null
                ? new Dictionary<string, GameSyncState>(StringComparer.Ordinal)
                : new Dictionary<string, GameSyncState>(
                    state.Games.Where(g => g.Value != null), StringComparer.Ordinal);
            foreach (var g in state.Games.Values)
            {
                // Files written without these lists would leave them null. Later code can then add
                // to them without checks.
                g.Learned ??= [];
                g.Shared ??= [];
                g.History ??= [];
            }
            return state;
        }
        catch (Exception ex)
        {
            // After any failure to read, the constructor gives the fresh state a new DeviceId and
            // writes it over the unreadable file.
            Log.Error("Save sync state unreadable; starting fresh", ex);
            return new SyncState();
        }
    }

    private void Save()
    {
        try
        {
            SafeFile.WriteAllText(SyncFolders.StateFile, JsonSerializer.Serialize(_state, Options));
        }
        catch (Exception ex)
        {
            Log.Error("Could not save the save sync state", ex);
        }
    }

    /// <summary>
    /// The pairing key for <paramref name="pc"/>, unwrapped. Null means the wrapped copy
    /// can't be opened — usually the OS user profile changed, and the pairing must be redone.
    /// </summary>
    public static byte[]? KeyOf(PairedPc pc)
    {
        try
        {
            // The entropy and scope must match ProtectKey. Changing either makes every stored key
            // unreadable, and this then returns null.
            return ProtectedData.Unprotect(Convert.FromBase64String(pc.ProtectedKey), KeyEntropy,
                DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Only the PC's name is logged, never key material.
            Log.Error("The key of the paired PC \"" + pc.Name + "\" could not be read", null);
            return null;
        }
    }

    /// <summary>Wraps a pairing key for storage under the current Windows user.</summary>
    public static string ProtectKey(byte[] key) =>
        Convert.ToBase64String(ProtectedData.Protect(key, KeyEntropy, DataProtectionScope.CurrentUser));
}
