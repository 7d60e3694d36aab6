/*
 * Holds an editable copy of the application settings for a settings dialog. The constructor copies
 * top-level values and the nested Cleanup values into observable properties. Nothing here writes
 * back to AppSettings, so the caller must read these properties once the dialog closes. The field
 * initializers only apply if the constructor does not overwrite them, and it overwrites every one
 * of them.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using cydetra.guardian.Domain.Models;
using cydetra.guardian.Models;
using cydetra.guardian.Helpers;

namespace cydetra.guardian.ViewModels;

public sealed partial class SettingsDialogViewModel : ObservableObject
{
    public SettingsDialogViewModel(AppSettings settings)
    {
        LanguageCode = settings.LanguageCode;
        StartWithWindows = settings.StartWithWindows;
        StartMinimizedToTray = settings.StartMinimizedToTray;
        DebounceMilliseconds = settings.DebounceMilliseconds;
        RescanIntervalMinutes = settings.RescanIntervalMinutes;
        EnableRecycleBinCleanup = settings.Cleanup.EnableRecycleBinCleanup;
        RecycleBinMaxAgeDays = settings.Cleanup.RecycleBinMaxAgeDays;
        RecycleBinMaxSizeMb = settings.Cleanup.RecycleBinMaxSizeMb;
        EnableWorkspaceCleanup = settings.Cleanup.EnableWorkspaceCleanup;
        EnableHistoryCleanup = settings.Cleanup.EnableHistoryCleanup;
        HistoryRetentionDays = settings.Cleanup.HistoryRetentionDays;
        // Offers a fixed set of six language codes. Their display names are looked up once, in the
        // language active at construction.
        Languages = new List<LanguageOption>
        {
            new() { Code = "de", DisplayName = LocalizationHelper.GetString("Language_German") },
            new() { Code = "en", DisplayName = LocalizationHelper.GetString("Language_English") },
            new() { Code = "fr", DisplayName = LocalizationHelper.GetString("Language_French") },
            new() { Code = "it", DisplayName = LocalizationHelper.GetString("Language_Italian") },
            new() { Code = "es", DisplayName = LocalizationHelper.GetString("Language_Spanish") },
            new() { Code = "pl", DisplayName = LocalizationHelper.GetString("Language_Polish") }
        };
    }

    public IReadOnlyList<LanguageOption> Languages { get; }

    /// <summary>
    /// Replaced by settings.LanguageCode. A code outside the six above has no matching entry in
    /// Languages.
    /// </summary>
    [ObservableProperty]
    private string languageCode = "de";

    [ObservableProperty]
    private bool startWithWindows;

    [ObservableProperty]
    private bool startMinimizedToTray;

    /// <summary>
    /// Measured in milliseconds.
    /// </summary>
    [ObservableProperty]
    private int debounceMilliseconds = 1200;

    /// <summary>
    /// Measured in minutes.
    /// </summary>
    [ObservableProperty]
    private int rescanIntervalMinutes = 15;

    [ObservableProperty]
    private bool enableRecycleBinCleanup = true;

    [ObservableProperty]
    private int recycleBinMaxAgeDays = 30;

    /// <summary>
    /// Measured in megabytes, so 1024 is 1 GB.
    /// </summary>
    [ObservableProperty]
    private int recycleBinMaxSizeMb = 1024;

    [ObservableProperty]
    private bool enableWorkspaceCleanup = true;

    [ObservableProperty]
    private bool enableHistoryCleanup = true;

    /// <summary>
    /// Measured in days.
    /// </summary>
    [ObservableProperty]
    private int historyRetentionDays = 30;
}
