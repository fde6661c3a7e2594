/*
 * Two save offer cases: remote copy newer, or both changed.
 */
namespace Melrizo.Services.SaveSync;

public enum SaveOfferKind
{
    RemoteNewer,
    BothChanged,
}
