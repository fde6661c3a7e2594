/*
 * Three Wi-Fi security levels: open, personal and enterprise networks.
 */
namespace Melrizo.Services;

public enum WifiSecurity
{
    Open,
    Personal,
    Enterprise,
}
