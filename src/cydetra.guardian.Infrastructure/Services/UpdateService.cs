/*
 * Update check that writes a log line with the configured endpoint when the update client
 * integration is enabled. It does nothing else and finishes synchronously.
 */
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Models;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class UpdateService : IUpdateService
{
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(ILogger<UpdateService> logger)
    {
        _logger = logger;
    }

    public Task CheckForUpdatesAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        if (settings.Integrations.UpdateClient.Enabled)
        {
            _logger.LogInformation("Update integration prepared for {Endpoint}", settings.Integrations.UpdateClient.Endpoint);
        }

        // An already completed task is returned, so awaiting this call never yields.
        return Task.CompletedTask;
    }
}
