/*
 * Contract for the rule engine: ExecuteFolderAsync runs a folder for a trigger context, honouring
 * dryRun, and PreviewFolderAsync returns preview items without a trigger context.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IRuleEngine
{
    Task<RuleExecutionResult> ExecuteFolderAsync(MonitoredFolder folder, TriggerContext triggerContext, bool dryRun, CancellationToken cancellationToken = default);
    Task<PreviewResult> PreviewFolderAsync(MonitoredFolder folder, CancellationToken cancellationToken = default);
}
