using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Quarovex.Core.Layout;
using DiscUtils.Fat;

namespace Quarovex.Core.Install;

public sealed record BootTheme(
    string Id,
    string Name,
    string Desktop,
    string Title,
    string Accent,
    string Item,
    string Selected,
    string Select);

public sealed record BootMenuSettings
{
    public string ThemeId { get; init; } = "reference";
    public bool HasCustomBackground { get; init; }
    public string Resolution { get; init; } = "auto";
    public int TimeoutSeconds { get; init; } = -1;
    public string TextSize { get; init; } = "normal";
    public bool VirtualCd { get; init; } = true;
}

// The boot menu settings are kept on the EFI partition in `quarovex/settings.cfg`:
//
//   quarovex/settings.cfg
//     # Written by the Quarovex app (Boot Menu page). Change these settings there.
//     set btx_base=reference        <- the chosen theme
//     set btx_theme=reference       <- active theme (or "custom" for a background picture)
//     set btx_res=1920x1200         <- the chosen resolution: auto, highest or a mode
//     set gfxmode=1920x1200,auto    <- the modes to try, in order
//     set timeout=5                 <- seconds, at most 600; -1 waits forever
//     set btx_size=normal
//     set btx_vcd=1
public static partial class BootMenu
{
    private const string SettingsPath = @"quarovex\settings.cfg";
    private const string CustomDir = @"quarovex\themes\custom";
    public const int MaxBackgroundBytes = 4 * 1024 * 1024;

    // Modes tried in order for the "highest" resolution, before GRUB's `auto`.
    public const string HighestModes =
        "2560x1600,2560x1440,1920x1200,1920x1080," +
        "1600x1200,1680x1050,1600x900,1280x1024,1440x900,1366x768,1280x800,1280x720,1024x768";

    // Name of the theme file for a text size; "normal" uses theme.txt.
    private static string ThemeFile(string textSize) =>
        textSize == "normal" ? "theme.txt" : $"theme-{textSize}.txt";

    /// <summary>
    /// Accepts a mode of three to four digits on each side, such as 1024x768 or 2560x1600.
    /// </summary>
    [GeneratedRegex(@"^(auto|highest|\d{3,4}x\d{3,4})$")]
    private static partial Regex ResolutionPattern();

    /// <summary>
    /// Values cannot contain spaces, so a quoted value with spaces does not match and is ignored.
    /// </summary>
    [GeneratedRegex(@"^\s*set\s+(\w+)=(\S*)\s*$")]
    private static partial Regex SetLine();

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    // The text sizes the boot themes come in.
    public static readonly IReadOnlyList<string> TextSizes =
        [
            "normal", "large", "xlarge"
        ];

    // The themes listed in the boot files' themes.json.
    public static IReadOnlyList<BootTheme> Themes(BootPayload payload)
    {
        if (!payload.BootPartitionFiles.TryGetValue(
            "quarovex/themes/themes.json", out var json))
            throw new InstallException(
                "The boot files do not contain a theme list.");

        return JsonSerializer.Deserialize<List<BootTheme>>(json, Json) ?? [];
    }

    // The settings stored on the EFI partition, or the defaults when none are stored.
    public static BootMenuSettings Read(
        IBlockDevice device, LayoutPlan plan)
    {
        using var stream = new PartitionStream(device, plan.Efi, writable: false);
        using var fs = new FatFileSystem(stream);

        if (!fs.FileExists(SettingsPath)) return new BootMenuSettings();

        Dictionary<string, string> values;
        using (var reader = new StreamReader(fs.OpenFile(SettingsPath, FileMode.Open, FileAccess.Read)))
        {
            values = [];
            // Lines ending in CRLF are accepted. Lines that are not a plain `set name=value` are
            // ignored, and for a repeated name the last line wins.
            foreach (var raw in reader.ReadToEnd().Split('\n'))
            {
                var m = SetLine().Match(raw.TrimEnd('\r'));
                if (m.Success) values[m.Groups[1].Value] = m.Groups[2].Value;
            }
        }
        // Without btx_theme the theme counts as "default", which is not "custom", so no custom
        // background is reported.
        var theme = values.GetValueOrDefault("btx_theme", "default");

        // btx_res, or else the first mode of gfxmode.
        var mode = values.GetValueOrDefault("btx_res")
            ?? values.GetValueOrDefault("gfxmode", "auto").Split(',')[0];

        // Each value falls back to its default when it is missing or out of range, so a
        // hand-edited file never makes Read fail. btx_base is preferred because btx_theme holds
        // "custom" when a background picture is set.
        return new BootMenuSettings
        {
            ThemeId = values.GetValueOrDefault("btx_base", theme == "custom" ? "default" : theme),
            HasCustomBackground = theme == "custom"
                && fs.FileExists(CustomDir + @"\background.jpg"),
            Resolution = ResolutionPattern().IsMatch(mode) ? mode : "auto",
            TimeoutSeconds = int.TryParse(values.GetValueOrDefault("timeout"), out var t) && t is >= -1 and <= 600 ? t : -1,
            TextSize = TextSizes.Contains(values.GetValueOrDefault("btx_size", "normal"))
                ? values.GetValueOrDefault("btx_size", "normal")
                : "normal",
            VirtualCd = values.GetValueOrDefault("btx_vcd", "1") == "1",
        };
    }

    // Writes the chosen theme, background picture and settings to the EFI partition.
    public static void Apply(
        IBlockDevice device,
        LayoutPlan plan,
        BootPayload payload,
        BootMenuSettings settings,
        byte[]? backgroundJpeg)
    {
        var theme = Themes(payload).FirstOrDefault(t => t.Id == settings.ThemeId)
            ?? throw new InstallException($"Unknown theme \"{settings.ThemeId}\".");

        if (!ResolutionPattern().IsMatch(settings.Resolution))
            throw new InstallException($"Invalid resolution \"{settings.Resolution}\".");

        var timeout = settings.TimeoutSeconds;
        // Every value is checked before anything is written.
        if (timeout < -1 || timeout > 600)
            throw new InstallException(
                "The timeout must be between 0 and 600 seconds, or -1 to wait forever.");

        if (!TextSizes.Contains(settings.TextSize))
            throw new InstallException($"Unknown text size \"{settings.TextSize}\".");

        var themeFile = $"quarovex/themes/{theme.Id}/{ThemeFile(settings.TextSize)}";
        if (!payload.BootPartitionFiles.ContainsKey(themeFile))
            throw new InstallException(
                $"The boot files do not contain the \"{settings.TextSize}\" text size of this theme.");

        // The picture is validated before the partition is opened for writing, so a rejected
        // picture leaves the disk unchanged.
        if (settings.HasCustomBackground && backgroundJpeg is not null)
        {
            // Only the two leading JPEG marker bytes are checked. The format is not checked any
            // further.
            if (backgroundJpeg.Length < 4 || backgroundJpeg[0] != 0xFF || backgroundJpeg[1] != 0xD8)
                throw new InstallException("The background picture must be a JPEG image.");
            if (backgroundJpeg.Length > MaxBackgroundBytes)
                throw new InstallException(
                    $"The background picture is too large ({Format.Size(backgroundJpeg.Length)}); the limit is {Format.Size(MaxBackgroundBytes)}.");
        }

        using var stream = new PartitionStream(device, plan.Efi, writable: true);
        using var fs = new FatFileSystem(stream);

        if (settings.HasCustomBackground)
        {
            // When no new picture is passed, the one already stored is kept. This lets the theme
            // or text size change without choosing the picture again.
            if (backgroundJpeg is null && !fs.FileExists(CustomDir + @"\background.jpg"))
                throw new InstallException("No background picture was chosen.");

            // The custom theme is a copy of the chosen one with the picture as its desktop image.
            var themeDir = $"quarovex/themes/{theme.Id}/";
            var themeText = Encoding.UTF8.GetString(payload.BootPartitionFiles[themeFile]);
            // The image lines go right after the chosen theme's desktop-color line. If that exact
            // line is missing, nothing is replaced and the check below fails instead of writing a
            // theme with no picture.
            themeText = themeText.Replace(
                $"desktop-color: \"{theme.Desktop}\"",
                $"desktop-color: \"{theme.Desktop}\"\n" +
                "desktop-image: \"background.jpg\"\n" +
                "desktop-image-scale-method: \"crop\"\n" +
                "desktop-image-h-align: \"center\"\n" +
                "desktop-image-v-align: \"center\"");
            if (!themeText.Contains("desktop-image:"))
                throw new InstallException("The built-in theme has an unexpected format.");

            if (!fs.DirectoryExists(CustomDir))
            {
                // DiscUtils.Fat 1.0.54 leaves a new directory's cluster as it finds it, and the bytes
                // of deleted files there read as entries, so the free space is zeroed first.
                ZeroFreeSpace(fs);
                fs.CreateDirectory(CustomDir);
            }
            // The custom theme is always saved as theme.txt, whatever the text size, but its
            // content comes from the file for the chosen size.
            Write(fs, CustomDir + @"\theme.txt", Encoding.UTF8.GetBytes(themeText));
            Write(fs, CustomDir + @"\select_c.png",
                payload.BootPartitionFiles[themeDir + "select_c.png"]);
            Write(fs, CustomDir + @"\thumb_c.png",
                payload.BootPartitionFiles[themeDir + "thumb_c.png"]);
            if (backgroundJpeg is not null)
                Write(fs, CustomDir + @"\background.jpg", backgroundJpeg);
        }
        else if (fs.DirectoryExists(CustomDir))
        {
            // The files must be deleted first because a FAT directory has to be empty before it
            // can be removed.
            foreach (var leftover in fs.GetFiles(CustomDir))
                fs.DeleteFile(leftover);
            fs.DeleteDirectory(CustomDir);
        }

        // Every key is written each time, so the file fully replaces the previous settings rather
        // than merging with them.
        var cfg = new StringBuilder()
            .Append("# Written by the Quarovex app (Boot Menu page). Change these settings there.\n")
            .Append($"set btx_base={theme.Id}\n")
            .Append($"set btx_theme={(settings.HasCustomBackground ? "custom" : theme.Id)}\n")
            .Append($"set btx_res={settings.Resolution}\n")
            .Append($"set gfxmode={(settings.Resolution switch
            {
                "auto" => "auto",
                "highest" => HighestModes + ",auto",
                _ => settings.Resolution + ",auto",
            })}\n")
            .Append($"set timeout={timeout}\n")
            .Append($"set btx_size={settings.TextSize}\n")
            .Append($"set btx_vcd={(settings.VirtualCd ? 1 : 0)}\n");
        // ASCII is enough because every value has already been checked against a fixed list or
        // pattern.
        Write(fs, SettingsPath, Encoding.ASCII.GetBytes(cfg.ToString()));
    }

    private static void ZeroFreeSpace(FatFileSystem fs)
    {
        const string filler = @"quarovex\zero.tmp";
        var zeros = new byte[1024 * 1024];
        using (var file = fs.OpenFile(filler, FileMode.Create, FileAccess.Write))
        {
            // AvailableSpace counts a few clusters past the end of the volume, so the last MiB is
            // left as it is: the partition was cleared when written, and this much free space is
            // never filled.
            for (long left = fs.AvailableSpace - zeros.Length; left > 0; left -= zeros.Length)
                file.Write(zeros, 0, (int)Math.Min(zeros.Length, left));
        }
        fs.DeleteFile(filler);
    }

    private static void Write(FatFileSystem fs, string path, byte[] data)
    {
        // FileMode.Create truncates an existing file, so a shorter write leaves no old bytes
        // behind.
        using var file = fs.OpenFile(path, FileMode.Create, FileAccess.Write);
        file.Write(data);
    }
}
