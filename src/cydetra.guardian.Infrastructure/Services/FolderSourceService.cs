/*
 * Produces descriptions of the files and folders that belong to a monitored folder, as a lazy
 * sequence that reads the disk only as the caller iterates. When the trigger names a path that
 * still exists, only that one path is judged; otherwise the folder's physical path is walked,
 * directories first and then files, and recursively when subfolders are included. Each candidate
 * goes through MatchesFolderSource, which requires the path to lie under the root and, for kinds
 * other than PhysicalFolder, to pass a glob run against its forward-slash relative path.
 * CreateContext then fills the entry record from DirectoryInfo or FileInfo.
 */
using Microsoft.Extensions.FileSystemGlobbing;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class FolderSourceService : IFolderSourceService
{
    public IEnumerable<FileSystemEntryContext> EnumerateItems(MonitoredFolder folder, TriggerContext triggerContext)
    {
        // A trigger path takes priority over a scan, but a path that is set yet no longer exists
        // on disk falls through to a full scan of the folder.
        if (!string.IsNullOrWhiteSpace(triggerContext.Path) && (File.Exists(triggerContext.Path) || Directory.Exists(triggerContext.Path)))
        {
            if (!MatchesFolderSource(folder, triggerContext.Path))
            {
                yield break;
            }

            // Only this branch carries the trigger's previous path; entries found by scanning get
            // a null PreviousPath.
            yield return CreateContext(folder, triggerContext.Path, triggerContext.PreviousPath);
            yield break;
        }

        // A missing root yields an empty sequence instead of letting the enumeration throw.
        if (!Directory.Exists(folder.PhysicalPath))
        {
            yield break;
        }

        var option = folder.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // With AllDirectories the root itself is not listed, only what lies beneath it.
        foreach (var directory in Directory.EnumerateDirectories(folder.PhysicalPath, "*", option))
        {
            if (MatchesFolderSource(folder, directory))
            {
                yield return CreateContext(folder, directory);
            }
        }

        foreach (var file in Directory.EnumerateFiles(folder.PhysicalPath, "*", option))
        {
            if (MatchesFolderSource(folder, file))
            {
                yield return CreateContext(folder, file);
            }
        }
    }

    /// <summary>
    /// PhysicalFolder accepts anything under the root, ignoring include and exclude patterns; other
    /// kinds must pass both the root check and the glob.
    /// </summary>
    public bool MatchesFolderSource(MonitoredFolder folder, string path)
    {
        if (folder.SourceKind == FolderSourceKind.PhysicalFolder)
        {
            return IsWithinRoot(folder, path);
        }

        if (!IsWithinRoot(folder, path))
        {
            return false;
        }

        // For a root of C:\data and a path of C:\data\sub\a.txt this gives "sub/a.txt", the form
        // the glob patterns are written against.
        var relative = NormalizeRelativePath(folder, path);
        // A new matcher is built for every call, so changes to the folder's patterns take effect
        // on the next check.
        return CreateMatcher(folder).Match(relative).HasMatches;
    }

    private static Matcher CreateMatcher(MonitoredFolder folder)
    {
        // Matching ignores case, so "*.TXT" also matches "a.txt".
        var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
        matcher.AddInclude(string.IsNullOrWhiteSpace(folder.IncludePattern) ? "**/*" : folder.IncludePattern);
        if (!string.IsNullOrWhiteSpace(folder.ExcludePattern))
        {
            matcher.AddExclude(folder.ExcludePattern);
        }

        return matcher;
    }

    private static bool IsWithinRoot(MonitoredFolder folder, string path)
    {
        // The root gets exactly one trailing separator so that a prefix test on C:\data\ does not
        // also accept C:\database\x.
        var root = Path.GetFullPath(folder.PhysicalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(path);
        // The second test admits the root folder itself, which has no trailing separator and so
        // fails the prefix test.
        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)
               || string.Equals(candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                   folder.PhysicalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static FileSystemEntryContext CreateContext(MonitoredFolder folder, string path, string? previousPath = null)
    {
        var relativePath = NormalizeRelativePath(folder, path);
        // The kind is decided by what exists on disk now. A path that exists as neither falls to
        // the file branch and reports a size of 0.
        if (Directory.Exists(path))
        {
            var directory = new DirectoryInfo(path);
            return new FileSystemEntryContext
            {
                FullPath = directory.FullName,
                Name = directory.Name,
                DirectoryPath = directory.Parent?.FullName ?? directory.FullName,
                RootFolderPath = Path.GetFullPath(folder.PhysicalPath),
                RelativePath = relativePath,
                Extension = string.Empty,
                ItemKind = FileSystemItemKind.Directory,
                SizeInBytes = 0,
                CreatedUtc = directory.CreationTimeUtc,
                LastWriteUtc = directory.LastWriteTimeUtc,
                Attributes = directory.Attributes,
                PreviousPath = previousPath
            };
        }

        var file = new FileInfo(path);
        return new FileSystemEntryContext
        {
            FullPath = file.FullName,
            Name = file.Name,
            DirectoryPath = file.DirectoryName ?? string.Empty,
            RootFolderPath = Path.GetFullPath(folder.PhysicalPath),
            RelativePath = relativePath,
            Extension = file.Extension,
            ItemKind = FileSystemItemKind.File,
            SizeInBytes = file.Exists ? file.Length : 0,
            CreatedUtc = file.CreationTimeUtc,
            LastWriteUtc = file.LastWriteTimeUtc,
            Attributes = file.Attributes,
            PreviousPath = previousPath
        };
    }

    /// <summary>
    /// Path.GetRelativePath returns "." for the root itself; backslashes become '/' so one pattern
    /// style works on every platform.
    /// </summary>
    private static string NormalizeRelativePath(MonitoredFolder folder, string path)
        => Path.GetRelativePath(folder.PhysicalPath, path).Replace('\\', '/');
}
