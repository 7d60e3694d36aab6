/*
 * Contract for an async readiness check over app settings, returning a boolean.
 */
using cydetra.guardian.Domain.Models;

namespace cydetra.guardian.Application.Abstractions;

public interface ILicenseService
{
    Task<bool> EnsureReadyAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
