/*
 * Gives the main window its folder and rule commands, plus the computed texts and flags that
 * describe them. Each command that writes data opens its own short-lived database context and
 * saves. Most then call LoadAsync, then refresh the watcher coordinator and the runtime status.
 * LoadAsync builds a snapshot away from the UI thread, applies it on the dispatcher, and puts back
 * the earlier folder and rule selection where those ids still exist. The condition and ordering
 * commands change the in-memory rule graph first and then hand it to SaveRuleDetailsAsync or
 * SaveRuleOrderAsync to persist.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Models;
using cydetra.guardian.Services;

namespace cydetra.guardian.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Builds a new sorted list on every read. OrderBy is stable, so rules with equal Priority keep
    /// their RuleItems order.
    /// </summary>
    public IReadOnlyList<RuleDefinition> OrderedRules => [.. RuleItems.OrderBy(x => x.Priority)];
    public bool HasSelectedRule => SelectedRule is not null;
    public string RuleOrderHint => LocalizationHelper.GetString("Hint_RuleOrder");
    public string ActionOrderHint => LocalizationHelper.GetString("Hint_ActionOrder");
    public string ConditionCombinationLabel => LocalizationHelper.GetString("Lbl_ConditionCombination");
    public string TriggerMonitoringHintText => GuardianUiText.GetTriggerMonitoringHint(SelectedFolder?.MonitoringMode, SelectedTriggerType);
    public string TriggerTimeLabelText => LocalizationHelper.GetString("Lbl_TimePointTime");
    public string SelectedRuleEditStateText => LocalizationHelper.GetString("Hint_RuleHasUnsavedChanges");
    /// <summary>
    /// Counts only active folders. For example, three folders with one inactive put 2 into the
    /// localized format string.
    /// </summary>
    public string WatchedFolderCountText => string.Format(
        LocalizationHelper.GetString("StatusBar_WatchedFolders"),
        FolderItems.Count(x => x.IsActive));
    public string IntervalRuleCountText => string.Format(
        LocalizationHelper.GetString("StatusBar_IntervalRules"),
        GetAutomaticRuleCount(TriggerType.Interval));
    public string DailyRuleCountText => string.Format(
        LocalizationHelper.GetString("StatusBar_DailyRules"),
        GetAutomaticRuleCount(TriggerType.TimePoint));
    /// <summary>
    /// The checks run in a fixed order and the first one that applies wins. For example, a rule
    /// that is both inactive and has unsaved edits shows the save-first hint, not the inactive
    /// hint.
    /// </summary>
    public string RunSelectedRuleHintText => SelectedRule is null
        ? LocalizationHelper.GetString("Hint_RunSelectedRule_SelectRule")
        : HasUnsavedRuleChanges
            ? LocalizationHelper.GetString("Hint_RunSelectedRule_SaveFirst")
            : !SelectedRule.IsActive
                ? LocalizationHelper.GetString("Hint_RunSelectedRule_Inactive")
                : !CanTriggerBeStartedManually(SelectedRule.TriggerType)
                    ? LocalizationHelper.GetString("Hint_RunSelectedRule_ManualOnly")
                    : IsExecutionRunning
                        ? LocalizationHelper.GetString("Hint_RunSelectedRule_Busy")
                        : LocalizationHelper.GetString("Hint_RunSelectedRule_Ready");

    public bool IsFolderExecutionRunning(Guid folderId)
        => _executionActivityService.IsFolderRunning(folderId);

    /// <summary>
    /// Reads the rule id shown as active for the folder. A folder with no entry, or one whose
    /// active rule is a different rule, gives false.
    /// </summary>
    public bool IsRuleExecutionRunning(Guid folderId, Guid ruleId)
        => _displayedActiveRuleByFolder.TryGetValue(folderId, out var activeRuleId) && activeRuleId == ruleId;

    private void RefreshTriggerTypes()
    {
        // Takes the rule's stored trigger type, not the current SelectedTriggerType, so an unsaved
        // trigger choice is replaced when the list is rebuilt.
        var previousSelected = SelectedRule?.TriggerType;

        AvailableTriggerTypes.Clear();
        foreach (var type in Enum.GetValues<TriggerType>())
        {
            // A trigger type that does not fit the folder's monitoring mode is left out of the
            // list entirely rather than added in a disabled state.
            if (!IsTriggerCompatible(SelectedFolder?.MonitoringMode, type))
            {
                continue;
            }

            AvailableTriggerTypes.Add(new LocalizedOption<TriggerType>
            {
                Value = type,
                DisplayName = GuardianUiText.GetEnumText(type),
                IsEnabled = true
            });
        }

        if (SelectedRule is null)
        {
            SelectedTriggerType = null;
            return;
        }

        // The stored type is kept only if it still fits the folder. For example, an Interval rule
        // in a Watcher folder ends up with no selection, and SaveRuleAsync then keeps the stored
        // type because it falls back when the selection is null.
        SelectedTriggerType = previousSelected.HasValue && IsTriggerCompatible(SelectedFolder?.MonitoringMode, previousSelected.Value)
            ? previousSelected.Value
            : null;
    }

    /// <summary>
    /// Event-based triggers need Watcher, interval triggers need Interval, time-point triggers
    /// need Scheduled; Hybrid allows all three. Any other trigger type, and a null mode, falls to the
    /// default arm only for types not listed, so listed types are rejected when no folder is
    /// selected.
    /// </summary>
    private static bool IsTriggerCompatible(MonitoringMode? monitoringMode, TriggerType triggerType)
        => triggerType switch
        {
            TriggerType.FileCreated or TriggerType.FileChanged or TriggerType.FileRenamed
                => monitoringMode is MonitoringMode.Watcher or MonitoringMode.Hybrid,
            TriggerType.Interval
                => monitoringMode is MonitoringMode.Interval or MonitoringMode.Hybrid,
            TriggerType.TimePoint
                => monitoringMode is MonitoringMode.Scheduled or MonitoringMode.Hybrid,
            _ => true
        };

    [RelayCommand]
    public async Task LoadAsync()
    {
        var previousFolderId = SelectedFolder?.Id;
        var previousRuleId = SelectedRule?.Id;
        // ConfigureAwait(false) means the code after this may run off the UI thread. For that
        // reason every collection and property update below goes through the dispatcher.
        var snapshot = await CreateLoadSnapshotAsync(previousFolderId, previousRuleId).ConfigureAwait(false);

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            FolderItems.Clear();
            foreach (var folder in snapshot.Folders)
            {
                FolderItems.Add(folder);
            }

            // If the earlier folder no longer exists, for example after a delete, the first folder
            // is selected instead, or null when the list is empty.
            SelectedFolder = FolderItems.FirstOrDefault(x => x.Id == snapshot.SelectedFolderId) ?? FolderItems.FirstOrDefault();
            if (SelectedFolder is not null)
            {
                // The rule is looked up in RuleItems after the folder has been assigned, and falls
                // back to the first rule. No rule is restored when there are no folders.
                SelectedRule = RuleItems.FirstOrDefault(x => x.Id == snapshot.SelectedRuleId) ?? RuleItems.FirstOrDefault();
            }

            MonitoringPaused = snapshot.MonitoringPaused;
            WatcherRunning = snapshot.WatcherRunning;
            ActiveWatcherCount = snapshot.ActiveWatcherCount;
            UpdateMenuState();
            RefreshCommandStates();
            ProcessExecutionIndicatorState();
        });

        // The history refresh is started without being awaited, so LoadAsync returns without
        // waiting for it.
        _ = RefreshHistorySafeAsync();
    }

    [RelayCommand]
    public async Task AddFolderAsync()
    {
        // A null result means the dialog was cancelled, and nothing is written.
        var folder = _dialogService.ShowFolderDialog();
        if (folder is null)
        {
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        db.MonitoredFolders.Add(folder);
        await db.SaveChangesAsync();

        // The new folder is appended in memory instead of reloading, so it stays at the end of the
        // list until the next LoadAsync.
        FolderItems.Add(folder);
        SelectedFolder = folder;
        await _watcherCoordinator.RefreshAsync();
        RefreshRuntimeStatus();
    }

    [RelayCommand(CanExecute = nameof(CanEditFolder))]
    public async Task EditFolderAsync()
    {
        if (SelectedFolder is null)
        {
            return;
        }

        var edited = _dialogService.ShowFolderDialog(SelectedFolder);
        if (edited is null)
        {
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // FirstAsync throws when no row matches the selected id.
        var folder = await db.MonitoredFolders.FirstAsync(x => x.Id == SelectedFolder.Id);
        // The fields are copied one by one onto the tracked entity. A folder property that is not
        // copied here is not saved from the dialog.
        folder.DisplayName = edited.DisplayName;
        folder.PhysicalPath = edited.PhysicalPath;
        folder.SourceKind = edited.SourceKind;
        folder.IncludePattern = edited.IncludePattern;
        folder.ExcludePattern = edited.ExcludePattern;
        folder.IsActive = edited.IsActive;
        folder.IncludeSubfolders = edited.IncludeSubfolders;
        folder.MonitoringMode = edited.MonitoringMode;
        folder.Notes = edited.Notes;

        await db.SaveChangesAsync();
        // The flag stays set for the whole reload and is cleared in finally, even if LoadAsync
        // throws.
        _isInternalSelectionChange = true;
        try
        {
            await LoadAsync();
        }
        finally
        {
            _isInternalSelectionChange = false;
        }

        await _watcherCoordinator.RefreshAsync();
        RefreshRuntimeStatus();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteFolder))]
    public async Task DeleteFolderAsync()
    {
        if (SelectedFolder is null)
        {
            return;
        }

        // If the user declines, the method returns before any database work.
        if (!Confirm("Confirm_DeleteFolder_Message", "Confirm_Delete_Title"))
        {
            return;
        }

        // The id is captured in a local so the query uses the folder that was selected when the
        // user confirmed.
        var folderId = SelectedFolder.Id;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var folder = await db.MonitoredFolders.FirstOrDefaultAsync(x => x.Id == folderId);
        // If the row is already gone, nothing is removed and no reload happens.
        if (folder is not null)
        {
            db.MonitoredFolders.Remove(folder);
            await db.SaveChangesAsync();
            await LoadAsync();
            await _watcherCoordinator.RefreshAsync();
            RefreshRuntimeStatus();
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddRule))]
    public async Task AddRuleAsync()
    {
        if (SelectedFolder is null)
        {
            return;
        }

        var rule = new RuleDefinition
        {
            MonitoredFolderId = SelectedFolder.Id,
            Name = "Neue Regel",
            Priority = SelectedFolder.Rules.Any() ? SelectedFolder.Rules.Max(x => x.Priority) + 1 : 1,
            TriggerType = TriggerType.Manual,
            TriggerConfig = JsonSerializer.Serialize(new TriggerConfiguration())
        };
        // Every new rule gets one When group combined with All and one Except group combined with
        // Any. The condition commands look these groups up by role and do nothing when one is
        // missing.
        rule.ConditionGroups.Add(new RuleConditionGroup { RuleDefinitionId = rule.Id, GroupRole = RuleGroupRole.When, GroupOperator = ConditionGroupOperator.All, Name = "Wenn" });
        rule.ConditionGroups.Add(new RuleConditionGroup { RuleDefinitionId = rule.Id, GroupRole = RuleGroupRole.Except, GroupOperator = ConditionGroupOperator.Any, Name = "Ausser" });

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        db.RuleDefinitions.Add(rule);
        await db.SaveChangesAsync();

        // LoadAsync restores the rule that was selected before, so the new rule is selected by its
        // id afterwards.
        await LoadAsync();
        SelectedRule = RuleItems.FirstOrDefault(x => x.Id == rule.Id);
        await _watcherCoordinator.RefreshAsync();
        RefreshRuntimeStatus();
    }

    [RelayCommand(CanExecute = nameof(CanSaveRule))]
    public async Task SaveRuleAsync()
    {
        if (SelectedRule is null)
        {
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Loads the groups, their conditions and the actions together with the rule, so the sanity
        // check sees the whole rule and the group operator changes are tracked.
        var rule = await db.RuleDefinitions
            .Include(x => x.ConditionGroups)
                .ThenInclude(x => x.Conditions)
            .Include(x => x.Actions)
            .FirstAsync(x => x.Id == SelectedRule.Id);

        rule.Name = SelectedRule.Name;
        rule.IsActive = SelectedRule.IsActive;
        rule.Priority = SelectedRule.Priority;
        rule.StopProcessingOnMatch = SelectedRule.StopProcessingOnMatch;
        // A null trigger selection keeps the stored trigger type.
        rule.TriggerType = SelectedTriggerType ?? rule.TriggerType;
        rule.TriggerConfig = BuildTriggerConfigurationJson();
        rule.Notes = SelectedRule.Notes;

        var whenGroup = rule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.When);
        if (whenGroup is not null)
        {
            whenGroup.GroupOperator = SelectedWhenGroupOperator;
        }

        var exceptGroup = rule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.Except);
        if (exceptGroup is not null)
        {
            exceptGroup.GroupOperator = SelectedExceptGroupOperator;
        }

        // Declining returns before SaveChangesAsync, so every change made to the tracked rule
        // above is thrown away when the context is disposed.
        if (!ConfirmRuleSanityIssues(rule))
        {
            return;
        }

        await db.SaveChangesAsync();
        _isInternalSelectionChange = true;
        try
        {
            await LoadAsync();
        }
        finally
        {
            _isInternalSelectionChange = false;
        }
        await _watcherCoordinator.RefreshAsync();
        RefreshRuntimeStatus();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteRule))]
    public async Task DeleteRuleAsync()
    {
        if (SelectedRule is null)
        {
            return;
        }

        if (!Confirm("Confirm_DeleteRule_Message", "Confirm_Delete_Title"))
        {
            return;
        }

        var ruleId = SelectedRule.Id;

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var rule = await db.RuleDefinitions.FirstOrDefaultAsync(x => x.Id == ruleId);
        if (rule is not null)
        {
            db.RuleDefinitions.Remove(rule);
            await db.SaveChangesAsync();
            // Runs only after the delete has been saved, and reuses the same context to write the
            // new order of the folder's remaining rules.
            await ResequenceFolderRulesInDatabaseAsync(rule.MonitoredFolderId, db);
            await LoadAsync();
            await _watcherCoordinator.RefreshAsync();
            RefreshRuntimeStatus();
        }
    }

    [RelayCommand(CanExecute = nameof(CanMoveRuleUp))]
    public async Task MoveRuleUpAsync(RuleDefinition? rule)
    {
        if (SelectedFolder is null || rule is null)
        {
            return;
        }

        // A false result means the rule could not move in that direction, and nothing is saved. An
        // offset of -1 moves the rule up and 1 moves it down.
        if (!MoveObservableItem(RuleItems, rule, -1))
        {
            return;
        }

        await SaveRuleOrderAsync();
    }

    [RelayCommand(CanExecute = nameof(CanMoveRuleDown))]
    public async Task MoveRuleDownAsync(RuleDefinition? rule)
    {
        if (SelectedFolder is null || rule is null)
        {
            return;
        }

        if (!MoveObservableItem(RuleItems, rule, 1))
        {
            return;
        }

        await SaveRuleOrderAsync();
    }

    [RelayCommand(CanExecute = nameof(CanAddCondition))]
    public async Task AddConditionAsync()
    {
        if (SelectedRule is null)
        {
            return;
        }

        // The dialog gives null on cancel; otherwise a new condition that is not yet attached to
        // any group.
        var condition = _dialogService.ShowConditionDialog();
        if (condition is null)
        {
            return;
        }

        var whenGroup = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.When);
        if (whenGroup is null)
        {
            return;
        }

        // SortOrder is the group's count before the add, which places the condition at the end
        // with zero-based numbering. For example, a group holding two conditions gives the new one
        // 2.
        condition.RuleConditionGroupId = whenGroup.Id;
        condition.SortOrder = whenGroup.Conditions.Count;
        whenGroup.Conditions.Add(condition);
        // The condition is added to the in-memory SelectedRule graph first, and that graph is what
        // gets persisted.
        await SaveRuleDetailsAsync();
    }

    [RelayCommand(CanExecute = nameof(CanAddExceptCondition))]
    public async Task AddExceptConditionAsync()
    {
        if (SelectedRule is null)
        {
            return;
        }

        var condition = _dialogService.ShowConditionDialog();
        if (condition is null)
        {
            return;
        }

        // Same placement as for When conditions, but the condition goes into the Except group. It
        // is skipped if the rule has no Except group.
        var exceptGroup = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.Except);
        if (exceptGroup is null)
        {
            return;
        }

        condition.RuleConditionGroupId = exceptGroup.Id;
        condition.SortOrder = exceptGroup.Conditions.Count;
        exceptGroup.Conditions.Add(condition);
        await SaveRuleDetailsAsync();
    }

    [RelayCommand(CanExecute = nameof(CanEditWhenCondition))]
    public async Task EditWhenConditionAsync()
    {
        if (SelectedRule is null || SelectedWhenCondition is null)
        {
            return;
        }

        var edited = _dialogService.ShowConditionDialog(SelectedWhenCondition);
        if (edited is null)
        {
            return;
        }

        // The dialog's values are copied onto the instance already in the rule graph, so the
        // object stays in place in its group.
        CopyCondition(SelectedWhenCondition, edited);
        await SaveRuleDetailsAsync();
    }

    [RelayCommand(CanExecute = nameof(CanMoveWhenConditionUp))]
    public async Task MoveWhenConditionUpAsync(RuleCondition? condition)
    {
        if (SelectedRule is null || condition is null)
        {
            return;
        }

        var whenGroup = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.When);
        if (whenGroup is null)
        {
            return;
        }

        // Reorders the When group's conditions in memory and persists them only when the move
        // actually happened.
        if (!MoveItem(whenGroup.Conditions, condition, -1))
        {
            return;
        }

        await SaveRuleDetailsAsync();
    }
}
