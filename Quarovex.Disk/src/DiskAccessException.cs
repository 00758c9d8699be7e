namespace Quarovex.Disk;

/// <summary>
/// Raised when a physical disk cannot be accessed as required.
/// </summary>
public sealed class DiskAccessException : Exception
{
    /// <summary>
    /// Carries only a message, with no inner exception.
    /// </summary>
    public DiskAccessException(string message) : base(message)
    {
    }
}
