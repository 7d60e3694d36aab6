/*
 * Resolves real services from a shared app host and exercises seeding, the execution journal,
 * history cleanup, settings persistence and the diagnostic export against its data folder. Journal
 * jobs are made through RunJobAsync, so each carries exactly one item and an affected count of 1.
 * Queries are narrowed to the test's own folder id, so jobs written by other tests into the same
 * store stay out of the counts.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Infrastructure.Seeding;
using cydetra.guardian.Infrastructure.Services;

namespace cydetra.guardian.Tests.Infrastructure;

/// <summary>
/// Tests in one xUnit collection share a single AppHostFixture and do not run in parallel with each
/// other, which matters because they write to the same data folder and settings.
/// </summary>
[Collection("AppData")]
public sealed class InfrastructureTests(AppHostFixture app)
{
    private readonly IExecutionJournalService _journal = app.Get<IExecutionJournalService>();

    [Fact]
    public async Task Startup_LeavesSeededFoldersAndRulesReadable_AndSeedsOnlyOnce()
    {
        var factory = app.Get<IDbContextFactory<GuardianDbContext>>();
        await using (var db = await factory.CreateDbContextAsync())
        {
            // Seeds again on top of what startup already seeded. The counts below, two folders and
            // three rules, would grow if the second call added data.
            await GuardianSeedData.SeedAsync(db);
        }

        await using var read = await factory.CreateDbContextAsync();
        var folders = await read.MonitoredFolders
            .Include(x => x.Rules).ThenInclude(x => x.ConditionGroups).ThenInclude(x => x.Conditions)
            .Include(x => x.Rules).ThenInclude(x => x.Actions)
            .ToListAsync();
        Assert.Equal(["Archiv Dropzone", "Rechnungen Eingang"], folders.Select(x => x.DisplayName).Order());
        var sortRule = folders.SelectMany(x => x.Rules).Single(x => x.Name == "PDF nach Jahr sortieren");
        Assert.Equal(TriggerType.FileCreated, sortRule.TriggerType);
        // Every seeded rule carries exactly one When group combined with All and one Except group
        // combined with Any.
        Assert.All(folders.SelectMany(x => x.Rules), rule => Assert.Equal(
            [(RuleGroupRole.When, ConditionGroupOperator.All), (RuleGroupRole.Except, ConditionGroupOperator.Any)],
            rule.ConditionGroups.Select(x => (x.GroupRole, x.GroupOperator)).Order()));
        var condition = sortRule.ConditionGroups.Single(x => x.GroupRole == RuleGroupRole.When).Conditions.Single();
        Assert.Equal((ConditionType.Extension, ConditionOperator.Equals, ".pdf"), (condition.ConditionType, condition.Operator, condition.Value));
        Assert.Equal(RuleActionType.SortIntoSubfolder, sortRule.Actions.Single().ActionType);
        Assert.Equal(3, folders.Sum(x => x.Rules.Count));
    }

    [Fact]
    public async Task Journal_RecordsFiltersExportsAndDeletesJobs()
    {
        var folder = new MonitoredFolder();
        var ruleId = Guid.NewGuid();
        var ruleJob = await RunJobAsync(folder, ruleId, TriggerSource.Manual, ExecutionStatus.Succeeded, null);
        var folderJob = await RunJobAsync(folder, null, TriggerSource.Watcher, ExecutionStatus.Failed, "kaputt, \"sehr\"");
        var otherRuleJob = await RunJobAsync(folder, Guid.NewGuid(), TriggerSource.Scheduled, ExecutionStatus.Succeeded, null);

        // Recent jobs come back newest first.
        Assert.Equal([otherRuleJob, folderJob, ruleJob], (await _journal.GetRecentJobsAsync(10, folder.Id)).Select(x => x.Id));
        var ruleHistory = await _journal.GetRecentJobsAsync(10, folder.Id, ruleId);
        // The job without a rule id appears in the rule's history, while the job of another rule
        // does not.
        Assert.Equal([folderJob, ruleJob], ruleHistory.Select(x => x.Id));
        var stored = ruleHistory[1];
        // ruleHistory[1] is the older ruleJob, and its affected count of 1 comes from
        // CompleteJobAsync.
        Assert.Equal((ExecutionStatus.Succeeded, 1, true), (stored.Status, stored.AffectedItemCount, stored.FinishedUtc >= stored.StartedUtc));

        // Take = 1 limits the page but not the total. TotalCount still counts both matching jobs,
        // and the single job returned is the newest, folderJob.
        var page = await _journal.GetHistoryPageAsync(new HistoryQuery { MonitoredFolderId = folder.Id, RuleDefinitionId = ruleId, IncludeUnassignedRuleJobs = true, Take = 1 });
        Assert.Equal((2, folderJob), (page.TotalCount, Assert.Single(page.Jobs).Id));
        Assert.Equal(ruleJob, Assert.Single((await _journal.GetHistoryPageAsync(new HistoryQuery { MonitoredFolderId = folder.Id, TriggerSource = TriggerSource.Manual })).Jobs).Id);
        Assert.Equal(folderJob, Assert.Single((await _journal.GetHistoryPageAsync(new HistoryQuery { MonitoredFolderId = folder.Id, Status = ExecutionStatus.Failed })).Jobs).Id);

        var csvPath = Path.Combine(app.DataHome, "export", "history.csv");
        await _journal.ExportHistoryCsvAsync(csvPath, folder.Id, ruleId);
        var lines = await File.ReadAllLinesAsync(csvPath);
        // One header line plus the two jobs in the rule's history.
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("JobId,FolderId,", lines[0]);
        // lines[1] is folderJob, the newest job. Its error holds a comma and quotes, so the field
        // is wrapped in quotes and each inner quote is doubled.
        Assert.EndsWith(",\"kaputt, \"\"sehr\"\"\"", lines[1]);

        var summary = await _journal.DeleteHistoryAsync(folder.Id, ruleId);
        // Two jobs with one item each are removed, leaving only the other rule's job.
        Assert.Equal((2, 2), (summary.DeletedJobs, summary.DeletedItems));
        Assert.Equal([otherRuleJob], (await _journal.GetRecentJobsAsync(10, folder.Id)).Select(x => x.Id));
    }

    [Fact]
    public async Task Cleanup_RemovesJobsPastRetention()
    {
        var folder = new MonitoredFolder();
        var oldJob = await RunJobAsync(folder, null, TriggerSource.Interval, ExecutionStatus.Succeeded, null);
        var newJob = await RunJobAsync(folder, null, TriggerSource.Interval, ExecutionStatus.Succeeded, null);
        await using (var db = await app.Get<IDbContextFactory<HistoryDbContext>>().CreateDbContextAsync())
        {
            // Back-dates oldJob to one day beyond the configured retention, so cleanup must drop
            // it while newJob, started now, stays.
            var startedUtc = DateTimeOffset.UtcNow.AddDays(-app.Get<ISettingsService>().Current.Cleanup.HistoryRetentionDays - 1);
            await db.ExecutionJobs.Where(x => x.Id == oldJob).ExecuteUpdateAsync(s => s.SetProperty(x => x.StartedUtc, startedUtc));
        }

        await app.Get<IGuardianCleanupService>().RunCleanupAsync();

        Assert.Equal([newJob], (await _journal.GetRecentJobsAsync(10, folder.Id)).Select(x => x.Id));
    }

    [Fact]
    public async Task Settings_SaveAndLoad_RoundTripInTheAppFolder()
    {
        var settings = app.Get<ISettingsService>();
        var (language, debounce) = (settings.Current.LanguageCode, settings.Current.DebounceMilliseconds);
        // The padded upper-case code must come back as "en" when loaded.
        settings.Current.LanguageCode = " EN ";
        settings.Current.DebounceMilliseconds = 700;
        await settings.SaveAsync();

        // A new SettingsService reads from disk, so the assertion sees what was persisted rather
        // than the in-memory Current.
        var loaded = await new SettingsService(app.Get<AppPathProvider>()).LoadAsync();
        (settings.Current.LanguageCode, settings.Current.DebounceMilliseconds) = (language, debounce);
        await settings.SaveAsync();

        Assert.Equal(("en", 700), (loaded.LanguageCode, loaded.DebounceMilliseconds));
    }

    [Fact]
    public async Task DiagnosticExport_WritesZipWithRules()
    {
        var zipPath = Path.Combine(app.DataHome, "export", "diagnostics.zip");

        var result = await app.Get<IDiagnosticExportService>().ExportAsync(zipPath, "1.2.3");

        using var zip = ZipFile.OpenRead(result.ZipPath);
        using var reader = new StreamReader(zip.GetEntry("rules.json")!.Open());
        Assert.Contains("PDF nach Jahr sortieren", await reader.ReadToEndAsync());
        Assert.NotNull(zip.GetEntry("recent-history.csv"));
    }

    /// <summary>
    /// Creates a job, appends one item with the given status, and completes the job with that
    /// status, the error and an affected count of 1. It returns the job id for the ordering and
    /// filter checks.
    /// </summary>
    private async Task<Guid> RunJobAsync(MonitoredFolder folder, Guid? ruleId, TriggerSource source, ExecutionStatus status, string? error)
    {
        var job = await _journal.CreateJobAsync(folder, new TriggerContext { TriggerSource = source, TargetRuleId = ruleId });
        await _journal.AppendItemAsync(job.Id, new ExecutionItem { Path = "a.txt", RuleName = "r", Status = status });
        await _journal.CompleteJobAsync(job.Id, status, error, 1);
        return job.Id;
    }
}
