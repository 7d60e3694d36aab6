/*
 * Contract for an asynchronous update check driven by app settings.
 */
using cydetra.guardian.Domain.Models;

namespace cydetra.guardian.Application.Abstractions;

public interface IUpdateService
{
    Task CheckForUpdatesAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
