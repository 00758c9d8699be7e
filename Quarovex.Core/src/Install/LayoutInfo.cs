/*
 * Carries an install's layout and boot versions, partition style, disk ID and install time as one
 * immutable record.
 */
namespace Quarovex.Core.Install;

/// <summary>
/// Being a positional record, two instances compare equal when all five fields match.
/// </summary>
public sealed record LayoutInfo(
    int LayoutVersion,
    string BootVersion,
    string PartitionStyle,
    string DiskId,
    string InstalledUtc);
