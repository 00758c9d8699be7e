/*
 * Supplies the About page with the program version, website text, licence and component texts, and
 * two commands that hand a web address or a legal file to the shell. The version is read once in
 * the constructor from the entry assembly's informational version. The RelayCommand attribute
 * turns OpenWebsite and OpenLegal into bindable commands. Both commands catch only the listed
 * exception types and log them. OpenWebsite also shows a message box, while OpenLegal only reports
 * a missing file.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Quarovex.App.Services;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Quarovex.App.ViewModels;

public sealed partial class AboutViewModel
{
    public const string WebsiteUrl = "https://usbboot.example";

    public string Version { get; }

    public string Website => "usbboot.example";

    public string Summary => "Quarovex is freeware. It costs nothing: you may use it for personal or commercial work, and you may share the unmodified program for free.";

    public string LicenseText =>
        "Licence: Quarovex End-User Licence Agreement (freeware). In short: free to use; you may not " +
        "sell, change or reverse engineer Quarovex, or use its name and logo for other programs. " +
        "Quarovex comes with no warranty. The parts written by others (GRUB, wimboot, efifs and the libraries below) " +
        "keep their own licences. The full texts open with the buttons below.";

    public string ComponentsText =>
        "Components used:\n" +
        "  GNU GRUB 2.12 (GPLv3+) - the boot loader\n" +
        "  wimboot 2.9.0 (GPLv2+, iPXE project) - modified, the change is in quarovex-loadfile2.patch\n" +
        "  efifs NTFS driver 1.13 (GPLv3) - used by the virtual CD\n" +
        "  GNU Unifont and DejaVu Sans fonts\n" +
        "  .NET, CommunityToolkit.Mvvm, Serilog, LTRData.DiscUtils (MIT / Apache-2.0)\n" +
        "Their licences and links to their source: usbboot.example/credits";

    public AboutViewModel()
    {
        // Falls back to "?" when there is no entry assembly or it lacks the informational version
        // attribute.
        var raw = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "?";
        // For example, "1.4.0+abc123" becomes "1.4.0". A string without '+' is kept whole.
        Version = raw.Split('+')[0]; // drop the commit hash appended by the build
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            // UseShellExecute makes the system open the address with its default handler instead
            // of treating it as an executable to run.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Any exception type other than these two propagates to the caller.
            Log.Warning(ex, "Could not open the web address");
            // The address appears in the text so the user can open it by hand.
            System.Windows.MessageBox.Show("Could not open the browser. The address is " + WebsiteUrl, "Quarovex",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Opens one of the legal documents shipped next to the program.
    /// </summary>
    [RelayCommand]
    private void OpenLegal(string? fileName)
    {
        // A command invoked without a parameter opens LICENSE.txt.
        fileName ??= "LICENSE.txt";
        try
        {
            // The folder returned by PayloadSource.ExtractLegalFiles is searched first. The
            // program's base directory is only the fallback.
            var path = Path.Combine(PayloadSource.ExtractLegalFiles(), fileName);
            if (!File.Exists(path))
                path = Path.Combine(AppContext.BaseDirectory, fileName);
            if (!File.Exists(path))
            {
                System.Windows.MessageBox.Show($"{fileName} was not found.", "Quarovex",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // Returns without starting a process when the file is in neither folder.
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Unlike OpenWebsite, a failure here is only logged and the user sees no message.
            Log.Warning(ex, "Could not open {File}", fileName);
        }
    }
}
