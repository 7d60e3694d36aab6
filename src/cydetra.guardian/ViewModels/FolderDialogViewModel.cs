/*
 * Backs a dialog that edits one monitored-folder record. The constructor builds Result as a
 * separate object, copied from the given folder or new. The path and pattern properties mirror
 * Result fields and write edits back through generated change hooks. Mode and source kind are read
 * straight from Result, so after changing either one the view must call the matching Notify
 * method. Otherwise the help texts and mode matrix stay stale.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Models;

namespace cydetra.guardian.ViewModels;

public sealed partial class FolderDialogViewModel : ObservableObject
{
    public IReadOnlyList<LocalizedOption<MonitoringMode>> MonitoringModes { get; }
        = GuardianUiText.GetEnumOptions<MonitoringMode>(null);

    public IReadOnlyList<LocalizedOption<FolderSourceKind>> SourceKinds { get; }
        = GuardianUiText.GetEnumOptions<FolderSourceKind>(null);

    public ObservableCollection<MonitoringModeMatrixRow> MonitoringModeMatrixRows { get; } = [];

    public FolderDialogViewModel(MonitoredFolder? folder)
    {
        // Editing a new instance leaves the caller's folder untouched. This holds even if the
        // dialog is cancelled.
        Result = folder is null
            ? new MonitoredFolder()
            : new MonitoredFolder
            {
                Id = folder.Id,
                DisplayName = folder.DisplayName,
                PhysicalPath = folder.PhysicalPath,
                SourceKind = folder.SourceKind,
                IncludePattern = folder.IncludePattern,
                ExcludePattern = folder.ExcludePattern,
                IncludeSubfolders = folder.IncludeSubfolders,
                MonitoringMode = folder.MonitoringMode,
                IsActive = folder.IsActive,
                Notes = folder.Notes
            };
        PhysicalPath = Result.PhysicalPath;
        // A null pattern is shown as an empty box. The change hooks below turn a blank box back
        // into null.
        IncludePattern = Result.IncludePattern ?? string.Empty;
        ExcludePattern = Result.ExcludePattern ?? string.Empty;
        // Built once here so the current mode is marked before any change notification happens.
        RebuildMonitoringModeMatrix();
    }

    public MonitoredFolder Result { get; }

    [ObservableProperty]
    private string physicalPath = string.Empty;

    [ObservableProperty]
    private string includePattern = string.Empty;

    [ObservableProperty]
    private string excludePattern = string.Empty;

    /// <summary>
    /// True only for FilteredView. Any other source kind gives false.
    /// </summary>
    public bool UsesFilteredSource => Result.SourceKind == FolderSourceKind.FilteredView;

    public string MonitoringModeHelpText => GuardianUiText.GetMonitoringModeDescription(Result.MonitoringMode);

    public string MonitoringModeRuleHintText => GuardianUiText.GetMonitoringModeRuleHint(Result.MonitoringMode);

    public string SourceKindHelpText => GuardianUiText.GetFolderSourceDescription(Result.SourceKind);

    /// <summary>
    /// Refreshes everything derived from Result.MonitoringMode. Nothing else raises these
    /// notifications.
    /// </summary>
    public void NotifyMonitoringModeChanged()
    {
        OnPropertyChanged(nameof(MonitoringModeHelpText));
        OnPropertyChanged(nameof(MonitoringModeRuleHintText));
        RebuildMonitoringModeMatrix();
    }

    public void NotifySourceKindChanged()
    {
        // Only these two properties depend on SourceKind, so no matrix rebuild is needed.
        OnPropertyChanged(nameof(UsesFilteredSource));
        OnPropertyChanged(nameof(SourceKindHelpText));
    }

    /// <summary>
    /// Clears and refills the list with one row per MonitoringMode value. Each row is flagged as
    /// selected only when it equals Result.MonitoringMode. Clearing first stops rows from piling up
    /// on repeated calls.
    /// </summary>
    private void RebuildMonitoringModeMatrix()
    {
        MonitoringModeMatrixRows.Clear();
        foreach (var mode in Enum.GetValues<MonitoringMode>())
        {
            MonitoringModeMatrixRows.Add(new MonitoringModeMatrixRow
            {
                ModeName = GuardianUiText.GetEnumText(mode),
                TriggerSummary = GuardianUiText.GetMonitoringModeMatrixTriggerSummary(mode),
                IsSelected = mode == Result.MonitoringMode
            });
        }
    }

    partial void OnPhysicalPathChanged(string value)
    {
        // Stored as typed, with no trimming or check that the path exists.
        Result.PhysicalPath = value;
    }

    /// <summary>
    /// Whitespace-only input such as "  " becomes null, so an empty filter is stored as no pattern.
    /// </summary>
    partial void OnIncludePatternChanged(string value) => Result.IncludePattern = string.IsNullOrWhiteSpace(value) ? null : value;

    partial void OnExcludePatternChanged(string value) => Result.ExcludePattern = string.IsNullOrWhiteSpace(value) ? null : value;
}
