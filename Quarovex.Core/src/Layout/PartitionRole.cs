namespace Quarovex.Core.Layout;

public enum PartitionRole
{
    /// <summary>
    /// Data is first, so an unset role means the data partition.
    /// </summary>
    Data,
    Efi,
    /// <summary>GPT only: the home of grub core on a legacy BIOS.</summary>
    BiosBoot,
}
