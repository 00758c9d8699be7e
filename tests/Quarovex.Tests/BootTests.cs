/*
 * Exercises loading the built boot files, installing them onto 1 GiB disk image files, verifying
 * what was written, and changing the boot menu stored on the installed boot partition.
 * Images.Install is the shared path through these tests. It creates an image file, plans the
 * partitions for the chosen style, runs the installer with the lazily loaded payload and returns
 * the device still open, so the caller must dispose it. Tests that need faulty boot files build
 * them through BrokenCopy, which copies the built files into the test's temporary folder and lets
 * a callback edit the manifest or the files before BootPayload.Load reads them.
 */
using System.Text.Json.Nodes;
using Quarovex.Core.Devices;
using Quarovex.Core.Install;
using Quarovex.Core.Layout;

namespace Quarovex.Tests;

/// <summary>Installs onto disk image files with the boot files that boot/build/build-boot-files.sh made.</summary>
internal static class Images
{
    /// <summary>
    /// 1 &lt;&lt; 30 bytes is 1 GiB, or 2,097,152 sectors of 512 bytes; it has to stay a multiple
    /// of 512 because LayoutPlan.Create refuses any other size.
    /// </summary>
    public const long Size = 1L << 30;

    /// <summary>
    /// The boot files are found and checked at most once per test run and then shared by every test
    /// that reads Value. Lazy caches a failure too, so a failed load is rethrown to every later
    /// reader.
    /// </summary>
    public static readonly Lazy<BootPayload> Payload = new(() => BootPayload.Load(BootPayload.FindDirectory()));

    /// <summary>
    /// The device is returned open so the test can read it back or damage it; the caller owns it
    /// and disposes it, either with a using declaration or an explicit Dispose.
    /// </summary>
    public static (ImageFileDevice Device, LayoutPlan Plan, InstallResult Result) Install(
        TempDir dir, PartitionStyle style, List<InstallProgress>? steps = null)
    {
        var device = ImageFileDevice.Create(dir.File("disk.img"), Size);
        var plan = LayoutPlan.Create(Size, style);
        // Progress is only wired up when a list is passed in. SyncProgress appends each report on
        // the installer's own thread, so the list is complete as soon as Install returns.
        var result = Installer.Install(device, plan, Payload.Value, new ImageNtfsFormatter(),
            progress: steps is null ? null : new SyncProgress<InstallProgress>(steps.Add));
        return (device, plan, result);
    }
}

/// <summary>Reports on the caller's thread.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback directly. Progress&lt;T&gt; would instead post each report through the
    /// captured synchronization context or the thread pool, and could deliver it after the caller
    /// had moved on.
    /// </summary>
    public void Report(T value) => report(value);
}

public class BootTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder,
    /// which Dispose removes.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Built_boot_files_load_with_both_grub_images_and_the_menu()
    {
        BootPayload payload = Images.Payload.Value;

        // The boot image must be exactly one 512-byte sector.
        Assert.Equal(512, payload.BootImage.Length);
        // The core image must be larger than one sector and must fit in 2047 sectors. That is the
        // gap from LBA 1 up to the first partition at LBA 2048, which the MBR plan reserves as
        // CoreImageArea.
        Assert.InRange(payload.CoreImage.Length, 513, 2047 * 512);
        Assert.Matches(@"^\d", payload.GrubVersion);
        // These keys are relative to the boot partition, while the manifest lists the same files
        // with an esp/ prefix.
        Assert.Contains("EFI/BOOT/BOOTX64.EFI", payload.BootPartitionFiles.Keys);
        Assert.Contains("grub/grub.cfg", payload.BootPartitionFiles.Keys);
        // The built files carry exactly one theme, and its id is reference.
        Assert.Equal("reference", Assert.Single(BootMenu.Themes(payload)).Id);
        // Holds the payload between 1 byte and three quarters of the boot partition, so the rest
        // of the partition is free for the settings and theme files that BootMenu.Apply writes
        // there later.
        Assert.InRange(payload.BootPartitionBytes, 1, LayoutPlan.EfiSectors * 512 * 3 / 4);
    }

    /// <summary>A copy of the built boot files with its manifest changed.</summary>
    private string BrokenCopy(Action<JsonObject, string> breakIt)
    {
        // Every call copies into the same payload folder under this test's directory. Calling it
        // twice in one test would make File.Copy throw on the targets that already exist.
        string source = BootPayload.FindDirectory();
        string copy = _dir.File("payload");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the source root, so subfolders such as esp/grub
            // come out the same in the copy.
            string target = Path.Combine(copy, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        string manifestPath = Path.Combine(copy, "manifest.json");
        // The manifest is edited as a JSON tree and written back after the callback, so both
        // manifest edits and changes to the copied files reach Load.
        var manifest = JsonNode.Parse(File.ReadAllText(manifestPath))!.AsObject();
        breakIt(manifest, copy);
        // This write also runs when the callback has deleted manifest.json, which recreates the
        // file. For that reason the no manifest case deletes it again after BrokenCopy returns.
        File.WriteAllText(manifestPath, manifest.ToJsonString());
        return copy;
    }

    [Theory]
    [InlineData("no manifest", "manifest.json is missing")]
    [InlineData("damaged", "checksum mismatch")]
    [InlineData("no boot.img", "boot.img or core.img is missing")]
    [InlineData("no core.img", "boot.img or core.img is missing")]
    [InlineData("no loader", "UEFI loader or menu configuration is missing")]
    [InlineData("no menu", "UEFI loader or menu configuration is missing")]
    [InlineData("layout 2", "different disk layout version")]
    [InlineData("dot dot", "Invalid path")]
    public void Load_refuses_incomplete_or_damaged_boot_files(string fault, string message)
    {
        string dir = BrokenCopy((manifest, copy) =>
        {
            // files maps manifest paths to entries; files in the boot partition use the esp/
            // prefix. Load checks these entries against the copied files.
            var files = manifest["files"]!.AsObject();
            switch (fault)
            {
                case "no manifest": File.Delete(Path.Combine(copy, "manifest.json")); break;
                // Changes the copied file but leaves its manifest entry as it was, so the stored
                // checksum no longer matches.
                case "damaged": File.AppendAllText(Path.Combine(copy, "esp", "grub", "grub.cfg"), "#"); break;
                case "no boot.img": files.Remove("boot.img"); break;
                case "no core.img": files.Remove("core.img"); break;
                case "no loader": files.Remove("esp/EFI/BOOT/BOOTX64.EFI"); break;
                case "no menu": files.Remove("esp/grub/grub.cfg"); break;
                case "layout 2": manifest["layoutVersion"] = 2; break;
                // Adds an entry whose path climbs out of esp/ with "..". It reuses the entry of
                // boot.img, so only the path is wrong.
                case "dot dot": files["esp/../boot.img"] = files["boot.img"]!.DeepClone(); break;
            }
        });
        if (fault == "no manifest") File.Delete(Path.Combine(dir, "manifest.json"));

        // Every fault must surface as an InstallException whose message contains the expected
        // text, not as some other exception type.
        Assert.Contains(message, Assert.Throws<InstallException>(() => BootPayload.Load(dir)).Message);
    }

    [Theory]
    [InlineData(PartitionStyle.Mbr)]
    [InlineData(PartitionStyle.Gpt)]
    public void Install_onto_an_image_reads_back_and_verifies(PartitionStyle style)
    {
        var steps = new List<InstallProgress>();
        var (device, plan, result) = Images.Install(_dir, style, steps);
        // The image is disposed and reopened so that the checks read what actually reached the
        // file, not anything the first device object still holds.
        device.Dispose();

        using var reopened = ImageFileDevice.Open(_dir.File("disk.img"));
        ReadPartitionTable table = PartitionTableReader.Read(reopened);
        InstallResult verified = Installer.Verify(reopened, plan, Images.Payload.Value, new ImageNtfsFormatter());

        Assert.Equal(style, table.Style);
        Assert.Equal(plan.Partitions.Select(p => (p.StartLba, p.SectorCount)), table.Partitions.Select(p => (p.StartLba, p.SectorCount)));
        // The disk id that Verify reports must match the id read from the partition table.
        Assert.Equal(table.DiskId, verified.Info.DiskId);
        // The partition style is recorded as the enum name in upper case, for example MBR or GPT.
        Assert.Equal((Images.Payload.Value.BootVersion, style.ToString().ToUpperInvariant()),
            (result.Info.BootVersion, result.Info.PartitionStyle));
        // Distinct keeps first occurrences in order. Every InstallStep must therefore be reported
        // at least once, and the steps must first appear in the order the enum declares them.
        Assert.Equal(Enum.GetValues<InstallStep>(), steps.Select(s => s.Step).Distinct());
        // The last report must show the work complete, with a Fraction of 1.0.
        Assert.Equal(1.0, steps[^1].Fraction);
        // The layout info stored in the boot partition is read straight from that partition's byte
        // range and must equal what Install returned.
        Assert.Equal(result.Info, BootPartitionWriter.ReadLayoutInfo(reopened, plan.Efi.OffsetBytes, plan.Efi.SizeBytes));
    }

    [Fact]
    public void Verify_finds_damaged_boot_code()
    {
        var (device, plan, _) = Images.Install(_dir, PartitionStyle.Gpt);
        // The device from the tuple is taken over by a using declaration so it is disposed when
        // the test ends.
        using var _device = device;
        var sector = new byte[512];
        // Reads the sector 4096 bytes (eight sectors) into the BIOS boot partition, where the GPT
        // plan puts the core image, flips one bit and writes it back. That single bit must make
        // Verify fail with a message naming the core image. BiosBoot is non-null only for GPT
        // plans.
        device.Read(plan.BiosBoot!.OffsetBytes + 4096, sector);
        sector[0] ^= 1;
        device.Write(plan.BiosBoot.OffsetBytes + 4096, sector);

        Assert.Contains("GRUB core image", Assert.Throws<InstallException>(() =>
            Installer.Verify(device, plan, Images.Payload.Value, new ImageNtfsFormatter())).Message);
    }

    /// <summary>
    /// Nine bytes that BootMenu.Apply accepts as a JPEG background; the test only checks that they
    /// are stored and read back unchanged.
    /// </summary>
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];

    [Fact]
    public void Boot_menu_reads_defaults_then_what_was_applied()
    {
        var (device, plan, _) = Images.Install(_dir, PartitionStyle.Mbr);
        using var _device = device;
        BootPayload payload = Images.Payload.Value;

        // A fresh install reads back as default settings.
        Assert.Equal(new BootMenuSettings(), BootMenu.Read(device, plan));

        var chosen = new BootMenuSettings
        {
            Resolution = "1920x1080", TimeoutSeconds = 10, TextSize = "large", VirtualCd = false,
        };
        // With HasCustomBackground false and no picture, Apply writes the settings without a
        // custom theme.
        BootMenu.Apply(device, plan, payload, chosen, null);
        Assert.Equal(chosen, BootMenu.Read(device, plan));

        // A TimeoutSeconds of -1 is accepted, even though -2 is refused as outside 0 to 600 in the
        // next test. Highest is likewise accepted as a resolution.
        var custom = chosen with { HasCustomBackground = true, Resolution = "highest", TimeoutSeconds = -1 };
        BootMenu.Apply(device, plan, payload, custom, Jpeg);
        Assert.Equal(custom, BootMenu.Read(device, plan));
        var files = BootPartitionWriter.ReadUserFiles(device, plan, payload);
        Assert.Equal(Jpeg, files["quarovex/themes/custom/background.jpg"]);
        Assert.Contains("desktop-image: \"background.jpg\"",
            System.Text.Encoding.UTF8.GetString(files["quarovex/themes/custom/theme.txt"]));
        // When highest is chosen, the stored gfxmode starts with 2560x1600, and the trailing comma
        // shows that more modes follow.
        Assert.Contains("set gfxmode=2560x1600,", System.Text.Encoding.ASCII.GetString(files["quarovex/settings.cfg"]));

        // A theme change keeps the stored picture; dropping the background removes the custom theme.
        BootMenu.Apply(device, plan, payload, custom with { TextSize = "xlarge" }, null);
        Assert.True(BootMenu.Read(device, plan).HasCustomBackground);
        BootMenu.Apply(device, plan, payload, chosen, null);
        Assert.Equal(chosen, BootMenu.Read(device, plan));
        Assert.DoesNotContain("quarovex/themes/custom/background.jpg", BootPartitionWriter.ReadUserFiles(device, plan, payload).Keys);

        // Turned on and off again, the custom theme reuses the space of the deleted files.
        for (int i = 0; i < 2; i++)
        {
            BootMenu.Apply(device, plan, payload, custom, Jpeg);
            BootMenu.Apply(device, plan, payload, chosen, null);
        }
        Assert.Equal(chosen, BootMenu.Read(device, plan));
        // BootPartitionWriter.Verify fails the test by throwing if the boot partition no longer
        // checks out after the repeated writes and deletes.
        BootPartitionWriter.Verify(device, plan, payload);
    }

    [Fact]
    public void Boot_menu_apply_refuses_bad_settings_and_writes_nothing()
    {
        var (device, plan, _) = Images.Install(_dir, PartitionStyle.Gpt);
        using var _device = device;
        BootPayload payload = Images.Payload.Value;
        var ok = new BootMenuSettings();

        // Local helper: applies the settings, expects an InstallException and returns its message
        // for comparison.
        string Refusal(BootMenuSettings settings, byte[]? jpeg = null) =>
            Assert.Throws<InstallException>(() => BootMenu.Apply(device, plan, payload, settings, jpeg)).Message;

        Assert.Equal("Unknown theme \"neon\".", Refusal(ok with { ThemeId = "neon" }));
        Assert.Equal("Invalid resolution \"1920*1080\".", Refusal(ok with { Resolution = "1920*1080" }));
        Assert.Contains("between 0 and 600", Refusal(ok with { TimeoutSeconds = 601 }));
        Assert.Contains("between 0 and 600", Refusal(ok with { TimeoutSeconds = -2 }));
        Assert.Equal("Unknown text size \"huge\".", Refusal(ok with { TextSize = "huge" }));
        Assert.Contains("must be a JPEG", Refusal(ok with { HasCustomBackground = true }, [0x89, 0x50, 0x4E, 0x47]));
        // The array is one byte over the limit and begins with the accepted picture's bytes, so
        // only its size is wrong.
        var tooLarge = new byte[BootMenu.MaxBackgroundBytes + 1];
        Jpeg.CopyTo(tooLarge, 0);
        Assert.Contains("too large (4 MB", Refusal(ok with { HasCustomBackground = true }, tooLarge));
        // Asking for a custom background while passing no picture, with none stored from before,
        // is refused.
        Assert.Equal("No background picture was chosen.", Refusal(ok with { HasCustomBackground = true }));
        // After every refusal the disk still reads as defaults, which shows that no refused call
        // wrote anything.
        Assert.Equal(new BootMenuSettings(), BootMenu.Read(device, plan));
    }
}
