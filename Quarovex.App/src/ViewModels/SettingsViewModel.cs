/*
 * Exposes the shared AppSettings object to the settings page. It lets enabling external fixed USB
 * disks happen only after a Yes/No warning. It listens to the settings object's own change events,
 * so a change to AllowFixedUsbDisks made anywhere refreshes this page's binding.
 */
using System.Windows;
using Quarovex.App.Services;
using Quarovex.Core.Devices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Quarovex.App.ViewModels;

/// <summary>The app's settings page.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    public SettingsViewModel(AppSettings settings)
    {
        Settings = settings;
        // The handler forwards only the AllowFixedUsbDisks change, re-raised under this view
        // model's property name. Because the settings object holds this lambda, it keeps this view
        // model referenced.
        settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettings.AllowFixedUsbDisks))
            {
                OnPropertyChanged(nameof(AllowFixedUsbDisks));
            }
        };
    }

    public AppSettings Settings { get; }

    /// <summary>The settings file, shown so users can find and reset it.</summary>
    public string SettingsPath => AppSettings.DefaultPath;

    /// <summary>Turning this on asks for a confirmation first; declining leaves it off.</summary>
    public bool AllowFixedUsbDisks
    {
        get => Settings.AllowFixedUsbDisks;
        set
        {
            // Setting the current value again does nothing, so no dialog appears.
            if (value == Settings.AllowFixedUsbDisks)
            {
                return;
            }
            // Only switching on shows the warning; switching off goes straight through. No is the
            // default result, and any answer other than Yes counts as declining.
            if (value && MessageBox.Show(
                    "External hard disks and SSDs will become selectable as Quarovex targets.\n\nThese drives often hold backups and large amounts of data. Quarovex will still ask for an extra confirmation before erasing one.\n\nEnable external hard disks / SSDs?",
                    "Quarovex – Settings", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                // The value is unchanged, but the notification makes a bound checkbox that already
                // flipped read the getter again and return to off.
                OnPropertyChanged(nameof(AllowFixedUsbDisks));
                return;
            }
            Settings.AllowFixedUsbDisks = value;
            // Reached only for switching off or after a Yes answer.
            OnPropertyChanged(nameof(AllowFixedUsbDisks));
        }
    }
}
