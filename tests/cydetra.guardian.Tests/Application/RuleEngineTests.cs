/*
 * Drives RuleEngine with the real ConditionEvaluator and TriggerEvaluator, so only selection,
 * ordering, status and journaling are under test. One Fakes object serves as the folder source,
 * action executor, journal, activity tracker and rule runtime state. Fakes hands out its Items for
 * any folder and records each executed action with its dry-run flag, each appended journal item,
 * the completed job status and the touched rules. It also counts scopes as they are opened and
 * closed. Items come from ConditionEvaluatorTests.Item, so every item has the same fixed size, age
 * and attributes.
 */
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Application.Services;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using static cydetra.guardian.Tests.Application.ConditionEvaluatorTests;

namespace cydetra.guardian.Tests.Application;

public sealed class RuleEngineTests
{
    /// <summary>
    /// xUnit creates the class anew for each test, so every test gets a fresh Fakes with empty
    /// lists.
    /// </summary>
    private readonly Fakes _fakes = new();
    private readonly RuleEngine _engine;

    public RuleEngineTests()
    {
        // The same Fakes object fills every service parameter of the constructor apart from the
        // two evaluators and the logger.
        _engine = new RuleEngine(_fakes, new ConditionEvaluator(NullLogger<ConditionEvaluator>.Instance), new TriggerEvaluator(),
            _fakes, _fakes, _fakes, _fakes, NullLogger<RuleEngine>.Instance);
    }

    /// <summary>
    /// Each rule gets an include group, which is empty when the when argument is null, and an
    /// Except group.
    /// </summary>
    private static RuleDefinition Rule(string name, int priority, RuleCondition? when, RuleCondition? except = null, params RuleActionType[] actions)
    {
        var rule = new RuleDefinition { Name = name, Priority = priority };
        rule.ConditionGroups.Add(new RuleConditionGroup { Conditions = when is null ? [] : [when] });
        // An empty Except group with All would be true on its own; it must exclude nothing.
        rule.ConditionGroups.Add(new RuleConditionGroup { GroupRole = RuleGroupRole.Except, Conditions = except is null ? [] : [except] });
        // SortOrder counts down from the number of actions; three actions get 3, 2 and 1, so an
        // engine that orders by SortOrder runs them in reverse of their listing.
        for (var i = 0; i < actions.Length; i++)
            rule.Actions.Add(new RuleAction { ActionType = actions[i], SortOrder = actions.Length - i });
        return rule;
    }

    /// <summary>
    /// Rules keep the order they are given in, which the first test makes differ from priority
    /// order.
    /// </summary>
    private static MonitoredFolder Folder(params RuleDefinition[] rules) => new() { DisplayName = "Inbox", Rules = rules.ToList() };

    /// <summary>
    /// Rules from Rule() keep their default trigger type, which this manual context triggers; the
    /// FileCreated context in the last test triggers none of them.
    /// </summary>
    private static readonly TriggerContext Manual = new() { TriggerType = TriggerType.Manual, TriggerSource = TriggerSource.Manual };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ExecuteRunsMatchingRulesByPriorityAndJournalsEveryItem(bool dryRun)
    {
        var stopper = Rule("zip", 5, Condition(ConditionType.Extension, ConditionOperator.Equals, "zip"), null, RuleActionType.WriteLog);
        stopper.StopProcessingOnMatch = true;
        var general = Rule("all", 10, null, Condition(ConditionType.FileName, ConditionOperator.Contains, "skip"), RuleActionType.WriteLog);
        var inactive = Rule("off", 1, null, null, RuleActionType.WriteLog);
        inactive.IsActive = false;
        _fakes.Items.AddRange([Item("a.zip"), Item("b.txt"), Item("skip.txt"), Item("dir", FileSystemItemKind.Directory)]);

        // Priorities give the order off (1, inactive and never evaluated), then zip (5), then all
        // (10). zip matches a.zip and, since it stops on a match, all never sees that item. all
        // then matches b.txt and excludes skip.txt through its Except condition. The directory
        // item appears in no result, which makes five evaluated pairs, each journalled, and two
        // executed actions.
        var result = await _engine.ExecuteFolderAsync(Folder(general, inactive, stopper), Manual, dryRun);

        Assert.Equal(["zip:a.zip", "all:b.txt"], _fakes.Executed.Select(x => $"{x.Rule}:{Path.GetFileName(x.Path)}"));
        Assert.All(_fakes.DryRunFlags, flag => Assert.Equal(dryRun, flag));
        Assert.Equal(_fakes.JobId, result.JobId);
        Assert.Equal(5, _fakes.Appended.Count);
        Assert.Equal(["zip:a.zip:True", "zip:b.txt:False", "zip:skip.txt:False", "all:b.txt:True", "all:skip.txt:False"],
            result.Items.Select(x => $"{x.RuleName}:{Path.GetFileName(x.Path)}:{x.Matched}"));
        // The completed count is 2, the number of items whose actions ran.
        Assert.Equal((ExecutionStatus.Succeeded, 2), _fakes.Completed);
        // Runtime state is touched only on real runs, once per matching rule, in execution order.
        Assert.Equal(dryRun ? [] : ["zip", "all"], _fakes.TouchedRules.Select(id => id == stopper.Id ? "zip" : "all"));
        // Every scope the engine opened was disposed, and at least five were opened across the
        // folder, its rules and its items.
        Assert.Equal(0, _fakes.OpenScopes);
        Assert.True(_fakes.ScopeCount >= 5);
    }

    [Theory]
    [InlineData(ExecutionStatus.Succeeded, ExecutionStatus.Failed, ExecutionStatus.Partial)]
    [InlineData(ExecutionStatus.Failed, ExecutionStatus.Failed, ExecutionStatus.Failed)]
    [InlineData(ExecutionStatus.Succeeded, ExecutionStatus.Skipped, ExecutionStatus.Succeeded)]
    [InlineData(ExecutionStatus.Skipped, ExecutionStatus.Skipped, ExecutionStatus.Skipped)]
    public async Task JobStatusCombinesItemResults(ExecutionStatus first, ExecutionStatus second, ExecutionStatus expected)
    {
        // Results is keyed by item name, and the fake executor returns those statuses. Success
        // mixed with failure gives Partial, and skipped items do not spoil a success. The affected
        // count is 2 in every row, so it counts items whose actions ran, whatever their status.
        _fakes.Items.AddRange([Item("1.txt"), Item("2.txt")]);
        _fakes.Results["1.txt"] = first;
        _fakes.Results["2.txt"] = second;

        await _engine.ExecuteFolderAsync(Folder(Rule("r", 0, null, null, RuleActionType.Copy)), Manual, false);

        Assert.Equal((expected, 2), _fakes.Completed);
    }

    [Fact]
    public async Task PipelineReceivesTheFollowingActionsAndPreviewRunsNothing()
    {
        // SortOrder is descending in Rule(), so the stored order is Rename, ZipWorkspacePipeline, Copy.
        var rule = Rule("pipe", 0, null, null, RuleActionType.Rename, RuleActionType.ZipWorkspacePipeline, RuleActionType.Copy);
        _fakes.Items.Add(Item("a.zip"));

        // The stored order is Rename 3, ZipWorkspacePipeline 2, Copy 1, so execution goes Copy,
        // ZipWorkspacePipeline, Rename. The preview lists only the first two, because Rename
        // follows the pipeline and is handed to it rather than run by the engine. The preview also
        // calls no executor and completes no job.
        var preview = await _engine.PreviewFolderAsync(Folder(rule));

        Assert.Empty(_fakes.Executed);
        Assert.Null(_fakes.Completed);
        Assert.Equal(["Copy", "ZipWorkspacePipeline"], Assert.Single(preview.Items).PlannedActions);

        await _engine.ExecuteFolderAsync(Folder(rule), Manual, false);

        // The real run shows the same split: the executor sees Copy and the pipeline, never
        // Rename.
        Assert.Equal([RuleActionType.Copy, RuleActionType.ZipWorkspacePipeline], _fakes.Executed.Select(x => x.Action));
    }

    [Fact]
    public async Task UntriggeredRunWritesNoJobAndCancellationFailsTheJob()
    {
        _fakes.Items.Add(Item("a.txt"));
        var folder = Folder(Rule("manual", 0, null, null, RuleActionType.Copy));

        // No rule reacts to FileCreated, so no job is created: JobId stays Guid.Empty and nothing
        // is completed.
        var result = await _engine.ExecuteFolderAsync(folder, new TriggerContext { TriggerType = TriggerType.FileCreated }, false);
        Assert.Equal(Guid.Empty, result.JobId);
        Assert.Null(_fakes.Completed);

        // With a token cancelled up front the run throws before any action runs. A job was already
        // opened, though, and it is completed as Failed with no affected items.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _engine.ExecuteFolderAsync(folder, Manual, false, new CancellationToken(true)));
        Assert.Equal((ExecutionStatus.Failed, 0), _fakes.Completed);
        Assert.Empty(_fakes.Executed);
    }

    /// <summary>
    /// Implements all five services at once, so the engine's calls can be compared in one place.
    /// Members the engine must not call throw NotSupportedException, so any such call fails the
    /// test.
    /// </summary>
    private sealed class Fakes : IFolderSourceService, IActionExecutor, IExecutionJournalService, IExecutionActivityService, IRuleRuntimeStateService
    {
        public List<FileSystemEntryContext> Items { get; } = [];
        public Dictionary<string, ExecutionStatus> Results { get; } = [];
        public List<(string Rule, RuleActionType Action, string Path)> Executed { get; } = [];
        public List<bool> DryRunFlags { get; } = [];
        public List<ExecutionItem> Appended { get; } = [];
        public List<Guid> TouchedRules { get; } = [];
        public Guid JobId { get; } = Guid.NewGuid();
        public (ExecutionStatus, int)? Completed { get; private set; }
        public int OpenScopes { get; private set; }
        public int ScopeCount { get; private set; }

        /// <summary>
        /// Ignores the folder and the trigger and returns the same items every time; every path
        /// counts as belonging to the folder.
        /// </summary>
        public IEnumerable<FileSystemEntryContext> EnumerateItems(MonitoredFolder folder, TriggerContext triggerContext) => Items;
        public bool MatchesFolderSource(MonitoredFolder folder, string path) => true;

        public Task<ActionExecutionResult> ExecuteAsync(RuleDefinition rule, RuleAction action, FileSystemEntryContext item, bool dryRun, CancellationToken cancellationToken = default)
        {
            Executed.Add((rule.Name, action.ActionType, item.FullPath));
            DryRunFlags.Add(dryRun);
            // The status comes from Results by item name, and is Succeeded when the name is
            // absent.
            return Task.FromResult(new ActionExecutionResult { Status = Results.GetValueOrDefault(item.Name, ExecutionStatus.Succeeded), Details = "ok" });
        }

        /// <summary>
        /// Always returns the same JobId, which AppendItemAsync checks and the first test compares
        /// with the result.
        /// </summary>
        public Task<ExecutionJob> CreateJobAsync(MonitoredFolder folder, TriggerContext context, CancellationToken cancellationToken = default)
            => Task.FromResult(new ExecutionJob { Id = JobId });
        public Task AppendItemAsync(Guid jobId, ExecutionItem item, CancellationToken cancellationToken = default)
        {
            Assert.Equal(JobId, jobId);
            Appended.Add(item);
            return Task.CompletedTask;
        }
        public Task CompleteJobAsync(Guid jobId, ExecutionStatus status, string? errorMessage, int affectedItemCount = 0, CancellationToken cancellationToken = default)
        {
            // Keeps only the last completion; null means no job was completed.
            Completed = (status, affectedItemCount);
            return Task.CompletedTask;
        }
        public Task TouchCompletedAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default)
        {
            TouchedRules.Add(ruleDefinitionId);
            return Task.CompletedTask;
        }

        public IDisposable BeginFolder(Guid folderId) => Scope();
        public IDisposable BeginRule(Guid folderId, Guid ruleId) => Scope();
        public IDisposable BeginItem(Guid folderId, Guid ruleId, string path) => Scope();
        /// <summary>
        /// Each scope raises OpenScopes and ScopeCount, and disposing it lowers OpenScopes again,
        /// so a nonzero value after a run means a scope was left open.
        /// </summary>
        private Scope Scope()
        {
            OpenScopes++;
            ScopeCount++;
            return new Scope(() => OpenScopes--);
        }

        /// <summary>
        /// Handlers are dropped, so no activity event is ever raised.
        /// </summary>
        public event EventHandler? ActivityChanged { add { } remove { } }
        public bool IsFolderRunning(Guid folderId) => throw new NotSupportedException();
        public bool IsRuleRunning(Guid ruleId) => throw new NotSupportedException();
        public Guid? GetCurrentRuleId(Guid folderId) => throw new NotSupportedException();
        public IReadOnlyList<ExecutionActivitySnapshot> GetSnapshots() => throw new NotSupportedException();
        public Task InitializeAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ExecutionJob>> GetRecentJobsAsync(int count, Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<HistoryPage> GetHistoryPageAsync(HistoryQuery query, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<HistoryDeleteSummary> DeleteHistoryAsync(Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task ExportHistoryCsvAsync(string csvPath, Guid? monitoredFolderId = null, Guid? ruleDefinitionId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task CleanupHistoryAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<RuleRuntimeState> GetOrCreateAsync(Guid monitoredFolderId, Guid ruleDefinitionId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task TouchTriggeredAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Runs the given callback on every Dispose call.
    /// </summary>
    private sealed class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
