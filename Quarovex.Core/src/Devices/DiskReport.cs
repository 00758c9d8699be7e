/*
 * Builds the plain-text disk listing: for each disk, a header line with size, bus, partition
 * style, media kind and BitLocker state, then one indented line per partition, then the
 * SafetyPolicy verdict level and each finding's rule id and message. The options argument is
 * passed unchanged to SafetyPolicy.Evaluate for every disk.
 */
using System.Text;
using Quarovex.Core.Safety;

namespace Quarovex.Core.Devices;

/// <summary>Human-readable disk listing for the <c>list</c> command and bug reports.</summary>
public static class DiskReport
{
    public static string Create(IEnumerable<DiskInfo> disks, SafetyOptions? options = null)
    {
        var sb = new StringBuilder();
        foreach (DiskInfo d in disks)
        {
            // The verdict is computed up front but printed only after the partition lines.
            SafetyVerdict verdict = SafetyPolicy.Evaluate(d, options);
            sb.AppendLine($"Disk {d.Number}: {d.FriendlyName}"
                          + $"  [{Format.Size(d.SizeBytes)}, {d.Bus}, {d.PartitionStyle}, "
                          + $"{(d.IsRemovableMedia ? "removable" : "fixed")}, BitLocker: {d.Encryption}]"
                          + (d.IsDynamicOrPooled ? "  (dynamic/pooled)" : "")
                          + (d.LooksLikeQuarovex ? "  (Quarovex labels found)" : ""));
            foreach (PartitionInfo p in d.Partitions)
            {
                // Partitions with no drive letter show "--" so the padded column stays aligned.
                string drive = p.DriveLetter is { } c ? $"{c}:" : "--";
                sb.AppendLine($"    #{p.Number} {drive,-3} {Format.Size(p.SizeBytes),10}"
                              + $"  {p.TypeName,-24} {p.FileSystem,-6} {p.Label}"
                              + (p.IsBoot ? " [Windows]" : "")
                              + (p.IsSystem ? " [System]" : ""));
            }

            sb.AppendLine($"    => {verdict.Level}");
            foreach (SafetyFinding f in verdict.Findings)
                sb.AppendLine($"       {f.RuleId}: {f.Message}");
            // A blank line separates disks; with no disks, an empty string is returned.
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
