/*
 * Runs a monitored folder's rules against its items and records what happened. ExecuteFolderAsync
 * and PreviewFolderAsync both pick rules through the trigger evaluator and hand them to
 * RunRulesAsync, which enumerates the items once. For each item and rule it evaluates the
 * conditions and either lists the planned actions or runs them in order. A RunState carries the
 * job id, the result items, the affected paths and the statuses through the run. For a real run
 * the job is created before any rule runs and completed afterwards, including after a failure or
 * cancellation.
 */
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Services;

public sealed class RuleEngine : IRuleEngine
{
    private readonly IFolderSourceService _folderSourceService;
    private readonly IConditionEvaluator _conditionEvaluator;
    private readonly ITriggerEvaluator _triggerEvaluator;
    private readonly IActionExecutor _actionExecutor;
    private readonly IExecutionJournalService _journalService;
    private readonly IExecutionActivityService _activityService;
    private readonly IRuleRuntimeStateService _runtimeStateService;
    private readonly ILogger<RuleEngine> _logger;

    public RuleEngine(
        IFolderSourceService folderSourceService,
        IConditionEvaluator conditionEvaluator,
        ITriggerEvaluator triggerEvaluator,
        IActionExecutor actionExecutor,
        IExecutionJournalService journalService,
        IExecutionActivityService activityService,
        IRuleRuntimeStateService runtimeStateService,
        ILogger<RuleEngine> logger)
    {
        _folderSourceService = folderSourceService;
        _conditionEvaluator = conditionEvaluator;
        _triggerEvaluator = triggerEvaluator;
        _actionExecutor = actionExecutor;
        _journalService = journalService;
        _activityService = activityService;
        _runtimeStateService = runtimeStateService;
        _logger = logger;
    }

    /// <summary>
    /// Runs the folder's triggered rules in Priority order (lowest first) over the items of the
    /// trigger. A run that triggers no rule writes no job and returns an empty result.
    /// </summary>
    public async Task<RuleExecutionResult> ExecuteFolderAsync(MonitoredFolder folder, TriggerContext triggerContext, bool dryRun, CancellationToken cancellationToken = default)
    {
        // Rules are selected before the job is created, so a trigger that matches nothing leaves
        // no journal entry.
        var rules = SelectRules(folder, triggerContext);
        if (rules.Count == 0)
        {
            return new RuleExecutionResult();
        }

        // The folder scope is disposed when the method exits, so it also covers job completion and
        // the failure path.
        using var folderScope = _activityService.BeginFolder(folder.Id);
        var job = await _journalService.CreateJobAsync(folder, triggerContext, cancellationToken);
        var result = new RuleExecutionResult { JobId = job.Id };
        // RunState receives result.Items itself, so every item that RunRulesAsync adds appears in
        // the returned result.
        var run = new RunState(job.Id, dryRun, result.Items);
        try
        {
            await RunRulesAsync(folder, triggerContext, rules, run, cancellationToken);
            // AffectedPaths is a case-insensitive set, so a file acted on by two rules counts
            // once; a.txt handled by rules 1 and 3 gives a count of 1.
            await _journalService.CompleteJobAsync(job.Id, CombineStatuses(run.Statuses), null, run.AffectedPaths.Count, cancellationToken);
        }
        catch (Exception exception)
        {
            // Cancellation is not logged as an error, but the job is still closed as Failed, with
            // "Canceled" as its message.
            var canceled = exception is OperationCanceledException;
            if (!canceled)
            {
                _logger.LogError(exception, "Rule execution failed for folder {Folder}", folder.DisplayName);
            }

            // CancellationToken.None lets the job be closed even when the caller's token has
            // already been canceled.
            await _journalService.CompleteJobAsync(job.Id, ExecutionStatus.Failed, canceled ? "Canceled" : exception.Message, run.AffectedPaths.Count, CancellationToken.None);
            throw;
        }

        return result;
    }

    /// <summary>
    /// Matches every active rule of the folder against its items and lists the actions that would
    /// run, without running actions, showing activity, touching runtime state or writing a job.
    /// </summary>
    public async Task<PreviewResult> PreviewFolderAsync(MonitoredFolder folder, CancellationToken cancellationToken = default)
    {
        // A Manual trigger type makes ShouldTrigger accept every active rule, whatever trigger
        // type is stored on the rule.
        var context = new TriggerContext { TriggerType = TriggerType.Manual, TriggerSource = TriggerSource.Preview };
        // A null JobId makes RunRulesAsync treat the run as a preview, and DryRun true keeps
        // runtime state untouched.
        var run = new RunState(null, true, []);
        await RunRulesAsync(folder, context, SelectRules(folder, context), run, cancellationToken);
        return new PreviewResult { Items = run.Items };
    }

    /// <summary>
    /// OrderBy is stable, so rules with equal Priority keep their order from folder.Rules.
    /// </summary>
    private List<RuleDefinition> SelectRules(MonitoredFolder folder, TriggerContext context)
        => folder.Rules.Where(rule => _triggerEvaluator.ShouldTrigger(rule, context)).OrderBy(rule => rule.Priority).ToList();

    /// <summary>
    /// Walks rules outside and items inside. The items are enumerated once, so an earlier rule that
    /// moves the trigger path does not widen an event run into a folder scan. An item matched by a
    /// rule with StopProcessingOnMatch is not offered to later rules.
    /// </summary>
    private async Task RunRulesAsync(MonitoredFolder folder, TriggerContext context, IReadOnlyList<RuleDefinition> rules, RunState run, CancellationToken cancellationToken)
    {
        var preview = run.JobId is null;
        // ToList fixes the item set before any action runs, so later rules see the same snapshot.
        var items = _folderSourceService.EnumerateItems(folder, context).ToList();
        // Holds the paths claimed by a StopProcessingOnMatch rule; paths are compared
        // case-insensitively.
        var stoppedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Previews open no rule scope, and a using over null is allowed in C#.
            using var ruleScope = preview ? null : _activityService.BeginRule(folder.Id, rule.Id);
            var configuration = TriggerConfiguration.Parse(rule.TriggerConfig);
            var ruleStatuses = new List<ExecutionStatus>();
            foreach (var item in items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A directory is offered only if the rule's trigger configuration includes
                // directories, and a file only if it includes files.
                var included = item.ItemKind == FileSystemItemKind.Directory ? configuration.IncludeDirectories : configuration.IncludeFiles;
                if (!included || stoppedPaths.Contains(item.FullPath))
                {
                    continue;
                }

                var matched = await MatchesAsync(rule, item, cancellationToken);
                var previewItem = new PreviewItem { Path = item.FullPath, RuleName = rule.Name, Matched = matched };
                // Unmatched items stay Skipped; matched items in a preview become Pending without
                // running anything.
                var status = ExecutionStatus.Skipped;
                if (matched && preview)
                {
                    status = ExecutionStatus.Pending;
                    previewItem.PlannedActions.AddRange(EffectiveActions(rule).Select(x => x.ActionType.ToString()));
                }
                else if (matched)
                {
                    using var itemScope = _activityService.BeginItem(folder.Id, rule.Id, item.FullPath);
                    // The actions append their detail lines to PlannedActions, so the same list
                    // fills both the preview item and the journal Details.
                    status = await RunActionsAsync(rule, item, run.DryRun, previewItem.PlannedActions, cancellationToken);
                    ruleStatuses.Add(status);
                    // The path recorded is the item's path before the actions ran, even when an
                    // action moved it.
                    run.AffectedPaths.Add(item.FullPath);
                }

                // The stop also applies in previews and dry runs, so later rules are offered the
                // same items as in a real run.
                if (matched && rule.StopProcessingOnMatch)
                {
                    stoppedPaths.Add(item.FullPath);
                }

                previewItem.Status = status.ToString();
                run.Items.Add(previewItem);
                // Journal rows are written only when a job exists, one row for each item offered
                // to the rule, matched or not.
                if (run.JobId is { } jobId)
                {
                    await _journalService.AppendItemAsync(jobId, new ExecutionItem
                    {
                        ExecutionJobId = jobId,
                        Path = item.FullPath,
                        RuleName = rule.Name,
                        Matched = matched,
                        Status = status,
                        Details = string.Join(Environment.NewLine, previewItem.PlannedActions)
                    }, cancellationToken);
                }
            }

            // ruleStatuses holds only matched items, so an unmatched item does not lower the job
            // status.
            run.Statuses.AddRange(ruleStatuses);
            if (!run.DryRun)
            {
                // When no item matched, ruleStatuses is empty, and CombineStatuses records
                // Succeeded for the rule.
                await _runtimeStateService.TouchCompletedAsync(folder.Id, rule.Id, CombineStatuses(ruleStatuses).ToString(), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Every top-level When group must be true and no top-level Except group may be true; an empty
    /// Except group excludes nothing.
    /// </summary>
    private async Task<bool> MatchesAsync(RuleDefinition rule, FileSystemEntryContext item, CancellationToken cancellationToken)
    {
        // Only top-level groups are walked here; nested groups are left to the condition
        // evaluator. The first group that decides the result returns at once.
        foreach (var group in rule.ConditionGroups.Where(x => x.ParentGroupId is null).OrderBy(x => x.SortOrder))
        {
            if (group.GroupRole == RuleGroupRole.Except)
            {
                // An empty Except group is skipped without calling the evaluator.
                if ((group.Conditions.Count > 0 || group.Children.Count > 0) && await _conditionEvaluator.EvaluateGroupAsync(group, item, cancellationToken))
                {
                    return false;
                }
            }
            else if (!await _conditionEvaluator.EvaluateGroupAsync(group, item, cancellationToken))
            {
                return false;
            }
        }

        // A rule with no top-level groups matches every item it is offered.
        return true;
    }

    /// <summary>
    /// Runs the actions in SortOrder. A ZipWorkspacePipeline action runs the actions after it on
    /// the unpacked files itself (the executor reads them from the rule), so the engine stops there
    /// instead of running them again on the archive.
    /// </summary>
    private async Task<ExecutionStatus> RunActionsAsync(RuleDefinition rule, FileSystemEntryContext item, bool dryRun, List<string> details, CancellationToken cancellationToken)
    {
        var statuses = new List<ExecutionStatus>();
        foreach (var action in EffectiveActions(rule))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ActionExecutionResult actionResult;
            try
            {
                // Exceptions other than cancellation become a Failed result, and the loop goes on
                // with the next action; cancellation is rethrown.
                actionResult = await _actionExecutor.ExecuteAsync(rule, action, item, dryRun, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "Action {Action} failed for {Path}", action.ActionType, item.FullPath);
                actionResult = ActionExecutionResult.Failed(exception.Message);
            }

            statuses.Add(actionResult.Status);
            // Each detail line names the action type, followed by the executor's details text.
            details.Add($"{action.ActionType}: {actionResult.Details}");
            // An action that moved the item hands its new path to the next action.
            if (actionResult.OutputPath is { } outputPath)
            {
                // The new context keeps size, timestamps and attributes from the old item; they
                // are not read again from disk.
                item = new FileSystemEntryContext
                {
                    FullPath = outputPath,
                    Name = Path.GetFileName(outputPath),
                    DirectoryPath = Path.GetDirectoryName(outputPath) ?? item.DirectoryPath,
                    RootFolderPath = item.RootFolderPath,
                    RelativePath = Path.GetRelativePath(item.RootFolderPath, outputPath).Replace('\\', '/'),
                    Extension = item.ItemKind == FileSystemItemKind.File ? Path.GetExtension(outputPath) : string.Empty,
                    ItemKind = item.ItemKind,
                    SizeInBytes = item.SizeInBytes,
                    CreatedUtc = item.CreatedUtc,
                    LastWriteUtc = item.LastWriteUtc,
                    Attributes = item.Attributes,
                    PreviousPath = item.PreviousPath
                };
            }
        }

        // A rule without actions reports Skipped rather than the Succeeded that CombineStatuses
        // would return for an empty list.
        return statuses.Count == 0 ? ExecutionStatus.Skipped : CombineStatuses(statuses);
    }

    /// <summary>
    /// A lazy iterator: the pipeline action itself is yielded, then iteration ends.
    /// </summary>
    private static IEnumerable<RuleAction> EffectiveActions(RuleDefinition rule)
    {
        foreach (var action in rule.Actions.OrderBy(x => x.SortOrder))
        {
            yield return action;
            if (action.ActionType == RuleActionType.ZipWorkspacePipeline)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Skipped results do not count; all failed gives Failed, failed beside succeeded or partial
    /// gives Partial, anything else Succeeded.
    /// </summary>
    private static ExecutionStatus CombineStatuses(IReadOnlyCollection<ExecutionStatus> statuses)
    {
        // For example, [Succeeded, Failed] gives Partial, [Failed, Skipped] gives Failed, and
        // [Skipped] gives Skipped.
        var counted = statuses.Where(x => x != ExecutionStatus.Skipped).ToList();
        if (counted.Count == 0)
        {
            // An empty list gives Succeeded, while a list of only Skipped results stays Skipped.
            return statuses.Count == 0 ? ExecutionStatus.Succeeded : ExecutionStatus.Skipped;
        }

        if (counted.All(x => x == ExecutionStatus.Failed))
        {
            return ExecutionStatus.Failed;
        }

        return counted.Any(x => x is ExecutionStatus.Failed or ExecutionStatus.Partial) ? ExecutionStatus.Partial : ExecutionStatus.Succeeded;
    }

    /// <summary>
    /// Per-run state; JobId null marks a preview, which runs no actions.
    /// </summary>
    private sealed record RunState(Guid? JobId, bool DryRun, List<PreviewItem> Items)
    {
        public HashSet<string> AffectedPaths { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<ExecutionStatus> Statuses { get; } = [];
    }
}
