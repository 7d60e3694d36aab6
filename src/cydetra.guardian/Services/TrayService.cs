/*
 * Runs the app's notification-area icon: Initialize creates the icon, its right-click menu and its
 * click handlers, and every other method does nothing useful until then, because each checks that
 * the icon exists. A single left click waits briefly, then opens a flyout window. The flyout is
 * filled from a snapshot read from the database and the execution journal. A double click cancels
 * that wait and opens the main window instead. The tray's events are WinForms events, so every
 * touch of a WPF window is sent through the WPF application dispatcher. Pause state, flyout window
 * and click timing are shared fields that the handlers read and write.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace cydetra.guardian.Services;

/// <summary>
/// Holds at most one open flyout at a time and one tray icon for its whole lifetime; Dispose hides
/// and releases the icon.
/// </summary>
public sealed class TrayService : ITrayService, IDisposable
{
    private readonly IWatcherCoordinator _watcherCoordinator;
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;
    private readonly IRuleEngine _ruleEngine;
    private readonly IExecutionJournalService _executionJournalService;
    /// <summary>
    /// Stays null until Initialize runs; ShowNotification, BuildMenu and Dispose return early while
    /// it is null.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    /// <summary>
    /// The flyout currently shown, replaced each time a single click opens a new one and cleared
    /// when it closes.
    /// </summary>
    private TrayFlyoutWindow? _flyoutWindow;
    /// <summary>
    /// Set only through UpdatePausedState; it chooses the flyout's Pause or Resume label and which
    /// coordinator call the toggle makes.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Token for the pending single-click delay; a newer click or a double click cancels it.
    /// </summary>
    private CancellationTokenSource? _leftClickDelayCts;
    /// <summary>
    /// Left clicks before this UTC time are ignored; a double click pushes it forward.
    /// </summary>
    private DateTime _suppressLeftClicksUntilUtc = DateTime.MinValue;

    public TrayService(
        IWatcherCoordinator watcherCoordinator,
        IDbContextFactory<GuardianDbContext> dbContextFactory,
        IRuleEngine ruleEngine,
        IExecutionJournalService executionJournalService)
    {
        _watcherCoordinator = watcherCoordinator;
        _dbContextFactory = dbContextFactory;
        _ruleEngine = ruleEngine;
        _executionJournalService = executionJournalService;
    }

    public void Initialize()
    {
        // The stream is null when the resource is not embedded, and the icon then falls back to
        // SystemIcons.Application.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("cydetra.guardian.Assets.AppLogo.ico");
        _notifyIcon = new NotifyIcon
        {
            Visible = true,
            Text = "cydetra.guardian",
            Icon = stream is null ? SystemIcons.Application : new Icon(stream)
        };
        _notifyIcon.MouseUp += NotifyIcon_MouseUp;
        _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
        BuildMenu();
    }

    /// <summary>
    /// Records the state the flyout snapshot and the pause toggle rely on, then replaces the
    /// context menu.
    /// </summary>
    public void UpdatePausedState(bool paused)
    {
        _paused = paused;
        BuildMenu();
    }

    public void ShowNotification(string title, string message, NotificationSeverity severity)
    {
        if (_notifyIcon is null)
        {
            return;
        }

        // Title and message are resource keys, resolved through LocalizationHelper before display.
        _notifyIcon.BalloonTipTitle = LocalizationHelper.GetString(title);
        _notifyIcon.BalloonTipText = LocalizationHelper.GetString(message);
        // Warning and Error map to their own balloon icons; every other severity shows as Info.
        _notifyIcon.BalloonTipIcon = severity switch
        {
            NotificationSeverity.Warning => ToolTipIcon.Warning,
            NotificationSeverity.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info
        };
        _notifyIcon.ShowBalloonTip(2500);
    }

    public void Dispose()
    {
        // Cancelling first means a click still waiting on its delay ends in the caught
        // cancellation instead of opening a flyout.
        _leftClickDelayCts?.Cancel();
        _leftClickDelayCts?.Dispose();
        _leftClickDelayCts = null;

        if (_notifyIcon is null)
        {
            return;
        }

        if (_flyoutWindow is not null)
        {
            _flyoutWindow.Close();
            _flyoutWindow = null;
        }

        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }

    private void BuildMenu()
    {
        if (_notifyIcon is null)
        {
            return;
        }

        // A new strip is built on each call; its labels come from LocalizationHelper at build
        // time.
        var menu = new ContextMenuStrip();
        menu.Items.Add(LocalizationHelper.GetString("Tray_Open"), null, async (_, _) => await ShowMainWindowAsync());
        menu.Items.Add(LocalizationHelper.GetString("Tray_Settings"), null, async (_, _) =>
        {
            // Menu clicks arrive from WinForms, so the main window is shown and switched to
            // settings on the WPF dispatcher.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var window = App.GetRequiredService<MainWindow>();
                window.EnsureInitializedAsync();
                if (!window.IsVisible)
                {
                    window.Show();
                }

                window.Activate();
                window.OpenSettings();
            });
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(LocalizationHelper.GetString("Tray_Exit"), null, (_, _) =>
        {
            // BeginInvoke queues the exit request without waiting, so the click handler returns
            // before shutdown begins.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                ((App)System.Windows.Application.Current).RequestExit();
            });
        });

        // The menu it replaces is disposed, so rebuilding on every pause change leaks no handles.
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Async void because it is an event handler; only left-button releases continue.
    /// </summary>
    private async void NotifyIcon_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Drops clicks that land inside the window set by a recent double click.
        if (DateTime.UtcNow < _suppressLeftClicksUntilUtc)
        {
            return;
        }

        // Each new click cancels and replaces the previous delay, so only the latest click can
        // open the flyout.
        _leftClickDelayCts?.Cancel();
        _leftClickDelayCts?.Dispose();
        _leftClickDelayCts = new CancellationTokenSource();
        var token = _leftClickDelayCts.Token;

        try
        {
            // The 220 ms pause gives a double click time to arrive. If DoubleClick fires 150 ms
            // in, the token is cancelled, Task.Delay throws TaskCanceledException, and the catch
            // below ends the handler quietly.
            await Task.Delay(220, token);
            // Rechecks after the wait, since a double click may have set suppression without the
            // delay observing cancellation.
            if (token.IsCancellationRequested || DateTime.UtcNow < _suppressLeftClicksUntilUtc)
            {
                return;
            }

            await ShowFlyoutAsync();
        }
        catch (TaskCanceledException)
        {
        }
    }

    private async void NotifyIcon_DoubleClick(object? sender, EventArgs e)
    {
        // Any left MouseUp within the next 500 ms is ignored at the first check, so the double
        // click yields only the main window.
        _suppressLeftClicksUntilUtc = DateTime.UtcNow.AddMilliseconds(500);
        // Cancelled here but not disposed; the next MouseUp disposes it when it creates a
        // replacement.
        _leftClickDelayCts?.Cancel();
        await ShowMainWindowAsync();
    }

    private async Task ShowFlyoutAsync()
    {
        try
        {
            // The snapshot is read before entering the dispatcher, so the database work is not
            // part of the UI callback.
            var snapshot = await BuildFlyoutSnapshotAsync();
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Closes any earlier flyout before the field is pointed at the new one.
                SafeCloseFlyout();
                // Each flyout button maps to a method below; the rule callback passes the chosen
                // folder and rule ids on to RunTrayRuleAsync.
                _flyoutWindow = new TrayFlyoutWindow(
                    snapshot,
                    ShowMainWindowAsync,
                    TogglePauseResumeAsync,
                    RunAllNowAsync,
                    OpenSettingsAsync,
                    ExitAsync,
                    async rule =>
                    {
                        await RunTrayRuleAsync(rule.FolderId, rule.RuleId);
                    });
                // The handler reads the field, not the window that raised the event. When an old
                // flyout closes, it therefore clears the field only if the window now stored there
                // is not visible, which leaves a newly shown flyout in place.
                _flyoutWindow.Closed += (_, _) =>
                {
                    if (_flyoutWindow is not null && !_flyoutWindow.IsVisible)
                    {
                        _flyoutWindow = null;
                    }
                };
                // Placed before Show so the window first appears at its final position.
                PositionFlyoutWindow(_flyoutWindow);
                _flyoutWindow.Show();
                _flyoutWindow.Activate();
            });
        }
        catch (Exception)
        {
        }
    }

    private async Task<TrayFlyoutSnapshot> BuildFlyoutSnapshotAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var folders = await db.MonitoredFolders
            .AsNoTracking()
            .Include(folder => folder.Rules)
            .ToListAsync();
        // Asks the journal for its four most recent jobs.
        var recentJobs = await _executionJournalService.GetRecentJobsAsync(4);
        var manualRules = LoadManualRulesFromFolders(folders);
        var folderNamesById = folders.ToDictionary(folder => folder.Id, folder => folder.DisplayName);
        // Each history row shows the local start time, for example "14.03 09:05". It shows the
        // folder's display name, or "-" when the job has no folder id or that folder is not among
        // those loaded.
        var jobs = recentJobs
            .Select(job => new TrayFlyoutHistoryItem(
                job.StartedUtc.ToLocalTime().ToString("dd.MM HH:mm"),
                job.MonitoredFolderId.HasValue && folderNamesById.TryGetValue(job.MonitoredFolderId.Value, out var folderName)
                    ? folderName
                    : "-",
                job.Status.ToString()))
            .ToList();
        // Folders count only if active. The two rule counts below check each rule's own IsActive,
        // not its folder's.
        var watchedFolders = folders.Count(folder => folder.IsActive);
        var intervalRules = folders
            .SelectMany(folder => folder.Rules)
            .Count(rule => rule.IsActive && rule.TriggerType == Domain.Enums.TriggerType.Interval);
        var dailyRules = folders
            .SelectMany(folder => folder.Rules)
            .Count(rule => rule.IsActive && rule.TriggerType == Domain.Enums.TriggerType.TimePoint);

        // Watcher text has three cases: not running gives Stopped, running and paused gives
        // Paused, otherwise Running. The pause button text follows _paused instead.
        return new TrayFlyoutSnapshot(
            PauseResumeText: LocalizationHelper.GetString(_paused ? "Tray_Resume" : "Tray_Pause"),
            PauseResumeGlyph: _paused ? "\uE768" : "\uE769",
            WatcherStatusShortText: LocalizationHelper.GetString(_watcherCoordinator.IsRunning
                ? _watcherCoordinator.IsPaused
                    ? "Watcher_Status_Paused"
                    : "Watcher_Status_Running"
                : "Watcher_Status_Stopped"),
            WatcherStatusTooltip: $"{LocalizationHelper.GetString("Watcher_Status_Label")}: {LocalizationHelper.GetString(_watcherCoordinator.IsRunning
                ? _watcherCoordinator.IsPaused
                    ? "Watcher_Status_Paused"
                    : "Watcher_Status_Running"
                : "Watcher_Status_Stopped")}",
            WatchedFoldersShortText: watchedFolders.ToString(),
            WatchedFoldersTooltip: string.Format(LocalizationHelper.GetString("StatusBar_WatchedFolders"), watchedFolders),
            IntervalRulesShortText: intervalRules.ToString(),
            IntervalRulesTooltip: string.Format(LocalizationHelper.GetString("StatusBar_IntervalRules"), intervalRules),
            DailyRulesShortText: dailyRules.ToString(),
            DailyRulesTooltip: string.Format(LocalizationHelper.GetString("StatusBar_DailyRules"), dailyRules),
            ManualRules: manualRules,
            RecentHistory: jobs);
    }

    /// <summary>
    /// Sets the window 12 units in from the bottom-right corner of the work area. With a work-area
    /// right of 1920, bottom of 1040 and a 360 by 500 window, Left is 1548 and Top is 528.
    /// </summary>
    private static void PositionFlyoutWindow(System.Windows.Window window)
    {
        var area = System.Windows.SystemParameters.WorkArea;
        window.Left = area.Right - window.Width - 12;
        window.Top = area.Bottom - window.Height - 12;
    }

    private List<TrayFlyoutManualRuleItem> LoadManualRules()
    {
        using var db = _dbContextFactory.CreateDbContext();
        var folders = db.MonitoredFolders
            .AsNoTracking()
            .Where(folder => folder.IsActive)
            .Include(folder => folder.Rules)
            .ToList();

        return LoadManualRulesFromFolders(folders);
    }

    /// <summary>
    /// Only the rules' own IsActive flag is checked here, so the caller decides which folders are
    /// included.
    /// </summary>
    private static List<TrayFlyoutManualRuleItem> LoadManualRulesFromFolders(IReadOnlyList<MonitoredFolder> folders)
    {
        // Both Manual and TimePoint rules can be run from the tray, sorted by folder name then
        // rule name.
        return folders
            .SelectMany(folder => folder.Rules
                .Where(rule => rule.IsActive && (rule.TriggerType == TriggerType.Manual || rule.TriggerType == TriggerType.TimePoint))
                .Select(rule => new TrayFlyoutManualRuleItem(
                    folder.Id,
                    folder.DisplayName,
                    rule.Id,
                    rule.Name,
                    string.Format(LocalizationHelper.GetString("Tray_RunRules_Item"), folder.DisplayName, rule.Name))))
            .OrderBy(item => item.FolderName)
            .ThenBy(item => item.RuleName)
            .ToList();
    }

    /// <summary>
    /// Runs a single rule through the rule engine; failures become an error balloon instead of
    /// escaping the flyout callback.
    /// </summary>
    private async Task RunTrayRuleAsync(Guid folderId, Guid ruleId)
    {
        try
        {
            // Null when the folder is inactive or the rule is no longer active with a Manual or
            // TimePoint trigger; the click then does nothing.
            var folder = await LoadFolderForExecutionAsync(folderId, ruleId);
            if (folder is null)
            {
                return;
            }

            // TargetRuleId narrows execution to the chosen rule, and the trigger is reported as
            // Manual even for TimePoint rules.
            await _ruleEngine.ExecuteFolderAsync(folder, new Application.Models.TriggerContext
            {
                TriggerType = Domain.Enums.TriggerType.Manual,
                TriggerSource = Domain.Enums.TriggerSource.Manual,
                TargetRuleId = ruleId
            }, dryRun: false);
        }
        catch (Exception exception)
        {
            // The rule did not run; the balloon says so instead of dropping the failure.
            ShowNotification("Msg_Error", exception.Message, NotificationSeverity.Error);
        }
    }

    /// <summary>
    /// The direction comes from _paused, but the stored state is then read back from the
    /// coordinator so the tray matches what actually happened.
    /// </summary>
    private async Task TogglePauseResumeAsync()
    {
        if (_paused)
        {
            await _watcherCoordinator.ResumeAsync();
        }
        else
        {
            await _watcherCoordinator.PauseAsync();
        }

        UpdatePausedState(_watcherCoordinator.IsPaused);
        // The main window's runtime status is refreshed on the dispatcher so it shows the new
        // pause state.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => App.GetRequiredService<MainWindow>().RefreshRuntimeStatus());
    }

    private Task RunAllNowAsync()
    {
        return _watcherCoordinator.RunAllNowAsync();
    }

    private async Task OpenSettingsAsync()
    {
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var window = App.GetRequiredService<MainWindow>();
            window.EnsureInitializedAsync();
            if (!window.IsVisible)
            {
                window.Show();
            }

            window.Activate();
            window.OpenSettings();
        });
    }

    /// <summary>
    /// Returns a completed task at once, since the exit request is only queued on the dispatcher.
    /// </summary>
    private static Task ExitAsync()
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ((App)System.Windows.Application.Current).RequestExit();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Split query loads each included rule collection in its own round trip. The filter repeats
    /// the tray list's conditions, so a rule deactivated after the flyout opened is not run.
    /// </summary>
    private async Task<MonitoredFolder?> LoadFolderForExecutionAsync(Guid folderId, Guid ruleId)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        return await db.MonitoredFolders
            .AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Rules).ThenInclude(x => x.ConditionGroups).ThenInclude(x => x.Conditions)
            .Include(x => x.Rules).ThenInclude(x => x.ConditionGroups).ThenInclude(x => x.Children)
            .Include(x => x.Rules).ThenInclude(x => x.Actions)
            .Include(x => x.Rules).ThenInclude(x => x.RuntimeState)
            .FirstOrDefaultAsync(x => x.Id == folderId && x.IsActive && x.Rules.Any(rule => rule.Id == ruleId && rule.IsActive && (rule.TriggerType == TriggerType.Manual || rule.TriggerType == TriggerType.TimePoint)));
    }

    /// <summary>
    /// Also restores a minimized main window to Normal before activating it.
    /// </summary>
    private static async Task ShowMainWindowAsync()
    {
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var window = App.GetRequiredService<MainWindow>();
            window.EnsureInitializedAsync();
            if (!window.IsVisible)
            {
                window.Show();
            }

            if (window.WindowState == System.Windows.WindowState.Minimized)
            {
                window.WindowState = System.Windows.WindowState.Normal;
            }

            window.Activate();
        });
    }

    /// <summary>
    /// Only a loaded window is closed, and any exception from Close is ignored so a new flyout can
    /// still open.
    /// </summary>
    private void SafeCloseFlyout()
    {
        if (_flyoutWindow is null)
        {
            return;
        }

        try
        {
            if (_flyoutWindow.IsLoaded)
            {
                _flyoutWindow.Close();
            }
        }
        catch
        {
        }
    }
}
