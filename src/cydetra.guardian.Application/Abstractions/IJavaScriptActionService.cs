/*
 * Contract for running a script-based action on one entry of a folder, driven by optional JSON
 * configuration and a dryRun flag.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Application.Abstractions;

public interface IJavaScriptActionService
{
    Task<ActionExecutionResult> ExecuteAsync(
        MonitoredFolder folder,
        FileSystemEntryContext item,
        string? configurationJson,
        bool dryRun,
        CancellationToken cancellationToken = default);
}
