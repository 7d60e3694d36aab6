/*
 * Contract for one asynchronous, cancellable cleanup run.
 */
namespace cydetra.guardian.Application.Abstractions;

public interface IGuardianCleanupService
{
    Task RunCleanupAsync(CancellationToken cancellationToken = default);
}
