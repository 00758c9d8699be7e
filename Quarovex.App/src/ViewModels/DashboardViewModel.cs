/*
 * Recomputes the start page's disk counts whenever the devices view model raises Refreshed, and
 * mirrors its USB items into the collection the page binds to. Each refresh reads AllItems afresh,
 * so nothing carries over between refreshes.
 */
namespace Quarovex.App.ViewModels;

using System.Collections.ObjectModel;
using Quarovex.App.Services;
using Quarovex.Core.Devices;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>What shows on the start page: a little orientation, and usually a
/// finished job.</summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly DevicesViewModel _devices;

    [ObservableProperty] private int _usbCount;
    [ObservableProperty] private int _eligibleCount;
    [ObservableProperty] private int _quarovexCount;
    [ObservableProperty] private int _blockedCount;

    public string Version { get; } =
        "Version " + (typeof(DashboardViewModel).Assembly.GetName().Version?.ToString(3) ?? "?");

    /// <summary>The USB disks to show on the dashboard.</summary>
    public ObservableCollection<DiskItem> UsbDisks { get; } = [];

    public DashboardViewModel(DevicesViewModel devices)
    {
        _devices = devices;
        // Update runs only on Refreshed, so the counts and list stay empty until the first
        // refresh.
        devices.Refreshed += (_, _) => Update();
    }

    private void Update()
    {
        var usb = _devices.AllItems.Where(i => i.Disk.Bus == BusKind.Usb).ToList();
        UsbCount = usb.Count;
        EligibleCount = usb.Count(i => i.Verdict.CanBeTarget);
        // Unlike the other counts, this one spans every bus: two eligible USB disks plus three
        // blocked internal disks give UsbCount 2 and BlockedCount 3.
        BlockedCount = _devices.AllItems.Count(i => !i.Verdict.CanBeTarget);
        QuarovexCount = usb.Count(i => i.Disk.LooksLikeQuarovex);

        // Clearing and refilling keeps the same collection instance, so the page's binding stays
        // attached.
        UsbDisks.Clear();
        foreach (var item in usb) UsbDisks.Add(item);
    }
}
