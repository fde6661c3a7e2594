/*
 * Builds a WPF 3D model of a game console for one platform, with the game's cartridge or disc
 * placed so it can be animated into the hardware. The constructor adds lights, picks one builder
 * by console kind and adds a floor. Each builder adds parts to a shared hardware group, may create
 * a hinged lid or a sliding tray, places the medium through a shared insertion offset and may move
 * the camera. `Update` takes a progress value: `ApplyPose` asks `VaultInsertion` for the offset,
 * lid angle and tray position at that value, and past 0.86 the screen art is switched on.
 * `FrameCamera` replays several poses to pick a field of view that keeps the hardware in frame.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Controls;

// =============================================================================
// A PROCEDURALLY DRAWN TOY CONSOLE
//
// Housings, screens, lids, buttons and trays are separate parts, and the
// cartridge/disc is inserted into the hardware rather than merely snapped
// into view.
// =============================================================================

internal sealed class VaultConsoleScene
{
    /// <summary>
    /// Scene graph handed to the viewport: lights, the rotating hardware group and a floor slab.
    /// </summary>
    public Model3DGroup Root { get; } = new();
    /// <summary>
    /// Defaults that builders may override, and `FrameCamera` reads after building; Vita and the
    /// slot, HuCard and cartridge consoles keep at least one default.
    /// </summary>
    public Point3D Camera { get; private set; } = new(5.2, 3.7, 8.5);
    public Point3D LookAt { get; private set; } = new(0, .25, .3);

    /// <summary>
    /// Every console part and the medium go here, so they all share the `_turn` rotation, and
    /// `FrameCamera` measures only this group, not the floor or lights.
    /// </summary>
    private readonly Model3DGroup _hardware = new();
    /// <summary>
    /// Yaw about the vertical axis; `ApplyPose` changes it only for the handheld kinds, so other
    /// consoles stay at 0 degrees.
    /// </summary>
    private readonly AxisAngleRotation3D _turn = new(new Vector3D(0, 1, 0), 0);
    /// <summary>
    /// One offset shared by the medium model; `ApplyPose` rewrites its X, Y and Z on every pose.
    /// </summary>
    private readonly TranslateTransform3D _insert = new();
    /// <summary>
    /// Created only by the Switch, PSP and top-loading disc builders; for the others it stays null,
    /// and `ApplyPose` skips the lid.
    /// </summary>
    private AxisAngleRotation3D? _lid;
    /// <summary>
    /// Created only by `BuildTray`, so `ApplyPose` moves a tray only on tray consoles.
    /// </summary>
    private TranslateTransform3D? _tray;

    private readonly Material _black = VaultMeshes.Material("#20242D");
    private readonly Material _dark = VaultMeshes.Material("#393E48");
    private readonly Material _white = VaultMeshes.Material("#DFE3E7");
    private readonly Material _blue = VaultMeshes.Material("#4798EA");
    /// <summary>
    /// One material reused by every screen quad, so replacing its brush in `RefreshScreen` changes
    /// all screens at once, such as both DS screens.
    /// </summary>
    private readonly DiffuseMaterial _screen = new(new SolidColorBrush(Color.FromRgb(12, 20, 32)));
    /// <summary>
    /// Filled through the `out` argument of `VaultStudio.Medium`; `UpdateLabel` later swaps only
    /// its brush, so the medium model itself is never rebuilt.
    /// </summary>
    private readonly DiffuseMaterial _label;
    /// <summary>
    /// Kept so a relabelled cover is drawn at the same size as the first label.
    /// </summary>
    private readonly Size _labelSize;
    private readonly VaultPlatform _profile;
    /// <summary>
    /// The hero image when there is one, otherwise the cover; null gives the plain fallback colour
    /// in `RefreshScreen`.
    /// </summary>
    private ImageSource? _screenArt;
    /// <summary>
    /// One-way latch: nothing here sets it back to false, so the screen stays lit after the pose
    /// returns below 0.86.
    /// </summary>
    private bool _screenOn;

    public VaultConsoleScene(VaultPlatform platform, GameViewModel game)
    {
        _profile = platform;
        _screenArt = game.HeroImage ?? game.CoverImage;
        Root.Children.Add(new AmbientLight(Color.FromRgb(125, 135, 155)));
        Root.Children.Add(new DirectionalLight(Color.FromRgb(250, 247, 239), new Vector3D(-2, -4, -5)));
        Root.Children.Add(new DirectionalLight(Color.FromRgb(85, 132, 202), new Vector3D(4, -1, 2)));
        _hardware.Transform = new RotateTransform3D(_turn);
        Root.Children.Add(_hardware);

        // The medium has to exist before the switch, because every builder places it through
        // `AddMedium`.
        var medium = VaultStudio.Medium(platform, game.CoverImage, game.Title,
            game.Game.CoverIsCustom, out _label, out _labelSize);

        // Kinds not listed fall through to the generic cartridge console.
        switch (platform.Console)
        {
            case VaultConsoleKind.Switch or VaultConsoleKind.Switch2:
                BuildSwitch(medium); break;
            case VaultConsoleKind.Gb or VaultConsoleKind.Gbc:
                BuildGameBoy(medium); break;
            case VaultConsoleKind.Gba:
                BuildGba(medium); break;
            case VaultConsoleKind.Ds or VaultConsoleKind.ThreeDs:
                BuildDs(medium); break;
            case VaultConsoleKind.Psp:
                BuildPsp(medium); break;
            case VaultConsoleKind.Vita:
                BuildVita(medium); break;
            case VaultConsoleKind.Wii or VaultConsoleKind.WiiU:
                BuildWii(medium); break;
            case VaultConsoleKind.Ps2 or VaultConsoleKind.Tray:   // DVD and Xbox both open as trays.
                BuildTray(medium); break;
            case VaultConsoleKind.Ps3 or VaultConsoleKind.Ps4:
                BuildSlotConsole(medium); break;
            case VaultConsoleKind.Ps1 or VaultConsoleKind.GameCube or VaultConsoleKind.Saturn
                or VaultConsoleKind.Dreamcast or VaultConsoleKind.TopDisc:
                BuildTopDisc(medium); break;
            case VaultConsoleKind.HuCard:
                BuildHuCard(medium); break;
            default:
                BuildCartridgeConsole(medium); break;
        }

        // Added to `Root` rather than `_hardware`, so the floor neither turns with the handhelds
        // nor counts toward the framing bounds.
        Root.Children.Add(VaultMeshes.Box(0, -1.4, 0, 6.4, .04, 4.6, VaultMeshes.Material("#11192B")));
        // Puts the medium, lid and tray in their start positions; at 0 the screen stays dark.
        Update(0);
    }

    public void UpdateLabel(ImageSource? cover, string title, bool customCover)
        => _label.Brush = VaultMeshes.Label(_profile, cover, title, _labelSize, customCover);

    /// <summary>
    /// Unless given another material, parts are drawn in the near-black housing colour.
    /// </summary>
    private void Box(double x, double y, double z, double w, double h, double d, Material? material = null)
        => _hardware.Children.Add(VaultMeshes.Box(x, y, z, w, h, d, material ?? _black));

    /// <summary>
    /// Only moves the disc, with unit scale and no rotation, so the button keeps the disc's own
    /// orientation.
    /// </summary>
    private void Button(double x, double y, double z, double radius, Material material)
        => _hardware.Children.Add(VaultMeshes.Transform(VaultMeshes.Disc(radius, 0, 0, material), 1, 1, 1, 0, 0, 0, x, y, z));

    /// <summary>
    /// The bezel is 0.18 wider and taller than the screen, for example 4.35 by 2.48 around the
    /// Switch's 4.17 by 2.30 screen, and sits 0.02 behind it so the quad shows in front.
    /// </summary>
    private void FrontScreen(double x, double y, double z, double w, double h)
    {
        Box(x, y, z - .02, w + .18, h + .18, .06);
        _hardware.Children.Add(VaultMeshes.Quad(
            new Point3D(x - w / 2, y - h / 2, z), new Point3D(x + w / 2, y - h / 2, z),
            new Point3D(x + w / 2, y + h / 2, z), new Point3D(x - w / 2, y + h / 2, z), _screen));
    }

    /// <summary>
    /// A cross of two bars, each 2.5 times as long as it is wide; the second bar is pushed forward
    /// 0.002 so the overlapping front faces don't share a plane.
    /// </summary>
    private void Pad(double x, double y, double z, double size = .23)
    {
        Box(x, y, z, size * 2.5, size, .05);
        Box(x, y, z + .002, size, size * 2.5, .05);
    }

    private void FaceButtons(double x, double y, double z, double size = .12)
    {
        // A diamond with a fixed 0.22 offset for up, right, down and left, whatever the button
        // size.
        foreach (var (dx, dy) in new[] { (0.0, .22), (.22, 0.0), (0.0, -.22), (-.22, 0.0) })
            Button(x + dx, y + dy, z, size, _black);
    }

    /// <summary>
    /// Scale and rotation come first and the insertion offset is appended after them, so `_insert`
    /// moves the medium in scene units, unscaled and unrotated.
    /// </summary>
    private void AddMedium(Model3D model, double scale, double rx = 0, double ry = 0, double rz = 0)
    {
        var item = VaultMeshes.Transform(model, scale, scale, scale, rx, ry, rz, 0, 0, 0);
        item.Transform = new Transform3DGroup { Children = { item.Transform, _insert } };
        _hardware.Children.Add(item);
    }

    // ------------------------------------------------------------- form language

    private void BuildSwitch(Model3D medium)
    {
        // Switch 2 gets dark controller sides; the first model gets one blue and one red side,
        // chosen by the sign of `side` (-1 left, +1 right).
        bool switch2 = _profile.Console == VaultConsoleKind.Switch2;
        _hardware.Children.Add(VaultMeshes.Extrude(
            VaultMeshes.Rounded(4.65, 2.6, .17), .28, _black, _dark));
        FrontScreen(0, 0, .157, 4.17, 2.30);

        foreach (int side in new[] { -1, 1 })
        {
            var color = switch2
                ? _dark
                : VaultMeshes.Material(side < 0 ? "#2694BE" : "#C64F53");
            _hardware.Children.Add(VaultMeshes.Transform(
                VaultMeshes.Extrude(VaultMeshes.Rounded(.7, 2.6, .28), .42, color, _black),
                1, 1, 1, 0, 0, 0, side * 2.63, 0, 0));
        }
        Button(-2.63, .62, .26, .21, _black);
        Pad(-2.63, -.35, .25, .15);
        FaceButtons(2.63, .54, .25, .09);
        Button(2.63, -.49, .26, .21, _black);
        Box(1.53, 1.306, 0, .51, .015, .095);     // cartridge slot entrance
        // The slot door starts at -90 degrees about the X axis, hinged at its back edge (z -0.07);
        // `ApplyPose` then sets its real angle.
        var lid = VaultMeshes.Box(1.53, 1.32, 0, .55, .025, .13, _dark);
        _lid = new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90);
        lid.Transform = new RotateTransform3D(_lid, new Point3D(1.53, 1.32, -.07));
        _hardware.Children.Add(lid);
        AddMedium(medium, .32);
        Camera = new Point3D(4.3, 4.5, 8.7); LookAt = new Point3D(0, .35, 0);
    }

    private void BuildGameBoy(Model3D medium)
    {
        // The Color model uses a purple shell; the original uses the light grey material.
        bool color = _profile.Console == VaultConsoleKind.Gbc;
        var shell = color ? VaultMeshes.Material("#68518C") : _white;
        _hardware.Children.Add(VaultMeshes.Transform(VaultMeshes.Extrude(
            VaultMeshes.Rounded(2.05, 3.25, .22), .34, shell, _dark),
            1, 1, 1, 0, 0, 0, 0, 0, .10));
        // These three boxes form the back shell around the cartridge opening.
        Box(0, -.79, -.19, 1.94, 1.6, .18, shell);
        Box(-.94, .7, -.19, .16, 1.56, .18, shell);
        Box(.94, .7, -.19, .16, 1.56, .18, shell);

        FrontScreen(0, .63, .30, 1.52, 1.15);
        Pad(-.52, -.54, .32, .17);
        Button(.42, -.45, .34, .17, VaultMeshes.Material("#743D67"));
        Button(.80, -.30, .34, .17, VaultMeshes.Material("#743D67"));
        Box(-.13, -1.05, .32, .32, .06, .07, _dark);
        Box(.35, -1.05, .32, .32, .06, .07, _dark);
        Box(0, 1.61, -.13, 1.4, .025, .2);

        // The medium is turned 180 degrees and the camera sits behind the unit (negative z),
        // because the cartridge goes in from the back before `_turn` swings the screen round.
        AddMedium(medium, .58, 0, 180);
        Camera = new Point3D(4.0, 3.8, -8.0); LookAt = new Point3D(0, .4, 0);
    }

    private void BuildGba(Model3D medium)
    {
        // The profile key "gg" gets a wider, taller shell, a narrower screen and a slot raised
        // from 1.02 to 1.2.
        bool gameGear = _profile.Key == "gg";
        var shell = _profile.Key == "gba" ? VaultMeshes.Material("#62528E") : _dark;
        _hardware.Children.Add(VaultMeshes.Extrude(
            VaultMeshes.Rounded(gameGear ? 4.6 : 4.1, gameGear ? 2.4 : 2.05, .44),
            .58, shell, _black));
        FrontScreen(0, .02, .32, gameGear ? 1.9 : 2.18, 1.47);
        Pad(-1.6, 0, .34, .16);
        Button(1.52, .04, .35, .15, _black);
        Button(1.82, .24, .35, .15, _black);
        Box(0, gameGear ? 1.2 : 1.02, -.25, 1.7, .03, .2);
        AddMedium(medium, .55, 0, 180);
        Camera = new Point3D(4.0, 3.8, -8.0); LookAt = new Point3D(0, .35, 0);
    }

    private void BuildDs(Model3D medium)
    {
        // The 3DS kind uses the teal shell; the other DS kind uses the light grey material.
        var shell = _profile.Console == VaultConsoleKind.ThreeDs
            ? VaultMeshes.Material("#408DA3") : _white;
        Box(0, -.38, 0, 3.5, .3, 2.3, shell);
        // The lower touch screen is tilted -90 degrees about X so it lies flat on the base,
        // slightly above its top face.
        _hardware.Children.Add(VaultMeshes.Transform(VaultMeshes.Quad(
            new Point3D(-.8, -.6, .01), new Point3D(.8, -.6, .01),
            new Point3D(.8, .6, .01), new Point3D(-.8, .6, .01), _screen),
            1, 1, 1, -90, 0, 0, 0, -.215, .03));
        Pad(-1.3, -.18, .7, .12);

        // The upper half is grouped so its shell and screen move together as one standing panel
        // behind the base.
        var upper = new Model3DGroup();
        upper.Children.Add(VaultMeshes.Box(0, .82, -1.05, 3.5, 1.9, .22, shell));
        upper.Children.Add(VaultMeshes.Quad(
            new Point3D(-1.33, .15, -.925), new Point3D(1.33, .15, -.925),
            new Point3D(1.33, 1.45, -.925), new Point3D(-1.33, 1.45, -.925), _screen));
        _hardware.Children.Add(upper);
        Box(0, -.38, -1.157, .79, .085, .018, _black);
        AddMedium(medium, .40, -90);
        Camera = new Point3D(4.0, 4.0, -7.0); LookAt = new Point3D(0, .1, -.4);
    }

    private void BuildPsp(Model3D medium)
    {
        _hardware.Children.Add(VaultMeshes.Extrude(
            VaultMeshes.Rounded(4.6, 2.05, .4), .48, _black, _dark));
        FrontScreen(0, 0, .26, 2.75, 1.53);
        Pad(-1.88, .15, .27, .15);
        FaceButtons(1.9, .1, .27, .10);
        Box(0, 0, -.25, 2.0, 1.75, .08, _dark);
        // The disc door on the back is hinged along its bottom edge (y -0.87) and starts opened to
        // 50 degrees.
        var lid = VaultMeshes.Box(0, 0, -.34, 2.1, 1.83, .08, _black);
        _lid = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 50);
        lid.Transform = new RotateTransform3D(_lid, new Point3D(0, -.87, -.32));
        _hardware.Children.Add(lid);
        // As on the Game Boy, the disc goes in from the back, so it is turned 180 degrees and the
        // camera starts behind the unit.
        AddMedium(medium, .76, 0, 180);
        Camera = new Point3D(-4.0, 3.0, -8.0); LookAt = new Point3D(0, 0, -.4);
    }

    private void BuildVita(Model3D medium)
    {
        _hardware.Children.Add(VaultMeshes.Extrude(
            VaultMeshes.Rounded(4.4, 2.02, .65), .4, _black, _dark));
        FrontScreen(0, 0, .22, 2.75, 1.55);
        Pad(-1.8, .35, .25, .13);
        FaceButtons(1.8, .35, .25, .085);
        Button(-1.8, -.42, .25, .17, _dark);
        Button(1.8, -.42, .25, .17, _dark);
        Box(0, 1.015, 0, .48, .015, .09);
        AddMedium(medium, .32);
        Camera = new Point3D(3.8, 4.2, 8.0);
    }

    private void BuildWii(Model3D medium)
    {
        bool wiiU = _profile.Console == VaultConsoleKind.WiiU;
        var shell = wiiU ? _black : _white;
        // Wii U uses the black shell and the Wii the light grey one; the caption below switches to
        // match.
        Box(0, -.12, 0, 3.2, .6, 3.65, shell);
        Box(0, -.16, 1.838, 2.6, .075, .025);       // disc slot entrance
        Box(0, -.16, 1.858, 2.52, .018, .008, _blue);
        Box(-1.34, .03, 1.85, .18, .16, .025, _dark);
        Box(1.35, -.25, 1.85, .16, .1, .025, _dark);
        Box(-1.26, .08, 1.875, .04, .04, .01, VaultMeshes.Material("#73C69B"));
        _hardware.Children.Add(VaultMeshes.Quad(
            new Point3D(1.12, -.02, 1.858), new Point3D(1.48, -.02, 1.858),
            new Point3D(1.48, .1, 1.858), new Point3D(1.12, .1, 1.858),
            VaultMeshes.Caption(wiiU ? "Wii U" : "Wii", wiiU)));
        AddMedium(medium, 1.05, -90);
        Camera = new Point3D(3.5, 4.6, 8.5); LookAt = new Point3D(0, 0, 1.0);
    }

    private void BuildTray(Model3D medium)
    {
        bool ps2 = _profile.Console == VaultConsoleKind.Ps2;
        // The profile key "x360" gets a light housing; PS2 and other tray consoles are black.
        var shell = _profile.Key == "x360" ? _white : _black;
        Box(0, 0, 0, 3.9, .86, 2.8, shell);
        if (ps2)
        {
            // Five ribs spaced 0.14 apart, from y -0.34 to 0.22, across the PS2 front.
            for (int i = 0; i < 5; i++)
                Box(0, -.34 + i * .14, 1.413, 3.92, .035, .035, _dark);
            Box(.6, .45, .2, 1.15, .018, .14, _blue);
        }
        Box(0, -.12, 1.42, 2.65, .16, .025);          // tray slot entrance
        var tray = VaultMeshes.Box(0, -.1, 0, 2.62, .1, 2.25, _dark);
        // The tray starts slid out to z 2.1; `ApplyPose` sets its position for each step after
        // that.
        _tray = new TranslateTransform3D(0, 0, 2.1);
        tray.Transform = _tray;
        _hardware.Children.Add(tray);
        AddMedium(medium, .98, -90);
        Camera = new Point3D(4.4, 4.3, 8.0); LookAt = new Point3D(0, .1, 1.0);
    }

    private void BuildSlotConsole(Model3D medium)
    {
        bool ps4 = _profile.Console == VaultConsoleKind.Ps4;
        // PS4 is a thinner box (0.65 against 0.9) with a blue light strip along its front.
        Box(0, 0, 0, 3.9, ps4 ? .65 : .9, 3.0, _black);
        if (ps4) Box(0, 0, 1.52, 3.94, .06, .02, _blue);
        Box(-.30, -.13, 1.524, 2.5, .06, .02, _dark);        // disc edge inside the slot
        AddMedium(medium, 1.02, -90);
        LookAt = new Point3D(0, 0, 1.0);
    }

    private void BuildTopDisc(Model3D medium)
    {
        bool gamecube = _profile.Console == VaultConsoleKind.GameCube;
        bool dreamcast = _profile.Console == VaultConsoleKind.Dreamcast;
        var shell = gamecube ? VaultMeshes.Material("#61508E")
            : (_profile.Console == VaultConsoleKind.Ps1 || dreamcast) ? _white : _black;
        // The deck height sets where the disc well and lid sit: 0.83 on top of the tall GameCube
        // cube, 0.13 on the flat consoles.
        double deckY = gamecube ? .83 : .13;
        Box(0, gamecube ? -.2 : -.17, 0, gamecube ? 2.65 : 3.5, gamecube ? 2.05 : .6,
            gamecube ? 2.65 : 2.8, shell);
        _hardware.Children.Add(VaultMeshes.Transform(VaultMeshes.Disc(
            gamecube ? .94 : 1.18, 0, 0, _black), 1, 1, 1, -90, 0, 0, 0, deckY + .01, 0));

        var lid = new Model3DGroup();
        lid.Children.Add(VaultMeshes.Transform(VaultMeshes.Disc(
            gamecube ? 1.01 : 1.23, 0, 0, shell), 1, 1, 1, -90, 0, 0, 0, deckY + .06, 0));
        // The round lid is hinged at z -1.0 on the deck and starts tipped open to -74 degrees.
        _lid = new AxisAngleRotation3D(new Vector3D(1, 0, 0), -74);
        lid.Transform = new RotateTransform3D(_lid, new Point3D(0, deckY + .06, -1.0));
        _hardware.Children.Add(lid);

        if (gamecube)
        {
            // Four controller ports spaced 0.56 apart, from x -0.84 to 0.84.
            for (int i = 0; i < 4; i++)
                Button(-.84 + i * .56, -.65, 1.34, .13, _black);
            Box(-.88, .35, -1.57, .18, .18, .6, _dark);
            Box(.88, .35, -1.57, .18, .18, .6, _dark);
            Box(0, .35, -1.86, 1.95, .18, .16, _dark);
        }
        else
        {
            Box(-1.35, deckY, 1.10, .36, .1, .25, _dark);
            Box(1.35, deckY, 1.10, .36, .1, .25, _dark);
            Box(-.72, -.22, 1.415, .86, .20, .04, _dark);
            Box(.72, -.22, 1.415, .86, .20, .04, _dark);
        }

        AddMedium(medium, gamecube ? .89 : 1.0, -90);
        Camera = new Point3D(4.4, 4.8, 7.8); LookAt = new Point3D(0, .4, 0);
    }

    private void BuildHuCard(Model3D medium)
    {
        // The profile key "pce" gets a light housing; other card consoles are black.
        Box(0, -.13, 0, 3.0, .6, 2.3, _profile.Key == "pce" ? _white : _black);
        Box(0, -.12, 1.17, 1.25, .065, .02, _dark);     // card slot entrance
        AddMedium(medium, .52, -90);
        LookAt = new Point3D(0, 0, .7);
    }

    private void BuildCartridgeConsole(Model3D medium)
    {
        var console = _profile.Console;
        // NES and SNES are drawn light grey; other cartridge consoles are black.
        var shell = console is VaultConsoleKind.Nes or VaultConsoleKind.Snes
            ? _white : _black;
        Box(0, -.55, 0, 3.7, .77, 2.6, shell);
        if (console == VaultConsoleKind.Snes)
        {
            Box(-1.23, -.12, .56, .6, .08, .5, VaultMeshes.Material("#8E7DB5"));
            Box(1.23, -.12, .56, .6, .08, .5, VaultMeshes.Material("#8E7DB5"));
        }
        if (console == VaultConsoleKind.N64)
            for (int i = 0; i < 4; i++) Button(-1.15 + i * .77, -.59, 1.32, .19, _dark);

        double slotWidth = console == VaultConsoleKind.Nes ? 1.65 : 2.0;
        // The NES takes its cartridge through a front well, so the medium is tipped -90 degrees;
        // the other consoles load from the top through a door track, and the medium keeps its own
        // orientation.
        if (console == VaultConsoleKind.Nes)
        {
            Box(0, -.55, 1.32, slotWidth, .17, .02);    // NES cartridge well, no door
            AddMedium(medium, .70, -90);
        }
        else
        {
            Box(0, -.155, -.1, slotWidth, .025, .24, _dark);   // door track
            AddMedium(medium, console == VaultConsoleKind.Snes ? .78 : .74);
        }
        LookAt = new Point3D(0, .1, 0);
    }

    public PerspectiveCamera FrameCamera(double aspect)
    {
        // Builds an orthonormal camera basis from the world up axis; this assumes the view
        // direction is never vertical, which holds for every camera position set here.
        var forward = LookAt - Camera;
        forward.Normalize();
        var right = Vector3D.CrossProduct(forward, new Vector3D(0, 1, 0));
        right.Normalize();
        var up = Vector3D.CrossProduct(right, forward);
        const double vertical = 0.3752457891787808;   // 21.5 degrees

        // Largest extent over the whole travel, so every pose stays in view.
        double tangent = Math.Tan(vertical);
        // Samples eight progress values to cover the lid, tray and turn, because each changes the
        // hardware bounds.
        foreach (double pose in new[] { 0, .38, .53, .70, .79, .86, .93, 1.0 })
        {
            // These calls change the live transforms; the closing `ApplyPose(0)` puts the scene
            // back at its start pose.
            ApplyPose(pose);
            var bounds = _hardware.Bounds;
            if (bounds.IsEmpty) continue;
            // Tests all eight corners of the bounding box against the view frustum.
            foreach (double x in new[] { bounds.X, bounds.X + bounds.SizeX })
            foreach (double y in new[] { bounds.Y, bounds.Y + bounds.SizeY })
            foreach (double z in new[] { bounds.Z, bounds.Z + bounds.SizeZ })
            {
                var delta = new Point3D(x, y, z) - Camera;
                double depth = Vector3D.DotProduct(delta, forward);
                // Corners at or behind the camera plane cannot be framed by widening the angle, so
                // they are skipped.
                if (depth <= 0) continue;
                // The horizontal field of view is what gets solved, so vertical extents are scaled
                // up by the aspect ratio. Example: offsets 2 right and 1 up at aspect 1.5 give
                // max(2, 1.5) = 2.
                double bound = Math.Max(Math.Abs(Vector3D.DotProduct(delta, right)),
                    aspect * Math.Abs(Vector3D.DotProduct(delta, up)));
                // Adds a 6% margin. Example: bound 2 at depth 8 gives 0.265, below tan(0.375) ≈
                // 0.393, so the minimum angle stays.
                tangent = Math.Max(tangent, 1.06 * bound / depth);
            }
        }
        ApplyPose(0);
        // Turns the half-angle tangent into a full angle in degrees. Example: tangent 0.5 gives 2
        // × 26.57 ≈ 53.1 degrees, used as WPF's horizontal field of view.
        double apparent = 360.0 * Math.Atan(tangent) / Math.PI;
        return new PerspectiveCamera(Camera, forward, up, apparent);
    }

    private void ApplyPose(double p)
    {
        // `VaultInsertion` holds the per-platform motion curve; this method only copies its values
        // onto the transforms.
        var point = VaultInsertion.At(_profile, p);
        _insert.OffsetX = point.X;
        _insert.OffsetY = point.Y;
        _insert.OffsetZ = point.Z;
        if (_lid is not null) _lid.Angle = point.LidAngle;
        if (_tray is not null) _tray.OffsetZ = point.TrayZ;
        // Only the handhelds that load from the back turn around.
        if (_profile.Console is VaultConsoleKind.Gb or VaultConsoleKind.Gbc
            or VaultConsoleKind.Gba or VaultConsoleKind.Ds or VaultConsoleKind.ThreeDs
            or VaultConsoleKind.Psp)
        {
            // Turn snaps onto the screen in the last part of the travel.
            double t = Math.Clamp((p - .72) / .28, 0, 1);
            // Smoothstep from 0 to 180 degrees. Up to p 0.72 the angle is 0; at p 0.86, t is 0.5,
            // so 180 × 0.25 × 2 = 90; at p 1.0 it is 180.
            _turn.Angle = 180 * t * t * (3 - 2 * t);
        }
    }

    public void Update(double p)
    {
        ApplyPose(p);
        // Switches the screen on only once, the first time the pose passes 0.86.
        if (p > .86 && !_screenOn) { _screenOn = true; RefreshScreen(); }
    }

    public void UpdateScreenArt(ImageSource? image)
    {
        // The same image object needs no new brush; a different one is stored even while the
        // screen is off, so it shows when the screen lights.
        if (ReferenceEquals(_screenArt, image)) return;
        _screenArt = image;
        if (_screenOn) RefreshScreen();
    }

    /// <summary>
    /// A new brush each time replaces the one on the shared screen material; Uniform stretch keeps
    /// the art's aspect ratio inside the quad.
    /// </summary>
    private void RefreshScreen()
        => _screen.Brush = _screenArt is null
            ? new SolidColorBrush(Color.FromRgb(40, 68, 105))
            : new ImageBrush(_screenArt) { Stretch = Stretch.Uniform };
}
