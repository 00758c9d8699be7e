/*
 * Backs the boot menu tab: it lists the drives from DevicesViewModel that already hold Quarovex
 * and may be targets, reads the chosen drive's current boot menu settings into the form, and
 * writes the edited settings back. The constructor loads the themes from the payload and rebuilds
 * the drive list now and after every device refresh. Choosing a drive starts an asynchronous read
 * that fills the form, and a read that returns after the choice has moved on is ignored. A picked
 * background is turned into JPEG bytes up front and held until ApplyAsync sends them to the drive
 * along with the other settings.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Quarovex.App.Services;
using Quarovex.Core;
using Quarovex.Core.Install;
using Quarovex.Core.Layout;
using Quarovex.Core.Safety;
using Quarovex.Disk;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;

namespace Quarovex.App.ViewModels;

/// <summary>The Boot menu tab – theme, background, resolution, timeout and text size of a drive's boot menu.</summary>
public sealed partial class BootMenuViewModel : ObservableObject
{
    /// <summary>
    /// Exact pixel size that ConvertBackground produces and that the background note reports.
    /// </summary>
    private const int BackgroundWidth = 1920;
    private const int BackgroundHeight = 1080;

    private readonly DevicesViewModel _devices;

    /// <summary>
    /// Set only by ChooseBackground and cleared on every drive change, so a picture picked for one
    /// drive is never written to another.
    /// </summary>
    private byte[]? _newBackgroundJpeg;

    /// <summary>Drives that already carry Quarovex and may be written to.</summary>
    public ObservableCollection<DiskItem> Drives { get; } = new();

    /// <summary>
    /// Stays empty when the payload cannot be read, which leaves SelectedTheme null and keeps
    /// ApplyCommand disabled.
    /// </summary>
    public IReadOnlyList<BootTheme> Themes { get; } = [];
    /// <summary>
    /// LoadCurrentAsync shows "auto" for any resolution read from a drive that is not in this list.
    /// </summary>
    public IReadOnlyList<string> Resolutions { get; } =
        ["auto", "highest", "3840x2160", "2560x1600", "2560x1440", "1920x1200", "1920x1080",
            "1680x1050", "1600x1200", "1600x900", "1440x900", "1366x768", "1280x1024", "1280x800",
            "1280x720", "1024x768", "800x600"];
    /// <summary>
    /// -1 seconds stands for waiting until the user chooses; a value read from the drive is matched
    /// against these seconds.
    /// </summary>
    public IReadOnlyList<TimeoutOption> Timeouts { get; } =
        [new("Wait until I choose", -1), new("Start the first entry after 10 seconds", 10),
            new("Start the first entry after 30 seconds", 30), new("Start the first entry after 60 seconds", 60)];
    /// <summary>
    /// The middle value is the Id stored on the drive and the number is the font size used by the
    /// preview mockup.
    /// </summary>
    public IReadOnlyList<TextSizeOption> TextSizes { get; } =
        [new("Normal – for screens up to 1366×768", "normal", 15),
            new("Large – for Full HD (1920×1080)", "large", 22),
            new("Extra large – for 2K / 4K screens", "xlarge", 30)];

    /// <summary>Set if the payload this app uses could not be read at all – the tab cannot work then.</summary>
    public string? PayloadError { get; }

    /// <summary>
    /// Every change starts LoadCurrentAsync through OnSelectedDriveChanged and rechecks whether
    /// Apply may run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDrive), nameof(HasNoDrive))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private DiskItem? _selectedDrive;

    /// <summary>
    /// All six preview brushes are derived from the theme, so each is recalculated when it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewDesktop), nameof(PreviewTitle), nameof(PreviewAccent),
        nameof(PreviewItem), nameof(PreviewSelected), nameof(PreviewSelect))]
    private BootTheme? _selectedTheme;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewImage))]
    private bool _useBackground;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewImage))]
    private ImageSource? _backgroundImage;

    [ObservableProperty]
    private string _backgroundNote = "No picture chosen.";

    [ObservableProperty] private string _selectedResolution = "auto";
    [ObservableProperty] private bool _virtualCd;
    [ObservableProperty] private TimeoutOption _selectedTimeout;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewFontSize), nameof(PreviewTitleSize))]
    private TextSizeOption _selectedTextSize;

    [ObservableProperty] private string _driveNote = "";

    /// <summary>
    /// Disables Apply while a write is running, so a second click cannot start a second write.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _isBusy;

    [ObservableProperty] private string _status = "";

    /// <summary>
    /// Timeout and text size get defaults before the payload is read, so they are set even when
    /// loading fails.
    /// </summary>
    public BootMenuViewModel(DevicesViewModel devices)
    {
        _devices = devices;
        _selectedTimeout = Timeouts[0];
        _selectedTextSize = TextSizes[0];

        try
        {
            Themes = BootMenu.Themes(BootPayload.Load(PayloadSource.Directory()));
            _selectedTheme = Themes.FirstOrDefault();
        }
        catch (InstallException e)
        {
            // Only InstallException is turned into PayloadError; any other exception from loading
            // the payload leaves the constructor.
            PayloadError = e.Message;
        }

        devices.Refreshed += (_, _) => RebuildDrives();
        RebuildDrives();
    }

    /// <summary>Whether the app runs as administrator, as <see cref="DevicesViewModel"/> reports it.</summary>
    public bool IsElevated => _devices.IsElevated;

    public bool IsNotElevated => !IsElevated;

    /// <summary>The font size the menu mockup uses for the chosen text size.</summary>
    public double PreviewFontSize => SelectedTextSize.PreviewFontSize;

    /// <summary>
    /// The mockup title is a quarter larger than the text: Normal gives 15 × 1.25 = 18.75.
    /// </summary>
    public double PreviewTitleSize => SelectedTextSize.PreviewFontSize * 1.25;

    public bool HasDrive => SelectedDrive is not null;

    public bool HasNoDrive => SelectedDrive is null;

    public Brush PreviewDesktop => Brush(SelectedTheme?.Desktop);

    public Brush PreviewTitle => Brush(SelectedTheme?.Title);

    public Brush PreviewAccent => Brush(SelectedTheme?.Accent);

    public Brush PreviewItem => Brush(SelectedTheme?.Item);

    public Brush PreviewSelected => Brush(SelectedTheme?.Selected);

    public Brush PreviewSelect => Brush(SelectedTheme?.Select);

    public ImageSource? PreviewImage => UseBackground ? BackgroundImage : null;

    /// <summary>
    /// Turns a theme colour string into a brush; a missing theme or colour gives "#000000", and a
    /// string the converter rejects as malformed gives plain black.
    /// </summary>
    private static Brush Brush(string? hex)
    {
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(hex ?? "#000000")!;
        }
        catch (FormatException)
        {
            return Brushes.Black;
        }
    }

    private void RebuildDrives()
    {
        // The previous identity lets a refresh keep the same drive selected when it is still
        // listed; otherwise the first drive is taken, or null when none qualify.
        var previous = SelectedDrive?.Disk.Identity;
        // Only drives that already look like Quarovex and that the safety verdict allows as a
        // target are listed.
        var items = _devices.AllItems.Where(i => i.Disk.LooksLikeQuarovex && i.Verdict.CanBeTarget).ToList();

        // The existing collection is emptied and refilled rather than replaced, because the Drives
        // property has no setter.
        Drives.Clear();
        foreach (var item in items)
        {
            Drives.Add(item);
        }

        SelectedDrive = Drives.FirstOrDefault(d => d.Disk.Identity == previous) ?? Drives.FirstOrDefault();
    }

    /// <summary>
    /// The task is discarded; LoadCurrentAsync catches its expected drive errors itself.
    /// </summary>
    partial void OnSelectedDriveChanged(DiskItem? value) => _ = LoadCurrentAsync(value);

    private async Task LoadCurrentAsync(DiskItem? drive)
    {
        // Any picture chosen for the earlier drive is dropped here.
        _newBackgroundJpeg = null;

        if (drive is null)
        {
            DriveNote = "";
            return;
        }

        // Without elevation the form keeps whatever values it already shows.
        if (!IsElevated)
        {
            DriveNote = "Current settings of the drive are shown only when the app runs as administrator.";
            return;
        }

        try
        {
            // The read runs on a worker thread and addresses the drive by its disk number.
            var (quarovex, settings) = await Task.Run(() => DiskOperations.ReadBootMenu(drive.Disk.Number));
            // A read that ends after another drive was chosen is dropped, so it cannot fill the form.
            if (drive != SelectedDrive)
            {
                return;
            }

            DriveNote = $"Quarovex {quarovex.Info.BootVersion} is installed on this drive " +
                        $"({quarovex.Table.Style.ToString().ToUpperInvariant()}).";
            SelectedTheme = Themes.FirstOrDefault(t => t.Id == settings.ThemeId) ?? Themes.FirstOrDefault();
            SelectedResolution = Resolutions.Contains(settings.Resolution) ? settings.Resolution : "auto";
            SelectedTimeout = Timeouts.FirstOrDefault(t => t.Seconds == settings.TimeoutSeconds) ?? Timeouts[0];
            SelectedTextSize = TextSizes.FirstOrDefault(t => t.Id == settings.TextSize) ?? TextSizes[0];
            VirtualCd = settings.VirtualCd;
            UseBackground = settings.HasCustomBackground;
            // The existing picture is not loaded, so the preview stays empty while UseBackground
            // can still be true; applying then sends HasCustomBackground true with no new JPEG
            // bytes.
            BackgroundImage = null;
            BackgroundNote = settings.HasCustomBackground
                ? "The drive already has a background picture (not shown here). Choose a new one to replace it."
                : "No picture chosen.";
        }
        catch (Exception exception) when (
            exception is InstallException or DiskAccessException or IOException or
                UnauthorizedAccessException or LayoutException)
        {
            // A failure that arrives after another drive was chosen is dropped too, so it cannot
            // overwrite that drive's note.
            if (drive != SelectedDrive)
            {
                return;
            }

            DriveNote = "Could not read the drive: " + DriveErrors.Describe(exception, DriveActivity.Other);
        }
    }

    [RelayCommand]
    private void ChooseBackground()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a background picture",
            Filter = "Pictures (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Conversion runs on the calling thread; the bytes and preview are stored only when it
            // succeeds, so a failed picture leaves the earlier choice in place.
            var (jpeg, preview) = ConvertBackground(dialog.FileName);
            _newBackgroundJpeg = jpeg;
            BackgroundImage = preview;
            UseBackground = true;
            BackgroundNote =
                $"{Path.GetFileName(dialog.FileName)} – will be resized to {BackgroundWidth}x{BackgroundHeight} " +
                $"({Format.Size(jpeg.Length)}).";
        }
        catch (Exception exception) when (
            exception is IOException or NotSupportedException or FileFormatException or InstallException
                or UnauthorizedAccessException)
        {
            MessageBox.Show("This picture could not be used: " + exception.Message, "Quarovex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Loads, resizes and crops a user picture to the exact size the boot menu uses, as JPEG bytes.</summary>
    /// <remarks>
    /// The JPEG is compressed at a few qualities until it fits in 4 MiB – a detailed picture can be several
    /// megabytes at high quality.
    /// </remarks>
    public static (byte[] Jpeg, ImageSource Preview) ConvertBackground(string path)
    {
        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad reads the whole image into memory during EndInit, so the picture is fully decoded
        // before the scaling below.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(path);
        source.EndInit();

        // Scale to cover the whole screen, then crop the overflow – the menu is drawn over the picture.
        var scale = Math.Max((double)BackgroundWidth / source.PixelWidth, (double)BackgroundHeight / source.PixelHeight);
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        // Min keeps the crop rectangle inside the scaled bitmap even if scaling leaves it a pixel
        // short of the target size.
        var width = Math.Min(BackgroundWidth, scaled.PixelWidth);
        var height = Math.Min(BackgroundHeight, scaled.PixelHeight);
        var cropped = new CroppedBitmap(scaled,
            new Int32Rect((scaled.PixelWidth - width) / 2, (scaled.PixelHeight - height) / 2, width, height));

        // Qualities are tried from high to low and the first result within
        // BootMenu.MaxBackgroundBytes is returned.
        foreach (var quality in new[] { 88, 75, 60 })
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(cropped));
            using var destination = new MemoryStream();
            encoder.Save(destination);
            if (destination.Length <= BootMenu.MaxBackgroundBytes)
            {
                // Freezing makes the preview read-only and usable from threads other than the one
                // that created it.
                cropped.Freeze();
                return (destination.ToArray(), cropped);
            }
        }

        // Reached only when even quality 60 is larger than the limit; ChooseBackground shows this
        // message to the user.
        throw new InstallException(
            "The picture is too detailed to fit on the boot partition even after compression.");
    }

    private bool CanApply() => IsElevated && !IsBusy && SelectedDrive is not null && SelectedTheme is not null;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // The pattern match copies drive and theme into locals, so a selection change during the
        // write cannot change its target.
        if (SelectedDrive is not { } drive || SelectedTheme is not { } theme)
        {
            return;
        }

        // The dialog's default is No, so pressing Enter does not write to the drive.
        if (MessageBox.Show(
                $"Write these boot menu settings to {drive.Disk.FriendlyName} (disk {drive.Disk.Number})?\n\n" +
                "Only the appearance of the boot menu changes. Your ISO files are not touched.",
                "Quarovex – Boot Menu", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        var settings = new BootMenuSettings
        {
            ThemeId = theme.Id,
            HasCustomBackground = UseBackground,
            Resolution = SelectedResolution,
            TimeoutSeconds = SelectedTimeout.Seconds,
            TextSize = SelectedTextSize.Id,
            VirtualCd = VirtualCd
        };
        // Bytes go out only when the background is switched on; turning it off discards a picked
        // picture for this write.
        var jpeg = UseBackground ? _newBackgroundJpeg : null;

        IsBusy = true;
        Status = "Writing the boot menu settings …";

        try
        {
            // The payload is loaded again for each write, so an InstallException from loading is
            // reported like a write failure; every progress message is logged with the disk
            // number.
            await Task.Run(() => DiskOperations.ApplyBootMenu(
                drive.Disk, _devices.CurrentOptions, BootPayload.Load(PayloadSource.Directory()),
                settings, jpeg, message => Log.Information("[boot menu disk {Disk}] {Message}", drive.Disk.Number, message)));
            Status = $"Saved to the drive at {DateTime.Now:HH:mm:ss}. The new look appears the next time you boot from it.";
        }
        catch (Exception exception) when (
            exception is InstallException or DiskAccessException or IOException or
                UnauthorizedAccessException or LayoutException or System.Management.ManagementException)
        {
            Log.Error(exception, "Writing boot menu settings to disk {Disk} failed", drive.Disk.Number);
            Status = "Not saved: " + DriveErrors.Describe(exception, DriveActivity.Other);
        }
        finally
        {
            // Runs after success and failure alike, re-enabling Apply and then refreshing the
            // device list.
            IsBusy = false;
            await _devices.RefreshAsync();
        }
    }
}
