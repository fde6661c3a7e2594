using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// Knows which library game is running by looking at the running processes now and then: a
/// store game by any program inside its install folder (its launcher often starts the real one
/// there), a game added by hand by its program, or a shortcut's target. The processes found are
/// remembered per entry, so the game can be brought forward or closed. Changes are raised on the
/// thread that made the monitor (the UI thread in the program), since handlers touch view state.
/// </summary>
public sealed class RunningGameMonitor
{
    private static readonly TimeSpan SlowInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FastInterval = TimeSpan.FromSeconds(1);
    /// <summary>How long sampling stays fast after a launch, while the game starts up.</summary>
    private static readonly TimeSpan FastWindow = TimeSpan.FromSeconds(30);

    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _wake = new(0, 1);
    private IReadOnlyList<Marker> _markers = [];
    private IReadOnlyDictionary<string, int[]> _tracked = new Dictionary<string, int[]>();
    private string? _preferred;
    private string? _running;
    private DateTime _fastUntil;
    private bool _started;

    /// <summary>The id of the entry now running, or null when none is; on the creating thread.</summary>
    public event Action<string?>? RunningGameChanged;

    /// <summary>What marks an entry's processes: its program's full path, or a folder prefix (ending in a separator).</summary>
    internal sealed record Marker(string Id, string? Executable, string? Folder);

    public void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
        }
        _ = Task.Run(LoopAsync);
    }

    public void UpdateGames(IEnumerable<Game> games)
    {
        var markers = games.Select(MarkerOf).OfType<Marker>().ToList();
        lock (_gate) _markers = markers;
    }

    /// <summary>The entry just launched wins when several entries match the same processes (an emulator's games).</summary>
    public void PreferGame(string gameId)
    {
        lock (_gate) _preferred = gameId;
    }

    public void RequestFastScan()
    {
        lock (_gate) _fastUntil = DateTime.UtcNow + FastWindow;
        lock (_wake) if (_wake.CurrentCount == 0) _wake.Release();
    }

    /// <summary>Brings the game's main window to the front; false when it has none that could be.</summary>
    public bool TryActivate(string gameId)
    {
        foreach (var pid in TrackedOf(gameId))
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                var window = process.MainWindowHandle;
                if (window != 0 && BringForward(window)) return true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { }
        }
        return false;
    }

    /// <summary>Asks the game's windows to close, as the close button would, so it can save; true once it has gone.</summary>
    public Task<bool> CloseGracefullyAsync(string gameId, TimeSpan timeout)
    {
        foreach (var pid in TrackedOf(gameId))
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                process.CloseMainWindow();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { }
        }
        RequestFastScan();
        return WaitUntilClosedAsync(gameId, timeout);
    }

    /// <summary>Ends the game's tracked processes and everything they started.</summary>
    public void ForceClose(string gameId)
    {
        var pids = TrackedOf(gameId);
        Log.Info($"Force closing a game ({pids.Length} process(es))");
        foreach (var pid in pids)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
            {
                Log.Error("Could not end a game process", ex);
            }
        }
        RequestFastScan();
    }

    /// <summary>True as soon as none of the game's tracked processes is left; false when the time runs out first.</summary>
    public async Task<bool> WaitUntilClosedAsync(string gameId, TimeSpan timeout)
    {
        var pids = TrackedOf(gameId);
        var deadline = DateTime.UtcNow + timeout;
        while (pids.Any(IsAlive))
        {
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(250);
        }
        return true;
    }

    private int[] TrackedOf(string gameId)
    {
        lock (_gate) return _tracked.TryGetValue(gameId, out var pids) ? pids : [];
    }

    private async Task LoopAsync()
    {
        while (true)
        {
            try { Sample(); }
            catch (Exception ex) { Log.Error("Could not check which game is running", ex); }
            TimeSpan delay;
            lock (_gate) delay = DateTime.UtcNow < _fastUntil ? FastInterval : SlowInterval;
            await _wake.WaitAsync(delay);
        }
    }

    private void Sample()
    {
        var processes = Snapshot();
        IReadOnlyList<Marker> markers;
        string? preferred, running;
        lock (_gate) (markers, preferred, running) = (_markers, _preferred, _running);
        var tracked = Match(markers, processes);
        var now = Choose(markers, tracked, preferred, running);
        bool changed;
        lock (_gate)
        {
            _tracked = tracked;
            changed = now != _running;
            _running = now;
        }
        if (!changed) return;
        Log.Info(now is null ? "No game is running" : "A game is running");
        if (_context is null) RunningGameChanged?.Invoke(now);
        else _context.Post(_ => RunningGameChanged?.Invoke(now), null);
    }

    /// <summary>Every entry with running processes, and their ids.</summary>
    internal static Dictionary<string, int[]> Match(IReadOnlyList<Marker> markers, IReadOnlyList<(int Pid, string Path)> processes)
    {
        var tracked = new Dictionary<string, int[]>();
        foreach (var marker in markers)
        {
            var pids = processes
                .Where(p => (marker.Executable is not null && string.Equals(p.Path, marker.Executable, StringComparison.OrdinalIgnoreCase))
                            || (marker.Folder is not null && p.Path.StartsWith(marker.Folder, StringComparison.OrdinalIgnoreCase)))
                .Select(p => p.Pid).ToArray();
            if (pids.Length > 0) tracked[marker.Id] = pids;
        }
        return tracked;
    }

    /// <summary>The entry just launched, else the one already running, else the first in the library.</summary>
    internal static string? Choose(IReadOnlyList<Marker> markers, IReadOnlyDictionary<string, int[]> tracked, string? preferred, string? running)
    {
        if (preferred is not null && tracked.ContainsKey(preferred)) return preferred;
        if (running is not null && tracked.ContainsKey(running)) return running;
        return markers.FirstOrDefault(m => tracked.ContainsKey(m.Id))?.Id;
    }

    /// <summary>
    /// Null for an entry that can't be told running: not installed, a background tool that runs all
    /// the time, a script (its process is the command prompt), or one started by steam.exe, whose
    /// game Steam starts itself.
    /// </summary>
    internal static Marker? MarkerOf(Game game)
    {
        if (!game.IsInstalled || NonGameApps.IsBackgroundTool(game)) return null;
        try
        {
            string? executable = null, folder = null;
            var path = (game.ExecutablePath ?? "").Trim().Trim('"');
            if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) path = ShortcutResolver.TargetOf(path) ?? "";
            if (Path.IsPathRooted(path) && !path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
                && !path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Path.GetFileName(path), "steam.exe", StringComparison.OrdinalIgnoreCase))
                executable = Path.GetFullPath(path);
            // A hand-added game's folder is never used: it may hold other programs, or be a drive.
            if (game.Source != GameSource.Manual && !string.IsNullOrWhiteSpace(game.InstallDirectory))
            {
                var full = Path.GetFullPath(game.InstallDirectory.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (full.Length > 0 && !string.Equals(Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar), full, StringComparison.OrdinalIgnoreCase))
                    folder = full + Path.DirectorySeparatorChar;
            }
            return executable is null && folder is null ? null : new Marker(game.Id, executable, folder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every other process whose program can be read, with that program's full path. Read afresh each
    /// time: Windows soon gives a freed process id to a new process.
    /// </summary>
    private static List<(int Pid, string Path)> Snapshot()
    {
        var list = new List<(int, string)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.Id == Environment.ProcessId) continue;
                if (ImagePath(process) is { } path) list.Add((process.Id, path));
            }
        }
        return list;
    }

    /// <summary>
    /// On Windows the limited query works for any process of the user, elevated or 32-bit ones
    /// included, where reading the main module would be refused. Null when it can't be read.
    /// </summary>
    private static string? ImagePath(Process process)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return process.MainModule?.FileName;
            var handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
            if (handle == 0) return null;
            try
            {
                var buffer = new char[1024];
                var size = buffer.Length;
                return QueryFullProcessImageName(handle, 0, buffer, ref size) ? new string(buffer, 0, size) : null;
            }
            finally { CloseHandle(handle); }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
    }

    /// <summary>The technique WindowService.ForceForeground uses: restore, then take the foreground with the input joined.</summary>
    private static bool BringForward(nint window)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            if (IsIconic(window)) ShowWindow(window, SwRestore);
            var foreground = GetForegroundWindow();
            if (foreground == window) return true;
            uint theirThread = GetWindowThreadProcessId(foreground, out _);
            uint myThread = GetCurrentThreadId();
            if (theirThread == 0 || theirThread == myThread) return SetForegroundWindow(window);
            if (!AttachThreadInput(myThread, theirThread, true)) return SetForegroundWindow(window);
            try
            {
                BringWindowToTop(window);
                return SetForegroundWindow(window);
            }
            finally { AttachThreadInput(myThread, theirThread, false); }
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            Log.Error("Could not bring the game to the front", ex);
            return false;
        }
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
        // A process that can't be asked (an elevated game) is still there.
        catch (Win32Exception) { return true; }
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int SwRestore = 9;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, [Out] char[] name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint attachTo, bool join);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint window);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
}
