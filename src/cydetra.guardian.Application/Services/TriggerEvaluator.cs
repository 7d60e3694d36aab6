using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Services;

public sealed class TriggerEvaluator : ITriggerEvaluator
{
    /// <summary>
    /// Inactive rules never run, and a set TargetRuleId limits the run to that rule. Manual
    /// contexts (run-all, a single rule from the tray or main window, preview) run the rule
    /// whatever its stored trigger type; event and scheduled contexts need the rule's own type.
    /// </summary>
    public bool ShouldTrigger(RuleDefinition rule, TriggerContext context)
    {
        if (!rule.IsActive || context.TargetRuleId is { } targetRuleId && targetRuleId != rule.Id)
        {
            return false;
        }

        return context.TriggerType == TriggerType.Manual || rule.TriggerType == context.TriggerType;
    }
}
