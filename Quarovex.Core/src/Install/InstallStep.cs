namespace Quarovex.Core.Install;

/// <summary>Version of the boot files on a drive Quarovex already owns, compared with this build.</summary>
public enum BootVersionState
{
    /// <summary>Drive has an older Quarovex UEFI volume; install writes the new boot files.</summary>
    UpdateAvailable,
    /// <summary>Drive's Quarovex UEFI volume already has the same version.</summary>
    UpToDate,
    /// <summary>Drive's Quarovex UEFI volume is newer than this build.</summary>
    DriveIsNewer,
}

/// <summary>
/// Members are listed in the order an install performs them, ending with Done.
/// </summary>
public enum InstallStep
{
    /// <summary>Writing the partition table.</summary>
    PartitionTable,
    /// <summary>Writing the boot code.</summary>
    BootCode,
    /// <summary>Writing the boot partition.</summary>
    BootPartition,
    /// <summary>Formatting the data partition.</summary>
    DataPartition,
    /// <summary>Checking what was written.</summary>
    Verify,
    /// <summary>Finished.</summary>
    Done,
}
