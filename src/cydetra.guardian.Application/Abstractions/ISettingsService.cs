/*
 * Contract for application settings: Current exposes the in-memory AppSettings, LoadAsync returns
 * them, and SaveAsync takes no settings argument.
 */
using cydetra.guardian.Domain.Models;

namespace cydetra.guardian.Application.Abstractions;

public interface ISettingsService
{
    AppSettings Current { get; }
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CancellationToken cancellationToken = default);
}
