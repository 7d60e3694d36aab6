using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Validation;

public sealed record RuleSanityIssue(RuleSanityIssueCode Code, string? Detail = null);

public static class RuleSanityAnalyzer
{
    public static IReadOnlyList<RuleSanityIssue> Analyze(RuleDefinition rule, MonitoredFolder? folder)
    {
        var issues = new List<RuleSanityIssue>();
        var config = TriggerConfiguration.Parse(rule.TriggerConfig);
        if (!config.IncludeFiles && !config.IncludeDirectories)
        {
            issues.Add(new(RuleSanityIssueCode.TriggerProcessesNoItems));
        }

        if (rule.Actions.Count == 0)
        {
            issues.Add(new(RuleSanityIssueCode.RuleHasNoActions));
        }

        return issues;
    }
}
