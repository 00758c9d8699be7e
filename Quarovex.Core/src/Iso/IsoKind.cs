namespace Quarovex.Core.Iso;

/// <summary>What an image is, as far as Quarovex can tell without booting it.</summary>
public enum IsoKind
{
    /// <summary>
    /// Unknown is the default, so an image not yet examined reads as Unknown rather than as any
    /// real kind.
    /// </summary>
    Unknown,

    /// <summary>Windows installation or recovery media.</summary>
    WindowsSetup,

    /// <summary>WinPE.</summary>
    WinPe,

    /// <summary>Ubuntu.</summary>
    UbuntuCasper,

    /// <summary>Debian.</summary>
    DebianLive,

    /// <summary>Fedora.</summary>
    FedoraLive,

    /// <summary>Legacy Android x86 images.</summary>
    AndroidX86,

    /// <summary>A Linux live image Quarovex has no dedicated profile for.</summary>
    LinuxLoopbackCfg,

    /// <summary>Not an ISO image.</summary>
    NotAnIso,
}

/// <summary>How far the GRUB entry Quarovex writes for an image can be trusted without seeing it boot.</summary>
public enum BootSupport
{
    /// <summary>
    /// None is first, so an unset value claims no boot support.
    /// </summary>
    None,
    Experimental
}
