/*
 * Names the two phases an image copy reports: copying and verifying.
 */
namespace Quarovex.Core.Iso;

public enum CopyPhase
{
    Copying,
    Verifying
}
