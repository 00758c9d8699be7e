namespace Quarovex.Core.Install;

public static class BootVersionCheck
{
    /// <summary>
    /// <paramref name="onDrive"/> is the boot version that layout.json on the drive says.
    /// </summary>
    public static BootVersionState Compare(string onDrive, string inApp)
    {
        // compare as version numbers when both parse; fall back to plain text comparison otherwise
        int diff = Version.TryParse(onDrive, out var a) && Version.TryParse(inApp, out var b)
            ? a.CompareTo(b)
            : string.CompareOrdinal(onDrive, inApp);

        // A negative diff means the drive holds the older version. "1.10" against "1.9" counts as
        // newer when parsed, but older in the plain text fallback.
        return diff < 0
            ? BootVersionState.UpdateAvailable
            : diff == 0
                ? BootVersionState.UpToDate
                : BootVersionState.DriveIsNewer;
    }
}
