/*
 * Main-window view model: it holds the folder, rule, preview and execution collections, the main
 * menu, and the selected rule's trigger settings as observable properties. The folder and rule
 * selection is guarded while a rule has unsaved edits. BeginPendingSelectionChange starts a single
 * save-or-discard prompt, and HandlePendingSelectionChangeAsync then moves the selection or leaves
 * it in place. Every programmatic write to SelectedFolder or SelectedRule is wrapped in
 * _isInternalSelectionChange, which is cleared in a finally block. The constructor creates the
 * collections, the menu items and a background timer, then subscribes to execution activity
 * changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using cydetra.Controls.MainMenu;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Models;
using cydetra.guardian.Services;

namespace cydetra.guardian.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly IDbContextFactory<GuardianDbContext> _dbContextFactory;
    private readonly IRuleEngine _ruleEngine;
    private readonly IExecutionJournalService _journalService;
    private readonly IExecutionActivityService _executionActivityService;
    private readonly IWatcherCoordinator _watcherCoordinator;
    private readonly ISettingsService _settingsService;
    private readonly WindowsStartupService _windowsStartupService;
    private readonly GuardianDialogService _dialogService;
    /// <summary>
    /// Menu items are kept as fields and built here with empty captions, each bound to its
    /// generated command.
    /// </summary>
    private readonly MenuItem _folderEditMenuItem;
    private readonly MenuItem _folderDeleteMenuItem;
    private readonly MenuItem _rulePreviewMenuItem;
    private readonly MenuItem _ruleHistoryMenuItem;
    private readonly MenuItem _ruleSaveMenuItem;
    private readonly MenuItem _ruleDeleteMenuItem;
    private readonly MenuItem _ruleRunMenuItem;
    private readonly MenuItem _pauseResumeMenuItem;
    private readonly MenuItem _currentWorkMenuItem;
    private CancellationTokenSource? _currentExecutionCancellationTokenSource;
    private string? _selectedRuleEditSnapshot;
    /// <summary>
    /// Maps a folder Id to a rule Id, one entry per folder because dictionary keys are unique.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _displayedActiveRuleByFolder = new();
    private readonly Dictionary<Guid, DateTimeOffset> _displayedActiveRuleSinceUtc = new();
    private readonly DispatcherTimer _executionIndicatorTimer;
    private bool _isLoadingRuleState;
    private bool _isLoadingTriggerConfiguration;
    /// <summary>
    /// True only while code, not the user, assigns SelectedFolder or SelectedRule. Each assignment
    /// in this file sets it just before the write and resets it in a finally block, so an exception
    /// cannot leave it stuck at true.
    /// </summary>
    private bool _isInternalSelectionChange;
    /// <summary>
    /// Re-entry guard: while a save-or-discard prompt is pending, BeginPendingSelectionChange
    /// ignores any further requests, so only one prompt runs at a time.
    /// </summary>
    private bool _isPendingSelectionChangePrompt;
    /// <summary>
    /// These hold the folder and rule Ids the Revert methods restore; a null value makes the
    /// matching Revert method do nothing.
    /// </summary>
    private Guid? _activeFolderId;
    private Guid? _activeRuleId;

    /// <summary>
    /// Set to 320 ms and also used as the indicator timer's interval, so ticks come at least this
    /// far apart.
    /// </summary>
    private static readonly TimeSpan RuleIndicatorMinimumVisibleDuration = TimeSpan.FromMilliseconds(320);

    /// <summary>
    /// Groups folders, selection Ids, pause and watcher state into one immutable value.
    /// </summary>
    private sealed record MainWindowLoadSnapshot(
        IReadOnlyList<MonitoredFolder> Folders,
        Guid? SelectedFolderId,
        Guid? SelectedRuleId,
        bool MonitoringPaused,
        bool WatcherRunning,
        int ActiveWatcherCount);

    public MainWindowViewModel(
        IDbContextFactory<GuardianDbContext> dbContextFactory,
        IRuleEngine ruleEngine,
        IExecutionJournalService journalService,
        IExecutionActivityService executionActivityService,
        IWatcherCoordinator watcherCoordinator,
        ISettingsService settingsService,
        WindowsStartupService windowsStartupService,
        GuardianDialogService dialogService)
    {
        _dbContextFactory = dbContextFactory;
        _ruleEngine = ruleEngine;
        _journalService = journalService;
        _executionActivityService = executionActivityService;
        _watcherCoordinator = watcherCoordinator;
        _settingsService = settingsService;
        _windowsStartupService = windowsStartupService;
        _dialogService = dialogService;

        FolderItems = new ObservableCollection<MonitoredFolder>();
        RuleItems = new ObservableCollection<RuleDefinition>();
        PreviewItems = new ObservableCollection<PreviewItem>();
        ExecutionItems = new ObservableCollection<ExecutionJob>();
        AvailableTriggerTypes = new ObservableCollection<LocalizedOption<TriggerType>>();
        // Condition-group operators are built once here, while trigger types start empty and are
        // filled by RefreshTriggerTypes below.
        AvailableConditionGroupOperators = GuardianUiText.GetEnumOptions<ConditionGroupOperator>(null);
        MainMenuItems = new ObservableCollection<MenuItem>();

        // Each MenuItem receives a command property as it is constructed, with an empty first
        // argument.
        _folderEditMenuItem = new MenuItem(string.Empty, EditFolderCommand);
        _folderDeleteMenuItem = new MenuItem(string.Empty, DeleteFolderCommand);
        _rulePreviewMenuItem = new MenuItem(string.Empty, ShowRulePreviewWindowCommand);
        _ruleHistoryMenuItem = new MenuItem(string.Empty, ShowRuleHistoryWindowCommand);
        _ruleSaveMenuItem = new MenuItem(string.Empty, SaveRuleCommand);
        _ruleDeleteMenuItem = new MenuItem(string.Empty, DeleteRuleCommand);
        _ruleRunMenuItem = new MenuItem(string.Empty, RunSelectedRuleCommand);
        _pauseResumeMenuItem = new MenuItem(string.Empty, TogglePauseCommand);
        _currentWorkMenuItem = new MenuItem(string.Empty, ShowCurrentWorkCommand);
        // Background priority places the timer's ticks behind higher-priority dispatcher work on
        // the UI thread.
        _executionIndicatorTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = RuleIndicatorMinimumVisibleDuration };
        _executionIndicatorTimer.Tick += ExecutionIndicatorTimer_Tick;

        // These calls run after every field and collection above has been assigned.
        BuildMainMenu();
        UpdateMenuState();
        RefreshTriggerTypes();
        // The subscription is made last, once the collections and timer exist.
        _executionActivityService.ActivityChanged += OnExecutionActivityChanged;
    }

    public ObservableCollection<MonitoredFolder> FolderItems { get; }

    public ObservableCollection<RuleDefinition> RuleItems { get; }

    public ObservableCollection<PreviewItem> PreviewItems { get; }

    public ObservableCollection<ExecutionJob> ExecutionItems { get; }

    public ObservableCollection<LocalizedOption<TriggerType>> AvailableTriggerTypes { get; }

    public IReadOnlyList<LocalizedOption<ConditionGroupOperator>> AvailableConditionGroupOperators { get; }

    public ObservableCollection<MenuItem> MainMenuItems { get; }

    /// <summary>
    /// Puts the folder selection back to _activeFolderId. It returns without change when no Id is
    /// stored or that folder is no longer in FolderItems.
    /// </summary>
    private void RevertFolderSelection()
    {
        if (!_activeFolderId.HasValue)
        {
            return;
        }

        MonitoredFolder? previousFolder = FolderItems.FirstOrDefault(x => x.Id == _activeFolderId.Value);
        if (previousFolder is null)
        {
            return;
        }

        // Marks the assignment as internal, so the selection write is not treated as a new user
        // choice.
        _isInternalSelectionChange = true;
        try
        {
            SelectedFolder = previousFolder;
        }
        finally
        {
            _isInternalSelectionChange = false;
        }
    }

    /// <summary>
    /// Same steps as RevertFolderSelection, applied to _activeRuleId and RuleItems.
    /// </summary>
    private void RevertRuleSelection()
    {
        if (!_activeRuleId.HasValue)
        {
            return;
        }

        RuleDefinition? previousRule = RuleItems.FirstOrDefault(x => x.Id == _activeRuleId.Value);
        if (previousRule is null)
        {
            return;
        }

        _isInternalSelectionChange = true;
        try
        {
            SelectedRule = previousRule;
        }
        finally
        {
            _isInternalSelectionChange = false;
        }
    }

    /// <summary>
    /// Starts the prompt without awaiting it. The flag is set before the call, so selection writes
    /// made while the prompt is open return early here instead of stacking prompts.
    /// </summary>
    private void BeginPendingSelectionChange(Guid? targetFolderId, Guid? targetRuleId)
    {
        if (_isPendingSelectionChangePrompt)
        {
            return;
        }

        _isPendingSelectionChangePrompt = true;
        // The task is discarded, so this method returns at the first await inside
        // HandlePendingSelectionChangeAsync.
        _ = HandlePendingSelectionChangeAsync(targetFolderId, targetRuleId);
    }

    /// <summary>
    /// Asks whether to save unsaved rule changes before moving to the target folder or rule. Yes
    /// saves with the sanity check; if the save fails, the method returns and the selection stays where
    /// it was. No reloads from the database, throwing away the edits before the selection moves.
    /// </summary>
    private async Task HandlePendingSelectionChangeAsync(Guid? targetFolderId, Guid? targetRuleId)
    {
        try
        {
            if (Confirm("Confirm_SaveRuleChanges_Message", "Confirm_SaveRuleChanges_Title"))
            {
                // A failed save returns before any selection is set, but the outer finally still
                // clears the pending flag.
                if (!await SaveRuleDetailsAsync(validateBeforeSave: true))
                {
                    return;
                }
            }
            else
            {
                // The reload repopulates the lists that the lookups below search, which is why it
                // finishes before them.
                await LoadAsync();
            }

            _isInternalSelectionChange = true;
            try
            {
                // The selection falls back to the first folder if the target Id is gone after save
                // or reload. For example, a deleted target with two remaining folders selects the
                // first one, and an empty list gives null.
                if (targetFolderId.HasValue)
                {
                    SelectedFolder = FolderItems.FirstOrDefault(x => x.Id == targetFolderId.Value)
                                    ?? FolderItems.FirstOrDefault();
                }

                // Both targets may be given, and the folder is set before the rule. The rule
                // lookup searches RuleItems as it stands at that point, falling back to the first
                // rule or to null on an empty list.
                if (targetRuleId.HasValue)
                {
                    SelectedRule = RuleItems.FirstOrDefault(x => x.Id == targetRuleId.Value)
                                  ?? RuleItems.FirstOrDefault();
                }
            }
            finally
            {
                _isInternalSelectionChange = false;
            }
        }
        finally
        {
            // Cleared on every exit path, including a failed save or an exception, so the next
            // selection change can prompt again.
            _isPendingSelectionChangePrompt = false;
        }
    }

    /// <summary>
    /// The toolkit generates the public SelectedFolder property from this field, and the code above
    /// assigns it.
    /// </summary>
    [ObservableProperty]
    private MonitoredFolder? selectedFolder;

    [ObservableProperty]
    private RuleDefinition? selectedRule;

    [ObservableProperty]
    private string previewOverlayTitleText = string.Empty;

    [ObservableProperty]
    private string previewOverlayStatusText = string.Empty;

    [ObservableProperty]
    private string executionOverlayTitleText = string.Empty;

    [ObservableProperty]
    private string executionOverlayStatusText = string.Empty;

    [ObservableProperty]
    private RuleCondition? selectedWhenCondition;

    [ObservableProperty]
    private RuleCondition? selectedExceptCondition;

    [ObservableProperty]
    private RuleAction? selectedAction;

    [ObservableProperty]
    private bool monitoringPaused;

    [ObservableProperty]
    private bool watcherRunning;

    [ObservableProperty]
    private int activeWatcherCount;

    /// <summary>
    /// Set to true while a rule run is in progress.
    /// </summary>
    [ObservableProperty]
    private bool isExecutionRunning;

    /// <summary>
    /// The name points to a version number bumped on activity changes, though nothing in this file
    /// changes it.
    /// </summary>
    [ObservableProperty]
    private int executionActivityVersion;

    /// <summary>
    /// Signals that the selected rule has edits that have not been saved.
    /// </summary>
    [ObservableProperty]
    private bool hasUnsavedRuleChanges;

    [ObservableProperty]
    private bool isPreviewOverlayVisible;

    [ObservableProperty]
    private bool isExecutionOverlayVisible;

    [ObservableProperty]
    private bool isExecutionOverlayProgressVisible;

    [ObservableProperty]
    private bool isExecutionOverlayCloseVisible;

    [ObservableProperty]
    private bool isExecutionOverlayCancelVisible;

    /// <summary>
    /// Nullable, so no trigger type may be selected at all.
    /// </summary>
    [ObservableProperty]
    private TriggerType? selectedTriggerType;

    /// <summary>
    /// No initializer, so it starts at the enum's default value, while the Except operator below
    /// starts explicitly at None.
    /// </summary>
    [ObservableProperty]
    private ConditionGroupOperator selectedWhenGroupOperator;

    [ObservableProperty]
    private ConditionGroupOperator selectedExceptGroupOperator = ConditionGroupOperator.None;

    /// <summary>
    /// Defaults of 15 minutes and "08:00" apply until a rule's trigger settings are loaded. The
    /// time is held as text, not as a time type.
    /// </summary>
    [ObservableProperty]
    private int triggerIntervalMinutes = 15;

    [ObservableProperty]
    private string triggerDailyTime = "08:00";

    /// <summary>
    /// By default the trigger includes files and excludes directories.
    /// </summary>
    [ObservableProperty]
    private bool triggerIncludeFiles = true;

    [ObservableProperty]
    private bool triggerIncludeDirectories;

    /// <summary>Gets a value indicating whether the ui currently uses interval trigger settings.</summary>
    public bool UsesIntervalTriggerSettings => SelectedTriggerType == TriggerType.Interval;

    /// <summary>Gets a value indicating whether the ui currently uses daily trigger settings.</summary>
    public bool UsesDailyTriggerSettings => SelectedTriggerType == TriggerType.TimePoint;

    /// <summary>Gets a value indicating whether the ui currently uses common trigger item filters.</summary>
    public bool UsesCommonTriggerItemFilters => SelectedTriggerType is TriggerType.FileCreated or
        TriggerType.FileChanged or
        TriggerType.FileRenamed or
        TriggerType.Interval or
        TriggerType.TimePoint;

    /// <summary>Gets the selected rule when conditions.</summary>
    public IReadOnlyList<RuleCondition> WhenConditions =>
        SelectedRule?.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.When)?.Conditions
        .OrderBy(x => x.SortOrder)
        .ToList() ?? [];

    /// <summary>Gets the selected rule except conditions.</summary>
    public IReadOnlyList<RuleCondition> ExceptConditions =>
        SelectedRule?.ConditionGroups.FirstOrDefault(x => x.GroupRole == RuleGroupRole.Except)?.Conditions
        .OrderBy(x => x.SortOrder)
        .ToList() ?? [];

    /// <summary>Gets the ordered actions for the selected rule.</summary>
    public IReadOnlyList<RuleAction> OrderedActions =>
        SelectedRule?.Actions.OrderBy(x => x.SortOrder).ToList() ?? [];
}
