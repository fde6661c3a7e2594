/*
 * Eight setup pages in declared order, from Welcome through Done.
 */
namespace Melrizo.ViewModels;

public enum SetupPage
{
    Welcome,
    Steam,
    Epic,
    Gog,
    Artwork,
    Theme,
    Hints,
    Done,
}
