/*
 * Names the kinds of problems a rule sanity check can report about a rule's triggers, actions,
 * conditions, archive settings, targets and patterns.
 */
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using System.IO.Compression;

namespace cydetra.guardian.Application.Validation;

/// <summary>
/// Members have no explicit values, so they number 0 to 16 in declaration order; inserting or
/// reordering changes any stored numeric value.
/// </summary>
public enum RuleSanityIssueCode
{
    TriggerProcessesNoItems,
    RuleHasNoActions,
    DirectoryItemsWithFileActions,
    DirectoryItemsWithArchiveActions,
    AgeConditionCanMatchDirectories,
    TextContentCanNeverMatchDirectories,
    ExtractArchiveWithoutArchiveFilter,
    ArchiveConditionWithoutSelectedFormats,
    RemoveEmptyFoldersRunsTooEarly,
    WorkspacePipelineHasNoFollowingActions,
    WorkspacePipelineNotLastEffectiveAction,
    AgeUsesFileSystemCreationTime,
    ArchiveRuleWithoutArchivePathFilter,
    TargetInsideWatchedFolder,
    InvalidPatternValue,
    UnknownPatternToken,
    SharedArchiveWithoutNamePattern
}
