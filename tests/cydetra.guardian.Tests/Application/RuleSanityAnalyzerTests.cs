/*
 * Checks RuleSanityAnalyzer one issue at a time. Each named scenario builds a rule crafted to trip
 * exactly one sanity code. A theory runs the analyzer against a fixed watched folder and expects
 * that single issue with its detail, or no issue for the sane rule. Rules come from a small
 * builder that adds condition groups and ordered actions, so each scenario states only the trigger
 * settings, conditions and actions that matter.
 */
using cydetra.guardian.Application.Validation;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using static cydetra.guardian.Tests.Application.ConditionEvaluatorTests;

namespace cydetra.guardian.Tests.Application;

public sealed class RuleSanityAnalyzerTests
{
    /// <summary>
    /// Used both by Folder and by the expected detail paths, so both sides resolve against the same
    /// root.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "watched");
    private static readonly MonitoredFolder Folder = new() { PhysicalPath = Root, IncludeSubfolders = true };

    /// <summary>
    /// When no conditions are passed, the When group holds a single "extension equals pdf"
    /// condition built with the Condition helper from ConditionEvaluatorTests. Those scenarios then
    /// differ only in their trigger config or actions.
    /// </summary>
    private static RuleDefinition Rule(string triggerConfig = "{}", RuleCondition[]? when = null, params (RuleActionType Type, string Json)[] actions)
    {
        var rule = new RuleDefinition { TriggerConfig = triggerConfig };
        rule.ConditionGroups.Add(new RuleConditionGroup { Conditions = when ?? [Condition(ConditionType.Extension, ConditionOperator.Equals, "pdf")] });
        // Adds an empty Except group combined with Any, giving every scenario the same When/Except
        // pair that the seeded rules carry.
        rule.ConditionGroups.Add(new RuleConditionGroup { GroupRole = RuleGroupRole.Except, GroupOperator = ConditionGroupOperator.Any });
        for (var i = 0; i < actions.Length; i++)
        {
            // SortOrder follows the order of the params list. Scenarios such as removeEarly and
            // pipelineThenMove rely on it to place one action before another.
            rule.Actions.Add(new RuleAction { ActionType = actions[i].Type, ConfigurationJson = actions[i].Json, SortOrder = i });
        }

        return rule;
    }

    private static readonly (RuleActionType, string) Log = (RuleActionType.WriteLog, "{}");
    private static readonly RuleCondition ArchiveFilter = Condition(ConditionType.ArchiveType, ConditionOperator.IsTrue, null, "zip");
    /// <summary>
    /// This trigger config also admits directories, which the dir* scenarios need to reach their
    /// directory-specific issues.
    /// </summary>
    private const string Dirs = """{"IncludeFiles":true,"IncludeDirectories":true}""";

    /// <summary>
    /// Maps a scenario name to its rule, and an unknown name throws, so a typo in InlineData fails
    /// instead of testing some default rule. A trigger config of "{}" sets no trigger options. In
    /// backupInside the root's backslashes are doubled so a Windows path stays a valid JSON string,
    /// and the $$ raw literal keeps single braces literal while {{Root}} interpolates.
    /// </summary>
    private static RuleDefinition Scenario(string name) => name switch
    {
        "noItems" => Rule("""{"IncludeFiles":false}""", null, Log),
        "noActions" => Rule(),
        "dirFile" => Rule(Dirs, null, (RuleActionType.Move, "{}")),
        "dirArchive" => Rule(Dirs, [ArchiveFilter], (RuleActionType.ExtractZip, "{}")),
        "dirAge" => Rule(Dirs, [Condition(ConditionType.LastWriteTime, ConditionOperator.GreaterThan, "3")], Log),
        "dirText" => Rule(Dirs, [Condition(ConditionType.TextContent, ConditionOperator.Contains, "x")], Log),
        "extractNoFilter" => Rule("{}", null, (RuleActionType.ExtractZip, """{"DestinationPath":"/tmp/out"}""")),
        "archiveNoFormats" => Rule("{}", [Condition(ConditionType.ArchiveType, ConditionOperator.IsTrue, null, "")], Log),
        "removeEarly" => Rule("{}", null, (RuleActionType.RemoveEmptyFolders, "{}"), (RuleActionType.Move, "{}")),
        "pipelineAlone" => Rule("{}", [ArchiveFilter], (RuleActionType.ZipWorkspacePipeline, "{}")),
        "pipelineThenMove" => Rule("{}", [ArchiveFilter], (RuleActionType.ZipWorkspacePipeline, "{}"), (RuleActionType.Rename, "{}"), (RuleActionType.Move, "{}")),
        "pipelineNoFilter" => Rule("{}", [Condition(ConditionType.FileSize, ConditionOperator.GreaterThan, "1")], (RuleActionType.ZipWorkspacePipeline, "{}"), Log),
        "age" => Rule("{}", [Condition(ConditionType.Age, ConditionOperator.GreaterThan, "3")], Log),
        "targetInside" => Rule("{}", null, (RuleActionType.Copy, """{"DestinationPath":"Archiv"}""")),
        "backupInside" => Rule("{}", [ArchiveFilter], (RuleActionType.ZipWorkspacePipeline, $$"""{"BackupDirectory":"{{Root.Replace("\\", "\\\\")}}"}"""), Log),
        "badPattern" => Rule("{}", null, (RuleActionType.Rename, """{"RenamePattern":"{yyyy}:{FileNameWithoutExtension}"}""")),
        "unknownToken" => Rule("{}", null, (RuleActionType.SortIntoSubfolder, """{"FolderPattern":"{yyyy}/{Month}"}""")),
        "sane" => Rule("{}", null, (RuleActionType.SortIntoSubfolder, """{"FolderPattern":"{yyyy}/{MM}"}"""), (RuleActionType.Copy, """{"DestinationPath":"/srv/backup"}""")),
        "sharedNoName" => Rule("{}", null, (RuleActionType.CreateZip, """{"ArchiveGroupingMode":"Shared","DestinationPath":"/tmp/zips"}""")),
        _ => throw new ArgumentOutOfRangeException(nameof(name))
    };

    /// <summary>
    /// Each row gives a scenario, the only issue code expected, and its detail. For
    /// TargetInsideWatchedFolder the detail is a path relative to Root, and a null code means the
    /// rule must produce no issue.
    /// </summary>
    [Theory]
    [InlineData("noItems", RuleSanityIssueCode.TriggerProcessesNoItems, null)]
    [InlineData("noActions", RuleSanityIssueCode.RuleHasNoActions, null)]
    [InlineData("dirFile", RuleSanityIssueCode.DirectoryItemsWithFileActions, null)]
    [InlineData("dirArchive", RuleSanityIssueCode.DirectoryItemsWithArchiveActions, null)]
    [InlineData("dirAge", RuleSanityIssueCode.AgeConditionCanMatchDirectories, null)]
    [InlineData("dirText", RuleSanityIssueCode.TextContentCanNeverMatchDirectories, null)]
    [InlineData("extractNoFilter", RuleSanityIssueCode.ExtractArchiveWithoutArchiveFilter, null)]
    [InlineData("archiveNoFormats", RuleSanityIssueCode.ArchiveConditionWithoutSelectedFormats, null)]
    [InlineData("removeEarly", RuleSanityIssueCode.RemoveEmptyFoldersRunsTooEarly, null)]
    [InlineData("pipelineAlone", RuleSanityIssueCode.WorkspacePipelineHasNoFollowingActions, null)]
    [InlineData("pipelineThenMove", RuleSanityIssueCode.WorkspacePipelineNotLastEffectiveAction, null)]
    [InlineData("pipelineNoFilter", RuleSanityIssueCode.ArchiveRuleWithoutArchivePathFilter, null)]
    [InlineData("age", RuleSanityIssueCode.AgeUsesFileSystemCreationTime, null)]
    [InlineData("targetInside", RuleSanityIssueCode.TargetInsideWatchedFolder, "Archiv")]
    [InlineData("backupInside", RuleSanityIssueCode.TargetInsideWatchedFolder, "")]
    [InlineData("badPattern", RuleSanityIssueCode.InvalidPatternValue, "{yyyy}:{FileNameWithoutExtension}")]
    [InlineData("unknownToken", RuleSanityIssueCode.UnknownPatternToken, "{Month}")]
    [InlineData("sharedNoName", RuleSanityIssueCode.SharedArchiveWithoutNamePattern, null)]
    [InlineData("sane", null, null)]
    public void AnalyzeReportsOnlyTheScenariosIssue(string scenario, RuleSanityIssueCode? code, string? detail)
    {
        // Every scenario is analyzed against the same Folder, whose PhysicalPath is Root and which
        // includes subfolders.
        var issues = RuleSanityAnalyzer.Analyze(Scenario(scenario), Folder);
        if (code is null)
        {
            Assert.Empty(issues);
            return;
        }

        // Assert.Single also fails when a scenario trips a second code, which keeps each rule tied
        // to one issue.
        var issue = Assert.Single(issues);
        Assert.Equal(code, issue.Code);
        // Target details are expected as absolute paths without a trailing separator. "Archiv"
        // becomes Root plus "Archiv", and the empty detail of backupInside becomes Root itself,
        // because Path.Combine(Root, "") returns Root.
        Assert.Equal(code == RuleSanityIssueCode.TargetInsideWatchedFolder ? Path.TrimEndingDirectorySeparator(Path.Combine(Root, detail!)) : detail, issue.Detail);
    }
}
