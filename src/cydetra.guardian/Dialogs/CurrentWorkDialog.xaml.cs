/*
 * Shows a live grid of in-progress executions, rebuilt on load and on every ActivityChanged event
 * from the activity service. Each refresh takes the service's snapshots, then loads folder and
 * rule id-to-name maps from a fresh no-tracking database context, and turns each snapshot into a
 * display row. The event subscription made in the constructor is removed when the window closes.
 * The DataContext holds only the cancel command passed in by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.ViewModels;

namespace cydetra.guardian.Dialogs;

public partial class CurrentWorkDialog : Controls.CydetraWindowNS.CydetraDlgWindow
{
    private readonly IExecutionActivityService _activityService;
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;

    public CurrentWorkDialog(
        IExecutionActivityService activityService,
        IDbContextFactory<GuardianDbContext> dbContextFactory,
        ICommand cancelCommand)
    {
        InitializeComponent();
        _activityService = activityService;
        _dbContextFactory = dbContextFactory;
        DataContext = new CurrentWorkDialogContext(cancelCommand);
        Loaded += CurrentWorkDialog_Loaded;
        Closed += CurrentWorkDialog_Closed;
        // This handler is unsubscribed in CurrentWorkDialog_Closed. Without that, the service
        // keeps a reference to the closed window and keeps refreshing it.
        _activityService.ActivityChanged += ActivityService_ActivityChanged;
    }

    private async void CurrentWorkDialog_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private void CurrentWorkDialog_Closed(object? sender, EventArgs e)
    {
        _activityService.ActivityChanged -= ActivityService_ActivityChanged;
    }

    private async void ActivityService_ActivityChanged(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread, so the refresh runs on the dispatcher because
        // it assigns WorkGrid.ItemsSource.
        await Dispatcher.InvokeAsync(async () =>
        {
            await RefreshAsync();
        });
    }

    private async Task RefreshAsync()
    {
        var snapshots = _activityService.GetSnapshots();

        // A new context per refresh keeps overlapping refreshes from sharing one context, and
        // disposal happens when the method ends.
        await using var db = await _dbContextFactory.CreateDbContextAsync();

        // Every folder and rule name is loaded each time, so rows need no per-snapshot query.
        var folderNames = await db.MonitoredFolders
            .AsNoTracking()
            .Select(x => new { x.Id, x.DisplayName })
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName);

        var ruleNames = await db.RuleDefinitions
            .AsNoTracking()
            .Select(x => new { x.Id, x.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name);

        WorkGrid.ItemsSource = snapshots
            .Select(x => ToRow(x, folderNames, ruleNames))
            .ToList();
    }

    private static CurrentWorkRow ToRow(
        ExecutionActivitySnapshot snapshot,
        IReadOnlyDictionary<Guid, string> folderNames,
        IReadOnlyDictionary<Guid, string> ruleNames)
    {
        // If a folder id has no name, the row shows the GUID text. A null or unknown rule id gives
        // an empty rule name, and a null path becomes empty.
        return new CurrentWorkRow
        {
            FolderName = folderNames.TryGetValue(snapshot.FolderId, out var folderName)
                ? folderName
                : snapshot.FolderId.ToString(),
            RuleName = snapshot.RuleId is not null && ruleNames.TryGetValue(snapshot.RuleId.Value, out var ruleName)
                ? ruleName
                : string.Empty,
            StartedUtc = snapshot.StartedUtc,
            CurrentPath = snapshot.CurrentPath ?? string.Empty
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // WPF allows setting DialogResult only when the window was opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// This is a binding target so the XAML can reach the caller's cancel command.
    /// </summary>
    private sealed class CurrentWorkDialogContext
    {
        public CurrentWorkDialogContext(ICommand cancelCommand)
        {
            CancelCommand = cancelCommand;
        }

        public ICommand CancelCommand { get; }
    }

    /// <summary>
    /// Each row is an immutable projection of one snapshot for the grid.
    /// </summary>
    private sealed class CurrentWorkRow
    {
        public DateTimeOffset StartedUtc { get; init; }
        public string FolderName { get; init; } = string.Empty;
        public string RuleName { get; init; } = string.Empty;
        public string CurrentPath { get; init; } = string.Empty;
    }
}
