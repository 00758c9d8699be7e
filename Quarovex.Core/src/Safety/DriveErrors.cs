namespace Quarovex.Core.Safety;

/// <summary>The drive went away while Quarovex was using it.</summary>
public sealed class DriveRemovedException : IOException
{
    /// <summary>
    /// The message is meant for the user; the inner exception is the error the drive gave.
    /// </summary>
    public DriveRemovedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Tells drive errors apart for the user: a drive that was removed, or some other failure.
/// </summary>
public static class DriveErrors
{
    // Windows error codes of a device that is no longer there: not ready, device does not exist,
    // device not functioning, no such device, media changed, no media, device not connected,
    // device removed.
    private static readonly HashSet<int> RemovedCodes = [21, 55, 31, 433, 1110, 1112, 1167, 1617];

    /// <summary>
    /// True for a <see cref="DriveRemovedException"/> and for the IO errors of a device that went
    /// away, anywhere in the chain of inner exceptions.
    /// </summary>
    public static bool LooksRemoved(Exception exception)
    {
        for (Exception? ex = exception; ex is not null; ex = ex.InnerException)
        {
            if (ex is DriveRemovedException or DriveNotFoundException)
                return true;

            // IO errors carry the Windows code either plainly or as an HRESULT of FACILITY_WIN32.
            if (ex is IOException)
            {
                int code = (ex.HResult & 0xFFFF0000) == 0x80070000 ? ex.HResult & 0xFFFF : ex.HResult;
                if (RemovedCodes.Contains(code))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// One plain sentence on what failed during <paramref name="activity"/>, saying so when the
    /// drive was removed.
    /// </summary>
    public static string Describe(Exception exception, DriveActivity activity)
    {
        string doing = activity switch
        {
            DriveActivity.Install => "installing Quarovex",
            DriveActivity.Update => "updating the boot system",
            DriveActivity.CopyIso => "copying the file",
            _ => "accessing the drive",
        };

        if (LooksRemoved(exception))
            return $"The drive was removed or stopped responding while {doing}.";

        return $"{char.ToUpperInvariant(doing[0])}{doing[1..]} failed: {exception.Message}";
    }
}
