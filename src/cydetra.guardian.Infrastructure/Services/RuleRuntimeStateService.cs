/*
 * Keeps one runtime-state row per pair of monitored folder and rule, recording when the rule last
 * fired, when it last finished and with what outcome. Each public method opens its own short-lived
 * DbContext from the factory and disposes it before returning, so calls share nothing in memory.
 * Both touch methods go through UpdateStateAsync, which finds or adds the row, applies the change
 * and saves in one step.
 */
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Infrastructure.Data;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class RuleRuntimeStateService(IDbContextFactory<GuardianDbContext> dbContextFactory) : IRuleRuntimeStateService
{
    /// <summary>
    /// Looks the pair up and inserts a row holding only the two ids when none exists. The returned
    /// entity comes from a context disposed on return, so later changes to it are not saved here.
    /// </summary>
    public async Task<RuleRuntimeState> GetOrCreateAsync(Guid monitoredFolderId, Guid ruleDefinitionId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var state = await db.RuleRuntimeStates
            .FirstOrDefaultAsync(x => x.MonitoredFolderId == monitoredFolderId && x.RuleDefinitionId == ruleDefinitionId, cancellationToken);
        if (state is not null)
        {
            return state;
        }

        state = new RuleRuntimeState
        {
            MonitoredFolderId = monitoredFolderId,
            RuleDefinitionId = ruleDefinitionId
        };
        db.RuleRuntimeStates.Add(state);
        await db.SaveChangesAsync(cancellationToken);
        return state;
    }

    /// <summary>
    /// Stamps the trigger time; outcome is written even when null, replacing any earlier outcome.
    /// </summary>
    public async Task TouchTriggeredAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default)
    {
        await UpdateStateAsync(monitoredFolderId, ruleDefinitionId, state =>
        {
            state.LastTriggeredUtc = DateTimeOffset.UtcNow;
            state.LastOutcome = outcome;
        }, cancellationToken);
    }

    /// <summary>
    /// Stamps the completion time; both touch methods write the shared LastOutcome, so whichever
    /// runs later wins.
    /// </summary>
    public async Task TouchCompletedAsync(Guid monitoredFolderId, Guid ruleDefinitionId, string? outcome = null, CancellationToken cancellationToken = default)
    {
        await UpdateStateAsync(monitoredFolderId, ruleDefinitionId, state =>
        {
            state.LastCompletedUtc = DateTimeOffset.UtcNow;
            state.LastOutcome = outcome;
        }, cancellationToken);
    }

    /// <summary>
    /// A missing row is created here as well, so touching a pair never needs an earlier
    /// GetOrCreateAsync; the insert and the update reach the database in the same SaveChangesAsync.
    /// </summary>
    private async Task UpdateStateAsync(
        Guid monitoredFolderId,
        Guid ruleDefinitionId,
        Action<RuleRuntimeState> update,
        CancellationToken cancellationToken)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var state = await db.RuleRuntimeStates
            .FirstOrDefaultAsync(x => x.MonitoredFolderId == monitoredFolderId && x.RuleDefinitionId == ruleDefinitionId, cancellationToken);
        if (state is null)
        {
            state = new RuleRuntimeState
            {
                MonitoredFolderId = monitoredFolderId,
                RuleDefinitionId = ruleDefinitionId
            };
            db.RuleRuntimeStates.Add(state);
        }

        update(state);
        await db.SaveChangesAsync(cancellationToken);
    }
}
