/*
 * Contract for recording and reading execution history. CreateJobAsync builds an ExecutionJob from
 * a folder and trigger context, while AppendItemAsync and CompleteJobAsync address a job by its
 * Guid. The recent-jobs, delete and CSV export members share optional folder and rule id filters,
 * and GetHistoryPageAsync takes a HistoryQuery for paged results.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Abstractions;

public interface IExecutionJournalService
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<ExecutionJob> CreateJobAsync(MonitoredFolder folder, TriggerContext context, CancellationToken cancellationToken = default);
    Task AppendItemAsync(Guid jobId, ExecutionItem item, CancellationToken cancellationToken = default);
    /// <summary>
    /// affectedItemCount defaults to 0 and errorMessage may be null, so a caller can close a job
    /// with only a status.
    /// </summary>
    Task CompleteJobAsync(Guid jobId, ExecutionStatus status, string? errorMessage, int affectedItemCount = 0, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ExecutionJob>> GetRecentJobsAsync(int count, Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default);
    Task<HistoryPage> GetHistoryPageAsync(HistoryQuery query, CancellationToken cancellationToken = default);
    Task<HistoryDeleteSummary> DeleteHistoryAsync(Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default);
    Task ExportHistoryCsvAsync(string csvPath, Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default);
    Task CleanupHistoryAsync(CancellationToken cancellationToken = default);
}
