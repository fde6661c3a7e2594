namespace Melrizo.Services;

public enum ControllerFamily
{
    Xbox,
    PlayStation,
    Switch,
    Keyboard,
    /// <summary>A pad whose maker isn't known, or no stored family; last, so stored values keep theirs.</summary>
    Unknown,
}

/// <summary>
/// Values are implicit, so reordering members changes their numeric values.
/// </summary>
public enum GamepadButton
{
    Up,
    Down,
    Left,
    Right,
    A,
    B,
    X,
    Y,
    LeftBumper,
    RightBumper,
    Start,
    Back,
    ScrollUp,
    ScrollDown,
    LeftTrigger,
    RightTrigger,
    RightStick,
}
