namespace Quarovex.App.ViewModels;

/// <param name="PreviewFontSize">Shown on the Settings page, whose font does not follow.</param>
public sealed record TextSizeOption(string Label, string Id, double PreviewFontSize)
{
    /// <summary>
    /// ToString returns the label so a list without a template shows it.
    /// </summary>
    public override string ToString() => Label;
}
