/*
 * Computes where game media sits at a given point of its insertion animation into a console. At
 * clamps progress to 0 … 1 and turns fixed windows of it into eased 0 … 1 sub-phases with Phase
 * and Ease. It then picks start and end coordinates, lid angle and tray depth by the platform's
 * Console kind. Nothing is stored, so frames can be sampled in any order.
 */
using System;

namespace Melrizo.Services;

public readonly record struct VaultInsertionFrame(
    double X, double Y, double Z,
    double LidAngle = 0, double TrayZ = 0);

public static class VaultInsertion
{
    /// <summary>
    /// Fraction of the window from … to that p has reached, clamped to 0 … 1; p 0.39 in 0.08 … 0.7
    /// gives 0.31 / 0.62 = 0.5.
    /// </summary>
    private static double Phase(double p, double from, double to)
        => Math.Clamp((p - from) / (to - from), 0, 1);

    /// <summary>
    /// Smoothstep: keeps 0, 0.5 and 1 fixed and slows the motion to zero speed at both ends.
    /// </summary>
    private static double Ease(double x) => x * x * (3 - 2 * x);

    /// Position of the game media at the given point (0 … 1) of its
    /// insertion into the platform's console.
    public static VaultInsertionFrame At(VaultPlatform profile, double progress)
    {
        double p = Math.Clamp(progress, 0, 1);
        // At progress 0.39 drop is 0.5, so a Switch card sits at Y 1.94 − 0.525 = 1.415.
        double drop = Ease(Phase(p, 0.08, 0.7));

        switch (profile.Console)
        {
            case VaultConsoleKind.Switch:
            case VaultConsoleKind.Switch2:
                return new(1.53, 1.94 - drop * 1.05, 0,
                           LidAngle: -100 * (1 - Ease(Phase(p, 0.75, 0.98))));

            case VaultConsoleKind.Vita:
                return new(0, 1.66 - drop * 0.98, 0);

            case VaultConsoleKind.Gb:
            case VaultConsoleKind.Gbc:
                return new(0, 2.23 - drop * 1.32, -0.32);

            case VaultConsoleKind.Gba:
                // Game Gear carts start a little higher than the others.
                return new(0, (profile.Key == "gg" ? 1.73 : 1.55) - drop * 0.94, -0.35);

            case VaultConsoleKind.Ds:
            case VaultConsoleKind.ThreeDs:
                return new(0, -0.38, -1.97 + drop * 1.3);

            case VaultConsoleKind.Psp:
                return new(0, 0, -1.22 + drop * 0.955,
                           LidAngle: -45 * (1 - Ease(Phase(p, 0.73, 0.98))));

            case VaultConsoleKind.Wii:
            case VaultConsoleKind.WiiU:
                return new(0, -0.16, 3 - drop * 2.65);

            case VaultConsoleKind.Ps3:
            case VaultConsoleKind.Ps4:
                return new(0, -0.13, 2.7 - drop * 2.45);

            case VaultConsoleKind.Ps2:
            case VaultConsoleKind.Tray:
                // The disc is lowered onto the tray, then the tray slides in.
                double trayDepth = 2.12 - Ease(Phase(p, 0.42, 0.88)) * 2;
                return new(0, 0.93 - Ease(Phase(p, 0.05, 0.38)) * 0.94,
                           trayDepth, TrayZ: trayDepth);

            case VaultConsoleKind.Ps1:
            case VaultConsoleKind.GameCube:
            case VaultConsoleKind.Saturn:
            case VaultConsoleKind.Dreamcast:
            case VaultConsoleKind.TopDisc:
                double rest = profile.Console == VaultConsoleKind.GameCube ? 0.85 : 0.15;
                return new(0, rest + 1.55 * (1 - Ease(Phase(p, 0.05, 0.53))), 0,
                           LidAngle: -74 * (1 - Ease(Phase(p, 0.57, 0.97))));

            case VaultConsoleKind.Nes:
                return new(0, -0.55, 2.2 - drop * 1.9);

            case VaultConsoleKind.HuCard:
                return new(0, -0.12, 1.73 - drop * 1.35);
        }

        // Kinds without a case, such as None, Snes, N64 and Genesis, drop from Y 0.7 to -0.3.
        return new(0, 0.7 - drop, -0.1);
    }
}
