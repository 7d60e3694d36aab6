/*
 * Enumerations used by the entities and settings. Members take implicit values from 0 in
 * declaration order, so the first member is what an unset field holds: RuleDefinition.TriggerType
 * starts as Manual, and RuleCondition and RuleAction start as FileName, Contains and Copy. Any
 * stored number depends on this order.
 */
namespace cydetra.guardian.Domain.Enums;

public enum MonitoringMode
{
    Watcher,
    Interval,
    Scheduled,
    Hybrid
}

public enum FolderSourceKind
{
    PhysicalFolder,
    FilteredView
}

public enum TriggerType
{
    Manual,
    FileCreated,
    FileChanged,
    FileRenamed,
    Interval,
    TimePoint,
    AppStart
}

public enum ConditionType
{
    FileName,
    Path,
    Extension,
    ItemKind,
    FileSize,
    Age,
    LastWriteTime,
    CreationTime,
    ArchiveType,
    Attributes,
    TextContent
}

public enum ConditionOperator
{
    Contains,
    StartsWith,
    EndsWith,
    Regex,
    Equals,
    NotEquals,
    GreaterThan,
    LessThan,
    Between,
    IsTrue,
    IsFalse
}

public enum ConditionGroupOperator
{
    All,
    Any,
    None
}

public enum RuleGroupRole
{
    When,
    Except
}

public enum RuleActionType
{
    Copy,
    Move,
    SafeDelete,
    Rename,
    SortIntoSubfolder,
    RemoveEmptyFolders,
    ShowNotification,
    WriteLog,
    CreateZip,
    ExtractZip,
    ZipWorkspacePipeline,
    ShowToastNotification,
    RunJavaScript,
    ArrangeDesktopIcons
}

public enum ExecutionStatus
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Skipped,
    Partial
}

public enum NotificationSeverity
{
    Info,
    Warning,
    Error
}

public enum FileSystemItemKind
{
    File,
    Directory
}

/// <summary>
/// Records where an ExecutionJob came from; it has Scheduled and Preview, and one Watcher member in
/// place of TriggerType's three file events.
/// </summary>
public enum TriggerSource
{
    Manual,
    Watcher,
    Interval,
    Scheduled,
    AppStart,
    Preview
}
