/*
 * Shows the execution history of one monitored folder, or of one rule in it, in a grid that is
 * filled in pages of up to 200 jobs from the journal service. The caller supplies the first rows.
 * Filter changes, deletion and "load more" then fetch pages through LoadPageAsync, which builds
 * each query from the filter combos and the count of rows already loaded. A version counter shared
 * by filter reloads and load-more lets late results of replaced filters be dropped. Jobs are
 * mapped to a private row type with non-null strings before binding.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using DomainExecutionStatus = cydetra.guardian.Domain.Enums.ExecutionStatus;
using DomainTriggerSource = cydetra.guardian.Domain.Enums.TriggerSource;

namespace cydetra.guardian.Dialogs
{
    public partial class HistoryDialog : cydetra.Controls.CydetraWindowNS.CydetraDlgWindow
    {
        private readonly Guid _folderId;
        private readonly string _folderName;
        private readonly Guid? _ruleId;
        private readonly string? _ruleName;
        private readonly IExecutionJournalService _journalService;
        private const int PageSize = 200;
        /// <summary>
        /// Always equal to _allItems.Count after a page is applied, and used as Skip for the next
        /// page.
        /// </summary>
        private int _loadedCount;
        /// <summary>
        /// The total the service last reported, or the number of rows the constructor got. For 450
        /// matching jobs, the pages load 200, 400 and then 450 rows, after which load-more stops
        /// querying.
        /// </summary>
        private int _totalCount;
        private List<HistoryRowItem> _allItems = [];
        // Counts filter reloads, so a page that was asked for before the newest one is dropped.
        private int _loadVersion;
        /// <summary>
        /// Blocks a second load-more while one page is still on its way, so the same Skip is not
        /// requested twice.
        /// </summary>
        private bool _isLoadingMore;

        public HistoryDialog(IEnumerable<ExecutionJob> items, Guid folderId, string folderName, Guid? ruleId = null, string? ruleName = null)
        {
            InitializeComponent();
            _folderId = folderId;
            _folderName = folderName;
            _ruleId = ruleId;
            _ruleName = ruleName;
            _journalService = App.GetRequiredService<IExecutionJournalService>();

            var titleKey = _ruleId is null ? "HistoryDialog_TitleForFolder" : "HistoryDialog_TitleForRule";
            var fallback = _ruleId is null ? "Verlauf für {0}" : "Verlauf für Regel {0}";
            // The title uses the resource format or the German fallback, filled with the rule name
            // or, if that is null, the folder name.
            var title = string.Format(TryFindResource(titleKey) as string ?? fallback, _ruleName ?? _folderName);
            Title = title;
            HeaderText = title;

            // The combos are filled before the rows so that both start on their "all" entry.
            BuildFilterCombos();
            // No total is passed, so _totalCount equals the number of supplied rows. Load-more
            // does nothing until a reload brings the service's total.
            SetItems(items);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private async void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            var message = LocalizationHelper.GetString(_ruleId is null ? "Confirm_ClearHistoryFolder_Message" : "Confirm_ClearHistoryRule_Message");
            var confirm = MessageBox.Show(
                message,
                LocalizationHelper.GetString("Confirm_Delete_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // ConfigureAwait(true) resumes on the UI thread, which the message box and grid
            // updates below require.
            var summary = await _journalService.DeleteHistoryAsync(_folderId, _ruleId).ConfigureAwait(true);
            // Bytes to MiB, e.g. 5,242,880 bytes gives 5.0.
            var freedMb = summary.ReleasedBytes / 1_048_576d;
            MessageBox.Show(
                string.Format(LocalizationHelper.GetString("HistoryDelete_Result"), summary.DeletedJobs, summary.DeletedItems, freedMb),
                LocalizationHelper.GetString("HistoryDelete_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Reloads the first page with the current filters so the grid shows what is left after
            // deletion.
            var page = await LoadPageAsync(reset: true).ConfigureAwait(true);
            SetItems(page.Jobs, page.TotalCount);
        }

        private async void ExportHistory_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                FileName = $"cydetra.guardian-history-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
                Filter = "CSV (*.csv)|*.csv|Alle Dateien (*.*)|*.*"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // The export is scoped by folder and rule only; the status and trigger filters are not
            // passed.
            await _journalService.ExportHistoryCsvAsync(dialog.FileName, _folderId, _ruleId).ConfigureAwait(true);
            MessageBox.Show(
                LocalizationHelper.GetString("HistoryExport_Result"),
                LocalizationHelper.GetString("HistoryExport_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedIndex in BuildFilterCombos raises this event during construction.
            // This guard stops those calls from sending queries before the window is loaded.
            if (!IsLoaded)
            {
                return;
            }

            // The reload is deliberately not awaited so the handler can stay synchronous. Each
            // call replaces the grid contents with a fresh first page for the current filters,
            // unless a newer reload has started meanwhile.
            _ = ReloadForFilterAsync();
        }

        private void BuildFilterCombos()
        {
            var allText = TryFindResource("Filter_All") as string ?? "Alle";

            var statusOptions = new List<FilterOption<DomainExecutionStatus?>> { new(allText, null) };
            // One option per enum member, labelled with its enum name; the leading null option
            // means no filter.
            statusOptions.AddRange(Enum.GetValues<DomainExecutionStatus>().Select(x => new FilterOption<DomainExecutionStatus?>(x.ToString(), x)));
            StatusFilterCombo.ItemsSource = statusOptions;
            StatusFilterCombo.SelectedIndex = 0;

            var triggerOptions = new List<FilterOption<DomainTriggerSource?>> { new(allText, null) };
            triggerOptions.AddRange(Enum.GetValues<DomainTriggerSource>().Select(x => new FilterOption<DomainTriggerSource?>(x.ToString(), x)));
            TriggerFilterCombo.ItemsSource = triggerOptions;
            TriggerFilterCombo.SelectedIndex = 0;
        }

        private void SetItems(IEnumerable<ExecutionJob> items, int? totalCount = null)
        {
            // Jobs without a rule get the localized "unassigned" label. Every other row gets the
            // dialog's rule name, which is empty in folder view.
            _allItems = items.Select(x => new HistoryRowItem
            {
                StartedUtc = x.StartedUtc,
                Status = x.Status,
                TriggerSource = x.TriggerSource,
                AffectedItemCount = x.AffectedItemCount,
                DurationMs = x.DurationMs,
                RuleAssignment = x.RuleDefinitionId is null ? LocalizationHelper.GetString("History_UnassignedRule") : (_ruleName ?? string.Empty),
                ErrorMessage = x.ErrorMessage ?? string.Empty
            }).ToList();
            _loadedCount = _allItems.Count;
            _totalCount = totalCount ?? _allItems.Count;
            HistoryGrid.ItemsSource = _allItems;
        }

        private async Task ReloadForFilterAsync()
        {
            // With two quick filter changes, the reloads take versions 1 and 2. If page 1 arrives
            // after reload 2 has started, it is ignored.
            var version = ++_loadVersion;
            try
            {
                var page = await LoadPageAsync(reset: true).ConfigureAwait(true);
                if (version == _loadVersion)
                {
                    SetItems(page.Jobs, page.TotalCount);
                }
            }
            catch (Exception exception)
            {
                // The rows of the old filters are cleared and the error is shown, since nothing
                // awaits this task.
                if (version == _loadVersion)
                {
                    SetItems([], 0);
                }

                // The error is shown even when a newer reload has superseded this one.
                MessageBox.Show(exception.Message, LocalizationHelper.GetString("Msg_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void LoadMore_Click(object sender, RoutedEventArgs e)
        {
            // _totalCount comes from the last page returned by the service. Once the loaded count
            // reaches it, or while a page is still coming, the button does nothing and no query is
            // sent.
            if (_isLoadingMore || _loadedCount >= _totalCount)
            {
                return;
            }

            // The version is captured before the await so the check below can tell whether the
            // filters were reloaded in between.
            var version = _loadVersion;
            _isLoadingMore = true;
            Application.Models.HistoryPage page;
            try
            {
                page = await LoadPageAsync(reset: false).ConfigureAwait(true);
            }
            finally
            {
                // Resetting the flag in finally keeps the button working after a failed query; the
                // exception then leaves this async void handler.
                _isLoadingMore = false;
            }

            // A filter change while the page was coming has replaced the rows it would extend.
            if (version != _loadVersion)
            {
                return;
            }

            _allItems.AddRange(page.Jobs.Select(x => new HistoryRowItem
            {
                StartedUtc = x.StartedUtc,
                Status = x.Status,
                TriggerSource = x.TriggerSource,
                AffectedItemCount = x.AffectedItemCount,
                DurationMs = x.DurationMs,
                RuleAssignment = x.RuleDefinitionId is null ? LocalizationHelper.GetString("History_UnassignedRule") : (_ruleName ?? string.Empty),
                ErrorMessage = x.ErrorMessage ?? string.Empty
            }));

            _loadedCount = _allItems.Count;
            _totalCount = page.TotalCount;
            // A List does not notify the grid of added rows, and assigning the same instance again
            // changes nothing. Clearing the source first makes the grid re-read the list.
            HistoryGrid.ItemsSource = null;
            HistoryGrid.ItemsSource = _allItems;
        }

        private Task<Application.Models.HistoryPage> LoadPageAsync(bool reset)
        {
            // No selection or the "all" option yields null, which leaves that filter unset.
            var selectedStatus = (StatusFilterCombo.SelectedItem as FilterOption<DomainExecutionStatus?>)?.Value;
            var selectedTrigger = (TriggerFilterCombo.SelectedItem as FilterOption<DomainTriggerSource?>)?.Value;
            var query = new Application.Models.HistoryQuery
            {
                Skip = reset ? 0 : _loadedCount,
                Take = PageSize,
                MonitoredFolderId = _folderId,
                RuleDefinitionId = _ruleId,
                IncludeUnassignedRuleJobs = _ruleId is not null,
                Status = selectedStatus,
                TriggerSource = selectedTrigger
            };
            return _journalService.GetHistoryPageAsync(query);
        }

        /// <summary>
        /// Grid row model. Its strings are never null, so the columns do not have to handle missing
        /// text.
        /// </summary>
        private sealed class HistoryRowItem
        {
            public DateTimeOffset StartedUtc { get; init; }
            public DomainExecutionStatus Status { get; init; }
            public DomainTriggerSource TriggerSource { get; init; }
            public int AffectedItemCount { get; init; }
            public long DurationMs { get; init; }
            public string RuleAssignment { get; init; } = string.Empty;
            public string ErrorMessage { get; init; } = string.Empty;
        }

        /// <summary>
        /// Combo entry pairing the display text with the filter value; a null Value stands for all.
        /// </summary>
        private sealed record FilterOption<T>(string DisplayName, T Value);
    }
}
