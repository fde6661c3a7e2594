/*
 * Holds two constant hex colour strings, named primary and secondary.
 */
namespace Melrizo.Models;

public static class ThemeDefaults
{
    public const string Primary = "#3478F6";

    public const string Secondary = "#FF4354";
}
