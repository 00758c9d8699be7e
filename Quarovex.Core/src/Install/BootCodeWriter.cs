using System.Buffers.Binary;
using Quarovex.Core.Layout;

namespace Quarovex.Core.Install;

/// <summary>
/// Writes GRUB's boot code onto the disk: boot.img into the first sector (the MBR),
/// core.img into the reserved area right after it.
///
/// boot.img is patched with the sector where core.img starts, and its drive check is
/// replaced with no-ops. core.img's first blocklist is patched to the sector after its
/// first, where the rest of it follows.
/// </summary>
public static class BootCodeWriter
{
    /// <summary>
    /// The sector size in bytes; all offsets on the disk are sector numbers multiplied by it.
    /// </summary>
    private const int SectorSize = 512;

    /// <summary>
    /// Bytes 440 to 511 hold the disk signature, the partition table and the 0x55AA mark. Boot code
    /// never touches them.
    /// </summary>
    private const int BootCodeLength = 440;       // only what GRUB uses, not the whole sector

    // Offsets inside boot.img.
    private const int BootImgKernelSector = 92;       // where core.img starts
    private const int BootImgDriveCheck = 102;        // the drive check, patched out

    // Offsets inside core.img.
    private const int CoreImgBlocklistStart = 500;

    /// <summary>Produce both blobs ready to write, without touching a disk.</summary>
    public static (byte[] BootCode, byte[] CoreImage) Prepare(BootPayload payload, LayoutPlan plan)
    {
        (long core, long size) = plan.CoreImageArea;

        if (payload.BootImage.Length != SectorSize)
            throw new InstallException("boot.img must be exactly 512 bytes.");
        if (payload.CoreImage.Length <= SectorSize)
            throw new InstallException("core.img is too small to be valid.");

        // Pad core.img to whole sectors, so the last read GRUB issues is full.
        int sectors = (payload.CoreImage.Length + SectorSize - 1) / SectorSize;
        if (sectors > size)
            throw new InstallException(
                $"core.img ({sectors} sectors) does not fit in the space reserved for it ({size} sectors).");

        // 1. boot.img: tell it where core.img is, and skip the drive check.
        byte[] bootImg = (byte[])payload.BootImage.Clone();
        // A 64-bit little-endian sector number: the LBA where core.img starts.
        BinaryPrimitives.WriteInt64LittleEndian(bootImg.AsSpan(BootImgKernelSector), core);
        bootImg[BootImgDriveCheck] = 0x90;   // NOP
        // Byte 103 is the second byte of the two-byte drive check at offset 102.
        bootImg[103] = 0x90;                 // NOP

        // 2. core.img: the rest of it starts in the sector after its first.
        byte[] coreImg = new byte[sectors * SectorSize];
        payload.CoreImage.CopyTo(coreImg, 0);
        // The blocklist points at core + 1, because boot.img already loads the first sector of
        // core.img itself.
        BinaryPrimitives.WriteInt64LittleEndian(coreImg.AsSpan(CoreImgBlocklistStart), core + 1);

        return (bootImg.AsSpan(0, BootCodeLength).ToArray(), coreImg);
    }

    public static void Write(IBlockDevice device, BootPayload payload, LayoutPlan plan)
    {
        var (bootCode, coreImg) = Prepare(payload, plan);

        // Refuse to write without a partition table.
        byte[] sector0 = new byte[SectorSize];
        device.Read(0, sector0);
        // 0x55 0xAA at bytes 510 and 511 marks an existing MBR. Without it there is no partition
        // table to keep.
        if (sector0[510] != 0x55 || sector0[511] != 0xAA)
            throw new InstallException("Refusing to write boot code: the disk has no partition table yet.");

        // The boot code replaces only the first bytes; the partition table stays.
        bootCode.CopyTo(sector0, 0);
        // The sector is read, patched and written back whole, so the partition table bytes are
        // written back unchanged.
        device.Write(0, sector0);

        // StartLba is a sector number, so multiplying by SectorSize gives the byte offset on the device.
        device.Write(plan.CoreImageArea.StartLba * SectorSize, coreImg);
        device.Flush();
    }

    /// <summary>Read back and compare — used after writing, and useful for diagnostics.</summary>
    public static void Verify(IBlockDevice device, BootPayload payload, LayoutPlan plan)
    {
        // Prepare is rerun to rebuild the expected bytes, so Verify needs the same payload and
        // plan that Write used.
        var (bootCode, coreImg) = Prepare(payload, plan);

        byte[] sector0 = new byte[SectorSize];
        device.Read(0, sector0);
        if (!sector0.AsSpan(0, BootCodeLength).SequenceEqual(bootCode))
            throw new InstallException("Verification failed: the boot code in the first sector does not match.");

        byte[] core = new byte[coreImg.Length];
        device.Read(plan.CoreImageArea.StartLba * SectorSize, core);
        if (!core.AsSpan().SequenceEqual(coreImg))
            throw new InstallException("Verification failed: the GRUB core image on the disk does not match.");
    }
}
