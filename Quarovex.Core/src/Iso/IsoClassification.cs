/*
 * Holds an image's detected kind, display name, boot support level and handler, and maps the
 * support level to label text.
 */
namespace Quarovex.Core.Iso;

public sealed record IsoClassification(
    IsoKind Kind,
    string DisplayName,
    BootSupport Support,
    // Which boot path handles it.
    string Handler)
{
    /// <summary>
    /// Only Experimental gets its own label; every other support level, None included, reads "Not
    /// supported yet".
    /// </summary>
    public string SupportText => Support switch
    {
        BootSupport.Experimental => "Experimental",
        _ => "Not supported yet",
    };
}
