/*
 * Contract for a synchronous check of whether a rule should fire for a trigger context.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface ITriggerEvaluator
{
    bool ShouldTrigger(RuleDefinition rule, TriggerContext context);
}
