/*
 * Keeps a database record of each run and its items, and answers paged history queries, deletions,
 * retention cleanup and CSV export over it. Every public call goes through RunAsync, which takes
 * the single semaphore slot, opens a fresh context, runs the work and gives the slot back. A run
 * is recorded in order: CreateJobAsync inserts a Running job, AppendItemAsync adds items under
 * that job's id, and CompleteJobAsync writes the outcome. Paging, deletion and export share
 * Filter, which narrows jobs by folder and rule.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;

namespace cydetra.guardian.Infrastructure.Services;

/// <summary>
/// Run history in the history database. Watchers, timers and the UI call it at the same time, so
/// every call waits for the one before it; each uses its own short-lived context.
/// </summary>
public sealed class ExecutionJournalService(
    IDbContextFactory<HistoryDbContext> dbContextFactory,
    ISettingsService settingsService,
    AppPathProvider paths) : IExecutionJournalService
{
    /// <summary>
    /// One slot, taken and released only in RunAsync; the semaphore is not reentrant, so a work
    /// delegate that called another public method of this service would wait forever.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);

    /// <summary>
    /// EnsureCreatedAsync creates the database and its tables only when the database is absent, and
    /// leaves an existing one unchanged.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
        => RunAsync(db => db.Database.EnsureCreatedAsync(cancellationToken), cancellationToken);

    public Task<ExecutionJob> CreateJobAsync(MonitoredFolder folder, TriggerContext context, CancellationToken cancellationToken = default)
        => RunAsync(async db =>
        {
            // The context is disposed once RunAsync returns, so later changes to the returned job
            // are not saved; callers pass its Id to AppendItemAsync and CompleteJobAsync instead.
            var job = new ExecutionJob
            {
                MonitoredFolderId = folder.Id,
                RuleDefinitionId = context.TargetRuleId,
                TriggerSource = context.TriggerSource,
                StartedUtc = DateTimeOffset.UtcNow,
                Status = ExecutionStatus.Running
            };
            db.ExecutionJobs.Add(job);
            await db.SaveChangesAsync(cancellationToken);
            return job;
        }, cancellationToken);

    public Task AppendItemAsync(Guid jobId, ExecutionItem item, CancellationToken cancellationToken = default)
        => RunAsync(db =>
        {
            // The caller's item object is changed in place, and any ExecutionJobId it already had
            // is overwritten.
            item.ExecutionJobId = jobId;
            db.ExecutionItems.Add(item);
            return db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    public Task CompleteJobAsync(Guid jobId, ExecutionStatus status, string? errorMessage, int affectedItemCount = 0, CancellationToken cancellationToken = default)
        => RunAsync(async db =>
        {
            // A missing job throws here; the exception leaves through RunAsync, whose finally
            // still frees the slot.
            var job = await db.ExecutionJobs.FirstOrDefaultAsync(x => x.Id == jobId, cancellationToken)
                ?? throw new InvalidOperationException($"Execution job {jobId} does not exist.");
            job.Status = status;
            job.ErrorMessage = errorMessage;
            job.FinishedUtc = DateTimeOffset.UtcNow;
            // The cast drops partial milliseconds: a start at 10:00:00.000 and a finish at
            // 10:00:02.5004 give 2500.
            job.DurationMs = (long)(job.FinishedUtc.Value - job.StartedUtc).TotalMilliseconds;
            job.AffectedItemCount = affectedItemCount;
            await db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// When a rule id is given, jobs with no rule are included; the page's TotalCount is dropped.
    /// </summary>
    public async Task<IReadOnlyList<ExecutionJob>> GetRecentJobsAsync(int count, Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default)
        => (await GetHistoryPageAsync(new HistoryQuery
        {
            Take = count,
            MonitoredFolderId = monitoredFolderId,
            RuleDefinitionId = ruleDefinitionId,
            IncludeUnassignedRuleJobs = true
        }, cancellationToken)).Jobs;

    public Task<HistoryPage> GetHistoryPageAsync(HistoryQuery query, CancellationToken cancellationToken = default)
        => RunAsync(async db =>
        {
            // The status and trigger filters narrow the result further, so every given condition
            // must hold.
            var jobs = Filter(db, query.MonitoredFolderId, query.RuleDefinitionId, query.IncludeUnassignedRuleJobs);
            if (query.Status is { } status)
            {
                jobs = jobs.Where(x => x.Status == status);
            }

            if (query.TriggerSource is { } triggerSource)
            {
                jobs = jobs.Where(x => x.TriggerSource == triggerSource);
            }

            // The count runs before paging, so with 45 matching jobs, Skip 40 and Take 20 the page
            // holds 5 jobs and TotalCount is 45.
            return new HistoryPage
            {
                TotalCount = await jobs.CountAsync(cancellationToken),
                Jobs = await jobs.OrderByDescending(x => x.StartedUtc).Skip(query.Skip).Take(query.Take).ToListAsync(cancellationToken)
            };
        }, cancellationToken);

    public Task<HistoryDeleteSummary> DeleteHistoryAsync(Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default)
        => RunAsync(async db =>
        {
            // FileInfo.Length throws FileNotFoundException when the database file does not exist.
            var sizeBefore = new FileInfo(paths.HistoryDatabasePath).Length;
            // Jobs with no rule are always included, so clearing a rule's history also clears
            // those jobs, across all folders when no folder is given.
            var jobs = Filter(db, monitoredFolderId, ruleDefinitionId, true);
            // Items go first while the jobs query still finds their parents; deleting jobs first
            // would leave the subquery empty and the items in place.
            var deletedItems = await db.ExecutionItems.Where(x => jobs.Any(job => job.Id == x.ExecutionJobId)).ExecuteDeleteAsync(cancellationToken);
            var deletedJobs = await jobs.ExecuteDeleteAsync(cancellationToken);
            // The file only shrinks once the freed pages are given back.
            await db.Database.ExecuteSqlRawAsync("VACUUM", cancellationToken);
            return new HistoryDeleteSummary
            {
                DeletedJobs = deletedJobs,
                DeletedItems = deletedItems,
                ReleasedBytes = Math.Max(0, sizeBefore - new FileInfo(paths.HistoryDatabasePath).Length)
            };
        }, cancellationToken);

    public async Task ExportHistoryCsvAsync(string csvPath, Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default)
    {
        // Only the query holds the lock; building and writing the file happen after it is
        // released.
        var jobs = await RunAsync(db => Filter(db, monitoredFolderId, ruleDefinitionId, true)
            .OrderByDescending(x => x.StartedUtc)
            .ToListAsync(cancellationToken), cancellationToken);

        var builder = new StringBuilder();
        builder.AppendLine("JobId,FolderId,RuleDefinitionId,TriggerSource,Status,StartedUtc,FinishedUtc,DurationMs,AffectedItemCount,ErrorMessage");
        foreach (var job in jobs)
        {
            // string.Join writes a null RuleDefinitionId or FinishedUtc as an empty field, and "O"
            // keeps the offset and full precision.
            builder.AppendLine(string.Join(",",
                job.Id,
                job.MonitoredFolderId,
                job.RuleDefinitionId,
                job.TriggerSource,
                job.Status,
                job.StartedUtc.ToString("O"),
                job.FinishedUtc?.ToString("O"),
                job.DurationMs,
                job.AffectedItemCount,
                EscapeCsv(job.ErrorMessage)));
        }

        // A bare file name gives an empty directory, so nothing is created and the file lands in
        // the current directory.
        var directory = Path.GetDirectoryName(csvPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Any existing file is overwritten, and Encoding.UTF8 writes a byte order mark first.
        await File.WriteAllTextAsync(csvPath, builder.ToString(), Encoding.UTF8, cancellationToken);
    }

    public Task CleanupHistoryAsync(CancellationToken cancellationToken = default)
        => RunAsync(async db =>
        {
            // With 30 retention days, jobs started more than 30 days before now are removed; with
            // 0, every job started before now goes, running ones included.
            var cutoffUtc = DateTimeOffset.UtcNow.AddDays(-settingsService.Current.Cleanup.HistoryRetentionDays);
            var jobs = db.ExecutionJobs.Where(x => x.StartedUtc < cutoffUtc);
            // Items go before jobs for the same reason as in DeleteHistoryAsync; there is no
            // VACUUM here, so the file keeps its size.
            await db.ExecutionItems.Where(x => jobs.Any(job => job.Id == x.ExecutionJobId)).ExecuteDeleteAsync(cancellationToken);
            await jobs.ExecuteDeleteAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// A rule filter can also take in the folder's jobs that ran for no single rule.
    /// </summary>
    private static IQueryable<ExecutionJob> Filter(HistoryDbContext db, Guid? monitoredFolderId, Guid? ruleDefinitionId, bool includeUnassignedRuleJobs)
    {
        // No tracking, because results are handed out after the context is disposed;
        // ExecuteDeleteAsync runs on this query as well.
        var jobs = db.ExecutionJobs.AsNoTracking();
        if (monitoredFolderId is { } folderId)
        {
            jobs = jobs.Where(x => x.MonitoredFolderId == folderId);
        }

        if (ruleDefinitionId is { } ruleId)
        {
            jobs = includeUnassignedRuleJobs
                ? jobs.Where(x => x.RuleDefinitionId == ruleId || x.RuleDefinitionId == null)
                : jobs.Where(x => x.RuleDefinitionId == ruleId);
        }

        return jobs;
    }

    private async Task<T> RunAsync<T>(Func<HistoryDbContext, Task<T>> work, CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the try, so no Release happens for a slot never
        // taken.
        await _sync.WaitAsync(cancellationToken);
        try
        {
            // The context is disposed at the end of the try block, before the finally frees the
            // slot.
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            return await work(db);
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <summary>
    /// Wraps work with no result, using a placeholder value so all calls share one lock path.
    /// </summary>
    private Task RunAsync(Func<HistoryDbContext, Task> work, CancellationToken cancellationToken)
        => RunAsync(async db =>
        {
            await work(db);
            return true;
        }, cancellationToken);

    private static string? EscapeCsv(string? value)
        => value is not null && value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
}
