using System.Runtime.InteropServices;

namespace Melrizo.Services;

public static partial class AppActivation
{
    /// <summary>
    /// The shell's activation manager. Creating it asks COM for the class; it is only ever used
    /// through <see cref="IApplicationActivationManager"/>.
    /// </summary>
    [ComImport]
    [Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    private class ApplicationActivationManager
    {
    }
}
