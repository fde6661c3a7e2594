/*
 * Turns XInput controller state into GamepadButton events for the UI thread and plays rumble
 * patterns on connected pads. Start launches a background thread whose Loop calls Poll, then
 * sleeps for a time set by whether input is enabled and whether any pad is connected. Poll probes
 * empty slots, reads connected ones, merges their buttons into one bitmask, and turns new presses
 * and held-button repeats into events posted through the Dispatcher. The static Pulse methods
 * reach the running service through _instance and read its slot flags from a task-pool thread.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

namespace Melrizo.Services;

/// <summary>
/// Xbox-compatible controllers -> navigation buttons, read through XInput.
/// Empty slots are probed every second, or every 5 s while input is disabled. A controller
/// plugged in later therefore appears on the next probe. Connected slots are polled.
/// Buttons fire once per press. D-pad, left stick, right stick (scroll) and triggers repeat
/// after a delay while held.
/// </summary>
public sealed class InputService : IDisposable
{
    /// <summary>
    /// Checked only when a pulse starts; turning it off does not stop a pattern already playing.
    /// </summary>
    public static bool VibrationEnabled { get; set; } = true;

    /// <summary>
    /// A missing DLL or entry point shows up as an exception on the first call; TryRead and Pulse
    /// catch it.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState(uint dwUserIndex, out XInputState state);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
    private static extern uint XInputSetState(uint dwUserIndex, ref XInputVibration vibration);

    /// <summary>
    /// Standard XInput wButtons bits.
    /// </summary>
    private const uint DpadUp = 0x0001, DpadDown = 0x0002, DpadLeft = 0x0004, DpadRight = 0x0008;
    private const uint StartMask = 0x0010, BackMask = 0x0020, RsMask = 0x0080;
    private const uint LbMask = 0x0100, RbMask = 0x0200;
    private const uint AMask = 0x1000, BMask = 0x2000, XMask = 0x4000, YMask = 0x8000;
    /// <summary>
    /// wButtons is 16 bits wide, so bits from 0x10000 up are free for the stick and trigger states
    /// that ReadButtons packs into the same mask.
    /// </summary>
    private const uint ScrollUpMask = 0x10000, ScrollDownMask = 0x20000;
    private const uint LtMask = 0x40000, RtMask = 0x80000;
    /// <summary>
    /// Compared against stick axes in the range -32768..32767.
    /// </summary>
    private const int StickThreshold = 16000;
    private const byte TriggerThreshold = 110;

    private const int InitialRepeatMs = 400, RepeatMs = 120;

    private const int ConnectedSleepMs = 10;
    private const int ScanSleepMs = 1000;
    private const int RestingConnectedSleepMs = 250;
    private const int RestingScanSleepMs = 5000;

    private const int Slots = 4;

    /// <summary>
    /// Set by Start and cleared by Dispose; this is how the static Pulse finds the live service.
    /// </summary>
    private static InputService? _instance;

    private readonly Dispatcher _dispatcher;
    private Thread? _thread;
    private volatile bool _stop;
    /// <summary>
    /// Starts at zero, so the first Poll probes every slot at once.
    /// </summary>
    private long _nextProbe;
    private volatile bool _inputEnabled = true;
    private volatile bool _unavailable;
    /// <summary>
    /// Maps a nav mask to the tick when it next repeats; an entry exists only while that input is
    /// held.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, long> _nextRepeat = new();
    private readonly bool[] _slotConnected = new bool[Slots];
    private readonly uint[] _slotPrevious = new uint[Slots];
    /// <summary>
    /// Touched only by the poll thread; SetConnected uses it so ConnectionChanged fires only on a
    /// change.
    /// </summary>
    private bool _connected;

    public event Action<GamepadButton>? ButtonPressed;
    public event Action<bool>? ConnectionChanged;

    /// <summary>
    /// Captures the dispatcher of the constructing thread, so the service must be built on the UI
    /// thread for the events to arrive there.
    /// </summary>
    public InputService() => _dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// False while controller input should be ignored. Polling and probing then slow down
    /// and no buttons are raised.
    /// </summary>
    public bool InputEnabled { set => _inputEnabled = value; }

    public void Start()
    {
        if (_thread != null) return;
        _instance = this;
        _thread = new Thread(Loop) { IsBackground = true, Name = "Melrizo controller input" };
        _thread.Start();
    }

    public void Dispose()
    {
        // The loop sees the flag after its current sleep, which can last up to 5 s, so the 300 ms
        // Join may return before the thread ends.
        _stop = true;
        if (ReferenceEquals(_instance, this)) _instance = null;
        _thread?.Join(300);
    }

    public enum Haptic
    {
        Move,
        Edge,
        Select,
        Back,
        Tab,
        Open,
        Launch,
        Notice,
        Strong
    }

    /// <summary>step = low-frequency rumble, high-frequency rumble, hold in ms.</summary>
    private static (ushort Low, ushort High, int Hold)[] Pattern(Haptic kind) => kind switch
    {
        Haptic.Move => [(0, 16000, 18)],
        Haptic.Edge => [(26000, 0, 45)],
        Haptic.Select => [(12000, 32000, 36)],
        Haptic.Back => [(0, 22000, 26), (0, 0, 30), (0, 14000, 22)],
        Haptic.Tab => [(0, 18000, 22), (0, 0, 34), (0, 26000, 24)],
        Haptic.Open => [(0, 14000, 30), (12000, 22000, 36), (20000, 30000, 44)],
        Haptic.Launch => [(16000, 0, 60), (30000, 14000, 70), (52000, 30000, 140)],
        Haptic.Strong => [(52000, 30000, 220)],
        _ => [(0, 36000, 110)],
    };

    /// <summary>Short pulse - reserved for a genuine alert.</summary>
    public static void Pulse(bool strong = false) => Pulse(strong ? Haptic.Strong : Haptic.Notice);

    /// <summary>
    /// Shared by all callers; Move pulses closer than 55 ms apart are dropped.
    /// </summary>
    private static long _lastMoveTick;

    /// <summary>Plays on every still-connected slot; a pad connected after the pulse starts is not included.</summary>
    public static void Pulse(Haptic kind)
    {
        var input = _instance;
        if (input is null || !VibrationEnabled || input._unavailable) return;
        if (kind == Haptic.Move)
        {
            var now = Environment.TickCount64;
            // For example, Move calls at ticks 1000, 1030 and 1060 play only at 1000 and 1060.
            if (now - _lastMoveTick < 55) return;
            _lastMoveTick = now;
        }

        // Snapshot of the slots connected right now; the pattern keeps using this list.
        var slots = Enumerable.Range(0, Slots).Where(i => input._slotConnected[i]).Select(i => (uint)i).ToArray();
        if (slots.Length == 0) return;

        var steps = Pattern(kind);
        var cts = new CancellationTokenSource();
        // Installs this pulse's token and cancels the previous one. The older task stops at its
        // next check or delay, and the new pattern drives the motors from then on.
        Interlocked.Exchange(ref _hapticCts, cts)?.Cancel();
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var (low, high, hold) in steps)
                {
                    if (cts.IsCancellationRequested) return;
                    var vibration = new XInputVibration { wLeftMotorSpeed = low, wRightMotorSpeed = high };
                    foreach (var slot in slots) XInputSetState(slot, ref vibration);
                    // A cancellation during the delay throws, skipping the motor-off step below,
                    // because the newer pattern is setting the motors itself.
                    await Task.Delay(hold, cts.Token);
                }
                var off = new XInputVibration();
                foreach (var slot in slots) XInputSetState(slot, ref off);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        });
    }

    private static CancellationTokenSource? _hapticCts;

    private void Loop()
    {
        // Ends for good once TryRead marks XInput as unavailable. An exception from Poll is
        // logged, and polling goes on.
        while (!_stop && !_unavailable)
        {
            try { Poll(); }
            catch (Exception ex) { Core.Log.Error("Controller poll failed", ex); }
            Thread.Sleep(_inputEnabled
                ? (_connected ? ConnectedSleepMs : ScanSleepMs)
                : (_connected ? RestingConnectedSleepMs : RestingScanSleepMs));
        }
    }

    private void Poll()
    {
        var now = Environment.TickCount64;

        if (now >= _nextProbe)
        {
            // The next probe is scheduled before this one runs, so a slow or failing read does not
            // cause a probe on every poll.
            _nextProbe = now + (_inputEnabled ? ScanSleepMs : RestingScanSleepMs);
            for (uint i = 0; i < (uint)Slots && !_unavailable; i++)
            {
                if (_slotConnected[(int)i]) continue;
                if (!TryRead(i, out var pad)) continue;
                _slotConnected[(int)i] = true;
                // Seeds the previous state with what is held at connect time, so a button already
                // down when the pad appears is not taken as a new press.
                _slotPrevious[(int)i] = ReadButtons(pad);
                Core.Log.Info($"Controller connected (slot {i})");
            }
        }

        uint current = 0, edges = 0;
        for (uint i = 0; i < (uint)Slots; i++)
        {
            if (!_slotConnected[(int)i]) continue;
            if (!TryRead(i, out var pad))
            {
                _slotConnected[(int)i] = false;
                _slotPrevious[(int)i] = 0;
                Core.Log.Info($"Controller disconnected (slot {i})");
                continue;
            }
            var buttons = ReadButtons(pad);
            // Edges are found per slot and then merged. A press on one pad counts as new even if
            // another pad is already holding that button.
            edges |= buttons & ~_slotPrevious[(int)i];
            current |= buttons;
            _slotPrevious[(int)i] = buttons;
        }

        SetConnected(_slotConnected.Any(c => c));
        // The previous states above are still updated while input is disabled. A button held when
        // input is enabled again is then neither an edge nor scheduled, and it stays silent until
        // it is released and pressed again.
        if (!_inputEnabled)
        {
            _nextRepeat.Clear();
            return;
        }

        foreach (var (mask, button) in EdgeButtons)
            if ((edges & mask) != 0) Raise(button);

        foreach (var (mask, button, initial, repeat) in NavButtons)
        {
            if ((current & mask) == 0)
            {
                _nextRepeat.Remove(mask);
                continue;
            }
            // Trace for D-pad down pressed at tick 0 and held: it fires at 0 and is due at 400,
            // fires at about 400 and is due at 520, then fires every 120 ms. Each time is rounded
            // up to the 10 ms poll step.
            if ((edges & mask) != 0)
            {
                _nextRepeat[mask] = now + initial;
                Raise(button);
            }
            else if (_nextRepeat.TryGetValue(mask, out var due) && now >= due)
            {
                _nextRepeat[mask] = now + repeat;
                Raise(button);
            }
        }
    }

    /// <summary>
    /// Posts the event to the UI dispatcher instead of calling handlers on the poll thread.
    /// </summary>
    private void Raise(GamepadButton button) =>
        _dispatcher.BeginInvoke(DispatcherPriority.Input, () => ButtonPressed?.Invoke(button));

    private void SetConnected(bool connected)
    {
        if (_connected == connected) return;
        _connected = connected;
        // Drops pending repeats so a button held at disconnect does not repeat later.
        if (!connected) _nextRepeat.Clear();
        _dispatcher.BeginInvoke(DispatcherPriority.Input, () => ConnectionChanged?.Invoke(connected));
    }

    private static uint ReadButtons(XInputGamepad pad) =>
        pad.wButtons | StickToDpad(pad.sThumbLX, pad.sThumbLY) | RightStickToScroll(pad.sThumbRY)
        | (pad.bLeftTrigger >= TriggerThreshold ? LtMask : 0)
        | (pad.bRightTrigger >= TriggerThreshold ? RtMask : 0);

    private static uint RightStickToScroll(short y) =>
        y >= StickThreshold ? ScrollUpMask : y <= -StickThreshold ? ScrollDownMask : 0;

    /// <summary>
    /// Maps the left stick to the single D-pad direction of the larger axis, with ties going to
    /// vertical. For example, (20000, -20000) gives Down, and (10000, 15000) is inside the
    /// threshold and gives 0.
    /// </summary>
    private static uint StickToDpad(short x, short y)
    {
        if (Math.Abs((int)x) < StickThreshold && Math.Abs((int)y) < StickThreshold) return 0;
        if (Math.Abs((int)y) >= Math.Abs((int)x)) return y > 0 ? DpadUp : DpadDown;
        return x > 0 ? DpadRight : DpadLeft;
    }

    private bool TryRead(uint index, out XInputGamepad gamepad)
    {
        gamepad = default;
        try
        {
            // With the && short-circuit, gamepad is assigned only when the call returns 0
            // (success); `is var _` is always true. Any other result, such as an empty slot,
            // leaves the default.
            return XInputGetState(index, out var state) == 0 && (gamepad = state.Gamepad) is var _;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Stops Loop and makes Pulse return at once.
            _unavailable = true;
            Core.Log.Error("XInput is unavailable; controller input disabled", ex);
            return false;
        }
    }

    /// <summary>
    /// These fire only on a new press.
    /// </summary>
    private static readonly (uint Mask, GamepadButton Button)[] EdgeButtons =
    [
        (AMask, GamepadButton.A), (BMask, GamepadButton.B), (XMask, GamepadButton.X), (YMask, GamepadButton.Y),
        (LbMask, GamepadButton.LeftBumper), (RbMask, GamepadButton.RightBumper),
        (StartMask, GamepadButton.Start), (BackMask, GamepadButton.Back), (RsMask, GamepadButton.RightStick)
    ];

    /// <summary>
    /// These fire on a press and then repeat while held. Columns are the mask, the event, the delay
    /// before the first repeat in ms, and the interval between later repeats in ms.
    /// </summary>
    private static readonly (uint Mask, GamepadButton Button, int Initial, int Repeat)[] NavButtons =
    [
        (DpadUp, GamepadButton.Up, InitialRepeatMs, RepeatMs),
        (DpadDown, GamepadButton.Down, InitialRepeatMs, RepeatMs),
        (DpadLeft, GamepadButton.Left, InitialRepeatMs, RepeatMs),
        (DpadRight, GamepadButton.Right, InitialRepeatMs, RepeatMs),
        (ScrollUpMask, GamepadButton.ScrollUp, 200, 60),
        (ScrollDownMask, GamepadButton.ScrollDown, 200, 60),
        (LtMask, GamepadButton.LeftTrigger, 450, 160),
        (RtMask, GamepadButton.RightTrigger, 450, 160)
    ];

    /// <summary>
    /// The field order and sizes must match the native XINPUT_GAMEPAD layout for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint dwPacketNumber;
        public XInputGamepad Gamepad;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputVibration
    {
        /// <summary>
        /// The left motor gives the low-frequency rumble and the right motor the high-frequency
        /// one, matching the Low and High fields of Pattern.
        /// </summary>
        public ushort wLeftMotorSpeed;
        public ushort wRightMotorSpeed;
    }
}
