/*
 * Holds the result of a details fetch: details that may be null, plus flags for failure and
 * whether the result came from cache.
 */
namespace Melrizo.Services
{
    public sealed record DetailsLookup(GameDetails? Details, bool Failed, bool FromCache);
}
