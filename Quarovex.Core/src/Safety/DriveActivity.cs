namespace Quarovex.Core.Safety;

/// <summary>
/// Intent of the write being evaluated.
/// </summary>
public enum DriveActivity
{
    /// <summary>The initial Quarovex install.</summary>
    Install,

    /// <summary>Rewrite the UEFI boot volume of a drive Quarovex already owns.</summary>
    Update,

    /// <summary>A single image copied to a data partition.</summary>
    CopyIso,

    /// <summary>Any other operation.</summary>
    Other
}
