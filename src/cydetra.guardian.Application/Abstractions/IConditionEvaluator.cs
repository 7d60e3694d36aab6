/*
 * Contract for deciding asynchronously whether a rule condition group holds for one file-system
 * entry.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IConditionEvaluator
{
    Task<bool> EvaluateGroupAsync(RuleConditionGroup group, FileSystemEntryContext item, CancellationToken cancellationToken = default);
}
