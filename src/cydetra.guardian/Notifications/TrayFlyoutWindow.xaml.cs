/*
 * Builds a tray flyout from a snapshot of status texts, manual rules and recent jobs, and runs
 * each chosen command only after the window has closed. A click stores its callback in
 * _pendingAction and requests a close, and the Closed handler then awaits that callback and
 * ignores any exception. Losing focus also requests a close, except while the exit confirmation
 * box is showing. Closing is queued on the dispatcher at background priority and is requested at
 * most once per window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using cydetra.guardian.Helpers;

namespace cydetra.guardian.Notifications;

public partial class TrayFlyoutWindow : Window
{
    private readonly Func<Task> _openAction;
    private readonly Func<Task> _pauseResumeAction;
    private readonly Func<Task> _runNowAction;
    private readonly Func<Task> _settingsAction;
    private readonly Func<Task> _exitAction;
    private readonly Func<TrayFlyoutManualRuleItem, Task> _manualRuleAction;
    /// <summary>
    /// Stays null when the flyout closes through deactivation, so nothing runs. A second click
    /// before the queued close runs overwrites the first, and only the latest callback runs.
    /// </summary>
    private Func<Task>? _pendingAction;
    /// <summary>
    /// Set once and never cleared, so deactivation and clicks that follow the first request do not
    /// queue more closes.
    /// </summary>
    private bool _isClosingRequested;
    /// <summary>
    /// A modal message box takes focus from this window, which raises Deactivated. Without this
    /// flag the flyout would close underneath the confirmation box.
    /// </summary>
    private bool _suppressAutoClose;

    public TrayFlyoutWindow(
        TrayFlyoutSnapshot snapshot,
        Func<Task> openAction,
        Func<Task> pauseResumeAction,
        Func<Task> runNowAction,
        Func<Task> settingsAction,
        Func<Task> exitAction,
        Func<TrayFlyoutManualRuleItem, Task> manualRuleAction)
    {
        InitializeComponent();

        _openAction = openAction;
        _pauseResumeAction = pauseResumeAction;
        _runNowAction = runNowAction;
        _settingsAction = settingsAction;
        _exitAction = exitAction;
        _manualRuleAction = manualRuleAction;

        PauseResumeButton.ToolTip = snapshot.PauseResumeText;
        PauseResumeGlyphText.Text = snapshot.PauseResumeGlyph;
        WatcherFooterValueTextBlock.Text = snapshot.WatcherStatusShortText;
        WatcherFooterValueTextBlock.ToolTip = snapshot.WatcherStatusTooltip;
        FoldersFooterValueTextBlock.Text = snapshot.WatchedFoldersShortText;
        FoldersFooterValueTextBlock.ToolTip = snapshot.WatchedFoldersTooltip;
        IntervalFooterValueTextBlock.Text = snapshot.IntervalRulesShortText;
        IntervalFooterValueTextBlock.ToolTip = snapshot.IntervalRulesTooltip;
        DailyFooterValueTextBlock.Text = snapshot.DailyRulesShortText;
        DailyFooterValueTextBlock.ToolTip = snapshot.DailyRulesTooltip;

        BuildManualRuleButtons(snapshot.ManualRules);
        BuildRecentHistoryRows(snapshot.RecentHistory);

        Deactivated += TrayFlyoutWindow_Deactivated;
        // The handler is async void, so an exception left uncaught would surface on the dispatcher
        // as unhandled. It is swallowed here because the window is already gone.
        Closed += async (_, _) =>
        {
            if (_pendingAction is null)
            {
                return;
            }

            try
            {
                await _pendingAction();
            }
            catch
            {
                // Intentionally ignored.
            }
        };
    }

    private void TrayFlyoutWindow_Deactivated(object? sender, EventArgs e)
    {
        if (_suppressAutoClose)
        {
            return;
        }

        RequestClose();
    }

    /// <summary>
    /// Clearing first lets the panel be rebuilt from a fresh list. An empty list shows one
    /// localized placeholder line instead of buttons.
    /// </summary>
    private void BuildManualRuleButtons(IReadOnlyList<TrayFlyoutManualRuleItem> rules)
    {
        ManualRulesPanel.Children.Clear();

        if (rules.Count == 0)
        {
            ManualRulesPanel.Children.Add(new TextBlock
            {
                Text = LocalizationHelper.GetString("TrayFlyout_ManualRulesNone"),
                Foreground = (Brush)TryFindResource("TextSubtleBrush"),
                TextWrapping = TextWrapping.Wrap
            });

            return;
        }

        for (var index = 0; index < rules.Count; index++)
        {
            var rule = rules[index];
            // Tag carries the rule so ManualRule_Click can recover it. The 8 px top margin is left
            // off the first button, so spacing appears only between buttons. FindResource throws
            // if the style key is missing, unlike TryFindResource used for the placeholder brush.
            var button = new Button
            {
                Content = rule.DisplayText,
                Tag = rule,
                Height = 34,
                Margin = new Thickness(0, index == 0 ? 0 : 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Style = (Style)FindResource("CydetraSecondaryButton")
            };

            button.Click += ManualRule_Click;
            ManualRulesPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Each job becomes a three-column row: a fixed 68 px start time, a star-width folder name cut
    /// with an ellipsis that shows the full name in a tooltip, and a fixed 90 px status aligned
    /// right. Rows after the first get a 6 px top gap.
    /// </summary>
    private void BuildRecentHistoryRows(IReadOnlyList<TrayFlyoutHistoryItem> jobs)
    {
        RecentHistoryPanel.Children.Clear();

        if (jobs.Count == 0)
        {
            RecentHistoryPanel.Children.Add(new TextBlock
            {
                Text = LocalizationHelper.GetString("TrayFlyout_RecentHistoryNone"),
                Foreground = (Brush)TryFindResource("TextSubtleBrush"),
                TextWrapping = TextWrapping.Wrap
            });

            return;
        }

        for (var index = 0; index < jobs.Count; index++)
        {
            var job = jobs[index];
            var grid = new Grid
            {
                Margin = new Thickness(0, index == 0 ? 0 : 6, 0, 0)
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

            var startedTextBlock = new TextBlock
            {
                Text = job.StartedText,
                Style = (Style)FindResource("SubtleText")
            };
            Grid.SetColumn(startedTextBlock, 0);
            grid.Children.Add(startedTextBlock);

            var folderNameTextBlock = new TextBlock
            {
                Text = job.FolderName,
                ToolTip = job.FolderName,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(folderNameTextBlock, 1);
            grid.Children.Add(folderNameTextBlock);

            var statusTextBlock = new TextBlock
            {
                Text = job.StatusText,
                Style = (Style)FindResource("SubtleText"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(statusTextBlock, 2);
            grid.Children.Add(statusTextBlock);

            RecentHistoryPanel.Children.Add(grid);
        }
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        // The awaited task is already complete, so the handler returns as soon as the close is
        // queued, before the open action runs.
        await ExecuteViaCloseAsync(_openAction);
    }

    private async void PauseResume_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteViaCloseAsync(_pauseResumeAction);
    }

    private async void RunNow_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteViaCloseAsync(_runNowAction);
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteViaCloseAsync(_settingsAction);
    }

    private async void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Set before the dialog opens, because the dialog takes focus as soon as it appears.
        _suppressAutoClose = true;
        MessageBoxResult confirmation;
        try
        {
            confirmation = MessageBox.Show(
                this,
                LocalizationHelper.GetString("Tray_ExitConfirm_Message"),
                LocalizationHelper.GetString("Tray_ExitConfirm_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
        }
        finally
        {
            // Resetting in finally re-enables auto-close even if showing the box throws.
            _suppressAutoClose = false;
        }

        // No, or dismissing the box, leaves the flyout open without queuing anything.
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        await ExecuteViaCloseAsync(_exitAction);
    }

    private async void ManualRule_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons built by BuildManualRuleButtons carry a TrayFlyoutManualRuleItem in Tag.
        // Any other sender is ignored.
        if (sender is not Button { Tag: TrayFlyoutManualRuleItem rule })
        {
            return;
        }

        // The lambda captures this rule, so the callback that runs after the close still receives
        // the rule that was clicked.
        await ExecuteViaCloseAsync(() => _manualRuleAction(rule));
    }

    /// <summary>
    /// The action is only stored here. It runs later from the Closed handler, so awaiting the
    /// returned task does not wait for the action or observe its failures.
    /// </summary>
    private Task ExecuteViaCloseAsync(Func<Task> action)
    {
        _pendingAction = action;
        RequestClose();
        return Task.CompletedTask;
    }

    private void RequestClose()
    {
        if (_isClosingRequested)
        {
            return;
        }

        _isClosingRequested = true;
        // BeginInvoke at Background priority lets the current click or deactivation finish before
        // Close runs. IsLoaded skips the call if the window is no longer loaded, and the catch
        // keeps a failed close from escaping the dispatcher callback.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (IsLoaded)
                {
                    Close();
                }
            }
            catch
            {
                // Intentionally ignored during async close handoff.
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }
}

/// <summary>
/// Carries the IDs and names of a manual rule together with its button caption, and travels as the
/// button's Tag to the manual rule callback.
/// </summary>
public sealed record TrayFlyoutManualRuleItem(
    Guid FolderId,
    string FolderName,
    Guid RuleId,
    string RuleName,
    string DisplayText);

public sealed record TrayFlyoutHistoryItem(
    string StartedText,
    string FolderName,
    string StatusText);
