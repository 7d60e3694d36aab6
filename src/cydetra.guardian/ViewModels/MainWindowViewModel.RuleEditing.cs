/*
 * Handles rule editing for the main window: reordering conditions, actions and rules, tracking
 * unsaved edits, reading and writing the trigger configuration JSON, and refreshing command
 * enablement. Moves change the selected rule's in-memory objects. Conditions and actions get
 * 0-based SortOrder values and rules get 1-based Priority values; rule order is then written
 * through a new DbContext before the view reloads and the watcher coordinator refreshes. Dirty
 * state compares a JSON snapshot of the edited fields against a baseline from
 * CaptureSelectedRuleEditSnapshot, so the baseline must be captured after a rule's UI state is
 * loaded. Loading flags stop property handlers from writing values back while the UI is being
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Validation;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Infrastructure.Services;
using cydetra.guardian.Models;
using cydetra.guardian.Services;

namespace cydetra.guardian.ViewModels;

public sealed partial class MainWindowViewModel: ObservableObject
{
    /// <summary>
    /// Handles a drag-and-drop of one When condition onto another. It does nothing if no rule is
    /// selected, the item is dropped on itself, the rule has no When group, or either condition is
    /// not in that group. Otherwise the conditions are renumbered and the rule is saved.
    /// </summary>
    public async Task MoveWhenConditionDropAsync(RuleCondition dragged, RuleCondition target)
    {
        if (SelectedRule == null || ReferenceEquals(dragged, target))
            return;

        var whenGroup = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.When);
        if (whenGroup == null)
            return;

        var moved = MoveItemToTarget(whenGroup.Conditions, dragged, target);
        if (!moved)
            return;

        await SaveRuleDetailsAsync(false);
    }

    /// <summary>
    /// Works like the When drop handler but acts on the Except group. Both handlers rely on
    /// MoveItemToTarget for the renumbering.
    /// </summary>
    public async Task MoveExceptConditionDropAsync(RuleCondition dragged, RuleCondition target)
    {
        if (SelectedRule == null || ReferenceEquals(dragged, target))
            return;

        var exceptGroup = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.Except);
        if (exceptGroup == null)
            return;

        var moved = MoveItemToTarget(exceptGroup.Conditions, dragged, target);
        if (!moved)
            return;

        await SaveRuleDetailsAsync(false);
    }

    /// <summary>
    /// Shows a localized Yes/No warning. Only an explicit Yes returns true; any other dialog result
    /// counts as a refusal.
    /// </summary>
    private static bool Confirm(string messageKey, string titleKey)
    {
        return MessageBox.Show(
                   LocalizationHelper.GetString(messageKey),
                   LocalizationHelper.GetString(titleKey),
                   MessageBoxButton.YesNo,
                   MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Returns true without prompting when the analyzer reports no issues. Otherwise each issue
    /// becomes a "- " bullet looked up by the key RuleSanity_{Code}. When the issue has a Detail,
    /// it is formatted into that text as {0}. The warning message receives a newline as {0} and the
    /// joined bullets as {1}. Saving proceeds only on Yes.
    /// </summary>
    private bool ConfirmRuleSanityIssues(RuleDefinition rule)
    {
        var issues = RuleSanityAnalyzer.Analyze(rule, SelectedFolder);
        if (issues.Count == 0)
            return true;

        var details = issues
            .Select(issue =>
            {
                var text = LocalizationHelper.GetString($"RuleSanity_{issue.Code}");
                return string.IsNullOrWhiteSpace(issue.Detail)
                    ? $"- {text}"
                    : $"- {string.Format(text, issue.Detail)}";
            });

        var result = MessageBox.Show(
            string.Format(
                LocalizationHelper.GetString("RuleSanity_SaveWarning_Message"),
                Environment.NewLine,
                string.Join(Environment.NewLine, details)),
            LocalizationHelper.GetString("RuleSanity_SaveWarning_Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        return result == MessageBoxResult.Yes;
    }

    private async Task RefreshHistoryAsync()
    {
        // Requests at most 20 recent jobs from the journal service.
        var jobs = await _journalService.GetRecentJobsAsync(20);

        // ExecutionItems is UI-bound and this method can run off the UI thread, so clearing and
        // refilling it is marshalled to the dispatcher.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            ExecutionItems.Clear();
            foreach (var job in jobs)
                ExecutionItems.Add(job);
        });
    }

    /// <summary>
    /// Exceptions from the refresh are discarded so the caller keeps running. ConfigureAwait(false)
    /// avoids resuming on the captured context.
    /// </summary>
    private async Task RefreshHistorySafeAsync()
    {
        try
        {
            await RefreshHistoryAsync().ConfigureAwait(false);
        }
        catch
        {
            // Die Historie ist sekundär zum Hintergrundbetrieb. Ein sporadischer
            // Datenbank-Lock darf den Watcher-Thread nicht als nicht behandelte
            // Ausnahme beenden.
        }
    }
    /// <summary>
    /// The paused state only matters while the watcher runs. A stopped watcher reports Stopped
    /// whatever MonitoringPaused holds.
    /// </summary>
    public string WatcherStatusText =>
        WatcherRunning
            ? (MonitoringPaused ? LocalizationHelper.GetString("Watcher_Status_Paused") : LocalizationHelper.GetString("Watcher_Status_Running"))
            : LocalizationHelper.GetString("Watcher_Status_Stopped");

    /// <summary>
    /// Copies the coordinator's running, paused and watcher-count state into bindable properties.
    /// It then raises the summary texts, menu state and command states that depend on them.
    /// </summary>
    public void RefreshRuntimeStatus()
    {
        WatcherRunning = _watcherCoordinator.IsRunning;
        MonitoringPaused = _watcherCoordinator.IsPaused;
        ActiveWatcherCount = _watcherCoordinator.ActiveWatcherCount;

        NotifyRuntimeSummaryChanged();
        UpdateMenuState();
        RefreshCommandStates();
    }

    /// <summary>
    /// Raises change notifications for the trigger-dependent visibility flags and label, so the
    /// panels switch when the trigger type changes.
    /// </summary>
    public void NotifyTriggerUiChanged()
    {
        OnPropertyChanged(nameof(UsesIntervalTriggerSettings));
        OnPropertyChanged(nameof(UsesDailyTriggerSettings));
        OnPropertyChanged(nameof(UsesCommonTriggerItemFilters));
        OnPropertyChanged(nameof(TriggerTimeLabelText));
    }

    /// <summary>
    /// Writes the chosen trigger type into the selected rule and rebuilds its TriggerConfig from
    /// the UI fields. The dirty-state check runs even when no rule or type is selected.
    /// </summary>
    public void ApplyTriggerTypeChanged()
    {
        NotifyTriggerUiChanged();

        if (SelectedRule != null && SelectedTriggerType.HasValue)
        {
            SelectedRule.TriggerType = SelectedTriggerType.Value;
            SelectedRule.TriggerConfig = BuildTriggerConfigurationJson();
        }

        EvaluateSelectedRuleDirtyState();
    }

    /// <summary>
    /// Counts active rules in active folders whose trigger type is one of the given types. Calling
    /// it with no types returns 0.
    /// </summary>
    private int GetAutomaticRuleCount(params TriggerType[] triggerTypes)
    {
        return FolderItems
            .Where(folder => folder.IsActive)
            .SelectMany(folder => folder.Rules)
            .Count(rule => rule.IsActive && triggerTypes.Contains(rule.TriggerType));
    }

    private void NotifyRuntimeSummaryChanged()
    {
        OnPropertyChanged(nameof(WatchedFolderCountText));
        OnPropertyChanged(nameof(IntervalRuleCountText));
        OnPropertyChanged(nameof(DailyRuleCountText));
    }

    /// <summary>
    /// The flag stays set while the UI properties are assigned, so
    /// PersistTriggerConfigurationFromUi ignores the resulting change notifications. The finally
    /// block resets it even if parsing throws. Missing values fall back to 15 minutes and "08:00".
    /// </summary>
    private void LoadTriggerConfiguration()
    {
        _isLoadingTriggerConfiguration = true;
        try
        {
            var configuration = cydetra.guardian.Application.Models.TriggerConfiguration.Parse(SelectedRule?.TriggerConfig);
            TriggerIntervalMinutes = configuration.IntervalMinutes ?? 15;
            TriggerDailyTime = string.IsNullOrWhiteSpace(configuration.DailyTime) ? "08:00" : configuration.DailyTime!;
            TriggerIncludeFiles = configuration.IncludeFiles;
            TriggerIncludeDirectories = configuration.IncludeDirectories;
        }
        finally
        {
            _isLoadingTriggerConfiguration = false;
        }
    }

    /// <summary>
    /// Only the setting that belongs to the selected trigger type is written. For example, an
    /// Interval rule gets IntervalMinutes but no DailyTime. The interval is clamped to at least 1,
    /// so 0 or -5 becomes 1. A blank daily time becomes "08:00". The result is also stored on the
    /// selected rule.
    /// </summary>
    private string BuildTriggerConfigurationJson()
    {
        var configuration = new cydetra.guardian.Application.Models.TriggerConfiguration
        {
            IncludeFiles = TriggerIncludeFiles,
            IncludeDirectories = TriggerIncludeDirectories
        };

        if (SelectedTriggerType == TriggerType.Interval)
            configuration.IntervalMinutes = Math.Max(1, TriggerIntervalMinutes);

        if (SelectedTriggerType == TriggerType.TimePoint)
            configuration.DailyTime = string.IsNullOrWhiteSpace(TriggerDailyTime) ? "08:00" : TriggerDailyTime;

        var json = JsonSerializer.Serialize(configuration);
        if (SelectedRule != null)
            SelectedRule.TriggerConfig = json;

        return json;
    }

    /// <summary>
    /// Skipped during either loading phase so that filling the UI from a rule does not rewrite the
    /// rule or mark it dirty.
    /// </summary>
    private void PersistTriggerConfigurationFromUi()
    {
        if (_isLoadingTriggerConfiguration || _isLoadingRuleState || SelectedRule == null)
            return;

        BuildTriggerConfigurationJson();
        EvaluateSelectedRuleDirtyState();
    }

    /// <summary>
    /// Stores the operator chosen in the UI on the condition group with the matching role. Nothing
    /// changes when the rule has no group for that role.
    /// </summary>
    private void PersistConditionGroupOperatorFromUi(RuleGroupRole role, ConditionGroupOperator value)
    {
        if (_isLoadingRuleState || SelectedRule == null)
            return;

        var group = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == role);
        if (group == null)
            return;

        group.GroupOperator = value;
        EvaluateSelectedRuleDirtyState();
    }

    /// <summary>
    /// A rule counts as dirty when its snapshot string differs ordinally from the baseline. With no
    /// selected rule it is never dirty. The menu and commands refresh afterwards because Save and
    /// Run depend on this flag.
    /// </summary>
    public void EvaluateSelectedRuleDirtyState()
    {
        var current = CreateSelectedRuleEditSnapshot();
        HasUnsavedRuleChanges = SelectedRule != null
                                && !string.Equals(current, _selectedRuleEditSnapshot, StringComparison.Ordinal);
        OnPropertyChanged(nameof(RunSelectedRuleHintText));
        UpdateMenuState();
        RefreshCommandStates();
    }

    /// <summary>
    /// Sets the baseline that EvaluateSelectedRuleDirtyState compares against and clears the dirty
    /// flag.
    /// </summary>
    private void CaptureSelectedRuleEditSnapshot()
    {
        _selectedRuleEditSnapshot = CreateSelectedRuleEditSnapshot();
        HasUnsavedRuleChanges = false;
        OnPropertyChanged(nameof(RunSelectedRuleHintText));
    }

    /// <summary>
    /// Only these header and trigger fields take part in the comparison. Changes to conditions or
    /// actions leave the snapshot unchanged. The trigger type prefers the UI selection and falls
    /// back to the stored value.
    /// </summary>
    private string CreateSelectedRuleEditSnapshot()
    {
        if (SelectedRule == null)
            return null;

        var payload = new
        {
            name = SelectedRule.Name,
            isActive = SelectedRule.IsActive,
            stopProcessingOnMatch = SelectedRule.StopProcessingOnMatch,
            notes = SelectedRule.Notes,
            triggerType = SelectedTriggerType ?? SelectedRule.TriggerType,
            whenOperator = SelectedWhenGroupOperator,
            exceptOperator = SelectedExceptGroupOperator,
            intervalMinutes = TriggerIntervalMinutes,
            dailyTime = TriggerDailyTime,
            includeFiles = TriggerIncludeFiles,
            includeDirectories = TriggerIncludeDirectories
        };

        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Numbers the rules 1..n in their current UI order. It then loads the folder's rules from a
    /// fresh context and copies each Priority across by Id; UI rules without a database row are
    /// skipped. After saving, it reloads the view and refreshes the watchers so they use the new
    /// order.
    /// </summary>
    private async Task SaveRuleOrderAsync()
    {
        if (SelectedFolder == null)
            return;

        ResequenceRules(RuleItems);

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var dbRules = await db.RuleDefinitions
            .Where(x => x.MonitoredFolderId == SelectedFolder.Id)
            .ToListAsync();

        foreach (var uiRule in RuleItems)
        {
            var rule = dbRules.FirstOrDefault(x => x.Id == uiRule.Id);
            if (rule != null)
                rule.Priority = uiRule.Priority;
        }

        await db.SaveChangesAsync();

        OnPropertyChanged(nameof(OrderedRules));
        await LoadAsync();
        await _watcherCoordinator.RefreshAsync();
        RefreshRuntimeStatus();
    }

    /// <summary>
    /// Moves an item by a relative offset, for example -1 for up and +1 for down. Items are sorted
    /// by SortOrder first so that indexes match the displayed order. If the item is missing or the
    /// target index is out of range, it returns false and nothing changes. Example: with orders
    /// a=0, b=1, c=2, moving c by -1 gives [a, c, b], renumbered 0, 1, 2.
    /// </summary>
    private static bool MoveItem<T>(ICollection<T> source, T item, int offset)
        where T : class
    {
        // Casting to object lets the non-generic GetSortOrder serve as the key. OrderBy is stable,
        // so items with equal orders keep their collection order.
        var list = source.OfType<object>().OrderBy(GetSortOrder).Cast<T>().ToList();

        var currentIndex = list.IndexOf(item);
        if (currentIndex < 0)
            return false;

        var newIndex = currentIndex + offset;
        if (newIndex < 0 || newIndex >= list.Count)
            return false;

        list.RemoveAt(currentIndex);
        list.Insert(newIndex, item);

        ApplySortOrder(list);
        return true;
    }

    /// <summary>
    /// Works on the collection's own order rather than on SortOrder. Move raises a single
    /// collection-change notification. Priorities are renumbered only for RuleDefinition elements;
    /// for other element types OfType yields nothing.
    /// </summary>
    private static bool MoveObservableItem<T>(ObservableCollection<T> source, T item, int offset)
        where T : class
    {
        var currentIndex = source.IndexOf(item);
        if (currentIndex < 0)
            return false;

        var newIndex = currentIndex + offset;
        if (newIndex < 0 || newIndex >= source.Count)
            return false;

        source.Move(currentIndex, newIndex);
        ResequenceRules(source.OfType<RuleDefinition>());
        return true;
    }


    /// <summary>
    /// Removes the item and inserts it at the target's original index. Example: in [a, b, c, d],
    /// dropping a on c gives targetIndex 2, then [b, c, d], then [b, c, a, d], so a lands after c.
    /// Dropping d on b gives [a, d, b, c], before b. Dropping an item on itself still returns true.
    /// </summary>
    private static bool MoveItemToTarget<T>(ICollection<T> source, T item, T target)
        where T : class
    {
        var list = source.OfType<object>().OrderBy(GetSortOrder).Cast<T>().ToList();

        var currentIndex = list.IndexOf(item);
        if (currentIndex < 0)
            return false;

        var targetIndex = list.IndexOf(target);
        if (targetIndex < 0)
            return false;

        list.RemoveAt(currentIndex);

        list.Insert(targetIndex, item);

        ApplySortOrder(list);
        return true;
    }

    /// <summary>
    /// Unlike MoveItemToTarget, this returns false when the item is dropped on itself. After Move,
    /// the item sits at the target's former index.
    /// </summary>
    private static bool MoveObservableItemToTarget<T>(ObservableCollection<T> source, T item, T target)
        where T : class
    {
        var currentIndex = source.IndexOf(item);
        var targetIndex = source.IndexOf(target);

        if (currentIndex < 0 || targetIndex < 0 || currentIndex == targetIndex)
            return false;

        source.Move(currentIndex, targetIndex);
        ResequenceRules(source.OfType<RuleDefinition>());
        return true;
    }
    /// <summary>
    /// Types other than actions and conditions sort as 0, so they keep their relative order under
    /// the stable sort.
    /// </summary>
    private static int GetSortOrder(object? item)
    {
        return item switch
        {
            RuleAction action => action.SortOrder,
            RuleCondition condition => condition.SortOrder,
            _ => 0
        };
    }

    /// <summary>
    /// Rule priorities are 1-based and follow the enumeration order.
    /// </summary>
    private static void ResequenceRules(IEnumerable<RuleDefinition> rules)
    {
        var sort = 1;
        foreach (var rule in rules)
            rule.Priority = sort++;
    }

    /// <summary>
    /// Compacts the folder's stored priorities while keeping their order, for example 1, 3, 7
    /// becomes 1, 2, 3. The changes are saved at once through the given context.
    /// </summary>
    private static async Task ResequenceFolderRulesInDatabaseAsync(Guid monitoredFolderId, GuardianDbContext db)
    {
        var rules = await db.RuleDefinitions
            .Where(x => x.MonitoredFolderId == monitoredFolderId)
            .OrderBy(x => x.Priority)
            .ToListAsync();

        var sort = 1;
        foreach (var rule in rules)
            rule.Priority = sort++;

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Numbers actions and conditions from 0 in the given order. Items of other types are skipped
    /// and do not use up a number.
    /// </summary>
    private static void ApplySortOrder<T>(IEnumerable<T> ordered)
        where T : class
    {
        var sort = 0;
        foreach (var item in ordered)
        {
            switch (item)
            {
                case RuleAction action:
                    action.SortOrder = sort++;
                    break;

                case RuleCondition condition:
                    condition.SortOrder = sort++;
                    break;
            }
        }
    }

    /// <summary>
    /// A null or unknown rule has index -1, so it cannot move up.
    /// </summary>
    private bool CanMoveRuleUp(RuleDefinition? rule) => GetRuleIndex(rule) > 0;

    /// <summary>
    /// These CanExecute predicates depend only on what is selected. RefreshCommandStates must run
    /// whenever the selection changes.
    /// </summary>
    private bool CanEditFolder() => SelectedFolder != null;
    private bool CanDeleteFolder() => SelectedFolder != null;
    private bool CanAddRule() => SelectedFolder != null;
    /// <summary>
    /// Saving also requires the snapshot comparison to have found an unsaved change.
    /// </summary>
    private bool CanSaveRule() => SelectedRule != null && HasUnsavedRuleChanges;
    private bool CanDeleteRule() => SelectedRule != null;
    private bool CanAddCondition() => SelectedRule != null;
    private bool CanAddExceptCondition() => SelectedRule != null;
    private bool CanEditWhenCondition() => SelectedRule != null && SelectedWhenCondition != null;
    private bool CanDeleteWhenCondition() => SelectedRule != null && SelectedWhenCondition != null;
    private bool CanEditExceptCondition() => SelectedRule != null && SelectedExceptCondition != null;
    private bool CanDeleteExceptCondition() => SelectedRule != null && SelectedExceptCondition != null;
    private bool CanAddAction() => SelectedRule != null;
    private bool CanEditAction() => SelectedRule != null && SelectedAction != null;
    private bool CanDeleteAction() => SelectedRule != null && SelectedAction != null;

    /// <summary>
    /// The rule must be in the list and must not be the last one.
    /// </summary>
    private bool CanMoveRuleDown(RuleDefinition? rule)
    {
        var index = GetRuleIndex(rule);
        return index >= 0 && index < OrderedRules.Count - 1;
    }

    /// <summary>
    /// The When and Except checks read the bound condition lists, so they follow the displayed
    /// order.
    /// </summary>
    private bool CanMoveWhenConditionUp(RuleCondition? condition) => GetConditionIndex(WhenConditions, condition) > 0;

    private bool CanMoveWhenConditionDown(RuleCondition? condition)
    {
        var index = GetConditionIndex(WhenConditions, condition);
        return index >= 0 && index < WhenConditions.Count - 1;
    }

    private bool CanMoveExceptConditionUp(RuleCondition? condition) => GetConditionIndex(ExceptConditions, condition) > 0;

    private bool CanMoveExceptConditionDown(RuleCondition? condition)
    {
        var index = GetConditionIndex(ExceptConditions, condition);
        return index >= 0 && index < ExceptConditions.Count - 1;
    }

    /// <summary>
    /// Uses OrderedActions, the displayed order.
    /// </summary>
    private bool CanMoveActionUp(RuleAction? action) => GetActionIndex(action) > 0;

    private bool CanMoveActionDown(RuleAction? action)
    {
        var index = GetActionIndex(action);
        return index >= 0 && index < OrderedActions.Count - 1;
    }

    /// <summary>
    /// A rule can be started by hand only when no run is active, the rule is saved and active, a
    /// folder is selected, and its trigger type allows manual start.
    /// </summary>
    private bool CanRunSelectedRule()
    {
        return !IsExecutionRunning
               && !HasUnsavedRuleChanges
               && SelectedFolder != null
               && SelectedRule != null
               && SelectedRule.IsActive
               && CanTriggerBeStartedManually(SelectedRule.TriggerType);
    }

    /// <summary>
    /// Starting a general run is blocked only while another run is active.
    /// </summary>
    private bool CanRunNow() => !IsExecutionRunning;

    /// <summary>
    /// Interval rules cannot be started manually; manual and time-point rules can.
    /// </summary>
    private static bool CanTriggerBeStartedManually(TriggerType triggerType)
        => triggerType == TriggerType.Manual || triggerType == TriggerType.TimePoint;


    /// <summary>
    /// The list is copied so IndexOf can give the rule's position in the displayed order. A null
    /// rule returns -1.
    /// </summary>
    private int GetRuleIndex(RuleDefinition? rule)
    {
        if (rule == null)
            return -1;

        return OrderedRules.ToList().IndexOf(rule);
    }

    private int GetActionIndex(RuleAction? action)
    {
        if (action == null)
            return -1;

        return OrderedActions.ToList().IndexOf(action);
    }

    /// <summary>
    /// Returns -1 for null, which makes every move predicate false.
    /// </summary>
    private static int GetConditionIndex(IReadOnlyList<RuleCondition> conditions, RuleCondition? condition)
    {
        if (condition == null)
            return -1;

        return conditions.ToList().IndexOf(condition);
    }

    /// <summary>
    /// Makes each toolkit command query its CanExecute predicate again. Call it after changes to
    /// selection, dirty state or execution state, or buttons keep their old enablement.
    /// </summary>
    private void RefreshCommandStates()
    {
        EditFolderCommand.NotifyCanExecuteChanged();
        DeleteFolderCommand.NotifyCanExecuteChanged();
        AddRuleCommand.NotifyCanExecuteChanged();
        SaveRuleCommand.NotifyCanExecuteChanged();
        DeleteRuleCommand.NotifyCanExecuteChanged();
        AddConditionCommand.NotifyCanExecuteChanged();
        AddExceptConditionCommand.NotifyCanExecuteChanged();
        EditWhenConditionCommand.NotifyCanExecuteChanged();
        DeleteWhenConditionCommand.NotifyCanExecuteChanged();
        EditExceptConditionCommand.NotifyCanExecuteChanged();
        DeleteExceptConditionCommand.NotifyCanExecuteChanged();
        AddActionCommand.NotifyCanExecuteChanged();
        EditActionCommand.NotifyCanExecuteChanged();
        DeleteActionCommand.NotifyCanExecuteChanged();
        MoveRuleUpCommand.NotifyCanExecuteChanged();
        MoveRuleDownCommand.NotifyCanExecuteChanged();
        MoveWhenConditionUpCommand.NotifyCanExecuteChanged();
        MoveWhenConditionDownCommand.NotifyCanExecuteChanged();
        MoveExceptConditionUpCommand.NotifyCanExecuteChanged();
        MoveExceptConditionDownCommand.NotifyCanExecuteChanged();
        MoveActionUpCommand.NotifyCanExecuteChanged();
        MoveActionDownCommand.NotifyCanExecuteChanged();
        RunNowCommand.NotifyCanExecuteChanged();
        RunSelectedRuleCommand.NotifyCanExecuteChanged();
        ShowRulePreviewWindowCommand.NotifyCanExecuteChanged();
        ShowRuleHistoryWindowCommand.NotifyCanExecuteChanged();

    }

    /// <summary>
    /// The event may arrive on any thread. Without an application dispatcher, only the counter is
    /// incremented. On the UI thread, the counter and indicator update at once. Otherwise the
    /// update is queued with BeginInvoke and is not awaited.
    /// </summary>
    private void OnExecutionActivityChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            ExecutionActivityVersion++;
            return;
        }

        if (dispatcher.CheckAccess())
        {
            ExecutionActivityVersion++;
            ProcessExecutionIndicatorState();
        }
        else
        {
            _ = dispatcher.BeginInvoke(new Action(() =>
            {
                ExecutionActivityVersion++;
                ProcessExecutionIndicatorState();
            }));
        }
    }

    /// <summary>
    /// The timer is stopped first so each start produces a single tick before the indicator state
    /// is processed.
    /// </summary>
    private void ExecutionIndicatorTimer_Tick(object? sender, EventArgs e)
    {
        _executionIndicatorTimer.Stop();
        ProcessExecutionIndicatorState();
    }
}
