/*
 * Runs the cleanup steps that the current settings switch on: it prunes the recycle-bin folder
 * directly and hands workspace and history cleanup to the archive and journal services. Pruning
 * the recycle bin takes two passes. The first deletes entries last written before the age limit,
 * and the second deletes the oldest entries until the remaining files fit the size cap. A folder's
 * age is the newest write time anywhere in its subtree. A failure on one entry is logged and
 * skipped, so the rest of the pass goes on.
 */
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Models;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Infrastructure.Configuration;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class GuardianCleanupService : IGuardianCleanupService
{
    private readonly AppPathProvider _paths;
    private readonly ISettingsService _settingsService;
    private readonly IArchiveService _archiveService;
    private readonly IExecutionJournalService _executionJournalService;
    private readonly ILogger<GuardianCleanupService> _logger;

    public GuardianCleanupService(
        AppPathProvider paths,
        ISettingsService settingsService,
        IArchiveService archiveService,
        IExecutionJournalService executionJournalService,
        ILogger<GuardianCleanupService> logger)
    {
        _paths = paths;
        _settingsService = settingsService;
        _archiveService = archiveService;
        _executionJournalService = executionJournalService;
        _logger = logger;
    }

    public async Task RunCleanupAsync(CancellationToken cancellationToken = default)
    {
        // Settings are read once, so a change during the run does not apply until the next call.
        var settings = _settingsService.Current.Cleanup;

        if (settings.EnableRecycleBinCleanup)
        {
            // This step is synchronous and always finishes before either awaited step starts.
            CleanupRecycleBin(settings);
        }

        if (settings.EnableWorkspaceCleanup)
        {
            await _archiveService.CleanupInactiveWorkspacesAsync(cancellationToken);
        }

        if (settings.EnableHistoryCleanup)
        {
            await _executionJournalService.CleanupHistoryAsync(cancellationToken);
        }
    }

    private void CleanupRecycleBin(CleanupSettings settings)
    {
        if (!Directory.Exists(_paths.RecycleBinPath))
        {
            return;
        }

        // Values of zero or below are clamped to one day. With 30, anything last written more than
        // 30 days before now is deleted.
        var maxAgeThreshold = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, settings.RecycleBinMaxAgeDays));
        foreach (var entry in Directory.EnumerateFileSystemEntries(_paths.RecycleBinPath, "*", SearchOption.AllDirectories))
        {
            try
            {
                var info = CreateInfo(entry);
                // Once a folder is deleted, its children listed later no longer exist, so the
                // Exists test skips them.
                if (info.Exists && GetLastWriteUtc(entry) < maxAgeThreshold.UtcDateTime)
                {
                    DeleteEntry(entry);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Recycle-bin cleanup failed for {Entry}", entry);
            }
        }

        // The cap is clamped to at least 1 MB and converted to bytes in long arithmetic, so 500
        // becomes 524,288,000.
        EnforceRecycleBinSize(Math.Max(1, settings.RecycleBinMaxSizeMb) * 1024L * 1024L);
    }

    private void EnforceRecycleBinSize(long maxBytes)
    {
        // The list is taken once and sorted oldest first. Folders sort by the newest write time in
        // their subtree.
        var entries = Directory.EnumerateFileSystemEntries(_paths.RecycleBinPath, "*", SearchOption.AllDirectories)
            .Select(entry => new { Path = entry, Size = GetSize(entry), LastWriteUtc = GetLastWriteUtc(entry) })
            .OrderBy(x => x.LastWriteUtc)
            .ToList();

        // A directory's size includes its files, which are also listed as their own entries, so
        // only files make up the total, and each delete takes off what was still there.
        var currentSize = entries.Where(x => File.Exists(x.Path)).Sum(x => x.Size);
        foreach (var entry in entries)
        {
            // Stops as soon as the running total fits, so the newer entries stay.
            if (currentSize <= maxBytes)
            {
                break;
            }

            try
            {
                // The size is read again at delete time, because deleting an earlier folder may
                // already have removed these files; a path that is gone counts 0.
                var size = GetSize(entry.Path);
                DeleteEntry(entry.Path);
                currentSize -= size;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Recycle-bin size enforcement failed for {Entry}", entry.Path);
            }
        }
    }

    /// <summary>
    /// Anything that is not an existing file is treated as a directory, including paths that no
    /// longer exist.
    /// </summary>
    private static FileSystemInfo CreateInfo(string path)
        => File.Exists(path) ? new FileInfo(path) : new DirectoryInfo(path);

    /// <summary>
    /// A folder is as new as the newest entry inside it, so one that still holds recent files is
    /// not judged old by its own time.
    /// </summary>
    private static DateTime GetLastWriteUtc(string path)
        => Directory.Exists(path)
            ? Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories)
                .Select(entry => CreateInfo(entry).LastWriteTimeUtc)
                .Append(new DirectoryInfo(path).LastWriteTimeUtc)
                .Max()
            : CreateInfo(path).LastWriteTimeUtc;

    /// <summary>
    /// A directory's size is the sum of its files at every depth; a missing path counts 0.
    /// </summary>
    private static long GetSize(string path)
        => File.Exists(path)
            ? new FileInfo(path).Length
            : Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length) : 0;

    private static void DeleteEntry(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
            return;
        }

        if (Directory.Exists(path))
        {
            // A recursive delete removes the whole subtree, and a path that exists as neither file
            // nor directory is left as it is.
            Directory.Delete(path, recursive: true);
        }
    }
}
