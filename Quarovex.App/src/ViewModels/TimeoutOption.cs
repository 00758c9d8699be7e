/*
 * Timeout choice pairing a display label with its length in seconds.
 */
namespace Quarovex.App.ViewModels;

public sealed record TimeoutOption(string Label, int Seconds)
{
    public override string ToString() => Label;
}
