/*
 * Runs TriggerEvaluator.ShouldTrigger over rule and context pairs to fix when a rule fires.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Application.Services;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Tests.Application;

public sealed class TriggerEvaluatorTests
{
    /// <summary>
    /// An inactive rule never fires, and a context aimed at another rule's id blocks even a manual
    /// trigger. A manual context fires an active rule of any trigger type; otherwise the types must
    /// match, so FileCreated ignores FileChanged.
    /// </summary>
    [Theory]
    [InlineData(TriggerType.Manual, false, false, TriggerType.Manual, false)]
    [InlineData(TriggerType.Manual, true, true, TriggerType.Manual, false)]
    [InlineData(TriggerType.FileCreated, true, false, TriggerType.Manual, true)]
    [InlineData(TriggerType.FileRenamed, true, false, TriggerType.FileRenamed, true)]
    [InlineData(TriggerType.FileCreated, true, false, TriggerType.FileChanged, false)]
    public void ShouldTriggerFollowsActiveTargetAndType(TriggerType ruleTrigger, bool active, bool otherTarget, TriggerType contextTrigger, bool expected)
    {
        var rule = new RuleDefinition { TriggerType = ruleTrigger, IsActive = active };
        var context = new TriggerContext { TriggerType = contextTrigger, TargetRuleId = otherTarget ? Guid.NewGuid() : null };

        Assert.Equal(expected, new TriggerEvaluator().ShouldTrigger(rule, context));
    }
}
