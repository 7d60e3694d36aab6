/*
 * Contract for the async-disposable coordinator of folder watchers, with start, refresh, pause,
 * resume and run-all-now operations plus properties reporting paused and running state and the
 * active watcher count.
 */
namespace cydetra.guardian.Application.Abstractions;

public interface IWatcherCoordinator : IAsyncDisposable
{
    Task StartAsync(CancellationToken cancellationToken = default);
    Task RefreshAsync(CancellationToken cancellationToken = default);
    Task PauseAsync(CancellationToken cancellationToken = default);
    Task ResumeAsync(CancellationToken cancellationToken = default);
    Task RunAllNowAsync(CancellationToken cancellationToken = default);
    bool IsPaused { get; }
    bool IsRunning { get; }
    int ActiveWatcherCount { get; }
}
