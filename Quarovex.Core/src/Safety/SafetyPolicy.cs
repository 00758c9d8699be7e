using Quarovex.Core.Devices;

namespace Quarovex.Core.Safety;

/// <summary>Knobs for the eligibility rules.</summary>
public sealed record SafetyOptions
{
    /// <summary>Allow "fixed" USB disks (USB HDDs / SSDs, not flash drives). Off by default.</summary>
    public bool AllowFixedUsbDisks { get; init; } = false;

    /// <summary>Refuse disks whose BitLocker state is unknown.</summary>
    public bool RequireKnownEncryptionState { get; init; } = true;

    /// <summary>Allow virtual disks (VHDX) for developer testing. Never enabled in production.</summary>
    public bool AllowVirtualDisksForTesting { get; init; } = false;

    /// <summary>
    /// Defaults: 1 GiB = 1,073,741,824 bytes; 4 TiB = 4,398,046,511,104 bytes; warning above 256
    /// GiB.
    /// </summary>
    public long MinSizeBytes { get; init; } = 1024L * 1024 * 1024;      // 1 GiB
    public long MaxSizeBytes { get; init; } = 4L * 1024 * 1024 * 1024 * 1024; // 4 TiB
    public long LargeDiskWarningBytes { get; init; } = 256L * 1024 * 1024 * 1024; // 256 GiB
}

/// <summary>
/// The pure eligibility engine: every rule fires and accumulates a finding.
/// No I/O, no Windows calls.
/// </summary>
public static class SafetyPolicy
{
    /// <summary>
    /// Every rule runs even after a block, so the verdict lists all reasons at once rather than
    /// only the first.
    /// </summary>
    public static SafetyVerdict Evaluate(DiskInfo disk, SafetyOptions? options = null)
    {
        options ??= new SafetyOptions();
        var findings = new List<SafetyFinding>();

        // S1 — bus type. The enumerator excludes non-USB hard disks, but virtual
        // disks may show VDS bus type File Backed Virtual (= BusKind.Virtual).
        if (disk.Bus == BusKind.Virtual && options.AllowVirtualDisksForTesting)
        {
            // A virtual disk in test mode only warns; with the option off it falls through to the
            // non-USB block below.
            Warn("S1", "This is a virtual disk (developer test mode).");
        }
        else if (disk.Bus != BusKind.Usb)
        {
            Block("S1", $"Not a USB device (bus: {disk.Bus}). Quarovex only installs to USB drives.");
        }

        // S2 — system or boot disk (disk- and volume-level flags both count).
        if (disk.IsSystem || disk.IsBoot || disk.HostsWindowsDrive
            || disk.Partitions.Any(p => p.IsSystem || p.IsBoot))
        {
            Block("S2", "This disk contains the running Windows installation or its boot files.");
        }

        // S3 — page file.
        if (disk.HasPageFile)
        {
            Block("S3", "A Windows page file is located on this disk.");
        }

        // S4 — BitLocker.
        if (disk.Encryption == EncryptionState.Encrypted)
        {
            Warn("S4", "A volume on this disk is protected by BitLocker. Erasing it makes the encrypted data unrecoverable.");
        }
        else if (disk.Encryption == EncryptionState.Unknown && options.RequireKnownEncryptionState)
        {
            // Unknown state blocks by default; with RequireKnownEncryptionState off it adds no
            // finding at all.
            Block("S4", "The BitLocker state of this disk could not be determined (administrator rights are required).");
        }

        // S7 — dynamic disk / pooled disk.
        if (disk.IsDynamicOrPooled)
        {
            Block("S7", "This disk is a Windows dynamic disk or part of a Storage Spaces pool.");
        }

        // S5 — offline / read-only. Checked before size so an uninitialized disk
        // reads as "offline", not "too small".
        if (disk.IsOffline) Block("S5", "The disk is offline.");
        // Both checks can fire together, giving two S5 findings for the same disk.
        if (disk.IsReadOnly) Block("S5", "The disk is read-only (write-protected).");

        // S6 — size sanity (1 GiB minimum, 4 TiB maximum, >256 GiB warning).
        if (disk.SizeBytes < options.MinSizeBytes)
        {
            // The size branches are exclusive: a disk gets at most one S6 finding, and the warning
            // threshold only applies between the minimum and maximum.
            Block("S6", $"The disk is too small ({Format.Size(disk.SizeBytes)}); "
                + $"at least {Format.Size(options.MinSizeBytes)} is required.");
        }
        else if (disk.SizeBytes > options.MaxSizeBytes)
        {
            Block("S6", $"The disk is larger than {Format.Size(options.MaxSizeBytes)}; refusing as a precaution.");
        }
        else if (disk.SizeBytes > options.LargeDiskWarningBytes)
        {
            Warn("S6", $"This is a large disk ({Format.Size(disk.SizeBytes)}). Make sure it is the one you intend to erase.");
        }

        // S8 — fixed USB disks, allowed only when enabled in the options.
        if (disk.Bus == BusKind.Usb && !disk.IsRemovableMedia)
        {
            // Only USB disks reach this check; non-USB disks are already blocked by S1.
            if (options.AllowFixedUsbDisks)
                Warn("S8", "This is an external hard disk / SSD, not a flash drive.");
            else
                Block("S8", "External hard disks / SSDs are disabled. Enable them in Settings to use this disk.");
        }

        // The verdict is the most severe finding, relying on SafetyLevel ordering Blocked above
        // NeedsExtraConfirmation; with no findings the disk is Eligible.
        var level = findings.Count == 0 ? SafetyLevel.Eligible : findings.Max(f => f.Level);
        return new SafetyVerdict(level, findings);

        void Block(string rule, string message) =>
            findings.Add(new SafetyFinding(rule, SafetyLevel.Blocked, message));

        void Warn(string rule, string message) =>
            findings.Add(new SafetyFinding(rule, SafetyLevel.NeedsExtraConfirmation, message));
    }
}
