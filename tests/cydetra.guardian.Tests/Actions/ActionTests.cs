/*
 * Runs rules end to end against real files in a temporary folder per test. It uses the app's own
 * service registration, with a Recorder as the notifier and the database of the shared
 * AppHostFixture. A test builds a MonitoredFolder and its rules in memory through Rule() and
 * ExtensionIs() and writes input files with Write(). RunAsync then stores the folder once and
 * hands it to IRuleEngine with a manual trigger, and the assertions read the file system, the
 * recorded notifications or the job journal. InitializeAsync builds the provider and loads
 * settings, so it must run before any test body; DisposeAsync removes only the folder rows listed
 * in _saved, then the temporary tree.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Extensions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Tests.Infrastructure;

namespace cydetra.guardian.Tests.Actions;

/// <summary>
/// Rules run end to end on real files: the app's own wiring over the fixture's app folder, with a
/// recording INotificationService in place of the desktop one.
/// </summary>
[Collection("AppData")]
public sealed class ActionTests(AppHostFixture app) : IAsyncLifetime
{
    /// <summary>
    /// Filled by Recorder in call order, with Kind "Notify" or "Toast"; the notification test
    /// compares the whole list, so any extra call fails it.
    /// </summary>
    private readonly List<(string Kind, string Title, string Message)> _notifications = [];
    /// <summary>
    /// xUnit makes a new class instance for every test, so each test gets its own temporary
    /// directory; Root and Out lie inside it, and DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("guardian-actions-").FullName;
    /// <summary>
    /// Ids of folders inserted by SaveAsync. RunAsync checks it so a folder is inserted only once,
    /// and DisposeAsync deletes just these rows, so the fixture's seeded folders remain.
    /// </summary>
    private readonly List<Guid> _saved = [];
    /// <summary>
    /// Set in InitializeAsync; every test and helper resolves services from it, so none may run
    /// before it.
    /// </summary>
    private ServiceProvider _services = null!;
    private string Root => Path.Combine(_temp, "root");
    /// <summary>
    /// Out is not created up front, so the dry-run test can show by its absence that nothing was
    /// written; the copy in that test writes into it without creating it first.
    /// </summary>
    private string Out => Path.Combine(_temp, "out");

    public async Task InitializeAsync()
    {
        // With Microsoft dependency injection the last registration wins when a single service is
        // resolved, so adding the Recorder after AddGuardianInfrastructure makes it the
        // INotificationService handed to services that ask for one.
        _services = new ServiceCollection().AddLogging().AddGuardianApplication().AddGuardianInfrastructure()
            .AddSingleton<INotificationService>(new Recorder(_notifications)).BuildServiceProvider();
        await _services.GetRequiredService<ISettingsService>().LoadAsync();
        // The 50 ms debounce is set on the Current object that LoadAsync just filled, so it is not
        // overwritten by the load; the watcher test then sees its files handled soon after writing
        // them.
        _services.GetRequiredService<ISettingsService>().Current.DebounceMilliseconds = 50;
        Directory.CreateDirectory(Root);
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        // Rows are deleted through the fixture's context factory, since this test's provider is
        // already disposed here.
        await using (var db = await app.Get<IDbContextFactory<GuardianDbContext>>().CreateDbContextAsync())
        {
            // ExecuteDeleteAsync issues one delete statement without loading the rows, and the
            // _saved filter keeps the folders the fixture seeded.
            await db.MonitoredFolders.Where(x => _saved.Contains(x.Id)).ExecuteDeleteAsync();
        }

        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task Watcher_MovesNewMatchingFile_LeavesOther_AndJournalsTheRun()
    {
        // Watcher mode with a FileCreated trigger and a .pdf condition: a.pdf must be moved to
        // Out, while b.txt fails the condition and stays in Root.
        var folder = new MonitoredFolder { DisplayName = "watch", PhysicalPath = Root, MonitoringMode = MonitoringMode.Watcher };
        // The doubled-dollar raw string makes {{...}} the interpolation hole, so the single braces
        // of the JSON stay literal; Json() doubles the backslashes of a Windows path so the value
        // stays valid JSON.
        var rule = Rule(folder, (RuleActionType.Move, $$"""{"DestinationPath":"{{Json(Out)}}"}"""));
        rule.TriggerType = TriggerType.FileCreated;
        var group = new RuleConditionGroup { RuleDefinitionId = rule.Id };
        group.Conditions.Add(new RuleCondition { ConditionType = ConditionType.Extension, Operator = ConditionOperator.Equals, Value = ".pdf" });
        rule.ConditionGroups.Add(group);
        var factory = app.Get<IDbContextFactory<GuardianDbContext>>();
        List<Guid> seeded;
        await using (var db = await factory.CreateDbContextAsync())
        {
            // The seeded folders point at the user's own folders; they rest while this one is watched.
            seeded = await db.MonitoredFolders.Where(x => x.IsActive).Select(x => x.Id).ToListAsync();
            // This runs before SaveAsync, so the folder under test is not switched off. The
            // finally block switches back on only the ids read just above, so folders that were
            // already inactive stay that way.
            await db.MonitoredFolders.ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, false));
        }

        await SaveAsync(folder);

        try
        {
            // The watcher is started before the files are written, so their creation is what
            // triggers the rule.
            var watcher = _services.GetRequiredService<IWatcherCoordinator>();
            await watcher.StartAsync();
            await File.WriteAllTextAsync(Path.Combine(Root, "a.pdf"), "pdf");
            await File.WriteAllTextAsync(Path.Combine(Root, "b.txt"), "txt");

            // The move happens in the background, so the journal is polled for up to about ten
            // seconds until it holds a succeeded job with exactly one affected item.
            var jobs = await WaitForAsync(async () => await _services.GetRequiredService<IExecutionJournalService>().GetRecentJobsAsync(10, folder.Id),
                x => x.Any(job => job.Status == ExecutionStatus.Succeeded && job.AffectedItemCount == 1));
            Assert.True(File.Exists(Path.Combine(Out, "a.pdf")));
            Assert.True(File.Exists(Path.Combine(Root, "b.txt")));
            Assert.Contains(jobs, job => job.TriggerSource == TriggerSource.Watcher && job.Status == ExecutionStatus.Succeeded);
        }
        finally
        {
            await using var db = await factory.CreateDbContextAsync();
            // This runs even when an assertion fails, so the seeded folders are not left inactive
            // for later tests.
            await db.MonitoredFolders.Where(x => seeded.Contains(x.Id)).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, true));
        }
    }

    [Fact]
    public async Task ManualRunOfOneRule_RunsOnlyIt_AndDryRunChangesNothing()
    {
        // One file and two rules: r0 copies to Out, and r1, next in priority, safe-deletes. The
        // dry run evaluates both rules, giving two items whose single planned action mentions
        // DryRun, and touches no file. The real run targets r0 by id, so the file is copied and r1
        // never deletes the source.
        Write("a.txt", "a");
        var folder = new MonitoredFolder { PhysicalPath = Root };
        var copy = Rule(folder, (RuleActionType.Copy, $$"""{"DestinationPath":"{{Json(Out)}}"}"""));
        Rule(folder, (RuleActionType.SafeDelete, "{}"));

        var dry = await RunAsync(folder, dryRun: true);
        Assert.Equal(2, dry.Items.Count);
        Assert.All(dry.Items, x => Assert.Contains("DryRun", x.PlannedActions.Single()));
        Assert.True(File.Exists(Path.Combine(Root, "a.txt")));
        Assert.False(Directory.Exists(Out));

        var run = await RunAsync(folder, dryRun: false, copy.Id);
        Assert.Equal(ExecutionStatus.Succeeded.ToString(), Assert.Single(run.Items).Status);
        Assert.Equal("a", File.ReadAllText(Path.Combine(Out, "a.txt")));
        Assert.True(File.Exists(Path.Combine(Root, "a.txt")));
    }

    /// <summary>
    /// Each row starts with an old a.txt already at the target. Unique writes a_1.txt beside it,
    /// overwrite replaces it, and skip and fail write nothing, giving Skipped or Failed. The {yyyy}
    /// placeholder expands to the current local year, and the sub folder of the item's relative
    /// path is kept below it.
    /// </summary>
    [Theory]
    [InlineData(RuleActionType.Copy, "unique", "a_1.txt", ExecutionStatus.Succeeded)]
    [InlineData(RuleActionType.Move, "unique", "a_1.txt", ExecutionStatus.Succeeded)]
    [InlineData(RuleActionType.Move, "overwrite", "a.txt", ExecutionStatus.Succeeded)]
    [InlineData(RuleActionType.Move, "skip", null, ExecutionStatus.Skipped)]
    [InlineData(RuleActionType.Move, "fail", null, ExecutionStatus.Failed)]
    public async Task CopyAndMove_KeepRelativePath_AndHonourConflictMode(RuleActionType type, string conflictMode, string? writtenName, ExecutionStatus status)
    {
        Write("sub/a.txt", "new");
        var target = Path.Combine(Out, DateTime.Now.ToString("yyyy"), "sub");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "a.txt"), "old");
        var folder = new MonitoredFolder { PhysicalPath = Root, IncludeSubfolders = true };
        Rule(folder, (type, $$"""{"DestinationPath":"{{Json(Out)}}/{yyyy}","ConflictMode":"{{conflictMode}}"}"""));

        var item = Assert.Single((await RunAsync(folder, dryRun: false)).Items);

        Assert.Equal(status.ToString(), item.Status);
        // The source remains for Copy and for a Move that wrote nothing; a Move that wrote the
        // file must have removed it from Root/sub.
        Assert.Equal(type == RuleActionType.Copy || writtenName is null, File.Exists(Path.Combine(Root, "sub", "a.txt")));
        if (writtenName is not null)
        {
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, writtenName)));
        }
    }

    [Fact]
    public async Task SeededSortByYear_SortsOnce_AndLeavesTheSortedItemOnTheNextRun()
    {
        Write("a.pdf", "a");
        var folder = new MonitoredFolder { PhysicalPath = Root, IncludeSubfolders = true };
        Rule(folder, (RuleActionType.SortIntoSubfolder, """{"FolderPattern":"{yyyy}"}"""));

        // IncludeSubfolders makes the second run find the file again inside Root/<year>. There it
        // is already sorted, so the item is Skipped and the file stays at the same path instead of
        // gaining a nested year folder.
        Assert.Equal(ExecutionStatus.Succeeded.ToString(), Assert.Single((await RunAsync(folder, dryRun: false)).Items).Status);
        var sorted = Path.Combine(Root, DateTime.Now.ToString("yyyy"), "a.pdf");
        Assert.True(File.Exists(sorted));

        Assert.Equal(ExecutionStatus.Skipped.ToString(), Assert.Single((await RunAsync(folder, dryRun: false)).Items).Status);
        Assert.True(File.Exists(sorted));
    }

    [Fact]
    public async Task RenameThenSort_WorkOnTheMovedItem_AndRemoveEmptyFoldersCleansUp()
    {
        Write("in/a.pdf", "a");
        Directory.CreateDirectory(Path.Combine(Root, "in", "empty"));
        var folder = new MonitoredFolder { PhysicalPath = Root, IncludeSubfolders = true };
        // The actions run in SortOrder on one item, each on the path the previous one left. a.pdf
        // becomes a_<year>.pdf, is sorted into sorted/pdf without its in folder because
        // IncludeRelativePath is false, and RemoveEmptyFolders then deletes in together with its
        // empty child. The Extension placeholder yields pdf without the dot, and the planned
        // actions serve as the failure message.
        Rule(folder,
            (RuleActionType.Rename, """{"RenamePattern":"{FileNameWithoutExtension}_{yyyy}"}"""),
            (RuleActionType.SortIntoSubfolder, """{"FolderPattern":"sorted/{Extension}","IncludeRelativePath":"false"}"""),
            (RuleActionType.RemoveEmptyFolders, "{}"));

        var item = Assert.Single((await RunAsync(folder, dryRun: false)).Items);

        Assert.Equal(ExecutionStatus.Succeeded.ToString(), item.Status);
        Assert.True(File.Exists(Path.Combine(Root, "sorted", "pdf", $"a_{DateTime.Now:yyyy}.pdf")), string.Join(" | ", item.PlannedActions));
        Assert.False(Directory.Exists(Path.Combine(Root, "in")));
    }

    [Fact]
    public async Task SafeDelete_MovesIntoRecycleBin_WhichCleanupPurgesWhenOld()
    {
        Write("a.txt", "a");
        var folder = new MonitoredFolder { PhysicalPath = Root };
        Rule(folder, (RuleActionType.SafeDelete, "{}"));

        await RunAsync(folder, dryRun: false);

        // SafeDelete moves the file into the app's recycle bin, under a folder named by the UTC
        // date as yyyyMMdd. The first cleanup keeps the fresh file; once its write time is 400
        // days back, the next cleanup removes it, so the retention in the loaded settings is
        // shorter than that.
        var recycled = Path.Combine(_services.GetRequiredService<AppPathProvider>().RecycleBinPath, DateTime.UtcNow.ToString("yyyyMMdd"), "a.txt");
        Assert.False(File.Exists(Path.Combine(Root, "a.txt")));
        Assert.True(File.Exists(recycled));
        var cleanup = _services.GetRequiredService<IGuardianCleanupService>();
        await cleanup.RunCleanupAsync();
        Assert.True(File.Exists(recycled));
        File.SetLastWriteTimeUtc(recycled, DateTime.UtcNow.AddDays(-400));
        await cleanup.RunCleanupAsync();
        Assert.False(File.Exists(recycled));

        // An old folder that still holds a recent file stays, and its 600 KB fit the 1 MB limit
        // although the folders above the file hold it too.
        var oldFolder = Path.Combine(Path.GetDirectoryName(recycled)!, "old");
        var recent = Path.Combine(oldFolder, "sub", "recent.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(recent)!);
        File.WriteAllBytes(recent, new byte[600 * 1024]);
        // Only the folder's own write time is set back; the file inside keeps its current time,
        // and that is what must keep the folder.
        Directory.SetLastWriteTimeUtc(oldFolder, DateTime.UtcNow.AddDays(-400));
        _services.GetRequiredService<ISettingsService>().Current.Cleanup.RecycleBinMaxSizeMb = 1;
        await cleanup.RunCleanupAsync();
        Assert.True(File.Exists(recent));
        // The recycle bin lies in the app's folder, not in _temp, so DisposeAsync would not remove
        // this tree; it is deleted here.
        Directory.Delete(oldFolder, recursive: true);
    }

    [Fact]
    public async Task NotificationsAndLog_ReachTheNotifierAndTheDetails()
    {
        Write("a.txt", "a");
        var folder = new MonitoredFolder { PhysicalPath = Root };
        Rule(folder,
            (RuleActionType.ShowNotification, """{"Title":"Hallo","Message":"Datei da"}"""),
            (RuleActionType.ShowToastNotification, """{"TitleKey":"Notification_Title","MessageKey":"Notification_Generic"}"""),
            (RuleActionType.WriteLog, """{"Message":"geloggt"}"""));

        var item = Assert.Single((await RunAsync(folder, dryRun: false)).Items);

        // Both notify actions reach the Recorder in action order, and the toast gets its keys
        // exactly as configured. WriteLog, the third action, leaves its text as the item's third
        // planned action.
        Assert.Equal([("Notify", "Hallo", "Datei da"), ("Toast", "Notification_Title", "Notification_Generic")], _notifications);
        Assert.Equal("WriteLog: geloggt", item.PlannedActions[2]);
    }

    [Theory]
    [InlineData("zip")]
    [InlineData("tar")]
    [InlineData("tar.gz")]
    public async Task SharedArchive_HoldsEveryItem_AndExtractsBesideIt(string format)
    {
        Write("sub/a.txt", "a");
        Write("sub/b.txt", "b");
        var folder = new MonitoredFolder { PhysicalPath = Root, IncludeSubfolders = true };
        // Shared grouping puts both items into one archive named by the pattern, bundle.<format>
        // in Out.
        Rule(folder, (RuleActionType.CreateZip, $$"""{"DestinationPath":"{{Json(Out)}}","ArchiveNamePattern":"bundle","ArchiveFormat":"{{format}}","ArchiveGroupingMode":"Shared"}"""));
        await RunAsync(folder, dryRun: false);
        Assert.True(File.Exists(Path.Combine(Out, $"bundle.{format}")));

        File.WriteAllText(Path.Combine(Out, "keep.txt"), "k");
        var archives = new MonitoredFolder { PhysicalPath = Out };
        // The second folder watches Out with an ExtractZip rule limited by an Any group. For
        // tar.gz the extension of bundle.tar.gz is .gz, so .tar and .gz are both listed; the zip
        // case lists .gz too, which no file in Out has. keep.txt matches neither, so it is left
        // alone.
        Rule(archives, (RuleActionType.ExtractZip, "{}")).ConditionGroups.Add(ExtensionIs(format == "zip" ? ".zip" : ".tar", ".gz"));
        await RunAsync(archives, dryRun: false);

        // Extraction goes into a folder named bundle beside the archive and keeps the sub folder
        // from the stored paths; the archive itself stays in place.
        Assert.Equal(["a", "b"], new[] { "a.txt", "b.txt" }.Select(x => File.ReadAllText(Path.Combine(Out, "bundle", "sub", x))));
        Assert.True(File.Exists(Path.Combine(Out, "keep.txt")));
        Assert.True(File.Exists(Path.Combine(Out, $"bundle.{format}")));
    }

    [Theory]
    [InlineData("pack.zip")]
    [InlineData("pack.tgz")]
    [InlineData("pack.tar.bz2")]
    public async Task WorkspacePipeline_RunsFollowingActionsInsideTheArchive_AndBacksUp(string name)
    {
        var source = Path.Combine(_temp, "source");
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        // a.txt is packed at the archive root, since includeBaseDirectory is false, as zip,
        // gzip-compressed tar (.tgz) or bzip2-compressed tar. The compressing stream is disposed
        // at the end of its block, before the file, so its data is complete.
        using (var file = File.Create(Path.Combine(Root, name)))
        {
            if (name.EndsWith(".zip"))
            {
                ZipFile.CreateFromDirectory(source, file);
            }
            else
            {
                using Stream compressed = name.EndsWith(".bz2")
                    ? SharpCompress.Compressors.BZip2.BZip2Stream.Create(file, SharpCompress.Compressors.CompressionMode.Compress, false, false, false)
                    : new GZipStream(file, CompressionLevel.Optimal);
                System.Formats.Tar.TarFile.CreateFromDirectory(source, compressed, includeBaseDirectory: false);
            }
        }

        var folder = new MonitoredFolder { PhysicalPath = Root };
        // The pipeline action opens the archive as a workspace and runs the actions after it
        // inside that workspace. Copy's relative destination, copies, resolves within the
        // workspace, not Root, and Rename turns a.txt into a_renamed.txt. Read back under the same
        // name, the repacked archive must hold exactly those two files. Out must hold one backup
        // whose name starts with pack and ends in .zip, whatever the input format.
        Rule(folder,
            (RuleActionType.ZipWorkspacePipeline, $$"""{"BackupDirectory":"{{Json(Out)}}"}"""),
            (RuleActionType.Copy, """{"DestinationPath":"copies"}"""),
            (RuleActionType.Rename, """{"RenamePattern":"{FileNameWithoutExtension}_renamed"}"""));

        var item = Assert.Single((await RunAsync(folder, dryRun: false)).Items);

        Assert.Equal(ExecutionStatus.Succeeded.ToString(), item.Status);
        var repacked = Path.Combine(_temp, "repacked");
        // ExtractZipAsync is also used for the tar variants, so the test relies on it reading all
        // three formats.
        await _services.GetRequiredService<IArchiveService>().ExtractZipAsync(Path.Combine(Root, name), repacked);
        // Order() makes the comparison independent of the order in which GetFiles returns the
        // files.
        Assert.Equal(["a_renamed.txt", "copies/a.txt"], Directory.GetFiles(repacked, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(repacked, x)).Order());
        Assert.Single(Directory.GetFiles(Out, "pack*.zip"));
        Assert.False(Directory.Exists(Path.Combine(Root, "copies")));
    }

    [Fact]
    public async Task WorkspacePipeline_CancelledRun_StillRemovesItsWorkspace()
    {
        var archivePath = Path.Combine(Root, "pack.zip");
        ZipFile.Open(archivePath, ZipArchiveMode.Create).Dispose();
        using var cancellation = new CancellationTokenSource();
        var workspace = string.Empty;

        // The callback records the workspace path, cancels the token and throws from inside the
        // workspace. The directory it was handed must be gone once the exception has left
        // ProcessWorkspaceAsync.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _services.GetRequiredService<IArchiveService>().ProcessWorkspaceAsync(archivePath, null!, (path, ct) =>
        {
            workspace = path;
            cancellation.Cancel();
            ct.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }, cancellation.Token));

        Assert.False(Directory.Exists(workspace));
    }

    [Fact]
    public async Task JavaScript_MovesAFile_AndExtractsAnArchiveIntoItsOwnFolder()
    {
        Write("a.txt", "a");
        Write("folder/b.txt", "b");
        using (var zip = ZipFile.Open(Path.Combine(Root, "pack.zip"), ZipArchiveMode.Create))
        {
            zip.CreateEntry("inner.txt");
        }

        var folder = new MonitoredFolder { PhysicalPath = Root };
        // The script picks an action per item from ctx: zip files (ctx.extension has no dot) are
        // extracted, and everything else is moved to Root/js. TriggerConfig adds directories as
        // items, so folder moves as a whole and b.txt arrives under js/folder, while pack.zip is
        // extracted into pack beside itself and kept.
        Rule(folder, (RuleActionType.RunJavaScript, """
            {"Script":"function run(ctx) { return ctx.extension === 'zip' ? { action: 'extractzip' } : { action: 'move', destinationPath: ctx.combinePath(ctx.rootFolderPath, 'js') }; }"}
            """)).TriggerConfig = """{"IncludeFiles":true,"IncludeDirectories":true}""";

        var result = await RunAsync(folder, dryRun: false);

        Assert.All(result.Items, x => Assert.Equal(ExecutionStatus.Succeeded.ToString(), x.Status));
        Assert.True(File.Exists(Path.Combine(Root, "js", "a.txt")));
        Assert.True(File.Exists(Path.Combine(Root, "js", "folder", "b.txt")));
        Assert.True(File.Exists(Path.Combine(Root, "pack", "inner.txt")));
        Assert.True(File.Exists(Path.Combine(Root, "pack.zip")));
    }

    /// <summary>
    /// The engine records each rule's runtime state, so the folder and its rules are stored first,
    /// as the app stores them.
    /// </summary>
    private async Task<RuleExecutionResult> RunAsync(MonitoredFolder folder, bool dryRun, Guid? ruleId = null)
    {
        // SaveAsync uses Add, which on a second call would insert the same key again. A folder
        // that is run twice, as in the dry-run and sort tests, is therefore stored only the first
        // time, together with the rules it had by then.
        if (!_saved.Contains(folder.Id))
        {
            await SaveAsync(folder);
        }

        // TargetRuleId, when given, limits the run to that rule, as the dry-run test shows;
        // without it every rule of the folder is evaluated.
        return await _services.GetRequiredService<IRuleEngine>().ExecuteFolderAsync(
            folder, new TriggerContext { TriggerType = TriggerType.Manual, TriggerSource = TriggerSource.Manual, TargetRuleId = ruleId }, dryRun);
    }

    private async Task SaveAsync(MonitoredFolder folder)
    {
        await using var db = await app.Get<IDbContextFactory<GuardianDbContext>>().CreateDbContextAsync();
        // Add tracks the whole graph reachable from the folder, so its rules, actions and
        // condition groups are inserted by the same SaveChangesAsync.
        db.MonitoredFolders.Add(folder);
        await db.SaveChangesAsync();
        _saved.Add(folder.Id);
    }

    /// <summary>
    /// Rules are named r0, r1 and so on, with the number of existing rules as Priority, so they run
    /// in the order they were added. Each action's SortOrder is its index, which keeps the listed
    /// order. The trigger is Manual unless a test overrides it.
    /// </summary>
    private static RuleDefinition Rule(MonitoredFolder folder, params (RuleActionType Type, string Json)[] actions)
    {
        var rule = new RuleDefinition { MonitoredFolderId = folder.Id, Name = $"r{folder.Rules.Count}", TriggerType = TriggerType.Manual, Priority = folder.Rules.Count };
        for (var i = 0; i < actions.Length; i++)
        {
            rule.Actions.Add(new RuleAction { RuleDefinitionId = rule.Id, ActionType = actions[i].Type, ConfigurationJson = actions[i].Json, SortOrder = i });
        }

        folder.Rules.Add(rule);
        return rule;
    }

    /// <summary>
    /// An Any group: the item matches if its extension equals one of those given.
    /// </summary>
    private static RuleConditionGroup ExtensionIs(params string[] extensions)
    {
        var group = new RuleConditionGroup { GroupOperator = ConditionGroupOperator.Any };
        foreach (var extension in extensions)
        {
            group.Conditions.Add(new RuleCondition { ConditionType = ConditionType.Extension, Operator = ConditionOperator.Equals, Value = extension });
        }

        return group;
    }

    /// <summary>
    /// Parent folders are created first, so a path such as sub/a.txt needs no setup.
    /// </summary>
    private void Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Doubles each backslash so a Windows path can sit inside a JSON string literal; for example,
    /// C:\out becomes C:\\out.
    /// </summary>
    private static string Json(string path) => path.Replace("\\", "\\\\");

    /// <summary>
    /// Reads until done accepts the value or 101 reads have been made, 100 ms apart, which is about
    /// ten seconds. The last value is returned either way, so a timeout shows up as a failing
    /// assertion on that value.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var attempt = 0; ; attempt++)
        {
            var value = await read();
            if (done(value) || attempt == 100)
            {
                return value;
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Appends each call to the shared list in order and completes at once, ignoring severity and
    /// the token.
    /// </summary>
    private sealed class Recorder(List<(string, string, string)> calls) : INotificationService
    {
        public Task NotifyAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default)
        {
            calls.Add(("Notify", title, message));
            return Task.CompletedTask;
        }

        public Task NotifyToastAsync(string title, string message, NotificationSeverity severity, CancellationToken cancellationToken = default)
        {
            calls.Add(("Toast", title, message));
            return Task.CompletedTask;
        }
    }
}
