namespace Melrizo.Services;

/// <summary>Catalogued Media Vault consoles and handhelds.</summary>
public enum VaultConsoleKind
{
    None,
    Switch,
    Switch2,
    Gb,
    Gbc,
    Gba,
    Ds,
    ThreeDs,
    Psp,
    Vita,
    Nes,
    Snes,
    N64,
    Genesis,
    TopCartridge,
    Ps1,
    Ps2,
    Ps3,
    Ps4,
    GameCube,
    Wii,
    WiiU,
    Saturn,
    Dreamcast,
    Tray,
    TopDisc,
    HuCard,
}

/// <summary>The visual medium a library profile renders; selects the art template.</summary>
public enum VaultMediaKind
{
    Pc,
    Disc,
    MiniDisc,
    Umd,
    SwitchCard,
    DsCard,
    ThreeDsCard,
    VitaCard,
    Gb,
    Gbc,
    Gba,
    Nes,
    Snes,
    N64,
    Genesis,
    Cartridge,
    HuCard,
    Lynx,
}
