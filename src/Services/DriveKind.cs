/*
 * Names four drive kinds: Ssd, MicroSd, Usb and Drive.
 */
namespace Melrizo.Services;

public enum DriveKind
{
    Ssd,
    MicroSd,
    Usb,
    Drive,
}
