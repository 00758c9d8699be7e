namespace Quarovex.Core.Iso;

/// <summary>
/// One image found in the library folder. The file is matched later by name,
/// so anything that would break that lookup is surfaced here, before boot time.
/// </summary>
public sealed record IsoFile(
    string FullPath,
    string RelativePath,   // shown to the user and matched at boot
    long SizeBytes,
    DateTime ModifiedLocal)
{
    public string FileName => Path.GetFileName(FullPath);

    /// <summary>
    /// Set when the name contains characters whose booting is untested.
    /// </summary>
    public string? NameWarning =>
        RelativePath.Any(c => c > '~')
            ? "Name contains non-English characters; booting such names is untested."
            : RelativePath.Contains(' ')
                ? "Name contains spaces; booting such names is untested."
                : null;
}
