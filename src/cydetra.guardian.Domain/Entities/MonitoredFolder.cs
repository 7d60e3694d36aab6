/*
 * Plain data classes for folders to watch, the rules attached to each folder, each rule's
 * condition groups, conditions and actions, per-rule runtime state, execution history (jobs
 * holding items), archive workspaces and key/value settings. Links between objects are held twice,
 * as Guid id properties and as object references or collections, and nothing here keeps the two in
 * step. The classes have no behaviour, so every rule about valid values rests with the code that
 * fills them.
 */
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Domain.Entities;

public sealed class MonitoredFolder
{
    /// <summary>
    /// The initializer gives each new instance a fresh Guid, so an object has an identity before it
    /// is stored; assigning the setter replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public string PhysicalPath { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// A new folder starts active, in Hybrid mode, as a physical folder.
    /// </summary>
    public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Hybrid;
    public FolderSourceKind SourceKind { get; set; } = FolderSourceKind.PhysicalFolder;
    /// <summary>
    /// Both patterns are nullable, so "no filter" is null rather than an empty string.
    /// </summary>
    public string? IncludePattern { get; set; }
    public string? ExcludePattern { get; set; }
    public bool IncludeSubfolders { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Set from the clock when the object is constructed, so it records when the object was
    /// created, not when it was saved.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastScanUtc { get; set; }
    /// <summary>
    /// Both collections start as empty lists, so callers can add to them without a null check.
    /// </summary>
    public ICollection<RuleDefinition> Rules { get; set; } = new List<RuleDefinition>();
    public ICollection<RuleRuntimeState> RuntimeStates { get; set; } = new List<RuleRuntimeState>();
}

public sealed class RuleDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MonitoredFolderId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public int Priority { get; set; }
    /// <summary>
    /// A plain flag read elsewhere; with Priority at its default of 0, rules that leave both unset
    /// tie on priority.
    /// </summary>
    public bool StopProcessingOnMatch { get; set; }
    public TriggerType TriggerType { get; set; }
    /// <summary>
    /// Defaults to "{}", an empty JSON object, so an untouched rule still holds parseable JSON.
    /// </summary>
    public string TriggerConfig { get; set; } = "{}";
    public string? Notes { get; set; }
    public MonitoredFolder? MonitoredFolder { get; set; }
    public ICollection<RuleConditionGroup> ConditionGroups { get; set; } = new List<RuleConditionGroup>();
    public ICollection<RuleAction> Actions { get; set; } = new List<RuleAction>();
    /// <summary>
    /// A single optional reference, matching RuleRuntimeState, which carries both the rule id and
    /// the folder id.
    /// </summary>
    public RuleRuntimeState? RuntimeState { get; set; }
}

public sealed class RuleRuntimeState
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MonitoredFolderId { get; set; }
    public Guid RuleDefinitionId { get; set; }
    public DateTimeOffset? LastTriggeredUtc { get; set; }
    public DateTimeOffset? LastCompletedUtc { get; set; }
    public string? LastOutcome { get; set; }
    public MonitoredFolder? MonitoredFolder { get; set; }
    public RuleDefinition? RuleDefinition { get; set; }
}

public sealed class RuleConditionGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RuleDefinitionId { get; set; }
    /// <summary>
    /// Null marks a top-level group; ParentGroup and Children form a tree of groups under one rule.
    /// </summary>
    public Guid? ParentGroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// New groups default to a When group whose conditions must all hold.
    /// </summary>
    public RuleGroupRole GroupRole { get; set; } = RuleGroupRole.When;
    public ConditionGroupOperator GroupOperator { get; set; } = ConditionGroupOperator.All;
    public int SortOrder { get; set; }
    public RuleDefinition? RuleDefinition { get; set; }
    public RuleConditionGroup? ParentGroup { get; set; }
    public ICollection<RuleConditionGroup> Children { get; set; } = new List<RuleConditionGroup>();
    public ICollection<RuleCondition> Conditions { get; set; } = new List<RuleCondition>();
}

public sealed class RuleCondition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RuleConditionGroupId { get; set; }
    public ConditionType ConditionType { get; set; }
    public ConditionOperator Operator { get; set; }
    public string? Value { get; set; }
    public string? SecondaryValue { get; set; }
    /// <summary>
    /// Case is ignored unless a caller turns this off.
    /// </summary>
    public bool IgnoreCase { get; set; } = true;
    public int SortOrder { get; set; }
    public RuleConditionGroup? RuleConditionGroup { get; set; }
}

public sealed class RuleAction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RuleDefinitionId { get; set; }
    public RuleActionType ActionType { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Same empty-JSON default as TriggerConfig.
    /// </summary>
    public string ConfigurationJson { get; set; } = "{}";
    public RuleDefinition? RuleDefinition { get; set; }
}

public sealed class ExecutionJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Both ids are nullable, so a job can be recorded without a folder or a rule.
    /// </summary>
    public Guid? MonitoredFolderId { get; set; }
    public Guid? RuleDefinitionId { get; set; }
    public TriggerSource TriggerSource { get; set; }
    public ExecutionStatus Status { get; set; } = ExecutionStatus.Pending;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Has no initializer, so it stays at default(DateTimeOffset) until a caller sets it.
    /// </summary>
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    public long DurationMs { get; set; }
    public int AffectedItemCount { get; set; }
    public ICollection<ExecutionItem> Items { get; set; } = new List<ExecutionItem>();
}

public sealed class ExecutionItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ExecutionJobId { get; set; }
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// The rule is kept by name as text, not by id, so an item stays readable even without a
    /// RuleDefinition link.
    /// </summary>
    public string RuleName { get; set; } = string.Empty;
    public bool Matched { get; set; }
    public ExecutionStatus Status { get; set; } = ExecutionStatus.Pending;
    public string Details { get; set; } = string.Empty;
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
    public ExecutionJob? ExecutionJob { get; set; }
}

public sealed class ArchiveWorkspace
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ArchivePath { get; set; } = string.Empty;
    public string WorkspacePath { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CleanedUpUtc { get; set; }
    public string Mode { get; set; } = string.Empty;
    /// <summary>
    /// Unlike folders and rules, a new workspace starts inactive.
    /// </summary>
    public bool IsActive { get; set; }
}

public sealed class AppSetting
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Key and Value are both plain strings, so any typed value is held as text.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
