namespace Quarovex.App.ViewModels;

/// <summary>One entry in the navigation column.</summary>
public sealed record NavItem(string Title, string Glyph, object Page)
{
    /// <summary>
    /// List controls that fall back to ToString show the title instead of the record's full text.
    /// </summary>
    public override string ToString() => Title;
}
