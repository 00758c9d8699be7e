namespace Quarovex.Core.Layout;

/// <summary>A violation of the layout/alignment invariants.</summary>
public sealed class LayoutException : Exception
{
    /// <summary>
    /// Thrown for inputs or plans that break layout rules, not for I/O failures.
    /// </summary>
    public LayoutException(string message) : base(message) { }
}
