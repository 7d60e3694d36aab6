using cydetra.guardian.Application.Models;
using cydetra.guardian.Application.Services;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Tests.Application;

public sealed class TriggerEvaluatorTests
{
    public enum Target { None, Self, Other }

    [Theory]
    [InlineData(TriggerType.FileCreated, true, Target.None, TriggerType.Manual, true)]
    [InlineData(TriggerType.TimePoint, true, Target.Self, TriggerType.Manual, true)]
    [InlineData(TriggerType.Manual, true, Target.Other, TriggerType.Manual, false)]
    [InlineData(TriggerType.Manual, false, Target.None, TriggerType.Manual, false)]
    [InlineData(TriggerType.FileRenamed, true, Target.None, TriggerType.FileRenamed, true)]
    [InlineData(TriggerType.FileCreated, true, Target.None, TriggerType.FileChanged, false)]
    [InlineData(TriggerType.Manual, true, Target.None, TriggerType.FileCreated, false)]
    [InlineData(TriggerType.Interval, true, Target.Self, TriggerType.Interval, true)]
    [InlineData(TriggerType.Interval, true, Target.Other, TriggerType.Interval, false)]
    [InlineData(TriggerType.Manual, true, Target.Self, TriggerType.TimePoint, false)]
    [InlineData(TriggerType.AppStart, true, Target.Self, TriggerType.AppStart, true)]
    [InlineData(TriggerType.AppStart, false, Target.Self, TriggerType.AppStart, false)]
    public void ShouldTriggerFollowsActiveTargetAndType(TriggerType ruleTrigger, bool active, Target target, TriggerType contextTrigger, bool expected)
    {
        var rule = new RuleDefinition { TriggerType = ruleTrigger, IsActive = active };
        var context = new TriggerContext
        {
            TriggerType = contextTrigger,
            TargetRuleId = target switch { Target.Self => rule.Id, Target.Other => Guid.NewGuid(), _ => null }
        };

        Assert.Equal(expected, new TriggerEvaluator().ShouldTrigger(rule, context));
    }
}
