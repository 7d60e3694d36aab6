/*
 * Keeps file system watchers and a one-minute timer running over the active monitored folders
 * loaded from the database, and passes each trigger to the rule engine. StartAsync reads the saved
 * pause flag, builds watchers through RefreshAsync, runs AppStart rules and a cleanup, then starts
 * a background loop that checks Interval and TimePoint rules on each tick. Watcher events wait out
 * a debounce delay before they run. A single-slot semaphore guards the watcher dictionary across
 * refresh, pause, resume and disposal, and one linked cancellation source ends both the loop and
 * any pending event delays.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Data;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class WatcherCoordinator : IWatcherCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Keyed by folder Id and rebuilt in full by RefreshAsync; it is changed only while _sync is
    /// held.
    /// </summary>
    private readonly Dictionary<Guid, FileSystemWatcher> _watchers = [];
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;
    private readonly IRuleEngine _ruleEngine;
    private readonly IRuleRuntimeStateService _runtimeStateService;
    private readonly IGuardianCleanupService _cleanupService;
    private readonly IFolderSourceService _folderSourceService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<WatcherCoordinator> _logger;
    /// <summary>
    /// One slot, so RefreshAsync, PauseAsync, ResumeAsync and DisposeAsync never touch the watchers
    /// at the same time.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    /// <summary>
    /// Null until StartAsync runs, and RunPeriodicAsync returns at once while it is null.
    /// </summary>
    private PeriodicTimer? _timer;
    /// <summary>
    /// Linked to the token passed to StartAsync; while it is null, event handlers fall back to
    /// CancellationToken.None.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts at MinValue, so the first periodic tick always runs a cleanup, even though StartAsync
    /// has just run one.
    /// </summary>
    private DateTimeOffset _lastCleanupUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange, so only the first DisposeAsync call does any work.
    /// </summary>
    private int _disposed;

    public WatcherCoordinator(
        IDbContextFactory<GuardianDbContext> dbContextFactory,
        IRuleEngine ruleEngine,
        IRuleRuntimeStateService runtimeStateService,
        IGuardianCleanupService cleanupService,
        IFolderSourceService folderSourceService,
        ISettingsService settingsService,
        ILogger<WatcherCoordinator> logger)
    {
        _dbContextFactory = dbContextFactory;
        _ruleEngine = ruleEngine;
        _runtimeStateService = runtimeStateService;
        _cleanupService = cleanupService;
        _folderSourceService = folderSourceService;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Read without the lock by event handlers and the periodic loop; StartAsync seeds it from the
    /// saved settings.
    /// </summary>
    public bool IsPaused { get; private set; }

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Counts only folders that existed on disk and used Watcher or Hybrid mode at the last
    /// refresh.
    /// </summary>
    public int ActiveWatcherCount => _watchers.Count;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Set before RefreshAsync, so the new watchers are created with EnableRaisingEvents
        // already matching the saved pause state.
        IsPaused = _settingsService.Current.MonitoringPaused;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        await RefreshAsync(cancellationToken);
        IsRunning = true;

        // AppStart rules and the first cleanup run even when monitoring starts paused.
        await RunAppStartRulesAsync(cancellationToken);
        await _cleanupService.RunCleanupAsync(cancellationToken);

        // Not awaited; the loop runs until the linked token is canceled or the timer is disposed,
        // which makes WaitForNextTickAsync return false.
        _ = RunPeriodicAsync(_cts.Token);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _sync.WaitAsync(cancellationToken);
        try
        {
            // Old watchers are disposed before the reload, so folder changes in the database reach
            // the watchers only through this rebuild.
            foreach (var watcher in _watchers.Values)
            {
                watcher.Dispose();
            }

            _watchers.Clear();

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            var folders = await LoadFoldersAsync(db, cancellationToken);

            // Folders whose path is missing, or whose mode is Interval or Scheduled, get no
            // watcher, though the periodic loop still visits them.
            foreach (var folder in folders.Where(x =>
                Directory.Exists(x.PhysicalPath) &&
                (x.MonitoringMode == MonitoringMode.Watcher || x.MonitoringMode == MonitoringMode.Hybrid)))
            {
                var watcher = new FileSystemWatcher(folder.PhysicalPath)
                {
                    IncludeSubdirectories = folder.IncludeSubfolders,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    EnableRaisingEvents = !IsPaused
                };

                // Each handler captures the folder snapshot loaded here, so rule edits reach
                // watcher events only after the next refresh. Every event starts its own delayed
                // run; the delay does not merge repeated events.
                watcher.Created += (_, args) => _ = HandleEventAsync(folder, TriggerType.FileCreated, args.FullPath);
                watcher.Changed += (_, args) => _ = HandleEventAsync(folder, TriggerType.FileChanged, args.FullPath);
                watcher.Renamed += (_, args) => _= HandleEventAsync(folder, TriggerType.FileRenamed, args.FullPath, args.OldFullPath);

                _watchers[folder.Id] = watcher;
            }
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task PauseAsync(CancellationToken cancellationToken = default)
    {
        // Taken under the refresh lock, so a rebuild in progress neither breaks the loop nor
        // builds watchers with the old pause state.
        await _sync.WaitAsync(cancellationToken);
        try
        {
            IsPaused = true;
            foreach (var watcher in _watchers.Values)
            {
                watcher.EnableRaisingEvents = false;
            }
        }
        finally
        {
            _sync.Release();
        }

        // The flag is saved after the lock is released, and StartAsync reads it to restore the
        // same pause state.
        _settingsService.Current.MonitoringPaused = true;
        await _settingsService.SaveAsync(cancellationToken);
    }

    public async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        await _sync.WaitAsync(cancellationToken);
        try
        {
            IsPaused = false;
            foreach (var watcher in _watchers.Values)
            {
                watcher.EnableRaisingEvents = true;
            }
        }
        finally
        {
            _sync.Release();
        }

        _settingsService.Current.MonitoringPaused = false;
        await _settingsService.SaveAsync(cancellationToken);
    }

    /// <summary>
    /// Runs every active folder in turn with a Manual trigger, whatever its monitoring mode and the
    /// pause state, and takes no lock.
    /// </summary>
    public async Task RunAllNowAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var folders = await LoadFoldersAsync(db, cancellationToken);
        foreach (var folder in folders)
        {
            await _ruleEngine.ExecuteFolderAsync(folder, new TriggerContext
            {
                TriggerType = TriggerType.Manual,
                TriggerSource = TriggerSource.Manual
            }, false, cancellationToken);
        }
    }

    /// <summary>
    /// Order matters: canceling first ends the loop and any pending debounce delays, and the lock
    /// is then taken so a rebuild in progress finishes before its watchers are disposed. The
    /// semaphore is disposed last, after its final release.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        IsRunning = false;

        try
        {
            // Cancel can throw ObjectDisposedException once the source has been disposed; that
            // case is ignored here.
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        _timer?.Dispose();

        await _sync.WaitAsync();
        try
        {
            foreach (var watcher in _watchers.Values)
            {
                watcher.Dispose();
            }

            _watchers.Clear();
        }
        finally
        {
            _sync.Release();
        }

        _sync.Dispose();
        _cts?.Dispose();
    }

    private async Task RunPeriodicAsync(CancellationToken cancellationToken)
    {
        if (_timer is null)
        {
            return;
        }

        while (await _timer.WaitForNextTickAsync(cancellationToken))
        {
            // Paused ticks are skipped and not replayed; since LastTriggeredUtc stays unchanged, a
            // due Interval rule simply fires on the first tick after resuming.
            if (IsPaused)
            {
                continue;
            }

            try
            {
                await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
                var folders = await LoadFoldersAsync(db, cancellationToken);
                foreach (var folder in folders)
                {
                    await RunScheduledRulesAsync(folder, cancellationToken);
                }

                // With one-minute ticks, cleanup runs on the first tick and then on the first tick
                // at least 15 minutes after the previous periodic cleanup.
                if (DateTimeOffset.UtcNow - _lastCleanupUtc >= TimeSpan.FromMinutes(15))
                {
                    await _cleanupService.RunCleanupAsync(cancellationToken);
                    _lastCleanupUtc = DateTimeOffset.UtcNow;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; any other error is logged and the loop waits for the
                // next tick.
                break;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Periodic folder scan failed.");
            }
        }
    }

    private async Task HandleEventAsync(MonitoredFolder folder, TriggerType triggerType, string path, string? previousPath = null)
    {
        // Checked again because an event can arrive after a pause; it is checked only here, so an
        // event already in its debounce delay still runs after a pause.
        if (IsPaused)
        {
            return;
        }

        if (!_folderSourceService.MatchesFolderSource(folder, path))
        {
            return;
        }

        try
        {
            var cancellationToken = _cts?.Token ?? CancellationToken.None;
            // DebounceMilliseconds is read from the current settings for each event, so a change
            // takes effect without a refresh.
            await Task.Delay(_settingsService.Current.DebounceMilliseconds, cancellationToken);

            await _ruleEngine.ExecuteFolderAsync(folder, new TriggerContext
            {
                TriggerType = triggerType,
                TriggerSource = TriggerSource.Watcher,
                Path = path,
                PreviousPath = previousPath
            }, false, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to process watcher event for {Path}", path);
        }
    }

    /// <summary>
    /// Loads only active folders, with their rules, actions, runtime state and condition groups, as
    /// an untracked read-only snapshot; the split query issues one query per included collection
    /// instead of one wide join.
    /// </summary>
    private static Task<List<MonitoredFolder>> LoadFoldersAsync(GuardianDbContext db, CancellationToken cancellationToken) =>
        db.MonitoredFolders.AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Rules).ThenInclude(x => x.Actions)
            .Include(x => x.Rules).ThenInclude(x => x.RuntimeState)
            .Include(x => x.Rules).ThenInclude(x => x.ConditionGroups).ThenInclude(x => x.Conditions)
            .Include(x => x.Rules).ThenInclude(x => x.ConditionGroups).ThenInclude(x => x.Children)
            .Where(x => x.IsActive)
            .ToListAsync(cancellationToken);

    private async Task RunAppStartRulesAsync(CancellationToken cancellationToken)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var folders = await LoadFoldersAsync(db, cancellationToken);

        foreach (var folder in folders)
        {
            // Each matching rule runs on its own through TargetRuleId, so a folder with two
            // AppStart rules is executed twice.
            foreach (var rule in folder.Rules.Where(x => x.IsActive && x.TriggerType == TriggerType.AppStart))
            {
                await _runtimeStateService.TouchTriggeredAsync(folder.Id, rule.Id, "AppStart", cancellationToken);
                await _ruleEngine.ExecuteFolderAsync(folder, new TriggerContext
                {
                    TriggerType = TriggerType.AppStart,
                    TriggerSource = TriggerSource.AppStart,
                    TargetRuleId = rule.Id
                }, false, cancellationToken);
            }
        }
    }

    private async Task RunScheduledRulesAsync(MonitoredFolder folder, CancellationToken cancellationToken)
    {
        foreach (var rule in folder.Rules.Where(x => x.IsActive))
        {
            if (!SupportsTrigger(folder.MonitoringMode, rule.TriggerType))
            {
                continue;
            }

            var config = TriggerConfiguration.Parse(rule.TriggerConfig);
            // Uses the runtime state loaded with the rule, and only asks the service to get or
            // create one when none was loaded.
            var runtime = rule.RuntimeState ?? await _runtimeStateService.GetOrCreateAsync(folder.Id, rule.Id, cancellationToken);
            var now = DateTimeOffset.UtcNow;
            if (rule.TriggerType == TriggerType.Interval)
            {
                // A missing IntervalMinutes becomes 0, which IsIntervalDue treats as never due.
                if (IsIntervalDue(config.IntervalMinutes ?? 0, runtime.LastTriggeredUtc, now))
                {
                    // The trigger is recorded before the engine runs, in the same order as the
                    // TimePoint and AppStart paths.
                    await _runtimeStateService.TouchTriggeredAsync(folder.Id, rule.Id, "Interval", cancellationToken);
                    await _ruleEngine.ExecuteFolderAsync(folder, new TriggerContext
                    {
                        TriggerType = TriggerType.Interval,
                        TriggerSource = TriggerSource.Interval,
                        TargetRuleId = rule.Id,
                        OccurredUtc = now
                    }, false, cancellationToken);
                }

                continue;
            }

            if (rule.TriggerType == TriggerType.TimePoint && IsDailyDue(config.DailyTime, runtime.LastTriggeredUtc, now))
            {
                await _runtimeStateService.TouchTriggeredAsync(folder.Id, rule.Id, "TimePoint", cancellationToken);
                await _ruleEngine.ExecuteFolderAsync(folder, new TriggerContext
                {
                    TriggerType = TriggerType.TimePoint,
                    TriggerSource = TriggerSource.Scheduled,
                    TargetRuleId = rule.Id,
                    OccurredUtc = now
                }, false, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Hybrid allows every trigger; AppStart and Manual are allowed in any mode, and unknown
    /// trigger types are rejected.
    /// </summary>
    private static bool SupportsTrigger(MonitoringMode monitoringMode, TriggerType triggerType) =>
        triggerType switch
        {
            TriggerType.FileCreated or TriggerType.FileChanged or TriggerType.FileRenamed =>
                monitoringMode is MonitoringMode.Watcher or MonitoringMode.Hybrid,
            TriggerType.Interval =>
                monitoringMode is MonitoringMode.Interval or MonitoringMode.Hybrid,
            TriggerType.TimePoint =>
                monitoringMode is MonitoringMode.Scheduled or MonitoringMode.Hybrid,
            TriggerType.AppStart or TriggerType.Manual => true,
            _ => false
        };

    /// <summary>
    /// Example: with an interval of 30, a last trigger at 10:00 and now at 10:29, it returns false;
    /// at 10:30 it returns true. With one-minute ticks, a run can start up to about a minute late.
    /// </summary>
    private static bool IsIntervalDue(int intervalMinutes, DateTimeOffset? lastTriggeredUtc, DateTimeOffset nowUtc)
    {
        if (intervalMinutes < 1)
        {
            return false;
        }

        return lastTriggeredUtc is null || nowUtc - lastTriggeredUtc.Value >= TimeSpan.FromMinutes(intervalMinutes);
    }

    /// <summary>
    /// Compares in the machine's local time zone. Example: with "08:00" and local now at 08:01, it
    /// is due if the last trigger was on an earlier local date, and not due for the rest of that
    /// day once it has fired. Before 08:00 it is never due, and text that does not parse is never
    /// due.
    /// </summary>
    private static bool IsDailyDue(string? dailyTime, DateTimeOffset? lastTriggeredUtc, DateTimeOffset nowUtc)
    {
        if (!TimeOnly.TryParse(dailyTime, out var timeOfDay))
        {
            return false;
        }

        var localNow = TimeZoneInfo.ConvertTime(nowUtc, TimeZoneInfo.Local);
        // localNow.DateTime holds the local clock time, so the time of day is compared in local
        // time and not in UTC.
        if (TimeOnly.FromDateTime(localNow.DateTime) < timeOfDay)
        {
            return false;
        }

        if (lastTriggeredUtc is null)
        {
            return true;
        }

        var lastLocal = TimeZoneInfo.ConvertTime(lastTriggeredUtc.Value, TimeZoneInfo.Local);
        return lastLocal.Date != localNow.Date;
    }
}
