/*
 * Contract for running one rule action against one file-system entry, with a dryRun flag, yielding
 * an ActionExecutionResult.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IActionExecutor
{
    Task<ActionExecutionResult> ExecuteAsync(
        RuleDefinition rule,
        RuleAction action,
        FileSystemEntryContext item,
        bool dryRun,
        CancellationToken cancellationToken = default);
}
