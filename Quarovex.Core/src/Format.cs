namespace Quarovex.Core;

/// <summary>Formatting of values for people to read.</summary>
public static class Format
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB"];

    /// <summary>
    /// A size in binary steps of 1024, e.g. "512 bytes", "1.5 GB", "300 MB"; one decimal at most,
    /// and none when the value is whole.
    /// </summary>
    public static string Size(long bytes)
    {
        if (Math.Abs(bytes) < 1024)
            return $"{bytes} bytes";

        double value = bytes;
        int unit = -1;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} {Units[unit]}";
    }
}
