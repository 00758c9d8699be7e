using Quarovex.Core.Devices;
using Quarovex.Core.Safety;

namespace Quarovex.Disk;

/// <summary>The disk as enumerated right before writing, and its verdict then.</summary>
public sealed record ValidatedTarget(DiskInfo Disk, SafetyVerdict Verdict);

/// <summary>
/// Checks a disk again immediately before it is written: the user confirmed a snapshot, and
/// disk numbers move when drives are plugged or removed. Pure logic over an enumerator.
/// </summary>
public static class TargetValidator
{
    /// <summary>
    /// Enumerates the disks again and returns the confirmed disk as it is now, with its verdict
    /// under <paramref name="options"/>. Throws when the disk is gone, changed or now blocked.
    /// </summary>
    public static ValidatedTarget Validate(DiskInfo confirmedByUser, IDiskEnumerator enumerator, SafetyOptions options)
    {
        DiskInfo current = enumerator.GetDisks().FirstOrDefault(d => d.Number == confirmedByUser.Number)
            ?? throw new DiskAccessException(
                $"Disk {confirmedByUser.Number} is no longer attached. Nothing was written.");

        if (current.Identity != confirmedByUser.Identity)
        {
            throw new DiskAccessException(
                $"Disk {confirmedByUser.Number} changed since you confirmed it (now {current.FriendlyName}, "
                + $"{Core.Format.Size(current.SizeBytes)}); select the drive again. Nothing was written.");
        }

        SafetyVerdict verdict = SafetyPolicy.Evaluate(current, options);
        if (!verdict.CanBeTarget)
        {
            throw new DiskAccessException(
                $"Quarovex will not write to disk {current.Number}: "
                + string.Join(" ", verdict.Findings.Where(f => f.Level == SafetyLevel.Blocked).Select(f => f.Message))
                + " Nothing was written.");
        }

        return new ValidatedTarget(current, verdict);
    }
}
