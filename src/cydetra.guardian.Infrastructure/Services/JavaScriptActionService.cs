/*
 * Runs a user-supplied JavaScript rule against one file-system item and carries out the single
 * command the script returns. ExecuteAsync reads the script from the configuration JSON and runs
 * it in a sandboxed Jint engine, with a ctx object describing the folder and the item. It then
 * calls the script's run function and turns the return value into a JavaScriptCommand through
 * ReadCommand. In dry-run mode only a description comes back; otherwise the action name picks one
 * of the private helpers, which move, copy, rename, archive or notify and report an
 * ActionExecutionResult. Any exception on that path is logged and becomes a failed result.
 */
using Jint;
using System.Dynamic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Configuration;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class JavaScriptActionService(
    AppPathProvider paths,
    IArchiveService archiveService,
    INotificationService notificationService,
    ILogger<JavaScriptActionService> logger) : IJavaScriptActionService
{
    /// <summary>
    /// Wall-clock limit per script run, enforced through TimeoutInterval; together with the
    /// statement and recursion limits in CreateEngine, it bounds the work one script can do for one
    /// item.
    /// </summary>
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Scripts longer than this are skipped without being run; the check counts UTF-16 chars, so a
    /// 40001-character script is skipped.
    /// </summary>
    private const int MaxScriptLength = 40000;
    /// <summary>
    /// Cap on statements executed per run, passed to MaxStatements; a loop that goes past it makes
    /// the engine throw, and ExecuteAsync reports that as a failed result.
    /// </summary>
    private const int MaxStatements = 8000;

    /// <summary>
    /// Normalized form of the script's return value: Action is trimmed and lower-cased, and the
    /// path fields stay null unless the script set them, while ReadCommand always fills Title and
    /// Message, falling back to notification keys.
    /// </summary>
    private sealed class JavaScriptCommand
    {
        public string Action { get; init; } = string.Empty;
        public string? DestinationPath { get; init; }
        public string? RenamePattern { get; init; }
        public string? FolderPattern { get; init; }
        public string? Title { get; init; }
        public string? Message { get; init; }
    }

    public async Task<ActionExecutionResult> ExecuteAsync(
        MonitoredFolder folder,
        FileSystemEntryContext item,
        string? configurationJson,
        bool dryRun,
        CancellationToken cancellationToken = default)
    {
        // A missing, blank or malformed configuration gives an empty map, so the script is empty
        // and the item is skipped rather than failed.
        var config = ParseConfig(configurationJson);
        var script = config.GetValueOrDefault("Script") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(script) || script.Length > MaxScriptLength)
        {
            return ActionExecutionResult.Skipped("JavaScript");
        }

        try
        {
            // A fresh engine per call keeps no globals between items; the script is executed first
            // so its functions exist, then run is invoked with the same ctx that is also bound as
            // a global. If the script defines no run function, the invoke throws and the catch
            // below turns that into a failed result.
            var engine = CreateEngine();
            var ctx = CreateScriptContext(folder, item);
            engine.SetValue("ctx", ctx);
            engine.Execute(script);

            var result = engine.Invoke("run", ctx);
            // null, undefined, or an object without an action all give null here, and the item
            // counts as skipped.
            var command = ReadCommand(result);
            if (command is null)
            {
                return ActionExecutionResult.Skipped("JavaScript");
            }

            // Dry run stops after the script has run, so script limits and errors still surface,
            // but no file is touched and no notification is sent.
            if (dryRun)
            {
                return ActionExecutionResult.Succeeded($"DryRun JavaScript -> {DescribeCommand(command)}");
            }

            // Names are matched in the lower-cased form produced by ReadCommand, and unknown names
            // come back as skipped. When the script omits a field, copy and move target the item's
            // own directory, where GetUniquePath then gives a suffixed name (a.txt becomes
            // a_1.txt). Rename falls back to the item's name, which gets the same suffix. Sort
            // uses the subfolder sorted, and extractzip unpacks /in/a.zip into /in/a.
            return command.Action switch
            {
                "copy" => await CopyAsync(item.FullPath, command.DestinationPath ?? item.DirectoryPath, cancellationToken),
                "move" => await MoveAsync(item.FullPath, command.DestinationPath ?? item.DirectoryPath, cancellationToken),
                "safedelete" => await SafeDeleteAsync(item.FullPath, cancellationToken),
                "rename" => await RenameAsync(item.FullPath, command.RenamePattern ?? item.Name, cancellationToken),
                "sortintosubfolder" => await SortIntoSubfolderAsync(item, command.FolderPattern ?? "sorted", cancellationToken),
                "notify" => await NotifyAsync(command.Title, command.Message, toast: false, cancellationToken),
                "toast" => await NotifyAsync(command.Title, command.Message, toast: true, cancellationToken),
                "log" => ActionExecutionResult.Succeeded(command.Message ?? "JavaScript"),
                "createzip" => await CreateZipAsync(item.FullPath, command.DestinationPath ?? item.DirectoryPath, cancellationToken),
                "extractzip" => await ExtractZipAsync(item.FullPath, command.DestinationPath ?? Path.Combine(item.DirectoryPath, Path.GetFileNameWithoutExtension(item.Name)), cancellationToken),
                _ => ActionExecutionResult.Skipped($"JavaScript -> {command.Action}")
            };
        }
        catch (Exception ex)
        {
            // Script errors, timeouts, limit breaches and file-system exceptions all end up here;
            // the exception message becomes the failed result's text.
            logger.LogWarning(ex, "JavaScript action failed for {Path}", item.FullPath);
            return ActionExecutionResult.Failed(ex.Message);
        }
    }

    private static Engine CreateEngine()
        => new(options =>
        {
            // Strict mode plus the three limits (100 ms, 64 nested calls, 8000 statements) bound
            // one run; going past any limit throws from Execute or Invoke.
            options.Strict();
            options.TimeoutInterval(ScriptTimeout);
            options.LimitRecursion(64);
            options.MaxStatements(MaxStatements);
        });

    /// <summary>
    /// Builds the ctx object the script reads as plain properties: strings, booleans and numbers.
    /// Timestamps are UTC round-trip ISO 8601 strings (format O), and the extension loses its
    /// leading dot but keeps its case, so .PDF becomes PDF.
    /// </summary>
    private static ExpandoObject CreateScriptContext(MonitoredFolder folder, FileSystemEntryContext item)
    {
        dynamic ctx = new ExpandoObject();
        ctx.folderName = folder.DisplayName;
        ctx.sourceKind = folder.SourceKind.ToString();
        ctx.fullPath = item.FullPath;
        ctx.fileName = item.Name;
        ctx.fileNameWithoutExtension = Path.GetFileNameWithoutExtension(item.Name);
        ctx.extension = NormalizeExtension(item.Extension);
        ctx.directoryPath = item.DirectoryPath;
        ctx.rootFolderPath = item.RootFolderPath;
        ctx.relativePath = item.RelativePath;
        ctx.previousPath = item.PreviousPath;
        ctx.isFile = item.ItemKind == FileSystemItemKind.File;
        ctx.isDirectory = item.ItemKind == FileSystemItemKind.Directory;
        ctx.sizeInBytes = item.SizeInBytes;
        ctx.createdUtc = item.CreatedUtc.UtcDateTime.ToString("O");
        ctx.lastWriteUtc = item.LastWriteUtc.UtcDateTime.ToString("O");
        // Exposed to the script as a callable function; null arguments are treated as empty, so
        // combinePath(null, 'x') gives x.
        ctx.combinePath = new Func<string, string, string>((basePath, child) => Path.Combine(basePath ?? string.Empty, child ?? string.Empty));
        return ctx;
    }

    /// <summary>
    /// Maps run's return value onto a command. A string or any other non-object value becomes a log
    /// command with that text, so returning 42 logs 42. An object needs a non-blank action, which
    /// is trimmed and lower-cased, so ' Move ' becomes move.
    /// </summary>
    private static JavaScriptCommand? ReadCommand(Jint.Native.JsValue result)
    {
        if (result.IsNull() || result.IsUndefined())
        {
            return null;
        }

        if (result.IsString())
        {
            return new JavaScriptCommand
            {
                Action = "log",
                Message = result.AsString()
            };
        }

        if (!result.IsObject())
        {
            return new JavaScriptCommand
            {
                Action = "log",
                Message = result.ToString()
            };
        }

        var instance = result.AsObject();
        var action = GetProperty(instance, "action")?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(action))
        {
            return null;
        }

        return new JavaScriptCommand
        {
            Action = action,
            DestinationPath = GetProperty(instance, "destinationPath"),
            RenamePattern = GetProperty(instance, "renamePattern"),
            FolderPattern = GetProperty(instance, "folderPattern"),
            Title = GetProperty(instance, "title") ?? GetProperty(instance, "titleKey") ?? "Notification_Title",
            Message = GetProperty(instance, "message") ?? GetProperty(instance, "messageKey") ?? "Notification_Generic"
        };
    }

    /// <summary>
    /// Reads one property as text: null and undefined become null, strings are taken as they are,
    /// and other values use their JavaScript string form, so the number 5 becomes 5.
    /// </summary>
    private static string? GetProperty(Jint.Native.Object.ObjectInstance instance, string propertyName)
    {
        var value = instance.Get(propertyName);
        return value.IsNull() || value.IsUndefined()
            ? null
            : value.IsString()
                ? value.AsString()
                : value.ToString();
    }

    /// <summary>
    /// Any JSON that is not a flat object of string values, such as a Script given as a number,
    /// throws inside Deserialize and is swallowed, giving an empty map; the JSON literal null also
    /// gives an empty map.
    /// </summary>
    private static Dictionary<string, string> ParseConfig(string? configurationJson)
    {
        if (string.IsNullOrWhiteSpace(configurationJson))
        {
            return new();
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(configurationJson) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Text for dry-run results; actions without a case of their own, such as safedelete or
    /// createzip, show just their name.
    /// </summary>
    private static string DescribeCommand(JavaScriptCommand command)
        => command.Action switch
        {
            "copy" => $"copy -> {command.DestinationPath}",
            "move" => $"move -> {command.DestinationPath}",
            "rename" => $"rename -> {command.RenamePattern}",
            "sortintosubfolder" => $"sort -> {command.FolderPattern}",
            "notify" => $"notify -> {command.Message}",
            "toast" => $"toast -> {command.Message}",
            _ => command.Action
        };

    private static string NormalizeExtension(string? extension)
        => (extension ?? string.Empty).Trim().TrimStart('.');

    /// <summary>
    /// Creates the destination folder first and picks a free name there, so an existing file is
    /// never overwritten; cancellation is only checked before the copy starts.
    /// </summary>
    private static Task<ActionExecutionResult> CopyAsync(string sourcePath, string destinationDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(destinationDirectory);
        var target = GetUniquePath(Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
        File.Copy(sourcePath, target, overwrite: false);
        return Task.FromResult(ActionExecutionResult.Succeeded($"JavaScript Copy -> {target}"));
    }

    private static Task<ActionExecutionResult> MoveAsync(string sourcePath, string destinationDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(destinationDirectory);
        var target = GetUniquePath(Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
        // Directories are moved as a whole; anything else is moved as a file.
        if (Directory.Exists(sourcePath))
        {
            Directory.Move(sourcePath, target);
        }
        else
        {
            File.Move(sourcePath, target);
        }
        return Task.FromResult(ActionExecutionResult.Succeeded($"JavaScript Move -> {target}", target));
    }

    /// <summary>
    /// Moves the item into the recycle bin, then sends the safe-delete notification; if the move
    /// throws, no notification goes out and ExecuteAsync reports the failure.
    /// </summary>
    private async Task<ActionExecutionResult> SafeDeleteAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var targetPath = MoveToRecycleBin(paths.RecycleBinPath, path, dryRun: false);
        await notificationService.NotifyAsync("Notification_Title", "Notification_SafeDelete", NotificationSeverity.Info, cancellationToken);
        return ActionExecutionResult.Succeeded($"JavaScript SafeDelete -> {targetPath}", targetPath);
    }

    /// <summary>
    /// Deleted items are grouped in a recycle subfolder per UTC day, such as 20240131; with dryRun
    /// only the target path is worked out. Also used by ActionExecutor.
    /// </summary>
    internal static string MoveToRecycleBin(string recycleBinPath, string path, bool dryRun)
    {
        // The day folder may not exist yet when GetUniquePath checks for clashes; a missing folder
        // holds no clashes, so the unsuffixed name comes back.
        var targetDirectory = Path.Combine(recycleBinPath, DateTime.UtcNow.ToString("yyyyMMdd"));
        var targetPath = GetUniquePath(Path.Combine(targetDirectory, Path.GetFileName(path)));
        if (dryRun)
        {
            return targetPath;
        }

        Directory.CreateDirectory(targetDirectory);
        // A path that is neither a file nor a folder is left alone, yet the planned target path is
        // still returned.
        if (File.Exists(path))
        {
            File.Move(path, targetPath);
        }
        else if (Directory.Exists(path))
        {
            Directory.Move(path, targetPath);
        }

        return targetPath;
    }

    /// <summary>
    /// Renames within the source's own directory. A pattern without an extension keeps the original
    /// one, so report on a.txt gives report.txt, while report.pdf is used as written. The pattern
    /// is taken literally, and a name already in use gets a _1 suffix.
    /// </summary>
    private static Task<ActionExecutionResult> RenameAsync(string sourcePath, string renamePattern, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped($"JavaScript Rename skipped, source no longer exists -> {sourcePath}"));
        }

        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var originalExtension = Path.GetExtension(sourcePath);
        var targetName = string.IsNullOrWhiteSpace(Path.GetExtension(renamePattern))
            ? renamePattern + originalExtension
            : renamePattern;
        var target = GetUniquePath(Path.Combine(directory, targetName));
        if (Directory.Exists(sourcePath))
        {
            Directory.Move(sourcePath, target);
        }
        else
        {
            File.Move(sourcePath, target);
        }

        return Task.FromResult(ActionExecutionResult.Succeeded($"JavaScript Rename -> {target}", target));
    }

    /// <summary>
    /// Moves the item into a subfolder named by folderPattern under the monitored root, so root /r
    /// with pattern pdf targets /r/pdf.
    /// </summary>
    private static Task<ActionExecutionResult> SortIntoSubfolderAsync(FileSystemEntryContext item, string folderPattern, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!SourceExists(item))
        {
            return Task.FromResult(ActionExecutionResult.Skipped($"JavaScript Sort skipped, source no longer exists -> {item.FullPath}"));
        }

        var targetDirectory = Path.GetFullPath(Path.Combine(item.RootFolderPath, folderPattern));
        var itemDirectory = Path.GetFullPath(item.DirectoryPath);
        var targetRelativeDirectory = NormalizeRelativeDirectory(folderPattern);
        var currentRelativeDirectory = NormalizeRelativeDirectory(Path.GetDirectoryName(item.RelativePath) ?? string.Empty);
        // The item counts as already sorted in three cases. Its directory may already be the
        // target. Its relative directory may match the pattern after NormalizeRelativeDirectory,
        // as r/pdf/a.pdf does with pattern pdf. Or the item is a directory and the target lies
        // inside it, which would mean moving a folder into itself.
        if (string.Equals(itemDirectory, targetDirectory, StringComparison.OrdinalIgnoreCase)
            || string.Equals(currentRelativeDirectory, targetRelativeDirectory, StringComparison.OrdinalIgnoreCase)
            || (item.ItemKind == FileSystemItemKind.Directory && IsPathDescendantOrSame(targetDirectory, item.FullPath)))
        {
            return Task.FromResult(ActionExecutionResult.Skipped($"JavaScript Sort already in target -> {targetDirectory}"));
        }

        Directory.CreateDirectory(targetDirectory);
        var planned = Path.GetFullPath(Path.Combine(targetDirectory, item.Name));
        // Second guard: if the planned path is the item's own path, the item is skipped instead of
        // being renamed with a _1 suffix.
        if (AreSamePath(planned, item.FullPath))
        {
            return Task.FromResult(ActionExecutionResult.Skipped($"JavaScript Sort already in target -> {targetDirectory}"));
        }

        planned = GetUniquePath(planned);
        if (item.ItemKind == FileSystemItemKind.Directory)
        {
            Directory.Move(item.FullPath, planned);
        }
        else
        {
            File.Move(item.FullPath, planned);
        }

        return Task.FromResult(ActionExecutionResult.Succeeded($"JavaScript Sort -> {planned}", planned));
    }

    private async Task<ActionExecutionResult> NotifyAsync(string? title, string? message, bool toast, CancellationToken cancellationToken)
    {
        // Blank title or message fall back to the notification keys; toast goes through
        // NotifyToastAsync and everything else through NotifyAsync, both at Info severity.
        var resolvedTitle = string.IsNullOrWhiteSpace(title) ? "Notification_Title" : title;
        var resolvedMessage = string.IsNullOrWhiteSpace(message) ? "Notification_Generic" : message;
        if (toast)
        {
            await notificationService.NotifyToastAsync(resolvedTitle, resolvedMessage, NotificationSeverity.Info, cancellationToken);
            return ActionExecutionResult.Succeeded($"JavaScript Toast -> {resolvedMessage}");
        }

        await notificationService.NotifyAsync(resolvedTitle, resolvedMessage, NotificationSeverity.Info, cancellationToken);
        return ActionExecutionResult.Succeeded($"JavaScript Notify -> {resolvedMessage}");
    }

    private async Task<ActionExecutionResult> CreateZipAsync(string sourcePath, string destination, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
        {
            return ActionExecutionResult.Skipped($"JavaScript CreateArchive skipped, source no longer exists -> {sourcePath}");
        }

        // A destination ending in .zip is the archive path itself; otherwise the archive goes into
        // that folder, named after the source, so folder /in/docs with the default destination /in
        // gives /in/docs.zip.
        var targetPath = destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? destination
            : Path.Combine(destination, Path.GetFileNameWithoutExtension(sourcePath) + ".zip");
        await archiveService.CreateZipAsync(sourcePath, targetPath, null, cancellationToken);
        return ActionExecutionResult.Succeeded($"JavaScript CreateZip -> {targetPath}");
    }

    private async Task<ActionExecutionResult> ExtractZipAsync(string sourcePath, string destination, CancellationToken cancellationToken)
    {
        // Only files are extracted; a directory or a vanished path is skipped.
        if (!File.Exists(sourcePath))
        {
            return ActionExecutionResult.Skipped($"JavaScript ExtractArchive skipped, source no longer exists -> {sourcePath}");
        }

        await archiveService.ExtractZipAsync(sourcePath, destination, cancellationToken);
        return ActionExecutionResult.Succeeded($"JavaScript ExtractZip -> {destination}");
    }

    /// <summary>
    /// Appends _1, _2 and so on before the extension until neither a file nor a folder has the
    /// name: a.txt becomes a_1.txt. The check and the later move are separate steps. The path
    /// helpers below are shared with ActionExecutor.
    /// </summary>
    internal static string GetUniquePath(string path)
    {
        // The name is returned unchanged when free; otherwise counting starts at 1 on every call.
        // Only the last extension is kept apart, so a.tar.gz becomes a.tar_1.gz.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var fileName = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var counter = 1;
        while (true)
        {
            var candidate = Path.Combine(directory, $"{fileName}_{counter}{extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }

            counter++;
        }
    }

    /// <summary>
    /// Compares full paths without trailing separators and ignoring case, so C:\x\ and c:\X count
    /// as the same.
    /// </summary>
    internal static bool AreSamePath(string left, string right)
        => string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks existence by the recorded kind, so a file replaced by a folder of the same name
    /// counts as missing.
    /// </summary>
    internal static bool SourceExists(FileSystemEntryContext item)
        => item.ItemKind == FileSystemItemKind.Directory
            ? Directory.Exists(item.FullPath)
            : File.Exists(item.FullPath);

    /// <summary>
    /// True when path equals rootPath or lies under it; the separator appended to the root keeps
    /// /r/ab from counting as under /r/a.
    /// </summary>
    internal static bool IsPathDescendantOrSame(string path, string rootPath)
    {
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullRoot = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes relative folder text comparable: backslashes become slashes, outer spaces and slashes
    /// are removed, and a lone dot means the root. So \pdf\ gives pdf and ./ gives an empty string.
    /// </summary>
    private static string NormalizeRelativeDirectory(string path)
    {
        var normalized = (path ?? string.Empty)
            .Replace('\\', '/')
            .Trim()
            .Trim('/');

        return normalized == "." ? string.Empty : normalized;
    }
}
