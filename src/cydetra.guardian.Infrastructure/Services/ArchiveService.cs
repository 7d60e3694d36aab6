/*
 * Packs files or directories into zip, tar, gzip-tar or bzip2-tar archives chosen by the target
 * suffix, and unpacks zip, plain tar, and gzip, bzip2 or xz compressed tars, passing any other
 * suffix to SharpCompress. ProcessWorkspaceAsync joins these steps. It records a workspace row in
 * the database, extracts an archive into a fresh directory and runs the caller's action there. It
 * then optionally copies the original to a backup folder, repacks the directory in the archive's
 * own format and moves the result over the original. Compressed tars pass through a temporary
 * plain tar file in both directions, and single-file tars are staged in a temporary directory
 * first. CleanupInactiveWorkspacesAsync later deletes the directories of rows that were marked
 * inactive more than a day earlier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;
using SharpCompress.Archives;
using System.Formats.Tar;
using System.IO.Compression;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class ArchiveService : IArchiveService
{
    /// <summary>
    /// Each public database-touching method creates its own context from this factory and disposes
    /// it when the method ends.
    /// </summary>
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;
    /// <summary>
    /// Supplies WorkspaceRootPath, the parent of every per-run extraction directory.
    /// </summary>
    private readonly AppPathProvider _paths;
    private readonly ILogger<ArchiveService> _logger;

    public ArchiveService(IDbContextFactory<GuardianDbContext> dbContextFactory, AppPathProvider paths, ILogger<ArchiveService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Does all its work synchronously and returns an already completed task holding the target
    /// path. The target's suffix picks the writer, and the parent directory is created first so the
    /// writers can open the file.
    /// </summary>
    public Task<string> CreateZipAsync(string sourcePath, string targetZipPath, string? entryName = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var directory = Path.GetDirectoryName(targetZipPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A suffix that names a format which cannot be written makes ResolveCreateArchiveFormat
        // throw here, before any file is touched.
        switch (ResolveCreateArchiveFormat(targetZipPath))
        {
            case "tar":
                CreateTar(sourcePath, targetZipPath, entryName, cancellationToken);
                break;
            case "tar.gz":
            case "tar.bz2":
                CreateCompressedTar(sourcePath, targetZipPath, entryName, cancellationToken);
                break;
            default:
                CreateZip(sourcePath, targetZipPath, entryName, cancellationToken);
                break;
        }

        return Task.FromResult(targetZipPath);
    }

    /// <summary>
    /// Always starts from an empty destination, so files left by an earlier extraction into the
    /// same path cannot mix with the new contents.
    /// </summary>
    public Task<string> ExtractZipAsync(string zipPath, string destinationPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (Directory.Exists(destinationPath))
        {
            Directory.Delete(destinationPath, recursive: true);
        }

        Directory.CreateDirectory(destinationPath);

        // Suffixes are tested in sequence, and the first match returns. For example, "data.TGZ"
        // skips the zip and tar checks and is gunzipped into a temporary tar.
        if (Path.GetExtension(zipPath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, destinationPath, overwriteFiles: true);
            return Task.FromResult(destinationPath);
        }

        if (zipPath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
        {
            TarFile.ExtractToDirectory(zipPath, destinationPath, overwriteFiles: true);
            return Task.FromResult(destinationPath);
        }

        if (zipPath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || zipPath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
        {
            ExtractCompressedTar(
                zipPath,
                destinationPath,
                inputStream => new GZipStream(inputStream, CompressionMode.Decompress),
                cancellationToken);
            return Task.FromResult(destinationPath);
        }

        if (zipPath.EndsWith(".tar.bz2", StringComparison.OrdinalIgnoreCase) || zipPath.EndsWith(".tbz2", StringComparison.OrdinalIgnoreCase))
        {
            ExtractCompressedTar(
                zipPath,
                destinationPath,
                inputStream => SharpCompress.Compressors.BZip2.BZip2Stream.Create(inputStream, SharpCompress.Compressors.CompressionMode.Decompress, false, false, false),
                cancellationToken);
            return Task.FromResult(destinationPath);
        }

        if (zipPath.EndsWith(".tar.xz", StringComparison.OrdinalIgnoreCase) || zipPath.EndsWith(".txz", StringComparison.OrdinalIgnoreCase))
        {
            ExtractCompressedTar(
                zipPath,
                destinationPath,
                inputStream => new SharpCompress.Compressors.Xz.XZStream(inputStream),
                cancellationToken);
            return Task.FromResult(destinationPath);
        }

        // Any suffix not matched above is opened by SharpCompress, which detects the format from
        // the file itself. Directory entries are skipped because ExtractFullPath recreates each
        // file's folders from its entry path.
        using var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(zipPath, new SharpCompress.Readers.ReaderOptions());
        foreach (var entry in archive.Entries.Where(x => !x.IsDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            entry.WriteToDirectory(destinationPath, new SharpCompress.Common.ExtractionOptions
            {
                ExtractFullPath = true,
                Overwrite = true
            });
        }
        return Task.FromResult(destinationPath);
    }

    /// <summary>
    /// Decompresses the whole archive into a uniquely named tar in the system temp folder, then
    /// unpacks that tar. The temporary file is removed even when decompression or extraction
    /// throws, and a failed delete never hides the original exception.
    /// </summary>
    private static void ExtractCompressedTar(
        string archivePath,
        string destinationPath,
        Func<Stream, Stream> createDecompressionStream,
        CancellationToken cancellationToken)
    {
        var tarPath = Path.Combine(Path.GetTempPath(), $"cydetra.guardian.extract.{Guid.NewGuid():N}.tar");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (var inputStream = File.OpenRead(archivePath))
            using (var decompressionStream = createDecompressionStream(inputStream))
            using (var tarStream = File.Create(tarPath))
            {
                // The using block closes the temporary tar before TarFile reopens it by path.
                decompressionStream.CopyTo(tarStream);
            }

            cancellationToken.ThrowIfCancellationRequested();
            TarFile.ExtractToDirectory(tarPath, destinationPath, overwriteFiles: true);
        }
        finally
        {
            try
            {
                if (File.Exists(tarPath))
                {
                    File.Delete(tarPath);
                }
            }
            catch
            {
                // ignore temporary cleanup failures
            }
        }
    }

    /// <summary>
    /// Makes the workspace row visible before any file work and marks it inactive in the finally
    /// block, so a process that dies mid-run leaves a row still flagged active. Exceptions from
    /// extraction, the action or repacking reach the caller after cleanup.
    /// </summary>
    public async Task<ArchivePipelineResult> ProcessWorkspaceAsync(string archivePath, string? backupDirectory, Func<string, CancellationToken, Task> workspaceAction, CancellationToken cancellationToken = default)
    {
        var workspacePath = Path.Combine(_paths.WorkspaceRootPath, Guid.NewGuid().ToString("N"));
        // The repack file sits beside the workspace directory, not inside it, so it is not packed
        // into itself. For example, workspace ".../3f2a" and archive "/in/site.tar.gz" give
        // ".../3f2a.site.tar.gz", which is again resolved as gzip-tar.
        var repackPath = $"{workspacePath}.{Path.GetFileName(archivePath)}";
        Directory.CreateDirectory(workspacePath);

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var workspace = new ArchiveWorkspace
        {
            ArchivePath = archivePath,
            WorkspacePath = workspacePath,
            IsActive = true,
            Mode = "WorkspacePipeline"
        };
        db.ArchiveWorkspaces.Add(workspace);
        await db.SaveChangesAsync(cancellationToken);

        try
        {
            await ExtractZipAsync(archivePath, workspacePath, cancellationToken);
            await workspaceAction(workspacePath, cancellationToken);

            // The backup name is the archive name minus its last extension, a UTC timestamp to the
            // second, and ".zip". The copy holds the original bytes unchanged.
            string? backupPath = null;
            if (!string.IsNullOrWhiteSpace(backupDirectory))
            {
                Directory.CreateDirectory(backupDirectory);
                backupPath = Path.Combine(backupDirectory, $"{Path.GetFileNameWithoutExtension(archivePath)}-{DateTime.UtcNow:yyyyMMddHHmmss}.zip");
                File.Copy(archivePath, backupPath, overwrite: true);
            }

            // The archive is rebuilt from the workspace in a new file beside it, named with the
            // same suffix so the format is kept, which then replaces the original; entries whose
            // files were removed from the workspace are gone from the result.
            await CreateZipAsync(workspacePath, repackPath, cancellationToken: cancellationToken);
            // The original is replaced only after the repack has fully succeeded, so a failure
            // leaves the source archive as it was.
            File.Move(repackPath, archivePath, overwrite: true);

            return new ArchivePipelineResult
            {
                ArchivePath = archivePath,
                WorkspacePath = workspacePath,
                BackupPath = backupPath
            };
        }
        finally
        {
            workspace.IsActive = false;
            workspace.CleanedUpUtc = DateTimeOffset.UtcNow;
            // This save ignores the caller's token, so a cancelled run still records the row and
            // deletes the directory, and its own exception is the one that reaches the caller.
            await db.SaveChangesAsync(CancellationToken.None);

            // Cleanup failures are only logged, so they never replace the result or the exception
            // of the run.
            try
            {
                if (Directory.Exists(workspacePath))
                {
                    Directory.Delete(workspacePath, recursive: true);
                }

                // After a successful move the repack file is already gone, and File.Delete does
                // not throw for a missing file.
                File.Delete(repackPath);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Workspace cleanup failed for {Workspace}", workspacePath);
            }
        }
    }

    /// <summary>
    /// Removes only directories. The database rows stay as they are, and each failed delete is
    /// logged without stopping the loop.
    /// </summary>
    public async Task CleanupInactiveWorkspacesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // For example, a run at noon removes directories of workspaces cleaned up before noon the
        // previous day. Rows with no CleanedUpUtc are kept.
        var cutoffUtc = DateTimeOffset.UtcNow.AddDays(-1);
        // Inactive rows are loaded first, and the timestamp filter then runs in memory on the
        // loaded list.
        var stale = (await db.ArchiveWorkspaces
            .Where(x => !x.IsActive)
            .ToListAsync(cancellationToken))
            .Where(x => x.CleanedUpUtc.HasValue && x.CleanedUpUtc.Value < cutoffUtc)
            .ToList();

        foreach (var workspace in stale)
        {
            try
            {
                if (Directory.Exists(workspace.WorkspacePath))
                {
                    Directory.Delete(workspace.WorkspacePath, recursive: true);
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Stale workspace cleanup failed for {Workspace}", workspace.WorkspacePath);
            }
        }
    }

    /// <summary>
    /// Keeps one entry per name by removing a case-insensitive match before adding. The lookup is
    /// skipped in Create mode, where ZipArchive does not allow reading Entries.
    /// </summary>
    private static void AddOrReplaceEntry(ZipArchive archive, string sourcePath, string entryName)
    {
        if (archive.Mode != ZipArchiveMode.Create)
        {
            var existing = archive.Entries.FirstOrDefault(x => string.Equals(x.FullName, entryName, StringComparison.OrdinalIgnoreCase));
            existing?.Delete();
        }
        archive.CreateEntryFromFile(sourcePath, entryName, CompressionLevel.Optimal);
    }

    private static string ResolveCreateArchiveFormat(string targetPath)
    {
        // ".tar.gz" must be tested before ".tar". Other archive suffixes that cannot be written
        // throw, so a zip is never written under another format's name; unknown ones give zip.
        if (targetPath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || targetPath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
        {
            return "tar.gz";
        }

        if (targetPath.EndsWith(".tar.bz2", StringComparison.OrdinalIgnoreCase) || targetPath.EndsWith(".tbz2", StringComparison.OrdinalIgnoreCase))
        {
            return "tar.bz2";
        }

        if (targetPath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
        {
            return "tar";
        }

        // The catalog is asked only after the three tar families have been ruled out.
        if (ArchiveFormatCatalog.TryResolveFormatKey(Path.GetFileName(targetPath), Path.GetExtension(targetPath), out var formatKey) && formatKey != "zip")
        {
            throw new NotSupportedException($"Archives of type .{formatKey} cannot be written -> {targetPath}");
        }

        return "zip";
    }

    /// <summary>
    /// An existing target is opened in Update mode, so its other entries are kept and same-named
    /// ones are replaced. A new target is written from scratch.
    /// </summary>
    private static void CreateZip(string sourcePath, string targetPath, string? entryName, CancellationToken cancellationToken)
    {
        var mode = File.Exists(targetPath) ? ZipArchiveMode.Update : ZipArchiveMode.Create;

        using var archive = System.IO.Compression.ZipFile.Open(targetPath, mode);
        if (Directory.Exists(sourcePath))
        {
            foreach (var file in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Entry names are relative to the source and use forward slashes. For example,
                // source "/w" and file "/w/sub/a.txt" give "sub/a.txt". Empty folders produce no
                // entries.
                var relative = Path.GetRelativePath(sourcePath, file).Replace('\\', '/');
                AddOrReplaceEntry(archive, file, relative);
            }
        }
        else
        {
            // A single file uses the cleaned entry name if one is valid, otherwise its own file
            // name.
            var effectiveEntryName = NormalizeArchiveEntryName(entryName) ?? Path.GetFileName(sourcePath);
            AddOrReplaceEntry(archive, sourcePath, effectiveEntryName);
        }
    }

    /// <summary>
    /// Unlike the zip writer, this always replaces an existing target instead of merging into it.
    /// </summary>
    private static void CreateTar(string sourcePath, string targetPath, string? entryName, CancellationToken cancellationToken)
    {
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }

        var (sourceDirectory, stagingDirectory) = PrepareTarSourcePath(sourcePath, entryName);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With includeBaseDirectory false, entry names are relative to the directory, matching
            // the layout of the zip writer.
            TarFile.CreateFromDirectory(sourceDirectory, targetPath, includeBaseDirectory: false);
        }
        finally
        {
            if (stagingDirectory is not null)
            {
                try
                {
                    Directory.Delete(stagingDirectory, recursive: true);
                }
                catch
                {
                    // ignore cleanup failure
                }
            }
        }
    }

    /// <summary>
    /// Builds a plain tar in the temp folder, then compresses it into the target. Bzip2 is used
    /// when the name ends in "bz2", otherwise gzip.
    /// </summary>
    private static void CreateCompressedTar(string sourcePath, string targetPath, string? entryName, CancellationToken cancellationToken)
    {
        var tarPath = Path.Combine(Path.GetTempPath(), $"cydetra.guardian.{Guid.NewGuid():N}.tar");

        try
        {
            CreateTar(sourcePath, tarPath, entryName, cancellationToken);

            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The using declarations dispose in reverse order, so the compressor flushes its final
            // block into the output file before that file closes.
            using var inputStream = File.OpenRead(tarPath);
            using var outputStream = File.Create(targetPath);
            // A .tar.bz2 or .tbz2 target is compressed with bzip2 instead of gzip.
            using Stream compressionStream = targetPath.EndsWith("bz2", StringComparison.OrdinalIgnoreCase)
                ? SharpCompress.Compressors.BZip2.BZip2Stream.Create(outputStream, SharpCompress.Compressors.CompressionMode.Compress, false, false, false)
                : new GZipStream(outputStream, CompressionLevel.Optimal);
            inputStream.CopyTo(compressionStream);
        }
        finally
        {
            try
            {
                if (File.Exists(tarPath))
                {
                    File.Delete(tarPath);
                }
            }
            catch
            {
                // ignore temporary cleanup failures
            }
        }
    }

    /// <summary>
    /// A directory is used directly. A single file is copied into a new temporary directory under
    /// its entry name, so the tar holds exactly that one path. For example, entry "logs/app.log"
    /// becomes staging/logs/app.log. The second value tells CreateTar what to delete, and it is
    /// null when nothing was staged.
    /// </summary>
    private static (string sourceDirectory, string? stagingDirectory) PrepareTarSourcePath(string sourcePath, string? entryName)
    {
        if (Directory.Exists(sourcePath))
        {
            return (sourcePath, null);
        }

        var stagingDirectory = Path.Combine(Path.GetTempPath(), $"cydetra.guardian.tar.staging.{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDirectory);

        var effectiveEntryName = NormalizeArchiveEntryName(entryName) ?? Path.GetFileName(sourcePath);
        var stagedFilePath = Path.Combine(stagingDirectory, effectiveEntryName.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(stagedFilePath)!);
        File.Copy(sourcePath, stagedFilePath, overwrite: true);

        return (stagingDirectory, stagingDirectory);
    }

    /// <summary>
    /// Returns null when no usable name remains, which makes callers fall back to the source file
    /// name.
    /// </summary>
    private static string? NormalizeArchiveEntryName(string? entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName))
        {
            return null;
        }

        // For example, "\sub\a.txt\" becomes "sub/a.txt". Backslashes are turned into slashes
        // before the "../" check, so "..\x" is also rejected.
        var normalized = entryName.Replace('\\', '/').Trim('/');
        return string.IsNullOrWhiteSpace(normalized)
               || normalized.Contains("../", StringComparison.Ordinal)
               || Path.IsPathRooted(normalized)
            ? null
            : normalized;
    }
}
