namespace Melrizo.Services;

public enum ControllerFamily
{
    Xbox,
    PlayStation,
    Switch,
    Keyboard,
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
