/*
 * Data types for rule execution and history: an entry snapshot, trigger details and settings,
 * action and rule results, preview rows, archive pipeline output, history paging and deletion
 * summaries, live activity snapshots and diagnostic export output. Only TriggerConfiguration has
 * logic, parsing JSON with a fallback to defaults, and ActionExecutionResult offers factory
 * methods for its three outcomes.
 */
using cydetra.guardian.Domain.Enums;
using System.Collections.Generic;
using System.IO;

namespace cydetra.guardian.Application.Models;

public sealed class FileSystemEntryContext
{
    /// <summary>
    /// Required members must be set in the object initializer or the code does not compile; size,
    /// times, attributes and previous path are optional and default to zero, the default date or
    /// null.
    /// </summary>
    public required string FullPath { get; init; }
    public required string Name { get; init; }
    public required string DirectoryPath { get; init; }
    public required string RootFolderPath { get; init; }
    public required string RelativePath { get; init; }
    public required string Extension { get; init; }
    public required FileSystemItemKind ItemKind { get; init; }
    public long SizeInBytes { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset LastWriteUtc { get; init; }
    public FileAttributes Attributes { get; init; }
    public string? PreviousPath { get; init; }
}

public sealed class TriggerContext
{
    public TriggerType TriggerType { get; init; }
    public TriggerSource TriggerSource { get; init; }
    public Guid? TargetRuleId { get; init; }
    public string? Path { get; init; }
    public string? PreviousPath { get; init; }
    /// <summary>
    /// Defaults to the moment the object is created unless set in the initializer.
    /// </summary>
    public DateTimeOffset OccurredUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class TriggerConfiguration
{
    /// <summary>
    /// A fresh configuration includes files but not directories and has no interval or daily time.
    /// </summary>
    public bool IncludeFiles { get; set; } = true;
    public bool IncludeDirectories { get; set; }
    public int? IntervalMinutes { get; set; }
    public string? DailyTime { get; set; }

    public static TriggerConfiguration Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new TriggerConfiguration();
        }

        try
        {
            // Uses default System.Text.Json options, so property names must match case exactly,
            // e.g. "IncludeFiles", and missing properties keep their defaults; a JSON null literal
            // also falls back to defaults.
            return System.Text.Json.JsonSerializer.Deserialize<TriggerConfiguration>(json) ?? new TriggerConfiguration();
        }
        catch
        {
            // Any deserialization error, such as malformed JSON or a wrong value type, yields
            // defaults instead of throwing.
            return new TriggerConfiguration();
        }
    }
}

public sealed class ActionExecutionResult
{
    public ExecutionStatus Status { get; init; }
    public string Details { get; init; } = string.Empty;
    public string? OutputPath { get; init; }

    /// <summary>
    /// Only Succeeded carries an output path; Skipped and Failed leave it null.
    /// </summary>
    public static ActionExecutionResult Succeeded(string details, string? outputPath = null)
        => new() { Status = ExecutionStatus.Succeeded, Details = details, OutputPath = outputPath };

    public static ActionExecutionResult Skipped(string details)
        => new() { Status = ExecutionStatus.Skipped, Details = details };

    public static ActionExecutionResult Failed(string details)
        => new() { Status = ExecutionStatus.Failed, Details = details };
}

public sealed class RuleExecutionResult
{
    public Guid JobId { get; init; }
    /// <summary>
    /// Get-only and created per instance, so results are filled by adding to this list.
    /// </summary>
    public List<PreviewItem> Items { get; } = new();
}

public sealed class PreviewResult
{
    public IReadOnlyList<PreviewItem> Items { get; init; } = [];
}

public sealed class PreviewItem
{
    public string Path { get; init; } = string.Empty;
    /// <summary>
    /// Unlike Path and PlannedActions, these three can be set after construction.
    /// </summary>
    public string RuleName { get; set; } = string.Empty;
    public bool Matched { get; set; }
    public List<string> PlannedActions { get; init; } = new();
    public string Status { get; set; } = string.Empty;
}

public sealed class ArchivePipelineResult
{
    public string? BackupPath { get; init; }
    public string WorkspacePath { get; init; } = string.Empty;
    public string ArchivePath { get; init; } = string.Empty;
}

public sealed class HistoryDeleteSummary
{
    public int DeletedJobs { get; init; }
    public int DeletedItems { get; init; }
    public long ReleasedBytes { get; init; }
}

public sealed class HistoryQuery
{
    public int Skip { get; init; }
    /// <summary>
    /// Page size is 200 unless the caller sets Take.
    /// </summary>
    public int Take { get; init; } = 200;
    public Guid? MonitoredFolderId { get; init; }
    public Guid? RuleDefinitionId { get; init; }
    public bool IncludeUnassignedRuleJobs { get; init; }
    public ExecutionStatus? Status { get; init; }
    public TriggerSource? TriggerSource { get; init; }
}

public sealed class HistoryPage
{
    public IReadOnlyList<cydetra.guardian.Domain.Entities.ExecutionJob> Jobs { get; init; } = [];
    public int TotalCount { get; init; }
}

public sealed class ExecutionActivitySnapshot
{
    public Guid FolderId { get; init; }
    public Guid? RuleId { get; init; }
    public string? CurrentPath { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
}

public sealed class DiagnosticExportResult
{
    public string ZipPath { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
}
