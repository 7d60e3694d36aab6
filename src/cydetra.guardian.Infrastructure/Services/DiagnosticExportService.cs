/*
 * Builds a diagnostic ZIP archive. Text entries are written in a fixed order: the version, a path
 * list, current settings, activity snapshots, the folder and rule tree read from the database, and
 * a CSV of job history. Recent log files are then copied in from disk. Each text entry is built in
 * memory as a string and written through AddTextEntryAsync, and the other services are only read.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Models;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class DiagnosticExportService : IDiagnosticExportService
{
    /// <summary>
    /// Shared by every JSON entry; indented output keeps the files readable when the archive is
    /// opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly IDbContextFactory<GuardianDbContext> _guardianDbContextFactory;
    private readonly IExecutionJournalService _journalService;
    private readonly IExecutionActivityService _activityService;
    private readonly ISettingsService _settingsService;
    private readonly AppPathProvider _paths;

    public DiagnosticExportService(
        IDbContextFactory<GuardianDbContext> guardianDbContextFactory,
        IExecutionJournalService journalService,
        IExecutionActivityService activityService,
        ISettingsService settingsService,
        AppPathProvider paths)
    {
        _guardianDbContextFactory = guardianDbContextFactory;
        _journalService = journalService;
        _activityService = activityService;
        _settingsService = settingsService;
        _paths = paths;
    }

    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace path before touching the disk. The
    /// size is read only after the using block, because disposing the ZipArchive writes the central
    /// directory and finishes the file.
    /// </summary>
    public async Task<DiagnosticExportResult> ExportAsync(string zipPath, string appVersion, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(zipPath))
        {
            throw new ArgumentException("ZIP path is required.", nameof(zipPath));
        }

        // A bare file name such as diag.zip has an empty directory part, so nothing is created and
        // the file goes to the current working directory.
        var directory = Path.GetDirectoryName(zipPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ZipFile.Open in Create mode creates the file as new and fails if it already exists, so
        // an earlier export at the same path is deleted first.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        // Entries are written one after another, each closed before the next, since a ZipArchive
        // in Create mode allows only one open entry stream. If a step throws, the partly written
        // file stays at zipPath.
        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            await AddTextEntryAsync(archive, "app-version.txt", $"cydetra.guardian {appVersion}{Environment.NewLine}", cancellationToken);
            await AddTextEntryAsync(archive, "paths.txt", BuildPathsText(), cancellationToken);
            await AddTextEntryAsync(archive, "settings.json", JsonSerializer.Serialize(_settingsService.Current, JsonOptions), cancellationToken);
            await AddTextEntryAsync(archive, "activity.json", JsonSerializer.Serialize(_activityService.GetSnapshots(), JsonOptions), cancellationToken);
            await AddTextEntryAsync(archive, "rules.json", await BuildRulesJsonAsync(cancellationToken), cancellationToken);
            await AddTextEntryAsync(archive, "recent-history.csv", await BuildRecentHistoryCsvAsync(cancellationToken), cancellationToken);
            AddLogFiles(archive);
        }

        return new DiagnosticExportResult
        {
            ZipPath = zipPath,
            SizeBytes = new FileInfo(zipPath).Length,
        };
    }

    /// <summary>
    /// Rules is included twice because each Include chain follows one branch below it: one chain
    /// loads actions, the other condition groups and their conditions. AsSplitQuery loads each
    /// collection in its own SQL query instead of one join that repeats folder rows for every
    /// action and condition combination. AsNoTracking fits because nothing is saved.
    /// </summary>
    private async Task<string> BuildRulesJsonAsync(CancellationToken cancellationToken)
    {
        await using var db = await _guardianDbContextFactory.CreateDbContextAsync(cancellationToken);
        var folders = await db.MonitoredFolders
            .AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Rules)
            .ThenInclude(x => x.Actions)
            .Include(x => x.Rules)
            .ThenInclude(x => x.ConditionGroups)
            .ThenInclude(x => x.Conditions)
            .OrderBy(x => x.DisplayName)
            .ToListAsync(cancellationToken);

        // Only the listed columns reach the JSON. Rules sort by Priority, and groups, conditions
        // and actions by SortOrder, all in memory; these lazy Selects run inside
        // JsonSerializer.Serialize, over data already loaded.
        var payload = folders.Select(folder => new
        {
            folder.Id,
            folder.DisplayName,
            folder.PhysicalPath,
            folder.IsActive,
            folder.IncludeSubfolders,
            folder.MonitoringMode,
            folder.SourceKind,
            folder.IncludePattern,
            folder.ExcludePattern,
            Rules = folder.Rules
                .OrderBy(rule => rule.Priority)
                .Select(rule => new
                {
                    rule.Id,
                    rule.Name,
                    rule.IsActive,
                    rule.Priority,
                    rule.TriggerType,
                    rule.TriggerConfig,
                    rule.StopProcessingOnMatch,
                    ConditionGroups = rule.ConditionGroups
                        .OrderBy(group => group.SortOrder)
                        .Select(group => new
                        {
                            group.Id,
                            group.GroupRole,
                            group.GroupOperator,
                            Conditions = group.Conditions.OrderBy(condition => condition.SortOrder).Select(condition => new
                            {
                                condition.Id,
                                condition.ConditionType,
                                condition.Operator,
                                condition.Value,
                                condition.SecondaryValue,
                                condition.IgnoreCase,
                                condition.SortOrder,
                            }),
                        }),
                    Actions = rule.Actions.OrderBy(action => action.SortOrder)
                        .Select(action => new { action.Id, action.ActionType, action.SortOrder, action.ConfigurationJson }),
                }),
        });

        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Requests one page of at most 200 jobs; which jobs come back, and in what order, is decided
    /// by GetHistoryPageAsync. Header and rows keep the same ten columns, and a null id, finish
    /// time or error message becomes an empty cell.
    /// </summary>
    private async Task<string> BuildRecentHistoryCsvAsync(CancellationToken cancellationToken)
    {
        var page = await _journalService.GetHistoryPageAsync(new HistoryQuery
        {
            Take = 200,
        }, cancellationToken);

        var builder = new StringBuilder();
        builder.AppendLine("JobId,FolderId,RuleDefinitionId,TriggerSource,Status,StartedUtc,FinishedUtc,DurationMs,AffectedItemCount,ErrorMessage");

        foreach (ExecutionJob job in page.Jobs)
        {
            builder.AppendLine(string.Join(",",
                EscapeCsv(job.Id.ToString()),
                EscapeCsv(job.MonitoredFolderId?.ToString() ?? string.Empty),
                EscapeCsv(job.RuleDefinitionId?.ToString() ?? string.Empty),
                EscapeCsv(job.TriggerSource.ToString()),
                EscapeCsv(job.Status.ToString()),
                EscapeCsv(job.StartedUtc.ToString("O")),
                EscapeCsv(job.FinishedUtc?.ToString("O") ?? string.Empty),
                EscapeCsv(job.DurationMs.ToString()),
                EscapeCsv(job.AffectedItemCount.ToString()),
                EscapeCsv(job.ErrorMessage ?? string.Empty)));
        }

        return builder.ToString();
    }

    /// <summary>
    /// One Key=Value line per path, followed by the process path, machine name and OS version.
    /// </summary>
    private string BuildPathsText()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"RootPath={_paths.RootPath}");
        builder.AppendLine($"ConfigFilePath={_paths.ConfigFilePath}");
        builder.AppendLine($"DatabasePath={_paths.DatabasePath}");
        builder.AppendLine($"HistoryDatabasePath={_paths.HistoryDatabasePath}");
        builder.AppendLine($"LogsPath={_paths.LogsPath}");
        builder.AppendLine($"WorkspaceRootPath={_paths.WorkspaceRootPath}");
        builder.AppendLine($"RecycleBinPath={_paths.RecycleBinPath}");
        builder.AppendLine($"ProcessPath={Environment.ProcessPath}");
        builder.AppendLine($"MachineName={Environment.MachineName}");
        builder.AppendLine($"OSVersion={Environment.OSVersion}");
        return builder.ToString();
    }

    /// <summary>
    /// Takes at most the ten most recently written files from the top level of the logs folder,
    /// without searching subfolders, under a logs/ prefix. A missing logs folder is skipped. An
    /// error log in the system temp folder is added when it exists.
    /// </summary>
    private void AddLogFiles(ZipArchive archive)
    {
        if (Directory.Exists(_paths.LogsPath))
        {
            foreach (var file in Directory.EnumerateFiles(_paths.LogsPath)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(10))
            {
                archive.CreateEntryFromFile(file, $"logs/{Path.GetFileName(file)}", CompressionLevel.Optimal);
            }
        }

        var globalErrorLogPath = Path.Combine(Path.GetTempPath(), "cydetra.guardian-error.log");
        if (File.Exists(globalErrorLogPath))
        {
            archive.CreateEntryFromFile(globalErrorLogPath, "logs/cydetra.guardian-error.log", CompressionLevel.Optimal);
        }
    }

    /// <summary>
    /// Encoding.UTF8 makes the writer emit a byte order mark. Disposal runs in reverse order, so
    /// the writer flushes before the entry stream closes, and that closes the entry so the next one
    /// can start.
    /// </summary>
    private static async Task AddTextEntryAsync(ZipArchive archive, string name, string content, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await using var writer = new StreamWriter(stream, Encoding.UTF8);
        await writer.WriteAsync(content.AsMemory(), cancellationToken);
    }

    /// <summary>
    /// A quote inside the value is doubled, and the field is wrapped in quotes only if it holds a
    /// comma, quote, CR or LF. For example, say "hi", x becomes "say ""hi"", x", while Completed
    /// comes back unchanged. Null and empty both give an empty field.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var escaped = value.Replace("\"", "\"\"");
        if (!escaped.Contains(',') && !escaped.Contains('"') && !escaped.Contains('\n') && !escaped.Contains('\r'))
        {
            return escaped;
        }

        return $"\"{escaped}\"";
    }
}
