/*
 * Shows the execution journal in a grid, fetched from the journal service in pages filtered by the
 * status and trigger combo boxes. The first load and every filter change go through
 * ReloadForFilterAsync, which fetches from offset zero and replaces the rows. The Load more button
 * appends the next page, starting at the number of rows already loaded. Both paths fill the folder
 * column from a fresh id-to-name lookup of monitored folders read through a short-lived database
 * context, and they share _loadVersion so that a result arriving after a newer reload is
 * discarded.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using cydetra.Controls.CydetraWindowNS;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Data;

namespace cydetra.guardian.Dialogs;

/// <summary>
/// Dialog zum Durchsuchen der kompletten Ausführungshistorie – mit Server-side-Paging
/// und Filtern nach Status / Trigger.
/// </summary>
public partial class HistoryBrowserDialog : CydetraDlgWindow
{
    private readonly IExecutionJournalService _journalService;
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;
    /// <summary>
    /// Sent as Take on every query; after two full pages the third request asks for Skip 1000, Take
    /// 500.
    /// </summary>
    private const int PageSize = 500;

    /// <summary>
    /// Replaced wholesale by a reload and extended in place by Load more.
    /// </summary>
    private List<HistoryRowItem> _allItems = [];
    /// <summary>
    /// Used as the Skip of the next page and compared with _totalCount; both start at zero, so Load
    /// more does nothing before the first load.
    /// </summary>
    private int _loadedCount;
    private int _totalCount;
    /// <summary>
    /// Counts filter reloads, so a page that was asked for before the newest one is dropped.
    /// </summary>
    private int _loadVersion;

    public HistoryBrowserDialog(IExecutionJournalService journalService)
    {
        InitializeComponent();

        _journalService = journalService;
        // The context factory comes from the application's service container, not from the
        // constructor argument.
        _dbContextFactory = App.GetRequiredService<IDbContextFactory<GuardianDbContext>>();

        // Setting SelectedIndex here raises SelectionChanged before the window is loaded; the
        // IsLoaded guard drops those events, and the Loaded handler does the first load instead.
        BuildFilterCombos();
        Loaded += HistoryBrowserDialog_Loaded;
    }

    private async void HistoryBrowserDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // The first page is loaded once the dialog is shown, with the filters at "all".
        await ReloadForFilterAsync();
    }

    private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // Fire-and-forget, so two quick filter changes can run overlapping reloads; only the one
        // started last fills the grid.
        _ = ReloadForFilterAsync();
    }

    private void BuildFilterCombos()
    {
        // Falls back to a literal label when the Filter_All resource is not found.
        var allLabel = TryFindResource("Filter_All") as string ?? "Alle";
        // The first option carries a null value meaning no filter; one option per enum member
        // follows, labelled by its ToString.
        var statusOptions = new List<FilterOption<ExecutionStatus?>>
        {
            new(allLabel, null),
        };
        statusOptions.AddRange(Enum.GetValues<ExecutionStatus>().Select(x => new FilterOption<ExecutionStatus?>(x.ToString(), x)));
        StatusFilterCombo.ItemsSource = statusOptions;
        StatusFilterCombo.SelectedIndex = 0;

        var triggerOptions = new List<FilterOption<TriggerSource?>>
        {
            new(allLabel, null),
        };
        triggerOptions.AddRange(Enum.GetValues<TriggerSource>().Select(x => new FilterOption<TriggerSource?>(x.ToString(), x)));
        TriggerFilterCombo.ItemsSource = triggerOptions;
        TriggerFilterCombo.SelectedIndex = 0;
    }

    private async Task ReloadForFilterAsync()
    {
        // Incremented before any await, so this call holds the newest number until another reload
        // starts.
        var version = ++_loadVersion;
        try
        {
            LoadingOverlay.Visibility = Visibility.Visible;

            var page = await LoadPageAsync(reset: true);

            await using var dbContext = await _dbContextFactory.CreateDbContextAsync();
            var folderLookup = (await dbContext.MonitoredFolders
                    .AsNoTracking()
                    .Select(x => new { x.Id, x.DisplayName })
                    .ToListAsync())
                .ToDictionary(x => x.Id, x => x.DisplayName);
            // Checked only after both awaits, since a newer reload can only have started while
            // this one was suspended.
            if (version != _loadVersion)
            {
                return;
            }

            // The row list and counters are rebuilt only for the newest reload, so the grid never
            // shows a stale filter's rows.
            _allItems = page.Jobs
                .Select(x => new HistoryRowItem
                {
                    StartedUtc = x.StartedUtc,
                    FolderName = x.MonitoredFolderId is not null && folderLookup.TryGetValue(x.MonitoredFolderId.Value, out var name) ? name : string.Empty,
                    Status = x.Status,
                    TriggerSource = x.TriggerSource,
                    AffectedItemCount = x.AffectedItemCount,
                    DurationMs = x.DurationMs,
                    ErrorMessage = x.ErrorMessage ?? string.Empty,
                })
                .ToList();

            _loadedCount = _allItems.Count;
            _totalCount = page.TotalCount;

            HistoryGrid.ItemsSource = _allItems;
        }
        catch (Exception exception)
        {
            // Nothing awaits a reload started by a filter change, so the error is shown here.
            MessageBox.Show(exception.Message, TryFindResource("Msg_Error") as string, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private async void LoadMore_Click(object sender, RoutedEventArgs e)
    {
        if (_loadedCount >= _totalCount) return;

        // Captured but not incremented, because appending a page must not cancel a reload, while a
        // reload must cancel the append.
        var version = _loadVersion;
        try
        {
            LoadingOverlay.Visibility = Visibility.Visible;

            var page = await LoadPageAsync(reset: false);

            await using var dbContext = await _dbContextFactory.CreateDbContextAsync();
            var folderLookup = (await dbContext.MonitoredFolders
                    .AsNoTracking()
                    .Select(x => new { x.Id, x.DisplayName })
                    .ToListAsync())
                .ToDictionary(x => x.Id, x => x.DisplayName);
            // A filter change while the page was coming has replaced the rows it would extend.
            if (version != _loadVersion)
            {
                return;
            }

            _allItems.AddRange(page.Jobs.Select(x => new HistoryRowItem
            {
                StartedUtc = x.StartedUtc,
                FolderName = x.MonitoredFolderId is not null && folderLookup.TryGetValue(x.MonitoredFolderId.Value, out var name) ? name : string.Empty,
                Status = x.Status,
                TriggerSource = x.TriggerSource,
                AffectedItemCount = x.AffectedItemCount,
                DurationMs = x.DurationMs,
                ErrorMessage = x.ErrorMessage ?? string.Empty,
            }));

            _loadedCount = _allItems.Count;
            _totalCount = page.TotalCount;

            // The list instance is unchanged and raises no change notifications, so the source is
            // cleared first to make the grid read the appended rows.
            HistoryGrid.ItemsSource = null;
            HistoryGrid.ItemsSource = _allItems;
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private Task<HistoryPage> LoadPageAsync(bool reset)
    {
        // A missing selection yields null, which filters the same as "all".
        var status = (StatusFilterCombo.SelectedItem as FilterOption<ExecutionStatus?>)?.Value;
        var trigger = (TriggerFilterCombo.SelectedItem as FilterOption<TriggerSource?>)?.Value;

        // With reset the query starts at zero; otherwise, with 500 rows loaded, it asks for Skip
        // 500, Take 500 under the current filters.
        return _journalService.GetHistoryPageAsync(new HistoryQuery
        {
            Skip = reset ? 0 : _loadedCount,
            Take = PageSize,
            Status = status,
            TriggerSource = trigger,
        });
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// One grid row projected from a journal job, with a missing error message stored as an empty
    /// string.
    /// </summary>
    private sealed class HistoryRowItem
    {
        public DateTimeOffset StartedUtc { get; init; }
        public string FolderName { get; init; } = string.Empty;
        public ExecutionStatus Status { get; init; }
        public TriggerSource TriggerSource { get; init; }
        public int AffectedItemCount { get; init; }
        public long DurationMs { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// Combo item pairing a label with a filter value; a null Value means the filter is off.
    /// </summary>
    private sealed record FilterOption<T>(string DisplayName, T Value);
}
