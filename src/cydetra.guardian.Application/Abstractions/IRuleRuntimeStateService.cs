/*
 * Contract for runtime state keyed by a monitored folder id and rule id pair. GetOrCreateAsync
 * returns the RuleRuntimeState for the pair, and the two Touch methods mark trigger and completion
 * with an optional outcome string.
 */
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IRuleRuntimeStateService
{
    Task<RuleRuntimeState> GetOrCreateAsync(Guid monitoredFolderId, Guid ruleDefinitionId, CancellationToken cancellationToken = default);
    Task TouchTriggeredAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default);
    Task TouchCompletedAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default);
}
