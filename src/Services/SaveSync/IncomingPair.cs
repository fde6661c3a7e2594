/*
 * Immutable record holding an incoming PC's id, name, code and a cancellation token.
 */
using System.Threading;

namespace Melrizo.Services.SaveSync;

public sealed record IncomingPair(
    string PcId,
    string PcName,
    string Code,
    CancellationToken RemoteCancelled);
