/*
 * Three setup offer values: None first, then Full and Improve.
 */
namespace Melrizo.Services;

public enum SetupOffer
{
    None,
    Full,
    Improve,
}
