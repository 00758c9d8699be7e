namespace Quarovex.Core.Iso;

/// <summary>Progress while adding an image: bytes copied, then bytes verified.</summary>
public readonly record struct CopyProgress(CopyPhase Phase, long BytesDone, long BytesTotal)
{
    /// <summary>
    /// A zero total gives 0 instead of dividing by zero, for example when copying an empty file.
    /// </summary>
    public double Fraction => BytesTotal > 0 ? (double)BytesDone / BytesTotal : 0;
}
