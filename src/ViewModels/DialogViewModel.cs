using Melrizo.Core;

namespace Melrizo.ViewModels;

/// <summary>
/// The base of every dialog MainViewModel shows. Every way out (B, Esc, a button, a dialog that
/// replaces it) goes through Close, and subclasses clean up on CloseRequested.
/// </summary>
public abstract class DialogViewModel : ObservableObject
{
    private bool _closed;

    public event EventHandler? CloseRequested;

    /// <summary>Raises CloseRequested once, however many ways out are taken.</summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether the pad's A button, pressed outside any button, accepts the dialog.</summary>
    public virtual bool AcceptsConfirmButton => false;

    public virtual void Accept() { }

    /// <summary>Goes back one step inside the dialog; false lets B close it.</summary>
    public virtual bool StepBack() => false;

    /// <summary>Whether the interface stays visible behind the dialog (a light scrim).</summary>
    public virtual bool ShowsInterfaceBehind => false;
}
