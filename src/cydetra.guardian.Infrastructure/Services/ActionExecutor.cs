/*
 * Runs a single rule action against a single file or folder item and reports the outcome as an
 * ActionExecutionResult instead of throwing. ExecuteAsync parses the action's JSON into a
 * case-insensitive map, switches on the action type and hands the map to one handler. File and
 * folder moves all end in MoveOrCopy, archive work goes through IArchiveService, and notifications
 * and scripts go to their services. Paths from the configuration pass through ExpandTokens and
 * ResolvePath, so relative values land under the item's root folder. ZipWorkspacePipeline calls
 * ExecuteAsync again for each unpacked file, chaining the rule's later actions and following
 * OutputPath from one action to the next.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Configuration;
using static cydetra.guardian.Infrastructure.Services.JavaScriptActionService;

namespace cydetra.guardian.Infrastructure.Services;

/// <summary>
/// Carries out one rule action on one item, reading the keys the action builder writes into
/// ConfigurationJson. With dryRun nothing on disk changes and the details say what would happen;
/// a result carries OutputPath when the item itself moved.
/// </summary>
public sealed class ActionExecutor(
    IArchiveService archiveService,
    IJavaScriptActionService javaScriptActionService,
    INotificationService notificationService,
    AppPathProvider paths,
    ILogger<ActionExecutor> logger) : IActionExecutor
{
    /// <summary>
    /// Cancellation is checked once before dispatch; only handlers that take the token can stop
    /// later.
    /// </summary>
    public async Task<ActionExecutionResult> ExecuteAsync(
        RuleDefinition rule,
        RuleAction action,
        FileSystemEntryContext item,
        bool dryRun,
        CancellationToken cancellationToken = default)
    {
        // Parsing happens outside the try because ParseConfig swallows malformed JSON itself and
        // returns an empty map.
        var config = ParseConfig(action.ConfigurationJson);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // RunJavaScript builds a MonitoredFolder from the rule's folder id and the item's root
            // path when rule.MonitoredFolder is not loaded. Action types without a case, including
            // unknown enum values, give Skipped rather than Failed.
            return action.ActionType switch
            {
                RuleActionType.Copy => Transfer(item, config, copy: true, dryRun),
                RuleActionType.Move => Transfer(item, config, copy: false, dryRun),
                RuleActionType.SafeDelete => SafeDelete(item, dryRun),
                RuleActionType.Rename => Rename(item, config, dryRun),
                RuleActionType.SortIntoSubfolder => Sort(item, config, dryRun),
                RuleActionType.RemoveEmptyFolders => RemoveEmptyFolders(item, dryRun),
                RuleActionType.ShowNotification => await NotifyAsync(config, toast: false, dryRun, cancellationToken),
                RuleActionType.ShowToastNotification => await NotifyAsync(config, toast: true, dryRun, cancellationToken),
                RuleActionType.WriteLog => WriteLog(item, config, dryRun),
                RuleActionType.CreateZip => await CreateArchiveAsync(item, config, dryRun, cancellationToken),
                RuleActionType.ExtractZip => await ExtractArchiveAsync(item, config, dryRun, cancellationToken),
                RuleActionType.ZipWorkspacePipeline => await RunWorkspacePipelineAsync(rule, action, item, config, dryRun, cancellationToken),
                RuleActionType.RunJavaScript => await javaScriptActionService.ExecuteAsync(
                    rule.MonitoredFolder ?? new MonitoredFolder { Id = rule.MonitoredFolderId, PhysicalPath = item.RootFolderPath, DisplayName = Path.GetFileName(item.RootFolderPath) },
                    item,
                    action.ConfigurationJson,
                    dryRun,
                    cancellationToken),
                RuleActionType.ArrangeDesktopIcons => ArrangeDesktopIcons(dryRun),
                _ => ActionExecutionResult.Skipped($"{action.ActionType} is not supported")
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The catch filter lets OperationCanceledException escape to the caller. Every other
            // exception is logged and becomes a Failed result, so a caller running several actions
            // still gets one result per action.
            logger.LogWarning(ex, "Action {Action} failed for {Path}", action.ActionType, item.FullPath);
            return ActionExecutionResult.Failed($"{action.ActionType}: {ex.Message}");
        }
    }

    private ActionExecutionResult Transfer(FileSystemEntryContext item, IReadOnlyDictionary<string, string> config, bool copy, bool dryRun)
    {
        var name = copy ? "Copy" : "Move";
        // An item that no longer exists is skipped, not failed.
        if (!SourceExists(item))
        {
            return ActionExecutionResult.Skipped($"{name} skipped, source no longer exists -> {item.FullPath}");
        }

        var destination = Get(config, "DestinationPath");
        if (destination is null)
        {
            return ActionExecutionResult.Failed($"{name}: no DestinationPath");
        }

        var targetDirectory = WithRelativeDirectory(ResolvePath(destination, item), item, config);
        return MoveOrCopy(name, item, Path.Combine(targetDirectory, item.Name), config, copy, dryRun);
    }

    private ActionExecutionResult Rename(FileSystemEntryContext item, IReadOnlyDictionary<string, string> config, bool dryRun)
    {
        // The pattern is read first but checked after existence, so a vanished item is reported as
        // skipped even when RenamePattern is missing.
        var pattern = Get(config, "RenamePattern");
        if (!SourceExists(item))
        {
            return ActionExecutionResult.Skipped($"Rename skipped, source no longer exists -> {item.FullPath}");
        }

        if (pattern is null)
        {
            return ActionExecutionResult.Failed("Rename: no RenamePattern");
        }

        // A pattern without an extension keeps the item's: "report" applied to a.pdf gives
        // report.pdf.
        var targetName = ExpandTokens(pattern, item);
        // GetExtension looks at the raw pattern. So report.v2 counts as having an extension and
        // nothing is appended, while {FileNameWithoutExtension}_old gets the item's extension
        // added.
        if (item.ItemKind == FileSystemItemKind.File
            && !pattern.Contains("{Extension}", StringComparison.Ordinal)
            && string.IsNullOrEmpty(Path.GetExtension(pattern)))
        {
            targetName += item.Extension;
        }

        // Combining with the item's own folder keeps a plain new name next to the original;
        // ConflictMode still applies when that name exists.
        return MoveOrCopy("Rename", item, Path.Combine(item.DirectoryPath, targetName), config, copy: false, dryRun);
    }

    private ActionExecutionResult Sort(FileSystemEntryContext item, IReadOnlyDictionary<string, string> config, bool dryRun)
    {
        var pattern = Get(config, "FolderPattern");
        if (!SourceExists(item))
        {
            return ActionExecutionResult.Skipped($"Sort skipped, source no longer exists -> {item.FullPath}");
        }

        if (pattern is null)
        {
            return ActionExecutionResult.Failed("SortIntoSubfolder: no FolderPattern");
        }

        // The pattern is taken against the watched root; an item already below that folder stays,
        // so a later scan does not sort it again.
        var sortRoot = ResolvePath(pattern, item);
        if (IsPathDescendantOrSame(item.DirectoryPath, sortRoot))
        {
            return ActionExecutionResult.Skipped($"Sort already in target -> {sortRoot}");
        }

        // The item's relative subfolder is kept below the sort root, as in Transfer.
        var targetDirectory = WithRelativeDirectory(sortRoot, item, config);
        return MoveOrCopy("Sort", item, Path.Combine(targetDirectory, item.Name), config, copy: false, dryRun);
    }

    /// <summary>
    /// Applies ConflictMode (unique, skip, overwrite, fail) to the planned target and then moves or
    /// copies the item there.
    /// </summary>
    private static ActionExecutionResult MoveOrCopy(string name, FileSystemEntryContext item, string target, IReadOnlyDictionary<string, string> config, bool copy, bool dryRun)
    {
        // Normalised first so the same-path and descendant checks compare resolved paths.
        target = Path.GetFullPath(target);
        // Moving a folder into itself, such as C:\W\a into C:\W\a\b, is skipped. So is a target
        // that equals the item, which a rename to the current name produces.
        if (AreSamePath(target, item.FullPath)
            || (item.ItemKind == FileSystemItemKind.Directory && IsPathDescendantOrSame(target, item.FullPath)))
        {
            return ActionExecutionResult.Skipped($"{name} skipped, target is the item itself -> {target}");
        }

        var overwrite = false;
        if (File.Exists(target) || Directory.Exists(target))
        {
            // A missing or unrecognised ConflictMode falls to the unique-name branch. Lowercasing
            // makes the mode names case-insensitive.
            switch (Get(config, "ConflictMode")?.ToLowerInvariant())
            {
                case "skip":
                    return ActionExecutionResult.Skipped($"{name} skipped, target exists -> {target}");
                case "fail":
                    return ActionExecutionResult.Failed($"{name} failed, target exists -> {target}");
                case "overwrite":
                    overwrite = true;
                    break;
                default:
                    target = GetUniquePath(target);
                    break;
            }
        }

        // The dry-run message comes after conflict handling, so it shows the unique or overwritten
        // name a real run would use.
        if (dryRun)
        {
            return ActionExecutionResult.Succeeded($"DryRun {name} -> {target}{(overwrite ? " (overwrite)" : string.Empty)}");
        }

        // Creates any missing parent folders of the target.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (overwrite)
        {
            // The existing entry is removed first because the copy and move calls below are made
            // without an overwrite flag.
            DeleteEntry(target);
        }

        if (item.ItemKind == FileSystemItemKind.Directory)
        {
            if (copy)
            {
                CopyDirectory(item.FullPath, target);
            }
            else
            {
                Directory.Move(item.FullPath, target);
            }
        }
        else if (copy)
        {
            File.Copy(item.FullPath, target);
        }
        else
        {
            File.Move(item.FullPath, target);
        }

        // Only a move reports OutputPath. A copy leaves the item where it was, so the pipeline
        // keeps working on the original.
        return ActionExecutionResult.Succeeded($"{name} -> {target}", copy ? null : target);
    }

    private ActionExecutionResult SafeDelete(FileSystemEntryContext item, bool dryRun)
    {
        if (!SourceExists(item))
        {
            return ActionExecutionResult.Skipped($"SafeDelete skipped, source no longer exists -> {item.FullPath}");
        }

        // The recycle-bin location comes from AppPathProvider. Only a real run reports the
        // returned path as OutputPath.
        var target = MoveToRecycleBin(paths.RecycleBinPath, item.FullPath, dryRun);
        return dryRun
            ? ActionExecutionResult.Succeeded($"DryRun SafeDelete -> {target}")
            : ActionExecutionResult.Succeeded($"SafeDelete -> {target}", target);
    }

    /// <summary>
    /// Removes a folder item when it is empty and the empty folders below it, deepest first; for a
    /// file item the search covers the watched root, so folders that earlier actions emptied go
    /// too. The watched root always stays.
    /// </summary>
    private static ActionExecutionResult RemoveEmptyFolders(FileSystemEntryContext item, bool dryRun)
    {
        // For a file item, the search starts at the watched root rather than the file's own
        // folder.
        var start = item.ItemKind == FileSystemItemKind.Directory ? item.FullPath : item.RootFolderPath;
        if (!Directory.Exists(start))
        {
            return ActionExecutionResult.Skipped($"RemoveEmptyFolders skipped, folder no longer exists -> {start}");
        }

        var empty = new List<string>();
        // The list comes back deepest first: with W\a\b empty under root W, it reads W\a\b, W\a,
        // W.
        CollectEmptyFolders(start, empty);
        // Removing the root from the list means it is never deleted, even when everything below it
        // is empty.
        empty.RemoveAll(path => AreSamePath(path, item.RootFolderPath));
        if (empty.Count == 0)
        {
            return ActionExecutionResult.Skipped($"RemoveEmptyFolders: no empty folder under {start}");
        }

        if (!dryRun)
        {
            foreach (var folder in empty)
            {
                // A non-recursive delete is enough because children precede parents in the list,
                // so each folder is already empty when its turn comes.
                Directory.Delete(folder);
            }
        }

        return ActionExecutionResult.Succeeded($"{(dryRun ? "DryRun " : string.Empty)}RemoveEmptyFolders -> {string.Join(", ", empty)}");
    }

    /// <summary>
    /// Returns whether the folder holds no files anywhere below it. The non-short-circuit &amp;=
    /// still recurses into every child after a non-empty one, so empty folders in later subtrees
    /// are collected too.
    /// </summary>
    private static bool CollectEmptyFolders(string directory, List<string> empty)
    {
        var isEmpty = true;
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            isEmpty &= CollectEmptyFolders(child, empty);
        }

        isEmpty &= !Directory.EnumerateFiles(directory).Any();
        if (isEmpty)
        {
            empty.Add(directory);
        }

        return isEmpty;
    }

    /// <summary>
    /// Title and Message are a resource key or a literal; older actions keep TitleKey and
    /// MessageKey.
    /// </summary>
    private async Task<ActionExecutionResult> NotifyAsync(IReadOnlyDictionary<string, string> config, bool toast, bool dryRun, CancellationToken cancellationToken)
    {
        // Falls back to fixed resource keys when neither key is set, so a notification always has
        // text.
        var title = Get(config, "Title") ?? Get(config, "TitleKey") ?? "Notification_Title";
        var message = Get(config, "Message") ?? Get(config, "MessageKey") ?? "Notification_Generic";
        var name = toast ? "Toast" : "Notify";
        if (dryRun)
        {
            return ActionExecutionResult.Succeeded($"DryRun {name} -> {title}: {message}");
        }

        if (toast)
        {
            await notificationService.NotifyToastAsync(title, message, NotificationSeverity.Info, cancellationToken);
        }
        else
        {
            await notificationService.NotifyAsync(title, message, NotificationSeverity.Info, cancellationToken);
        }

        return ActionExecutionResult.Succeeded($"{name} -> {title}: {message}");
    }

    private ActionExecutionResult WriteLog(FileSystemEntryContext item, IReadOnlyDictionary<string, string> config, bool dryRun)
    {
        // Without a Message, the item's full path is logged and returned as the details.
        var message = Get(config, "Message") ?? item.FullPath;
        if (dryRun)
        {
            return ActionExecutionResult.Succeeded($"DryRun WriteLog -> {message}");
        }

        logger.LogInformation("Rule log: {Message} ({Path})", message, item.FullPath);
        return ActionExecutionResult.Succeeded(message);
    }

    /// <summary>
    /// PerFile gives every item its own archive named after it; Shared adds every item to one
    /// archive named by ArchiveNamePattern. Older actions hold the whole archive path in
    /// DestinationPath.
    /// </summary>
    private async Task<ActionExecutionResult> CreateArchiveAsync(FileSystemEntryContext item, IReadOnlyDictionary<string, string> config, bool dryRun, CancellationToken cancellationToken)
    {
        if (!SourceExists(item))
        {
            return ActionExecutionResult.Skipped($"CreateZip skipped, source no longer exists -> {item.FullPath}");
        }

        var namePattern = Get(config, "ArchiveNamePattern") ?? Get(config, "ZipNamePattern");
        var destination = Get(config, "DestinationPath");
        // Any other or missing format becomes zip.
        var format = Get(config, "ArchiveFormat")?.ToLowerInvariant() switch
        {
            "tar" => "tar",
            "tar.gz" => "tar.gz",
            _ => "zip"
        };
        // An explicit ArchiveGroupingMode wins. Otherwise a name pattern implies Shared, and no
        // pattern implies PerFile.
        var shared = string.Equals(Get(config, "ArchiveGroupingMode") ?? (namePattern is null ? "PerFile" : "Shared"), "Shared", StringComparison.OrdinalIgnoreCase);
        string archivePath;
        // This branch is used only when no name pattern is set and DestinationPath ends in a known
        // suffix. It always counts as shared.
        if (namePattern is null && destination is not null
            && new[] { ".zip", ".tar", ".tar.gz" }.Any(suffix => destination.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
        {
            archivePath = ResolvePath(destination, item);
            format = destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "zip" : "tar";
            shared = true;
        }
        else
        {
            // Shared without a pattern uses the watched root's folder name, so root C:\W gives
            // W.zip. PerFile uses the item's name without its archive suffix, so report.pdf gives
            // report.zip, placed in the item's folder when no destination is set.
            var baseName = namePattern is not null
                ? ExpandTokens(namePattern, item)
                : shared ? Path.GetFileName(Path.TrimEndingDirectorySeparator(item.RootFolderPath)) : BaseName(item);
            var directory = destination is null ? item.DirectoryPath : ResolvePath(destination, item);
            archivePath = Path.Combine(directory, $"{baseName}.{format}");
        }

        // Stops an archive being added to itself, for example when the shared archive sits in the
        // watched folder and is picked up as an item.
        if (AreSamePath(archivePath, item.FullPath))
        {
            return ActionExecutionResult.Skipped($"CreateZip skipped, item is the archive -> {archivePath}");
        }

        // With IncludeRelativePath on, the default, the entry keeps the item's path below the
        // root, such as sub/a.txt.
        var entryName = IncludeRelativePath(config) ? item.RelativePath : item.Name;
        if (dryRun)
        {
            return ActionExecutionResult.Succeeded($"DryRun CreateZip -> {archivePath} ({entryName})");
        }

        if (shared && format != "zip" && File.Exists(archivePath))
        {
            // A tar is rebuilt on every write, so a shared one is unpacked, joined and packed again.
            var staging = Path.Combine(paths.WorkspaceRootPath, Guid.NewGuid().ToString("N"));
            try
            {
                await archiveService.ExtractZipAsync(archivePath, staging, cancellationToken);
                if (item.ItemKind == FileSystemItemKind.Directory)
                {
                    CopyDirectory(item.FullPath, staging);
                }
                else
                {
                    var staged = Path.Combine(staging, entryName);
                    Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                    // overwrite replaces an entry of the same name already unpacked from the
                    // archive.
                    File.Copy(item.FullPath, staged, overwrite: true);
                }

                await archiveService.CreateZipAsync(staging, archivePath, null, cancellationToken);
            }
            finally
            {
                // The staging folder is deleted whether or not the repack succeeded.
                Directory.Delete(staging, recursive: true);
            }
        }
        else
        {
            await archiveService.CreateZipAsync(item.FullPath, archivePath, entryName, cancellationToken);
        }

        return ActionExecutionResult.Succeeded($"CreateZip -> {archivePath}");
    }

    /// <summary>
    /// Extraction empties its destination first, so a destination that is the archive's own folder
    /// or one above it gets a subfolder named after the archive.
    /// </summary>
    private async Task<ActionExecutionResult> ExtractArchiveAsync(FileSystemEntryContext item, IReadOnlyDictionary<string, string> config, bool dryRun, CancellationToken cancellationToken)
    {
        if (item.ItemKind != FileSystemItemKind.File || !File.Exists(item.FullPath))
        {
            return ActionExecutionResult.Skipped($"ExtractZip skipped, no archive file -> {item.FullPath}");
        }

        // Example: C:\W\in\a.zip with no DestinationPath resolves to C:\W\in, the archive's own
        // folder, so the output goes to C:\W\in\a.
        var destination = Get(config, "DestinationPath") is { } pattern ? ResolvePath(pattern, item) : item.DirectoryPath;
        if (IsPathDescendantOrSame(item.DirectoryPath, destination))
        {
            destination = Path.Combine(destination, BaseName(item));
        }

        if (dryRun)
        {
            return ActionExecutionResult.Succeeded($"DryRun ExtractZip -> {destination}");
        }

        await archiveService.ExtractZipAsync(item.FullPath, destination, cancellationToken);
        return ActionExecutionResult.Succeeded($"ExtractZip -> {destination}");
    }

    /// <summary>
    /// Unpacks the archive into a workspace, runs the rule's following actions on every unpacked
    /// file there, and repacks it (with a backup first when BackupDirectory is set). The engine
    /// stops after this action, so the following actions do not run again on the archive.
    /// </summary>
    private async Task<ActionExecutionResult> RunWorkspacePipelineAsync(RuleDefinition rule, RuleAction action, FileSystemEntryContext item, IReadOnlyDictionary<string, string> config, bool dryRun, CancellationToken cancellationToken)
    {
        if (item.ItemKind != FileSystemItemKind.File || !File.Exists(item.FullPath))
        {
            return ActionExecutionResult.Skipped($"ZipWorkspacePipeline skipped, no archive file -> {item.FullPath}");
        }

        var ordered = rule.Actions.OrderBy(x => x.SortOrder).ToList();
        // The actions after this one in SortOrder are the ones applied to each unpacked file.
        var following = ordered.Skip(ordered.IndexOf(action) + 1).ToList();
        // An unset BackupDirectory is passed on as an empty string.
        var backupDirectory = Get(config, "BackupDirectory") is { } backup ? ResolvePath(backup, item) : string.Empty;
        // A dry run lists the following actions and the backup target without unpacking anything.
        if (dryRun)
        {
            return ActionExecutionResult.Succeeded(
                $"DryRun ZipWorkspacePipeline -> {item.FullPath}: {string.Join(", ", following.Select(x => x.ActionType))}{(backupDirectory.Length > 0 ? $", backup -> {backupDirectory}" : string.Empty)}");
        }

        var details = new List<string>();
        var failed = false;
        var result = await archiveService.ProcessWorkspaceAsync(item.FullPath, backupDirectory, async (workspace, ct) =>
        {
            // The file list is taken before any action runs, so files that the actions create or
            // rename are not visited again.
            foreach (var file in Directory.EnumerateFiles(workspace, "*", SearchOption.AllDirectories).ToList())
            {
                var current = CreateItem(file, workspace);
                foreach (var next in following)
                {
                    // dryRun is false here because a dry run has already returned above.
                    var nextResult = await ExecuteAsync(rule, next, current, dryRun: false, ct);
                    // One failed step makes the whole result Partial, but the remaining files and
                    // actions still run.
                    failed |= nextResult.Status == ExecutionStatus.Failed;
                    details.Add($"{next.ActionType}: {nextResult.Details}");
                    // When an action moved or renamed the file, later actions follow it to its new
                    // path. An output that no longer exists as a file leaves the previous item in
                    // place.
                    if (nextResult.OutputPath is not null && File.Exists(nextResult.OutputPath))
                    {
                        current = CreateItem(nextResult.OutputPath, workspace);
                    }
                }
            }
        }, cancellationToken);

        var summary = $"ZipWorkspacePipeline -> {result.ArchivePath}{(result.BackupPath is null ? string.Empty : $", backup -> {result.BackupPath}")}; {string.Join("; ", details)}";
        return failed ? new ActionExecutionResult { Status = ExecutionStatus.Partial, Details = summary } : ActionExecutionResult.Succeeded(summary);
    }

    /// <summary>
    /// Builds a file item rooted at the workspace. RelativePath uses forward slashes, as
    /// WithRelativeDirectory expects.
    /// </summary>
    private static FileSystemEntryContext CreateItem(string path, string root)
    {
        var info = new FileInfo(path);
        return new FileSystemEntryContext
        {
            FullPath = info.FullName,
            Name = info.Name,
            DirectoryPath = info.DirectoryName ?? root,
            RootFolderPath = root,
            RelativePath = Path.GetRelativePath(root, info.FullName).Replace('\\', '/'),
            Extension = info.Extension,
            ItemKind = FileSystemItemKind.File,
            SizeInBytes = info.Length,
            CreatedUtc = info.CreationTimeUtc,
            LastWriteUtc = info.LastWriteTimeUtc,
            Attributes = info.Attributes
        };
    }

    private static ActionExecutionResult ArrangeDesktopIcons(bool dryRun)
    {
        // Checked before the dry-run branch, so a dry run on another system also reports the skip.
        if (!OperatingSystem.IsWindows())
        {
            return ActionExecutionResult.Skipped("ArrangeDesktopIcons is only available on Windows");
        }

        if (dryRun)
        {
            return ActionExecutionResult.Succeeded("DryRun ArrangeDesktopIcons");
        }

        return DesktopIcons.Arrange()
            ? ActionExecutionResult.Succeeded("ArrangeDesktopIcons")
            : ActionExecutionResult.Failed("ArrangeDesktopIcons: desktop icon view not found");
    }

    /// <summary>
    /// The desktop icons are a list view (SysListView32) inside SHELLDLL_DefView, which hangs
    /// under Progman or, with a wallpaper slideshow, under one of the WorkerW windows.
    /// </summary>
    private static class DesktopIcons
    {
        private const uint LvmArrange = 0x1016;
        private const nint LvaSnapToGrid = 5;

        public static bool Arrange()
        {
            // Looks under Progman first and walks the WorkerW windows only when no view was found
            // there.
            var view = FindWindowEx(FindWindow("Progman", null), 0, "SHELLDLL_DefView", null);
            // Each FindWindowEx call passes the previous WorkerW as childAfter, stepping through
            // top-level WorkerW windows until a view is found or none are left.
            for (nint worker = 0; view == 0 && (worker = FindWindowEx(0, worker, "WorkerW", null)) != 0;)
            {
                view = FindWindowEx(worker, 0, "SHELLDLL_DefView", null);
            }

            var list = view == 0 ? 0 : FindWindowEx(view, 0, "SysListView32", null);
            // A zero reply from the list view counts as failure.
            return list != 0 && SendMessage(list, LvmArrange, LvaSnapToGrid, 0) != 0;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindow(string? className, string? windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindowEx(nint parent, nint childAfter, string? className, string? windowName);

        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);
    }

    /// <summary>
    /// Tokens {yyyy} {MM} {dd} take the date of the run; {FileNameWithoutExtension} and
    /// {Extension} (without its dot) the item's name.
    /// </summary>
    private static string ExpandTokens(string pattern, FileSystemEntryContext item)
    {
        // Now is read once, so all date tokens in one pattern come from the same moment, in local
        // time.
        var now = DateTime.Now;
        // Replacement is ordinal and case-sensitive, so tokens outside this set stay in the text
        // unchanged.
        return pattern
            .Replace("{yyyy}", now.ToString("yyyy"), StringComparison.Ordinal)
            .Replace("{MM}", now.ToString("MM"), StringComparison.Ordinal)
            .Replace("{dd}", now.ToString("dd"), StringComparison.Ordinal)
            .Replace("{FileNameWithoutExtension}", item.ItemKind == FileSystemItemKind.Directory ? item.Name : Path.GetFileNameWithoutExtension(item.Name), StringComparison.Ordinal)
            .Replace("{Extension}", item.Extension.TrimStart('.'), StringComparison.Ordinal);
    }

    /// <summary>
    /// A relative path is taken against the item's root folder.
    /// </summary>
    private static string ResolvePath(string pattern, FileSystemEntryContext item)
    {
        var expanded = ExpandTokens(pattern, item);
        // Tokens are expanded before the rooted check, so Out/{yyyy} under root C:\W becomes
        // C:\W\Out followed by a folder for the current year.
        return Path.GetFullPath(Path.IsPathRooted(expanded) ? expanded : Path.Combine(item.RootFolderPath, expanded));
    }

    private static string WithRelativeDirectory(string directory, FileSystemEntryContext item, IReadOnlyDictionary<string, string> config)
    {
        // A top-level item has no directory part, so the target directory is returned unchanged.
        var relativeDirectory = Path.GetDirectoryName(item.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        return IncludeRelativePath(config) && !string.IsNullOrEmpty(relativeDirectory)
            ? Path.Combine(directory, relativeDirectory)
            : directory;
    }

    /// <summary>
    /// On unless the value is the word false in any case; a missing, blank or other value keeps it
    /// on.
    /// </summary>
    private static bool IncludeRelativePath(IReadOnlyDictionary<string, string> config)
        => !string.Equals(Get(config, "IncludeRelativePath"), "false", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The name without its archive suffix, so a.tar.gz gives a.
    /// </summary>
    private static string BaseName(FileSystemEntryContext item)
    {
        if (item.ItemKind == FileSystemItemKind.Directory)
        {
            return item.Name;
        }

        // Only a format key containing a dot has that many characters plus the dot cut from the
        // end. Any other name loses just its last extension.
        return ArchiveFormatCatalog.TryResolveFormatKey(item.Name, null, out var key) && key.Contains('.')
            ? item.Name[..^(key.Length + 1)]
            : Path.GetFileNameWithoutExtension(item.Name);
    }

    /// <summary>
    /// Blank values count as missing and the rest are trimmed, so callers can rely on null checks
    /// alone.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> config, string key)
        => config.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// Keys are matched without regard to case; a malformed configuration reads as empty.
    /// </summary>
    private static Dictionary<string, string> ParseConfig(string? json)
    {
        var config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
        {
            return config;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // Non-string JSON values are kept as raw text, so a boolean false still reads
                    // as false for IncludeRelativePath.
                    config[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.GetRawText();
                }
            }
        }
        catch (JsonException)
        {
        }

        return config;
    }

    private static void DeleteEntry(string path)
    {
        if (Directory.Exists(path))
        {
            // Whichever kind exists at the path is removed, a folder together with all its
            // contents.
            Directory.Delete(path, recursive: true);
        }
        else if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        // Merges into an existing target and replaces files of the same name. The shared-tar
        // branch relies on this to add a folder item to the staged contents.
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }
}
