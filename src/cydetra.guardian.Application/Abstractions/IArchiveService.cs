/*
 * Contract for zip work: CreateZipAsync and ExtractZipAsync each return a path string, and
 * ProcessWorkspaceAsync hands a path string to a caller-supplied async callback and reports
 * backup, workspace and archive paths in an ArchivePipelineResult.
 */
using cydetra.guardian.Application.Models;

namespace cydetra.guardian.Application.Abstractions;

public interface IArchiveService
{
    Task<string> CreateZipAsync(string sourcePath, string targetZipPath, string? entryName = null, CancellationToken cancellationToken = default);
    Task<string> ExtractZipAsync(string zipPath, string destinationPath, CancellationToken cancellationToken = default);
    Task<ArchivePipelineResult> ProcessWorkspaceAsync(string archivePath, string backupDirectory, Func<string, CancellationToken, Task> workspaceAction, CancellationToken cancellationToken = default);
    Task CleanupInactiveWorkspacesAsync(CancellationToken cancellationToken = default);
}
