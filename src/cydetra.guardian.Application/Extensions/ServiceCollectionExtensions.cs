/*
 * Registers the rule-evaluation services with the dependency injection container and returns the
 * same collection so registration calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Services;

namespace cydetra.guardian.Application.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddGuardianApplication(this IServiceCollection services)
    {
        // Each is a singleton, one instance per service provider shared by all consumers, so any
        // state an implementation keeps is shared across callers.
        services.AddSingleton<IConditionEvaluator, ConditionEvaluator>();
        services.AddSingleton<ITriggerEvaluator, TriggerEvaluator>();
        services.AddSingleton<IRuleEngine, RuleEngine>();
        return services;
    }
}
