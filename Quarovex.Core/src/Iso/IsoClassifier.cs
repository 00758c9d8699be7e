using DiscUtils;
using DiscUtils.Iso9660;
using DiscUtils.Udf;

namespace Quarovex.Core.Iso;

/// <summary>
/// Identifies an ISO image from the files inside it, without extracting anything.
///
/// Detection relies on marker files: distributions ship predictable trees.
/// A filename alone is never trusted.
/// </summary>
public static class IsoClassifier
{
    /// <summary>Open the image and classify it.</summary>
    public static IsoClassification Classify(string isoPath)
    {
        try
        {
            using var stream = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            IsoClassification? result = null;

            if (UdfReader.Detect(stream))
            {
                using var fs = new UdfReader(stream);
                result = Classify(fs);
            }

            // UDF is tried first; an image that UDF cannot read or cannot place falls back to the
            // ISO 9660 reader with Joliet names.
            if (result is null || result.Kind == IsoKind.Unknown)
            {
                if (CDReader.Detect(stream))
                {
                    using var fs = new CDReader(stream, joliet: true);
                    result = Classify(fs);
                }
            }

            // Null here means neither reader recognised the stream, so the file is reported as not
            // an ISO at all.
            return result ?? new IsoClassification(
                IsoKind.NotAnIso, "Not a valid ISO image", BootSupport.None, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or InvalidDataException or InvalidOperationException
                                        or NotSupportedException or ArgumentException)
        {
            // Read and format errors become a NotAnIso result, so a broken file never throws out
            // of classification.
            return new IsoClassification(IsoKind.NotAnIso,
                $"Unreadable image ({ex.GetType().Name})", BootSupport.None, "");
        }
    }

    /// <summary>
    /// Every probe is wrapped so that a corrupt directory entry counts as absent instead of failing
    /// the whole classification. ISO 9660 keeps the dot of a name with no extension
    /// ("VMLINUZ.;1"), so such a name is also looked up with it.
    /// </summary>
    private static IsoClassification Classify(DiscUtils.DiscFileSystem fs)
        => Classify(path => SafeExists(fs.FileExists, path)
                            || (!Path.HasExtension(path) && SafeExists(fs.FileExists, path + ".")),
                    path => SafeExists(fs.DirectoryExists, path));

    /// <summary>
    /// Classify from marker files, given probes for whether a file or directory exists.
    /// </summary>
    public static IsoClassification Classify(Func<string, bool> fileExists, Func<string, bool> directoryExists)
    {
        // ── Windows ──────────────────────────────────────────────────────
        if (fileExists(@"sources\boot.wim"))
        {
            // Any of the three install archive forms (a single WIM, an ESD, or a split SWM) marks
            // setup media; boot.wim alone means PE.
            bool hasSetup = fileExists(@"sources\install.wim")
                         || fileExists(@"sources\install.esd")
                         || fileExists(@"sources\install.swm");
            return hasSetup
                ? new(IsoKind.WindowsSetup, "Windows Setup", BootSupport.Experimental, "wimboot + quarovex-pe")
                : new(IsoKind.WinPe, "Windows PE", BootSupport.Experimental, "wimboot");
        }

        // ── Linux ────────────────────────────────────────────────────────
        if (fileExists(@"casper\vmlinuz"))
            return new(IsoKind.UbuntuCasper, "Linux (Ubuntu family)", BootSupport.Experimental, "casper iso-scan");

        // Both the kernel and the initrd must be present, so a tree with only one of them falls
        // through to the later checks.
        if (fileExists(@"live\vmlinuz") && fileExists(@"live\initrd.img"))
            return new(IsoKind.DebianLive, "Linux (Debian live)", BootSupport.Experimental, "live-boot findiso");

        if (fileExists(@"LiveOS\squashfs.img"))
            return new(IsoKind.FedoraLive, "Linux (Fedora family)", BootSupport.None, "");

        // The order of these checks matters: the first marker that matches wins, so the Windows
        // and casper trees are tested before the generic loopback.cfg.
        if (fileExists("kernel") && (fileExists(@"system.sfs") || fileExists(@"system.img") || fileExists(@"system.efs")))
            return new(IsoKind.AndroidX86, "Android-x86 / Bliss OS", BootSupport.None, "");

        if (fileExists(@"boot\grub\loopback.cfg"))
            return new(IsoKind.LinuxLoopbackCfg, "Linux (loopback.cfg)", BootSupport.None, "");

        return new(IsoKind.Unknown, "Unknown", BootSupport.None, "");
    }

    private static bool SafeExists(Func<string, bool> probe, string path)
    {
        try { return probe(path); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        { return false; }  // a corrupt branch should not abort classification
    }
}
