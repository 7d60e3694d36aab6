/*
 * Keeps a per-folder "running rule" indicator visible for a minimum time, runs one cancellable
 * background operation at a time, builds the localized main menu and sets which entries are
 * enabled, and loads a read-only snapshot of folders and their rules.
 * ProcessExecutionIndicatorState compares the execution activity service's current rule for each
 * folder with two dictionaries: the rule on display and when it appeared. When the display changes
 * it bumps ExecutionActivityVersion, and it re-arms _executionIndicatorTimer for the earliest
 * pending change. RunBackgroundExecutionAsync sets IsExecutionRunning and the current cancellation
 * source, which CanCancelExecution and CanShowRulePreviewWindow read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using cydetra.Controls.MainMenu;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Infrastructure.Data;

namespace cydetra.guardian.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// For each folder, decides whether to show, keep, switch or clear the displayed rule. A
    /// displayed rule stays for at least RuleIndicatorMinimumVisibleDuration. Changes that must
    /// wait set the next timer interval instead.
    /// </summary>
    private void ProcessExecutionIndicatorState()
    {
        var now = DateTimeOffset.UtcNow;
        var hasVisibilityChanges = false;
        // MaxValue marks "no pending change". It is the smallest-wins starting point for the
        // delays collected below.
        var nextTimerInterval = TimeSpan.MaxValue;

        foreach (var folder in FolderItems)
        {
            var currentRuleId = _executionActivityService.GetCurrentRuleId(folder.Id);
            var hasDisplayedRule = _displayedActiveRuleByFolder.TryGetValue(folder.Id, out var displayedRuleId);
            // The MinValue fallback is only read when hasDisplayedRule is true, so it never
            // affects a result.
            var displayedSince = _displayedActiveRuleSinceUtc.TryGetValue(folder.Id, out var since)
                ? since
                : DateTimeOffset.MinValue;

            if (currentRuleId is not null)
            {
                // A folder with nothing on display shows its running rule at once, with no minimum
                // to wait for.
                if (!hasDisplayedRule)
                {
                    _displayedActiveRuleByFolder[folder.Id] = currentRuleId.Value;
                    _displayedActiveRuleSinceUtc[folder.Id] = now;
                    hasVisibilityChanges = true;
                    continue;
                }

                // The same rule is still running, so its original start time is kept and nothing
                // is scheduled.
                if (displayedRuleId == currentRuleId.Value)
                {
                    continue;
                }

                // A different rule replaces the displayed one only after the old one has been
                // visible long enough. With a 2 s minimum and 0.5 s elapsed, the switch is
                // deferred and 1.5 s becomes a candidate timer interval.
                var elapsedForCurrentRule = now - displayedSince;
                if (elapsedForCurrentRule >= RuleIndicatorMinimumVisibleDuration)
                {
                    _displayedActiveRuleByFolder[folder.Id] = currentRuleId.Value;
                    _displayedActiveRuleSinceUtc[folder.Id] = now;
                    hasVisibilityChanges = true;
                    continue;
                }

                var delayForCurrentRuleSwitch = RuleIndicatorMinimumVisibleDuration - elapsedForCurrentRule;
                if (delayForCurrentRuleSwitch < nextTimerInterval)
                {
                    nextTimerInterval = delayForCurrentRuleSwitch;
                }

                continue;
            }

            // No rule is running and none is displayed, so there is nothing to clear or schedule.
            if (!hasDisplayedRule)
            {
                continue;
            }

            // The rule has stopped but stays on display until its minimum time is reached. Both
            // entries are then removed together, which keeps the two dictionaries in step.
            var elapsedSinceDisplayed = now - displayedSince;
            if (elapsedSinceDisplayed >= RuleIndicatorMinimumVisibleDuration)
            {
                _displayedActiveRuleByFolder.Remove(folder.Id);
                _displayedActiveRuleSinceUtc.Remove(folder.Id);
                hasVisibilityChanges = true;
                continue;
            }

            var delayUntilClear = RuleIndicatorMinimumVisibleDuration - elapsedSinceDisplayed;
            if (delayUntilClear < nextTimerInterval)
            {
                nextTimerInterval = delayUntilClear;
            }
        }

        if (hasVisibilityChanges)
        {
            // The counter moves once per pass, however many folders changed.
            ExecutionActivityVersion++;
        }

        // With no deferred switch or clear, the timer is neither stopped nor re-armed here.
        if (nextTimerInterval == TimeSpan.MaxValue)
        {
            return;
        }

        // Floors the interval at 50 ms. For example, 10 ms remaining becomes 50 ms, so the change
        // lands up to 40 ms late.
        var minimumInterval = TimeSpan.FromMilliseconds(50);
        if (nextTimerInterval < minimumInterval)
        {
            nextTimerInterval = minimumInterval;
        }

        // Stop and Start restart the countdown so the new interval is measured from now.
        _executionIndicatorTimer.Stop();
        _executionIndicatorTimer.Interval = nextTimerInterval;
        _executionIndicatorTimer.Start();
    }

    /// <summary>
    /// Returns false without running the operation if one is already running. Otherwise returns
    /// true when cancellation was requested, whether the operation completed or threw
    /// OperationCanceledException. Other exceptions propagate after the finally block resets the
    /// running state.
    /// </summary>
    private async Task<bool> RunBackgroundExecutionAsync(
        Func<CancellationToken, Task> operation)
    {
        if (IsExecutionRunning)
        {
            return false;
        }

        // The source is disposed at method exit, after the finally block has already cleared the
        // field that pointed to it.
        using var cancellationTokenSource = new CancellationTokenSource();
        _currentExecutionCancellationTokenSource = cancellationTokenSource;
        IsExecutionRunning = true;
        IsExecutionOverlayCancelVisible = true;
        // CanCancelExecution depends on the running flag and the field, so the command must be
        // re-queried after both change.
        CancelExecutionCommand.NotifyCanExecuteChanged();

        try
        {
            // Passing the token to Task.Run also keeps the delegate from starting if cancellation
            // comes before it is scheduled.
            await Task.Run(() => operation(cancellationTokenSource.Token), cancellationTokenSource.Token);
            // Reports cancellation even when the operation ignored the token and ran to
            // completion.
            return cancellationTokenSource.IsCancellationRequested;
        }
        catch (OperationCanceledException) when (cancellationTokenSource.IsCancellationRequested)
        {
            return true;
        }
        finally
        {
            _currentExecutionCancellationTokenSource = null;
            IsExecutionRunning = false;
            CancelExecutionCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Cancelling is possible only while a run holds a cancellation source.
    /// </summary>
    private bool CanCancelExecution()
    {
        return IsExecutionRunning && _currentExecutionCancellationTokenSource is not null;
    }

    [RelayCommand]
    private void ShowCurrentWork()
    {
        // The dialog receives the cancel command, so it can cancel the running operation.
        _dialogService.ShowCurrentWorkDialog(CancelExecutionCommand);
    }

    [RelayCommand]
    private void ExitApplication()
    {
        // Nothing happens when the current application is not App.
        if (System.Windows.Application.Current is App app)
        {
            app.RequestExit();
        }
    }

    private void BuildMainMenu()
    {
        // Clearing first lets the menu be rebuilt without duplicating the top-level entries.
        MainMenuItems.Clear();

        var fileMenu = new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Menu_File"));
        fileMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Btn_Settings"), OpenSettingsCommand) { InputGestureText = "Ctrl+,", Key = System.Windows.Input.Key.OemComma, ModifierKeys = System.Windows.Input.ModifierKeys.Control });
        fileMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem("-"));
        fileMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Tray_Exit"), ExitApplicationCommand));

        var folderMenu = new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Menu_Folder"));
        folderMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Btn_AddFolder"), AddFolderCommand) { InputGestureText = "Ctrl+N", Key = System.Windows.Input.Key.N, ModifierKeys = System.Windows.Input.ModifierKeys.Control });
        // These field items are reused across builds. Only their headers are refreshed here, and
        // UpdateMenuState sets whether they are enabled.
        _folderEditMenuItem.Header = LocalizationHelper.GetString("Btn_EditFolder");
        _folderDeleteMenuItem.Header = LocalizationHelper.GetString("Btn_DeleteFolder");
        folderMenu.Items.Add(_folderEditMenuItem);
        folderMenu.Items.Add(_folderDeleteMenuItem);

        var ruleMenu = new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Menu_Rule"));
        ruleMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Btn_AddRule"), AddRuleCommand) { InputGestureText = "Ctrl+R", Key = System.Windows.Input.Key.R, ModifierKeys = System.Windows.Input.ModifierKeys.Control });
        _ruleRunMenuItem.Header = LocalizationHelper.GetString("Btn_RunSelectedRule");
        _ruleSaveMenuItem.Header = LocalizationHelper.GetString("Btn_SaveRule");
        _ruleDeleteMenuItem.Header = LocalizationHelper.GetString("Btn_DeleteRule");
        ruleMenu.Items.Add(_ruleRunMenuItem);
        ruleMenu.Items.Add(_ruleSaveMenuItem);
        ruleMenu.Items.Add(_ruleDeleteMenuItem);
        _rulePreviewMenuItem.Header = LocalizationHelper.GetString("Btn_Preview");
        _ruleHistoryMenuItem.Header = LocalizationHelper.GetString("Tab_History");
        ruleMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem("-"));
        ruleMenu.Items.Add(_rulePreviewMenuItem);
        ruleMenu.Items.Add(_ruleHistoryMenuItem);

        var runMenu = new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Menu_Run"));
        runMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Btn_RunNow"), RunNowCommand) { InputGestureText = "F5", Key = System.Windows.Input.Key.F5 });
        // The pause/resume header is not set here; UpdateMenuState chooses it from
        // MonitoringPaused.
        _pauseResumeMenuItem.InputGestureText = "Ctrl+P";
        _pauseResumeMenuItem.Key = System.Windows.Input.Key.P;
        _pauseResumeMenuItem.ModifierKeys = System.Windows.Input.ModifierKeys.Control;
        runMenu.Items.Add(_pauseResumeMenuItem);
        runMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem("-"));
        _currentWorkMenuItem.Header = LocalizationHelper.GetString("Menu_CurrentWork");
        runMenu.Items.Add(_currentWorkMenuItem);

        var helpMenu = new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Menu_Help"));
        helpMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Menu_Legal"), OpenLegalCommand));
        helpMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem("-"));
        helpMenu.Items.Add(new cydetra.Controls.MainMenu.MenuItem(LocalizationHelper.GetString("Menu_About"), ShowAboutCommand));

        // The order of these additions is the order of the top-level menus.
        MainMenuItems.Add(fileMenu);
        MainMenuItems.Add(folderMenu);
        MainMenuItems.Add(ruleMenu);
        MainMenuItems.Add(runMenu);
        MainMenuItems.Add(helpMenu);
    }

    private void UpdateMenuState()
    {
        _folderEditMenuItem.IsEnabled = SelectedFolder is not null;
        _folderDeleteMenuItem.IsEnabled = SelectedFolder is not null;
        _rulePreviewMenuItem.IsEnabled = CanShowRulePreviewWindow();
        _ruleHistoryMenuItem.IsEnabled = CanShowRuleHistoryWindow();
        _ruleSaveMenuItem.IsEnabled = SelectedRule is not null;
        _ruleDeleteMenuItem.IsEnabled = SelectedRule is not null;
        _ruleRunMenuItem.IsEnabled = CanRunSelectedRule();
        // The header shows the action the item would take: Resume while paused, Pause otherwise.
        _pauseResumeMenuItem.Header = LocalizationHelper.GetString(MonitoringPaused ? "Tray_Resume" : "Tray_Pause");
        // Enabled if the watcher is running, a folder is selected, or at least one folder exists.
        _pauseResumeMenuItem.IsEnabled = WatcherRunning || SelectedFolder is not null || FolderItems.Count > 0;
        _currentWorkMenuItem.IsEnabled = true;
    }

    private bool CanShowRulePreviewWindow()
    {
        // Requires no running execution, a selected folder, and an active selected rule. A null
        // rule counts as not active.
        return !IsExecutionRunning
               && SelectedFolder is not null
               && (SelectedRule?.IsActive ?? false);
    }

    private bool CanShowRuleHistoryWindow()
    {
        return SelectedFolder is not null
               && SelectedRule is not null;
    }

    private bool HasExecutableRulesInSelectedFolder()
    {
        if (SelectedFolder is null)
        {
            return false;
        }

        // False when the folder has no rules or none of them is active.
        return SelectedFolder.Rules.Any(rule => rule.IsActive);
    }

    /// <summary>
    /// Each call opens its own context, disposed when the method returns. AsNoTracking yields
    /// detached entities. AsSplitQuery loads the several included collections in separate queries
    /// instead of one wide join. Folders come ordered by DisplayName.
    /// </summary>
    private async Task<MainWindowLoadSnapshot> CreateLoadSnapshotAsync(Guid? selectedFolderId, Guid? selectedRuleId)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync().ConfigureAwait(false);
        var folders = await db.MonitoredFolders
            .AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Rules)
                .ThenInclude(x => x.Actions)
            .Include(x => x.Rules)
                .ThenInclude(x => x.ConditionGroups)
                    .ThenInclude(x => x.Conditions)
            .Include(x => x.Rules)
                .ThenInclude(x => x.ConditionGroups)
                    .ThenInclude(x => x.Children)
            .OrderBy(x => x.DisplayName)
            .ToListAsync()
            .ConfigureAwait(false);

        // Watcher state is read after the query finishes, so it may be newer than the folder data.
        // Because of ConfigureAwait(false), these reads may also run on a thread-pool thread.
        return new MainWindowLoadSnapshot(
            folders,
            selectedFolderId,
            selectedRuleId,
            _watcherCoordinator.IsPaused,
            _watcherCoordinator.IsRunning,
            _watcherCoordinator.ActiveWatcherCount);
    }
}
