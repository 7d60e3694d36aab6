/*
 * Tracks which folders and rules are executing and what each folder is working on. Each Begin call
 * records state and returns a Scope whose first Dispose undoes it. Open scopes are counted per
 * folder and per rule, so runs that overlap can share an id. Only one snapshot and one current
 * rule are kept per folder, and the latest Begin replaces them. Every change raises
 * ActivityChanged.
 */
using System.Collections.Concurrent;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class ExecutionActivityService : IExecutionActivityService
{
    private readonly ConcurrentDictionary<Guid, int> _runningFolders = new();
    private readonly ConcurrentDictionary<Guid, int> _runningRules = new();
    private readonly ConcurrentDictionary<Guid, Guid> _currentRuleByFolder = new();
    private readonly ConcurrentDictionary<Guid, ExecutionActivitySnapshot> _snapshotsByFolder = new();

    public event EventHandler? ActivityChanged;

    public IDisposable BeginFolder(Guid folderId)
    {
        Increment(_runningFolders, folderId);
        _snapshotsByFolder[folderId] = new ExecutionActivitySnapshot
        {
            FolderId = folderId,
            StartedUtc = DateTimeOffset.UtcNow,
        };
        RaiseChanged();

        return new Scope(() =>
        {
            Decrement(_runningFolders, folderId);
            _snapshotsByFolder.TryRemove(folderId, out _);
            RaiseChanged();
        });
    }

    public IDisposable BeginRule(Guid folderId, Guid ruleId)
    {
        // A rule scope also counts on its folder, so IsFolderRunning stays true while any rule of
        // that folder runs, even without a BeginFolder scope.
        Increment(_runningFolders, folderId);
        Increment(_runningRules, ruleId);
        _currentRuleByFolder[folderId] = ruleId;
        _snapshotsByFolder[folderId] = new ExecutionActivitySnapshot
        {
            FolderId = folderId,
            RuleId = ruleId,
            StartedUtc = DateTimeOffset.UtcNow,
        };
        RaiseChanged();

        return new Scope(() =>
        {
            Decrement(_runningRules, ruleId);
            Decrement(_runningFolders, folderId);
            // The current rule is cleared only if it is still this rule, checked in the remove
            // itself, so a later rule that started on the same folder is not wiped.
            if (_currentRuleByFolder.TryGetValue(folderId, out var currentRuleId) && currentRuleId == ruleId)
            {
                _currentRuleByFolder.TryRemove(new KeyValuePair<Guid, Guid>(folderId, ruleId));
            }

            // The folder's snapshot is removed even if a later Begin replaced it, so a folder
            // scope that is still open shows no snapshot until the next Begin.
            _snapshotsByFolder.TryRemove(folderId, out _);
            RaiseChanged();
        });
    }

    public IDisposable BeginItem(Guid folderId, Guid ruleId, string path)
    {
        // Items leave the counters alone. If the snapshot already belongs to this rule, its start
        // time is kept, so it times the whole rule and not the single item.
        var startedUtc = _snapshotsByFolder.TryGetValue(folderId, out var existing) && existing.RuleId == ruleId
            ? existing.StartedUtc
            : DateTimeOffset.UtcNow;
        _snapshotsByFolder[folderId] = new ExecutionActivitySnapshot
        {
            FolderId = folderId,
            RuleId = ruleId,
            CurrentPath = path,
            StartedUtc = startedUtc,
        };
        RaiseChanged();

        return new Scope(() =>
        {
            // The path is cleared only if the snapshot still shows this rule and path, compared
            // ignoring case. If a later item has replaced it, nothing changes and no event fires.
            if (_snapshotsByFolder.TryGetValue(folderId, out var current) &&
                current.RuleId == ruleId &&
                string.Equals(current.CurrentPath, path, StringComparison.OrdinalIgnoreCase))
            {
                _snapshotsByFolder[folderId] = new ExecutionActivitySnapshot
                {
                    FolderId = folderId,
                    RuleId = ruleId,
                    StartedUtc = current.StartedUtc,
                };
                RaiseChanged();
            }
        });
    }

    public bool IsFolderRunning(Guid folderId) => _runningFolders.TryGetValue(folderId, out var value) && value > 0;

    public bool IsRuleRunning(Guid ruleId) => _runningRules.TryGetValue(ruleId, out var value) && value > 0;

    public Guid? GetCurrentRuleId(Guid folderId)
    {
        return _currentRuleByFolder.TryGetValue(folderId, out var ruleId)
            ? ruleId
            : null;
    }

    public IReadOnlyList<ExecutionActivitySnapshot> GetSnapshots()
    {
        // Returns a new list, oldest start first, that callers can enumerate while scopes change.
        return _snapshotsByFolder.Values.OrderBy(x => x.StartedUtc).ToList();
    }

    private static void Increment(ConcurrentDictionary<Guid, int> source, Guid id)
    {
        source.AddOrUpdate(id, 1, (_, current) => current + 1);
    }

    private static void Decrement(ConcurrentDictionary<Guid, int> source, Guid id)
    {
        // This is a compare-and-set loop: if another thread changes the count between the read and
        // the write, the attempt fails and the loop reads again. For example, a count of 2 becomes
        // 1, and a count of 1 is removed. A missing key ends the loop.
        while (source.TryGetValue(id, out var current))
        {
            // Count 1 or less removes the key instead of storing 0, so a finished id leaves no
            // entry behind; the remove only succeeds while the count is still the one read.
            if (current <= 1)
            {
                if (source.TryRemove(new KeyValuePair<Guid, int>(id, current)))
                {
                    return;
                }

                continue;
            }

            if (source.TryUpdate(id, current - 1, current))
            {
                return;
            }
        }
    }

    private void RaiseChanged()
    {
        ActivityChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Scope : IDisposable
    {
        private readonly Action _disposeAction;
        private int _disposed;

        public Scope(Action disposeAction)
        {
            _disposeAction = disposeAction;
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose run the action, even when two threads dispose
            // at once, so counts never drop twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _disposeAction();
            }
        }
    }
}
