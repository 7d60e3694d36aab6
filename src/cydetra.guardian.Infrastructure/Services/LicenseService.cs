/*
 * Readiness check for licensing that only writes a log line, naming the configured endpoint and
 * the LicenseManagerConfig type, when the license client integration is enabled. It contacts
 * nothing and returns true.
 */
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Models;
using License.Client;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class LicenseService : ILicenseService
{
    private readonly ILogger<LicenseService> _logger;

    public LicenseService(ILogger<LicenseService> logger)
    {
        _logger = logger;
    }

    public Task<bool> EnsureReadyAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        if (settings.Integrations.LicenseClient.Enabled)
        {
            _logger.LogInformation("License integration prepared for {Endpoint} using {TypeName}",
                settings.Integrations.LicenseClient.Endpoint, typeof(LicenseManagerConfig).FullName);
        }

        // True is returned whether or not the integration is enabled, and the task is already
        // complete.
        return Task.FromResult(true);
    }
}
