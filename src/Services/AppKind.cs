/*
 * Three app kinds: executable file, URI and packaged app.
 */
namespace Melrizo.Services;

public enum AppKind
{
    Executable,
    Uri,
    PackagedApp,
}
