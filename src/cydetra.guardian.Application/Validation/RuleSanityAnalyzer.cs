/*
 * Checks a rule definition, and optionally its watched folder, for settings that contradict each
 * other or the way ActionExecutor runs actions, and returns a deduplicated list of issue codes
 * with optional details. Analyze flattens the condition tree once and orders the actions by
 * SortOrder. It then runs independent checks over the trigger, the conditions, the action order
 * and each action's JSON configuration. Per-action checks parse the configuration into a
 * case-insensitive key map. They pass path values to IsInsideWatchedFolder and pattern values to
 * AnalyzePattern and AnalyzeTokens, which all append to one shared issue list. Nothing is thrown
 * for malformed input: JSON or paths that cannot be parsed simply produce fewer issues.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Validation;

/// <summary>
/// Detail, when set, is formatted into the RuleSanity_{Code} text as {0}: the full target path for
/// TargetInsideWatchedFolder, the pattern for InvalidPatternValue, the token for UnknownPatternToken.
/// </summary>
public sealed record RuleSanityIssue(RuleSanityIssueCode Code, string? Detail = null);

public static partial class RuleSanityAnalyzer
{
    /// <summary>
    /// These are the tokens ActionExecutor.ExpandTokens replaces. Matching is ordinal, so {YYYY} or
    /// {mm} is reported as unknown.
    /// </summary>
    private static readonly HashSet<string> KnownTokens = new(StringComparer.Ordinal)
    {
        "{yyyy}", "{MM}", "{dd}", "{FileNameWithoutExtension}", "{Extension}"
    };

    /// <summary>
    /// Checked on every action whatever its type. Only FolderPattern may hold path separators.
    /// </summary>
    private static readonly string[] PatternKeys = ["RenamePattern", "FolderPattern", "ArchiveNamePattern", "ZipNamePattern"];

    /// <summary>
    /// Actions that act on the item itself and expect a file.
    /// </summary>
    private static readonly RuleActionType[] FileActions =
        [RuleActionType.Copy, RuleActionType.Move, RuleActionType.SafeDelete, RuleActionType.Rename, RuleActionType.SortIntoSubfolder];

    /// <summary>
    /// Actions that move the item away or archive it; run after a pipeline they act on unpacked
    /// files instead of the archive.
    /// </summary>
    private static readonly RuleActionType[] ArchiveLevelActions =
        [RuleActionType.Move, RuleActionType.SafeDelete, RuleActionType.CreateZip, RuleActionType.ExtractZip, RuleActionType.ZipWorkspacePipeline];

    /// <summary>
    /// Actions that can leave a folder empty. When one of them runs after RemoveEmptyFolders, the
    /// folder it empties is not removed in that run.
    /// </summary>
    private static readonly RuleActionType[] FolderEmptyingActions =
        [RuleActionType.Move, RuleActionType.SafeDelete, RuleActionType.Rename, RuleActionType.SortIntoSubfolder, RuleActionType.ExtractZip];

    /// <summary>
    /// Issues are records, so the final Distinct collapses repeats with the same code and detail.
    /// Two actions whose targets resolve to the same path inside the watched folder give one
    /// TargetInsideWatchedFolder; two different targets give two.
    /// </summary>
    public static IReadOnlyList<RuleSanityIssue> Analyze(RuleDefinition rule, MonitoredFolder? folder)
    {
        var issues = new List<RuleSanityIssue>();
        var trigger = TriggerConfiguration.Parse(rule.TriggerConfig);
        // The index-based checks below rely on the same SortOrder ordering the pipeline uses at
        // run time to find the actions after it.
        var actions = rule.Actions.OrderBy(x => x.SortOrder).ToList();
        var conditions = new List<(RuleGroupRole Role, RuleCondition Condition)>();
        // Only root groups start the walk. Nested groups are reached through CollectConditions and
        // inherit the root's role, so a child group's own GroupRole is never read.
        foreach (var group in rule.ConditionGroups.Where(x => x.ParentGroupId is null))
        {
            CollectConditions(group, group.GroupRole, conditions);
        }

        // Archive and path filters only count when they sit under a When root.
        var whenConditions = conditions.Where(x => x.Role == RuleGroupRole.When).Select(x => x.Condition).ToList();
        bool HasAction(params RuleActionType[] types) => actions.Any(x => types.Contains(x.ActionType));
        bool HasCondition(params ConditionType[] types) => conditions.Any(x => types.Contains(x.Condition.ConditionType));
        bool HasArchiveFilter() => whenConditions.Any(x => x.ConditionType == ConditionType.ArchiveType && x.Operator == ConditionOperator.IsTrue);

        // A trigger with neither files nor directories enabled never hands any item to the
        // actions.
        if (!trigger.IncludeFiles && !trigger.IncludeDirectories)
        {
            issues.Add(new(RuleSanityIssueCode.TriggerProcessesNoItems));
        }

        if (actions.Count == 0)
        {
            issues.Add(new(RuleSanityIssueCode.RuleHasNoActions));
        }

        // These checks apply only when directories can reach the rule. Each code names the
        // combination of directory items with an action or condition type that is suspect.
        if (trigger.IncludeDirectories)
        {
            if (HasAction(FileActions))
                issues.Add(new(RuleSanityIssueCode.DirectoryItemsWithFileActions));
            if (HasAction(RuleActionType.ExtractZip, RuleActionType.ZipWorkspacePipeline))
                issues.Add(new(RuleSanityIssueCode.DirectoryItemsWithArchiveActions));
            if (HasCondition(ConditionType.Age, ConditionType.LastWriteTime, ConditionType.CreationTime))
                issues.Add(new(RuleSanityIssueCode.AgeConditionCanMatchDirectories));
            if (HasCondition(ConditionType.TextContent))
                issues.Add(new(RuleSanityIssueCode.TextContentCanNeverMatchDirectories));
        }

        // ActionExecutor's extract step only skips non-files. Without an ArchiveType IsTrue filter
        // in When, it would try to unpack every matched file.
        if (HasAction(RuleActionType.ExtractZip) && !HasArchiveFilter())
        {
            issues.Add(new(RuleSanityIssueCode.ExtractArchiveWithoutArchiveFilter));
        }

        // IsFalse carries no format list, so only IsTrue is checked.
        if (conditions.Any(x => x.Condition is { ConditionType: ConditionType.ArchiveType, Operator: ConditionOperator.IsTrue }
                                && ArchiveFormatCatalog.ParseSelection(x.Condition.SecondaryValue).Count == 0))
        {
            issues.Add(new(RuleSanityIssueCode.ArchiveConditionWithoutSelectedFormats));
        }

        // Only the first RemoveEmptyFolders is located. For example, [Move, RemoveEmptyFolders]
        // passes, while [RemoveEmptyFolders, Move] and [RemoveEmptyFolders, Move,
        // RemoveEmptyFolders] are both reported.
        var removeIndex = actions.FindIndex(x => x.ActionType == RuleActionType.RemoveEmptyFolders);
        if (removeIndex >= 0 && actions.Skip(removeIndex + 1).Any(x => FolderEmptyingActions.Contains(x.ActionType)))
        {
            issues.Add(new(RuleSanityIssueCode.RemoveEmptyFoldersRunsTooEarly));
        }

        // The pipeline runs the actions after it on the unpacked files (see RuleEngine), so it
        // needs at least one, and none of them should be meant for the archive itself.
        var pipelineIndex = actions.FindIndex(x => x.ActionType == RuleActionType.ZipWorkspacePipeline);
        if (pipelineIndex >= 0)
        {
            var following = actions.Skip(pipelineIndex + 1).ToList();
            if (following.Count == 0)
                issues.Add(new(RuleSanityIssueCode.WorkspacePipelineHasNoFollowingActions));
            if (following.Any(x => ArchiveLevelActions.Contains(x.ActionType)))
                issues.Add(new(RuleSanityIssueCode.WorkspacePipelineNotLastEffectiveAction));
            // Without an archive filter, or an Extension, FileName or Path condition in When,
            // every matched file would be treated as an archive to unpack.
            if (!HasArchiveFilter() && !whenConditions.Any(x => x.ConditionType is ConditionType.Extension or ConditionType.FileName or ConditionType.Path))
                issues.Add(new(RuleSanityIssueCode.ArchiveRuleWithoutArchivePathFilter));
        }

        // Added whenever an Age condition exists anywhere in the tree, in any role and with any
        // operator.
        if (HasCondition(ConditionType.Age))
        {
            issues.Add(new(RuleSanityIssueCode.AgeUsesFileSystemCreationTime));
        }

        foreach (var action in actions)
        {
            var config = ParseConfiguration(action.ConfigurationJson);
            // Only actions that write somewhere else have a target to check. For
            // ZipWorkspacePipeline the target is its backup folder.
            var target = action.ActionType switch
            {
                RuleActionType.Copy or RuleActionType.Move or RuleActionType.CreateZip or RuleActionType.ExtractZip => config.GetValueOrDefault("DestinationPath"),
                RuleActionType.ZipWorkspacePipeline => config.GetValueOrDefault("BackupDirectory"),
                _ => null
            };
            // Skipped when no folder is given, so callers without one still get every other check.
            if (folder is not null && IsInsideWatchedFolder(folder, target, out var fullTarget))
            {
                issues.Add(new(RuleSanityIssueCode.TargetInsideWatchedFolder, fullTarget));
            }

            foreach (var key in PatternKeys)
            {
                // Missing keys give null and AnalyzePattern ignores them. Only FolderPattern is
                // allowed separators.
                AnalyzePattern(config.GetValueOrDefault(key), allowSeparators: key == "FolderPattern", issues);
            }

            if (action.ActionType is RuleActionType.CreateZip or RuleActionType.ExtractZip)
            {
                // DestinationPath may be a full path with separators and a drive colon. So it is
                // checked only for unknown tokens, not for invalid characters.
                AnalyzeTokens(config.GetValueOrDefault("DestinationPath"), issues);
            }

            // Without a name pattern, a shared archive would take the watched root's folder name
            // in ActionExecutor. ArchiveNamePattern is consulted before ZipNamePattern, as it is
            // there.
            if (action.ActionType == RuleActionType.CreateZip
                && string.Equals(config.GetValueOrDefault("ArchiveGroupingMode"), "Shared", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(config.GetValueOrDefault("ArchiveNamePattern") ?? config.GetValueOrDefault("ZipNamePattern")))
            {
                issues.Add(new(RuleSanityIssueCode.SharedArchiveWithoutNamePattern));
            }
        }

        return issues.Distinct().ToList();
    }

    /// <summary>
    /// Depth-first: a group's own conditions are added before those of its children, all under the
    /// role passed down from the root.
    /// </summary>
    private static void CollectConditions(RuleConditionGroup group, RuleGroupRole role, List<(RuleGroupRole, RuleCondition)> conditions)
    {
        conditions.AddRange(group.Conditions.Select(x => (role, x)));
        foreach (var child in group.Children)
        {
            CollectConditions(child, role, conditions);
        }
    }

    /// <summary>
    /// A target counts as inside when it is the watched folder itself, or lies below it while
    /// subfolders are watched. Relative targets are taken relative to the watched folder.
    /// </summary>
    private static bool IsInsideWatchedFolder(MonitoredFolder folder, string? target, out string fullTarget)
    {
        // Set first so that every false return still assigns the out parameter. Callers read it
        // only when true is returned.
        fullTarget = string.Empty;
        if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(folder.PhysicalPath))
        {
            return false;
        }

        string rootPath;
        try
        {
            // Trimming a trailing separator makes C:\W\ and C:\W compare equal. GetFullPath with a
            // base resolves a relative target such as Out to C:\W\Out.
            rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.PhysicalPath));
            fullTarget = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target, rootPath));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved is treated as outside, so no issue is added for it.
            return false;
        }

        // Appending the separator keeps a sibling such as C:\Watch2 from counting as below
        // C:\Watch. Both comparisons ignore case.
        return string.Equals(fullTarget, rootPath, StringComparison.OrdinalIgnoreCase)
               || folder.IncludeSubfolders && fullTarget.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void AnalyzePattern(string? pattern, bool allowSeparators, List<RuleSanityIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return;
        }

        // Tokens are checked first and then stripped, so the braces of a token are not counted as
        // invalid characters.
        AnalyzeTokens(pattern, issues);
        var literal = TokenRegex().Replace(pattern, string.Empty);
        // Braces join the list so that a stray { or } left after stripping tokens is flagged. For
        // FolderPattern, the two separators are removed from the list.
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '|', '?', '*', '/', '\\', '{', '}'])
            .Where(x => !allowSeparators || x is not ('/' or '\\'));
        // The dots check runs on the full pattern, so {yyyy} passes, while ., .. or a
        // blank-and-dots pattern is reported.
        if (literal.IndexOfAny(invalid.ToArray()) >= 0 || pattern.Trim().Trim('.').Length == 0)
        {
            issues.Add(new(RuleSanityIssueCode.InvalidPatternValue, pattern));
        }
    }

    private static void AnalyzeTokens(string? value, List<RuleSanityIssue> issues)
    {
        // Each unknown occurrence adds an issue. Repeats are removed by the Distinct in Analyze.
        foreach (Match match in TokenRegex().Matches(value ?? string.Empty))
        {
            if (!KnownTokens.Contains(match.Value))
            {
                issues.Add(new(RuleSanityIssueCode.UnknownPatternToken, match.Value));
            }
        }
    }

    private static Dictionary<string, string> ParseConfiguration(string? json)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // Non-string values keep their JSON text, so true becomes the string true and
                    // a JSON null becomes the text null.
                    result[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? string.Empty : property.Value.GetRawText();
                }
            }
        }
        catch (JsonException)
        {
        }

        // Malformed JSON leaves the map empty, so that action yields no target or pattern issues.
        return result;
    }

    /// <summary>
    /// Matches a brace pair with no brace inside it. In {a{yyyy}, only {yyyy} is a token and the
    /// leading { stays literal.
    /// </summary>
    [GeneratedRegex(@"\{[^{}]*\}")]
    private static partial Regex TokenRegex();
}
