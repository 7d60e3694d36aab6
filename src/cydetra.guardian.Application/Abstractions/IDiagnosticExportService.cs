/*
 * Contract for writing a diagnostic zip to a given path and reporting its path and size.
 */
using cydetra.guardian.Application.Models;

namespace cydetra.guardian.Application.Abstractions;

public interface IDiagnosticExportService
{
    Task<DiagnosticExportResult> ExportAsync(string zipPath, string appVersion, CancellationToken cancellationToken = default);
}
