/*
 * Keeps selections, derived display text, menu state and command state in step whenever one of the
 * view model's observable properties changes. Choosing a folder rebuilds the rule list in priority
 * order and selects its first rule. That selection loads the rule's trigger and condition-group
 * operators into the editor fields. While a rule has unsaved edits, a switch to another folder or
 * rule is undone and passed to BeginPendingSelectionChange instead. Trigger and operator edits
 * call the Persist methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.ViewModels;

public sealed partial class MainWindowViewModel
{
    partial void OnSelectedFolderChanged(MonitoredFolder? value)
    {
        // The switch is held back only when it is user-driven, no prompt is already open, there
        // are unsaved edits for an active rule, and the target differs from the active folder.
        if (!_isInternalSelectionChange &&
            !_isPendingSelectionChangePrompt &&
            HasUnsavedRuleChanges &&
            _activeRuleId is not null &&
            value?.Id != _activeFolderId)
        {
            // The requested id is captured before RevertFolderSelection runs, and the pending
            // change carries no rule id.
            Guid? pendingFolderId = value?.Id;
            RevertFolderSelection();
            BeginPendingSelectionChange(pendingFolderId, null);
            return;
        }

        // The list is cleared first, so a null folder leaves no rules shown.
        RuleItems.Clear();
        OnPropertyChanged(nameof(TriggerMonitoringHintText));
        OnPropertyChanged(nameof(RunSelectedRuleHintText));

        RefreshTriggerTypes();

        if (value is null)
        {
            SelectedRule = null;
            UpdateMenuState();
            return;
        }

        // Rules are listed in ascending priority, so priorities 3, 1, 2 appear as 1, 2, 3.
        foreach (RuleDefinition rule in value.Rules
                     .OrderBy(x => x.Priority))
        {
            RuleItems.Add(rule);
        }

        OnPropertyChanged(nameof(OrderedRules));

        // Setting SelectedRule runs OnSelectedRuleChanged when the value differs, before
        // _activeFolderId is updated.
        SelectedRule = RuleItems.FirstOrDefault();
        _activeFolderId = value.Id;
        UpdateMenuState();
        RefreshCommandStates();
    }

    partial void OnSelectedRuleChanged(RuleDefinition? value)
    {
        if (!_isInternalSelectionChange &&
            !_isPendingSelectionChangePrompt &&
            HasUnsavedRuleChanges &&
            _activeRuleId is not null &&
            value?.Id != _activeRuleId)
        {
            // A rule switch keeps the current folder's id alongside the requested rule id.
            Guid? pendingFolderId = SelectedFolder?.Id;
            Guid? pendingRuleId = value?.Id;
            RevertRuleSelection();
            BeginPendingSelectionChange(pendingFolderId, pendingRuleId);
            return;
        }

        // Both loading flags are cleared in finally blocks, so they are reset even if loading
        // throws.
        _isLoadingRuleState = true;
        try
        {
            _isLoadingTriggerConfiguration = true;
            try
            {
                // A trigger type that the folder's monitoring mode does not accept shows as null,
                // and OnSelectedTriggerTypeChanged never writes a null back to the rule.
                SelectedTriggerType = value is not null &&
                                      IsTriggerCompatible(SelectedFolder?.MonitoringMode, value.TriggerType)
                    ? value.TriggerType
                    : null;
                LoadTriggerConfiguration();
            }
            finally
            {
                _isLoadingTriggerConfiguration = false;
            }

            // A rule with no When or Except group falls back to All for When and Any for Except, as
            // a new rule gets them.
            SelectedWhenGroupOperator = value?.ConditionGroups
                .FirstOrDefault(x => x.GroupRole == RuleGroupRole.When)?.GroupOperator ?? ConditionGroupOperator.All;
            SelectedExceptGroupOperator = value?.ConditionGroups
                .FirstOrDefault(x => x.GroupRole == RuleGroupRole.Except)?.GroupOperator ?? ConditionGroupOperator.Any;
        }
        finally
        {
            _isLoadingRuleState = false;
        }

        OnPropertyChanged(nameof(HasSelectedRule));
        OnPropertyChanged(nameof(WhenConditions));
        OnPropertyChanged(nameof(ExceptConditions));
        OnPropertyChanged(nameof(OrderedActions));
        OnPropertyChanged(nameof(OrderedRules));
        OnPropertyChanged(nameof(TriggerMonitoringHintText));
        // Each list's first entry is selected after the notifications above, for the newly loaded
        // rule.
        SelectedWhenCondition = WhenConditions.FirstOrDefault();
        SelectedExceptCondition = ExceptConditions.FirstOrDefault();
        SelectedAction = OrderedActions.FirstOrDefault();
        NotifyTriggerUiChanged();
        // The snapshot is taken only after every field reflects the new rule.
        CaptureSelectedRuleEditSnapshot();
        _activeRuleId = value?.Id;
        OnPropertyChanged(nameof(RunSelectedRuleHintText));
        UpdateMenuState();
        RefreshCommandStates();
    }

    /// <summary>
    /// Pausing, running state and watcher count all feed the same status text, runtime summary and
    /// menu.
    /// </summary>
    partial void OnMonitoringPausedChanged(bool value)
    {
        OnPropertyChanged(nameof(WatcherStatusText));
        NotifyRuntimeSummaryChanged();
        UpdateMenuState();
    }

    partial void OnWatcherRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(WatcherStatusText));
        NotifyRuntimeSummaryChanged();
        UpdateMenuState();
    }

    partial void OnActiveWatcherCountChanged(int value)
    {
        OnPropertyChanged(nameof(WatcherStatusText));
        NotifyRuntimeSummaryChanged();
        UpdateMenuState();
    }

    partial void OnIsExecutionRunningChanged(bool value)
    {
        RefreshCommandStates();
        UpdateMenuState();
        OnPropertyChanged(nameof(RunSelectedRuleHintText));
    }

    partial void OnHasUnsavedRuleChangesChanged(bool value)
    {
        // The run command's availability is re-queried each time the unsaved flag flips.
        RunSelectedRuleCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(SelectedRuleEditStateText));
        OnPropertyChanged(nameof(RunSelectedRuleHintText));
    }

    partial void OnSelectedTriggerTypeChanged(TriggerType? value)
    {
        // Persistence still runs when the trigger type is null, but the rule's own TriggerType is
        // left as it was.
        if (SelectedRule is not null && value is not null)
        {
            SelectedRule.TriggerType = value.Value;
        }

        PersistTriggerConfigurationFromUi();
        OnPropertyChanged(nameof(TriggerMonitoringHintText));
        NotifyTriggerUiChanged();
        OnPropertyChanged(nameof(RunSelectedRuleHintText));
    }

    partial void OnSelectedWhenGroupOperatorChanged(ConditionGroupOperator value)
    {
        PersistConditionGroupOperatorFromUi(RuleGroupRole.When, value);
    }

    partial void OnSelectedExceptGroupOperatorChanged(ConditionGroupOperator value)
    {
        PersistConditionGroupOperatorFromUi(RuleGroupRole.Except, value);
    }

    /// <summary>
    /// Interval, daily time and the file and directory switches each persist the trigger
    /// configuration on every change.
    /// </summary>
    partial void OnTriggerIntervalMinutesChanged(int value)
    {
        PersistTriggerConfigurationFromUi();
    }

    partial void OnTriggerDailyTimeChanged(string value)
    {
        PersistTriggerConfigurationFromUi();
    }

    partial void OnTriggerIncludeFilesChanged(bool value)
    {
        PersistTriggerConfigurationFromUi();
    }

    partial void OnTriggerIncludeDirectoriesChanged(bool value)
    {
        PersistTriggerConfigurationFromUi();
    }
}
