/*
 * Holds the main window's commands for editing the selected rule, running rules, and opening
 * settings and other windows. Each edit command first changes the in-memory SelectedRule graph: it
 * moves, removes, adds or copies conditions of its When or Except group, or actions. It then calls
 * SaveRuleDetailsAsync, which rewrites the stored rule from that graph and refreshes the derived
 * lists, command states and the watcher. Removals are followed by resequencing, so SortOrder stays
 * a gapless 0..n-1 run, which adding an action relies on. Preview and run commands share the
 * overlay properties and go through RunBackgroundExecutionAsync, which CancelExecution can cancel
 * through the shared token source.
 */
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Dialogs;
using cydetra.guardian.Helpers;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Application.Abstractions;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace cydetra.guardian.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The condition comes from the command parameter, not from the selection. If MoveItem returns
    /// false, nothing has moved, so the save is skipped.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveWhenConditionDown))]
    public async Task MoveWhenConditionDownAsync(RuleCondition? condition)
    {
        if (SelectedRule is null || condition is null)
        {
            return;
        }

        // Only the first group with the When role is searched, so a rule without one makes this
        // command do nothing.
        var group = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.When);
        if (group is null)
        {
            return;
        }

        if (!MoveItem(group.Conditions, condition, +1))
        {
            return;
        }

        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Unlike the move commands, this works on SelectedWhenCondition and asks for confirmation
    /// before changing anything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteWhenCondition))]
    public async Task DeleteWhenConditionAsync()
    {
        if (SelectedRule is null || SelectedWhenCondition is null)
        {
            return;
        }

        if (!Confirm("Confirm_DeleteCondition_Message", "Confirm_Delete_Title"))
        {
            return;
        }

        var group = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.When);
        if (group is null)
        {
            return;
        }

        group.Conditions.Remove(SelectedWhenCondition);
        // Closes the gap left by the removal: sort orders 0,1,2 with the middle item removed
        // become 0,2 and then 0,1.
        ResequenceConditions(group.Conditions);
        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The dialog gets the selected condition and returns a separate result or null. A null result
    /// returns before any change is made.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditExceptCondition))]
    public async Task EditExceptConditionAsync()
    {
        if (SelectedRule is null || SelectedExceptCondition is null)
        {
            return;
        }

        var updated = _dialogService.ShowConditionDialog(SelectedExceptCondition);
        if (updated is null)
        {
            return;
        }

        // Copies the fields into the existing instance, so the same object stays in the group and
        // in the selection and keeps its SortOrder.
        CopyCondition(SelectedExceptCondition, updated);
        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Same flow as the When move commands, applied to the first Except group, with -1 moving the
    /// condition up.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveExceptConditionUp))]
    public async Task MoveExceptConditionUpAsync(RuleCondition? condition)
    {
        if (SelectedRule is null || condition is null)
        {
            return;
        }

        var group = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.Except);
        if (group is null)
        {
            return;
        }

        if (!MoveItem(group.Conditions, condition, -1))
        {
            return;
        }

        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Same as MoveExceptConditionUpAsync, but +1 moves the condition one place down.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveExceptConditionDown))]
    public async Task MoveExceptConditionDownAsync(RuleCondition? condition)
    {
        if (SelectedRule is null || condition is null)
        {
            return;
        }

        var group = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.Except);
        if (group is null)
        {
            return;
        }

        if (!MoveItem(group.Conditions, condition, +1))
        {
            return;
        }

        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Mirrors DeleteWhenConditionAsync for the Except group and resequences it the same way after
    /// the removal.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteExceptCondition))]
    public async Task DeleteExceptConditionAsync()
    {
        if (SelectedRule is null || SelectedExceptCondition is null)
        {
            return;
        }

        if (!Confirm("Confirm_DeleteCondition_Message", "Confirm_Delete_Title"))
        {
            return;
        }

        var group = SelectedRule.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.Except);
        if (group is null)
        {
            return;
        }

        group.Conditions.Remove(SelectedExceptCondition);
        ResequenceConditions(group.Conditions);
        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanAddAction))]
    public async Task AddActionAsync()
    {
        if (SelectedRule is null)
        {
            return;
        }

        // Passing null asks the dialog for a new action. A null result returns without adding
        // anything.
        var action = _dialogService.ShowActionDialog(null);
        if (action is null)
        {
            return;
        }

        action.RuleDefinitionId = SelectedRule.Id;
        // Uses the current count as the next sort order, which relies on orders being gapless.
        // With actions at 0,1,2 the new action gets 3 and lands last.
        action.SortOrder = SelectedRule.Actions.Count;
        SelectedRule.Actions.Add(action);
        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanEditAction))]
    public async Task EditActionAsync()
    {
        if (SelectedRule is null || SelectedAction is null)
        {
            return;
        }

        // As with conditions, the dialog result is a separate object. Only its two fields below
        // are applied, so the action's identity and position are kept.
        var updated = _dialogService.ShowActionDialog(SelectedAction);
        if (updated is null)
        {
            return;
        }

        SelectedAction.ActionType = updated.ActionType;
        SelectedAction.ConfigurationJson = updated.ConfigurationJson;
        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Moves within the rule's whole action list, since actions are not grouped like conditions.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveActionUp))]
    public async Task MoveActionUpAsync(RuleAction? action)
    {
        if (SelectedRule is null || action is null)
        {
            return;
        }

        if (!MoveItem(SelectedRule.Actions, action, -1))
        {
            return;
        }

        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Same as MoveActionUpAsync, but +1 moves the action one place down.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveActionDown))]
    public async Task MoveActionDownAsync(RuleAction? action)
    {
        if (SelectedRule is null || action is null)
        {
            return;
        }

        if (!MoveItem(SelectedRule.Actions, action, +1))
        {
            return;
        }

        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanDeleteAction))]
    public async Task DeleteActionAsync()
    {
        if (SelectedRule is null || SelectedAction is null)
        {
            return;
        }

        if (!Confirm("Confirm_DeleteAction_Message", "Confirm_Delete_Title"))
        {
            return;
        }

        SelectedRule.Actions.Remove(SelectedAction);
        // Renumbers the remaining actions so that AddActionAsync's count-based sort order still
        // appends at the end.
        ResequenceActions(SelectedRule.Actions);
        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Runs the selected rule as a dry run and shows the items it produced in the preview dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanShowRulePreviewWindow))]
    public async Task ShowRulePreviewWindowAsync()
    {
        if (SelectedFolder is null || SelectedRule is null)
        {
            return;
        }

        // Folder, id and name are copied into locals before any await, so the run and the dialog
        // use the values current when the command started.
        MonitoredFolder folder = SelectedFolder;
        Guid ruleId = SelectedRule.Id;
        string ruleName = SelectedRule.Name;
        // Starts empty, so a run that returns without assigning results still shows the dialog,
        // with no items.
        var previewItems = Array.Empty<cydetra.guardian.Application.Models.PreviewItem>();
        PreviewOverlayTitleText = LocalizationHelper.GetString("PreviewOverlay_Title");
        PreviewOverlayStatusText = LocalizationHelper.GetString("PreviewOverlay_Status");
        IsPreviewOverlayVisible = true;

        try
        {
            await RunBackgroundExecutionAsync(async cancellationToken =>
            {
                // Runs the rule engine for the folder as a manual dry run limited to this one rule.
                var result = await _ruleEngine.ExecuteFolderAsync(
                    folder,
                    new cydetra.guardian.Application.Models.TriggerContext
                    {
                        TriggerType = TriggerType.Manual,
                        TriggerSource = TriggerSource.Preview,
                        TargetRuleId = ruleId
                    },
                    true,
                    cancellationToken).ConfigureAwait(true);
                previewItems = result.Items.ToArray();
                await RefreshHistoryAsync().ConfigureAwait(true);
            }).ConfigureAwait(true);
        }
        finally
        {
            // The overlay is hidden even if the run throws. In that case the exception escapes and
            // the dialog below is not shown.
            IsPreviewOverlayVisible = false;
        }

        // Shown only after the overlay has been hidden, with the rule name captured at the start.
        _dialogService.ShowPreviewDialog(previewItems, ruleName, isRuleScope: true);
    }

    [RelayCommand(CanExecute = nameof(CanShowRuleHistoryWindow))]
    public async Task ShowRuleHistoryWindowAsync()
    {
        // The pattern copies both selections into locals, so later code does not read the
        // properties again.
        if (SelectedFolder is not { } folder || SelectedRule is not { } rule)
        {
            return;
        }

        // History is limited to the 200 most recent jobs for this folder and rule. Both are taken
        // before the query, so a selection changed meanwhile does not relabel the dialog.
        var jobs = await _journalService.GetRecentJobsAsync(200, folder.Id, rule.Id).ConfigureAwait(true);
        _dialogService.ShowHistoryDialog(jobs, folder.Id, folder.DisplayName, rule.Id, rule.Name);
    }

    /// <summary>
    /// Runs every folder when none is selected, or else the selected folder for real (not a dry
    /// run). It then keeps the overlay up with a Close button.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunNow))]
    public async Task RunNowAsync()
    {
        // Start time of the overlay, used below to keep it visible for at least 750 ms.
        var overlayStartedUtc = DateTimeOffset.UtcNow;
        // Set only when RunBackgroundExecutionAsync returns normally. The finally block uses it to
        // tell a finished or canceled run from a thrown exception.
        bool completed = false;
        ExecutionOverlayTitleText = LocalizationHelper.GetString("ExecutionOverlay_Title");
        // The status line depends on whether the run covers all folders or one.
        ExecutionOverlayStatusText = SelectedFolder is null
            ? LocalizationHelper.GetString("ExecutionOverlay_Status_AllFolders")
            : LocalizationHelper.GetString("ExecutionOverlay_Status_Folder");
        IsExecutionOverlayProgressVisible = true;
        // The Close button stays hidden while the run is in progress and is shown only in the
        // completed branch below.
        IsExecutionOverlayCloseVisible = false;
        IsExecutionOverlayVisible = true;

        try
        {
            bool wasCanceled = await RunBackgroundExecutionAsync(async cancellationToken =>
            {
                if (SelectedFolder is null)
                {
                    // Without a selected folder, the watcher coordinator runs all folders instead
                    // of the rule engine running one.
                    await _watcherCoordinator.RunAllNowAsync(cancellationToken).ConfigureAwait(true);
                }
                else
                {
                    await _ruleEngine.ExecuteFolderAsync(
                        SelectedFolder,
                        new cydetra.guardian.Application.Models.TriggerContext
                        {
                            TriggerType = TriggerType.Manual,
                            TriggerSource = TriggerSource.Manual
                        },
                        dryRun: false,
                        cancellationToken).ConfigureAwait(true);
                }

                await RefreshHistoryAsync().ConfigureAwait(true);
            }).ConfigureAwait(true);

            completed = true;
            // RunBackgroundExecutionAsync reports cancellation as true instead of throwing, so the
            // canceled status is set here.
            if (wasCanceled)
            {
                ExecutionOverlayStatusText = LocalizationHelper.GetString("ExecutionOverlay_Status_Canceled");
            }
        }
        finally
        {
            if (completed)
            {
                var minimumVisibleDuration = TimeSpan.FromMilliseconds(750);
                var elapsed = DateTimeOffset.UtcNow - overlayStartedUtc;
                // If the run took 200 ms, remaining is 550 ms and the overlay waits that long. If
                // it took 1 s, remaining is negative and there is no wait.
                var remaining = minimumVisibleDuration - elapsed;
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining).ConfigureAwait(true);
                }

                // Compares against the localized canceled text set above, so a canceled status is
                // not overwritten with Done.
                if (ExecutionOverlayStatusText != LocalizationHelper.GetString("ExecutionOverlay_Status_Canceled"))
                {
                    ExecutionOverlayStatusText = LocalizationHelper.GetString("ExecutionOverlay_Status_Done");
                }
                // The overlay stays open with Close as the only control. CloseExecutionOverlay
                // then hides it.
                IsExecutionOverlayProgressVisible = false;
                IsExecutionOverlayCancelVisible = false;
                IsExecutionOverlayCloseVisible = true;
            }
            else
            {
                // After an exception the overlay is removed at once, and the exception propagates
                // to the caller.
                IsExecutionOverlayVisible = false;
                IsExecutionOverlayProgressVisible = false;
                IsExecutionOverlayCancelVisible = false;
                IsExecutionOverlayCloseVisible = false;
            }
        }
    }

    /// <summary>
    /// Same overlay flow as RunNowAsync, but runs only the selected rule in the selected folder,
    /// through TargetRuleId.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunSelectedRule))]
    public async Task RunSelectedRuleAsync()
    {
        if (SelectedFolder is null || SelectedRule is null)
        {
            return;
        }

        var overlayStartedUtc = DateTimeOffset.UtcNow;
        bool completed = false;
        ExecutionOverlayTitleText = LocalizationHelper.GetString("ExecutionOverlay_Title");
        ExecutionOverlayStatusText = LocalizationHelper.GetString("ExecutionOverlay_Status_Rule");
        IsExecutionOverlayProgressVisible = true;
        IsExecutionOverlayCloseVisible = false;
        IsExecutionOverlayVisible = true;

        try
        {
            bool wasCanceled = await RunBackgroundExecutionAsync(async cancellationToken =>
            {
                await _ruleEngine.ExecuteFolderAsync(
                    SelectedFolder,
                    new cydetra.guardian.Application.Models.TriggerContext
                    {
                        TriggerType = TriggerType.Manual,
                        TriggerSource = TriggerSource.Manual,
                        TargetRuleId = SelectedRule.Id
                    },
                    dryRun: false,
                    cancellationToken).ConfigureAwait(true);

                await RefreshHistoryAsync().ConfigureAwait(true);
            }).ConfigureAwait(true);

            completed = true;
            if (wasCanceled)
            {
                ExecutionOverlayStatusText = LocalizationHelper.GetString("ExecutionOverlay_Status_Canceled");
            }
        }
        finally
        {
            if (completed)
            {
                var minimumVisibleDuration = TimeSpan.FromMilliseconds(750);
                var elapsed = DateTimeOffset.UtcNow - overlayStartedUtc;
                var remaining = minimumVisibleDuration - elapsed;
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining).ConfigureAwait(true);
                }

                if (ExecutionOverlayStatusText != LocalizationHelper.GetString("ExecutionOverlay_Status_Canceled"))
                {
                    ExecutionOverlayStatusText = LocalizationHelper.GetString("ExecutionOverlay_Status_Done");
                }
                IsExecutionOverlayProgressVisible = false;
                IsExecutionOverlayCancelVisible = false;
                IsExecutionOverlayCloseVisible = true;
            }
            else
            {
                IsExecutionOverlayVisible = false;
                IsExecutionOverlayProgressVisible = false;
                IsExecutionOverlayCancelVisible = false;
                IsExecutionOverlayCloseVisible = false;
            }
        }
    }

    /// <summary>
    /// Resets all four overlay flags, so the next run starts from a hidden overlay.
    /// </summary>
    [RelayCommand]
    private void CloseExecutionOverlay()
    {
        IsExecutionOverlayVisible = false;
        IsExecutionOverlayProgressVisible = false;
        IsExecutionOverlayCancelVisible = false;
        IsExecutionOverlayCloseVisible = false;
    }

    [RelayCommand(CanExecute = nameof(CanCancelExecution))]
    private void CancelExecution()
    {
        // Signals the token source held for the running execution. If none is held, only the
        // status and the button change.
        _currentExecutionCancellationTokenSource?.Cancel();
        ExecutionOverlayStatusText = LocalizationHelper.GetString("ExecutionOverlay_Status_Canceling");
        // Hides the Cancel button so cancellation cannot be requested twice while the run winds
        // down.
        IsExecutionOverlayCancelVisible = false;
    }

    [RelayCommand]
    public async Task TogglePauseAsync()
    {
        if (_watcherCoordinator.IsPaused)
        {
            await _watcherCoordinator.ResumeAsync().ConfigureAwait(true);
        }
        else
        {
            await _watcherCoordinator.PauseAsync().ConfigureAwait(true);
        }

        // Reads IsPaused back from the coordinator after the call rather than flipping the local
        // flag, so the view model, tray and status follow the coordinator.
        MonitoringPaused = _watcherCoordinator.IsPaused;
        App.GetRequiredService<ITrayService>().UpdatePausedState(MonitoringPaused);
        RefreshRuntimeStatus();
    }

    [RelayCommand]
    public async Task OpenSettingsAsync()
    {
        // Captured before the dialog so that a language change can be detected after it.
        var previousLanguageCode = _settingsService.Current.LanguageCode;

        // Everything below runs only when the dialog reports acceptance. Otherwise nothing is
        // saved or applied.
        if (_dialogService.ShowSettingsDialog(_settingsService.Current))
        {
            await _settingsService.SaveAsync().ConfigureAwait(true);
            // Applies the startup choice, language and theme right away, then rebuilds the menu so
            // its texts and states follow the new settings.
            _windowsStartupService.ApplyStartupRegistration(_settingsService.Current.StartWithWindows);
            App.ApplyLanguage(_settingsService.Current.LanguageCode);
            App.ApplyTheme(_settingsService.Current.Theme);
            BuildMainMenu();
            UpdateMenuState();

            // Language codes are compared ignoring case, so a change in casing alone does not
            // trigger a restart.
            if (!string.Equals(previousLanguageCode, _settingsService.Current.LanguageCode, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    LocalizationHelper.GetString("LanguageChangeRestartRequired_Message"),
                    LocalizationHelper.GetString("LanguageChangeRestartRequired_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The restart is requested only when the running application is the App type.
                if (System.Windows.Application.Current is App app)
                {
                    app.RequestRestart();
                }
            }
        }
    }

    [RelayCommand]
    private void OpenLegal()
    {
        // UseShellExecute lets the system's default handler open the address instead of starting
        // it as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://www.vendor.example/legal/eula/",
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void ShowAbout()
    {
        // Owned by the main window and shown modally, so the call blocks until the About window
        // closes.
        var dialog = new AboutWindow
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Returns false when no rule is selected or the sanity prompt is declined, and true after the
    /// changes are written. Every child row is deleted and re-created from the in-memory rule.
    /// </summary>
    private async Task<bool> SaveRuleDetailsAsync(bool validateBeforeSave = false)
    {
        if (SelectedRule is null)
        {
            return false;
        }

        // A new context is created for each save and disposed when the method ends.
        await using var db = await _dbContextFactory.CreateDbContextAsync().ConfigureAwait(true);
        // Both child collections are loaded so the context tracks them for removal. FirstAsync
        // throws if the selected rule is not stored.
        var entity = await db.RuleDefinitions
            .Include(x => x.ConditionGroups)
            .ThenInclude(x => x.Conditions)
            .Include(x => x.Actions)
            .FirstAsync(x => x.Id == SelectedRule.Id)
            .ConfigureAwait(true);

        entity.Name = SelectedRule.Name;
        entity.IsActive = SelectedRule.IsActive;
        entity.Priority = SelectedRule.Priority;
        entity.StopProcessingOnMatch = SelectedRule.StopProcessingOnMatch;
        // When no trigger type is selected, the stored one is kept.
        entity.TriggerType = SelectedTriggerType ?? entity.TriggerType;
        entity.TriggerConfig = BuildTriggerConfigurationJson();
        entity.Notes = SelectedRule.Notes;

        // Existing actions, conditions and groups are removed, not updated. Re-created rows get
        // new Ids, so the in-memory children keep Ids that differ from the stored ones.
        if (entity.Actions.Count > 0)
        {
            db.RuleActions.RemoveRange(entity.Actions);
        }

        if (entity.ConditionGroups.Count > 0)
        {
            // Conditions are collected and removed along with their groups.
            var conditions = entity.ConditionGroups.SelectMany(x => x.Conditions).ToList();
            if (conditions.Count > 0)
            {
                db.RuleConditions.RemoveRange(conditions);
            }

            db.RuleConditionGroups.RemoveRange(entity.ConditionGroups);
        }

        // Copies actions in sort order and keeps their SortOrder values, which resequencing has
        // made gapless.
        foreach (var action in SelectedRule.Actions.OrderBy(x => x.SortOrder))
        {
            db.RuleActions.Add(new RuleAction
            {
                Id = Guid.NewGuid(),
                RuleDefinitionId = entity.Id,
                ActionType = action.ActionType,
                ConfigurationJson = action.ConfigurationJson,
                SortOrder = action.SortOrder
            });
        }

        foreach (var group in SelectedRule.ConditionGroups.OrderBy(x => x.SortOrder))
        {
            // The new group id is kept so the conditions added below can point at this group.
            var newGroupId = Guid.NewGuid();
            db.RuleConditionGroups.Add(new RuleConditionGroup
            {
                Id = newGroupId,
                RuleDefinitionId = entity.Id,
                GroupRole = group.GroupRole,
                GroupOperator = group.GroupOperator,
                Name = group.Name,
                SortOrder = group.SortOrder
            });

            foreach (var condition in group.Conditions.OrderBy(x => x.SortOrder))
            {
                db.RuleConditions.Add(new RuleCondition
                {
                    Id = Guid.NewGuid(),
                    RuleConditionGroupId = newGroupId,
                    ConditionType = condition.ConditionType,
                    Operator = condition.Operator,
                    Value = condition.Value,
                    SecondaryValue = condition.SecondaryValue,
                    IgnoreCase = condition.IgnoreCase,
                    SortOrder = condition.SortOrder
                });
            }
        }

        // The sanity check runs after the replacement rows are staged but before SaveChangesAsync,
        // so declining it discards the whole pending rewrite and nothing is written. EF keeps the
        // removed rows in the navigations until then, so it sees the rule with the staged rows only.
        if (validateBeforeSave && !ConfirmRuleSanityIssues(new RuleDefinition
            {
                TriggerConfig = entity.TriggerConfig,
                ConditionGroups = entity.ConditionGroups.Where(x => db.Entry(x).State == EntityState.Added).ToList(),
                Actions = entity.Actions.Where(x => db.Entry(x).State == EntityState.Added).ToList()
            }))
        {
            // Returning here disposes the context with nothing saved, and skips the refreshes
            // below.
            return false;
        }

        await db.SaveChangesAsync().ConfigureAwait(true);

        // These refreshes run only after a successful save: the edit snapshot, the derived ordered
        // lists, the command states and the watcher are brought up to date with what is now
        // stored.
        CaptureSelectedRuleEditSnapshot();
        OnPropertyChanged(nameof(WhenConditions));
        OnPropertyChanged(nameof(ExceptConditions));
        OnPropertyChanged(nameof(OrderedActions));
        OnPropertyChanged(nameof(OrderedRules));
        RefreshCommandStates();
        UpdateMenuState();
        await _watcherCoordinator.RefreshAsync().ConfigureAwait(true);
        RefreshRuntimeStatus();
        return true;
    }

    /// <summary>
    /// Copies only the five condition fields. Id, SortOrder and group membership of the target stay
    /// as they were.
    /// </summary>
    private static void CopyCondition(RuleCondition target, RuleCondition source)
    {
        target.ConditionType = source.ConditionType;
        target.Operator = source.Operator;
        target.Value = source.Value;
        target.SecondaryValue = source.SecondaryValue;
        target.IgnoreCase = source.IgnoreCase;
    }

    /// <summary>
    /// Renumbers from 0 in current sort order, for example 0,2,5 to 0,1,2. OrderBy is stable, so
    /// equal values keep their collection order.
    /// </summary>
    private static void ResequenceConditions(IEnumerable<RuleCondition> conditions)
    {
        var index = 0;
        foreach (var condition in conditions.OrderBy(x => x.SortOrder))
        {
            condition.SortOrder = index++;
        }
    }

    /// <summary>
    /// Same renumbering as ResequenceConditions, applied to actions.
    /// </summary>
    private static void ResequenceActions(IEnumerable<RuleAction> actions)
    {
        var index = 0;
        foreach (var action in actions.OrderBy(x => x.SortOrder))
        {
            action.SortOrder = index++;
        }
    }

    /// <summary>
    /// Dropping an action onto itself does nothing. Otherwise MoveItemToTarget moves it, and the
    /// rule is saved only if it reports a move.
    /// </summary>
    public async Task MoveActionDropAsync(RuleAction dragged, RuleAction target)
    {
        if (SelectedRule is null || ReferenceEquals(dragged, target))
        {
            return;
        }

        if (!MoveItemToTarget(SelectedRule.Actions, dragged, target))
        {
            return;
        }

        await SaveRuleDetailsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Reorders the rule list rather than a rule's children, so the result is saved through
    /// SaveRuleOrderAsync instead of SaveRuleDetailsAsync. It needs a selected folder.
    /// </summary>
    public async Task MoveRuleDropAsync(RuleDefinition dragged, RuleDefinition target)
    {
        if (SelectedFolder is null || ReferenceEquals(dragged, target))
        {
            return;
        }

        if (!MoveObservableItemToTarget(RuleItems, dragged, target))
        {
            return;
        }

        await SaveRuleOrderAsync().ConfigureAwait(true);
    }
}
