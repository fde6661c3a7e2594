/*
 * Nine game source values that JSON stores by name, not number.
 */
using System.Text.Json.Serialization;

namespace Melrizo.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GameSource
{
    Manual,
    Steam,
    Epic,
    Gog,
    Xbox,
    Ubisoft,
    Ea,
    Battlenet,
    Rockstar,
}
