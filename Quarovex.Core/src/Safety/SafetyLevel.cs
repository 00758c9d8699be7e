namespace Quarovex.Core.Safety;

/// <summary>
/// The outcome of evaluating a disk for writing.
/// </summary>
public enum SafetyLevel
{
    /// <summary>No rule fired. This is *not* a guarantee the disk is safe;
    /// it means nothing this version checks objects to it.</summary>
    Eligible,

    /// <summary>A rule that a user may deliberately accept fired.</summary>
    NeedsExtraConfirmation,

    /// <summary>A rule fired that blocks writing to the disk.</summary>
    Blocked,
}
