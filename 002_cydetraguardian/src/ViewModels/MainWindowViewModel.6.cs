using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit;
using cydetra.guardian.Application.Interfaces;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Application.Services;
using cydetra.guardian.Application.Validation;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Services;
using cydetra.guardian.Presentation.Models;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace cydetra.guardian.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// This is the shortest time the rule activity indicator stays visible, so very short runs
    /// still show a visible blink.
    /// </summary>
    private static readonly TimeSpan RuleIndicatorMinimumVisibleDuration = TimeSpan.FromMilliseconds(320);

    /// <summary>
    /// This holds everything read during loading, so it can be applied to the bound properties in
    /// one step afterwards.
    /// </summary>
    private sealed record MainWindowLoadSnapshot(
        IReadOnlyList<MonitoredFolder> Folders,
        Guid? SelectedFolderId,
        Guid? SelectedRuleId,
        bool MonitoringPaused,
        bool WatcherRunning,
        int ActiveWatcherCount);

    [RelayCommand(CanExecute = nameof(CanAddCondition))]
    private async Task AddConditionAsync()
    {
        if (SelectedRule is null)
        {
            return;
        }

        IReadOnlyList<DateMetadataCandidate> metadataCandidates = GetCurrentMetadataCandidates();
        CreateOrEditRuleConditionWindow window = BuildRuleConditionWindow(metadataCandidates);
        window.Owner = CurrentWindow;

        if (window.ShowDialog() != true)
        {
            return;
        }

        await ApplyRuleEditAsync(() =>
        {
            // The sort order is computed inside the edit delegate, so it is read from the rule
            // state at the time the mutation runs rather than when the dialog opened.
            int nextSortOrder = _authoringService.NextConditionSortOrder(SelectedRule);
            _authoringService.AddFromEditor(SelectedRule, window.Model.Condition, nextSortOrder, window.Model.ConditionGroup);
            return Task.CompletedTask;
        },
        $"Условие добавлено в правило {SelectedRule.Name}.",
        "мониторинг",
        "добавление условия");
    }

    [RelayCommand(CanExecute = nameof(CanAddExceptCondition))]
    private async Task AddExceptConditionAsync()
    {
        if (SelectedRule is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери правило.",
                "Нет выбранного правила",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        IReadOnlyList<DateMetadataCandidate> metadataCandidates = GetCurrentMetadataCandidates();
        CreateOrEditRuleConditionWindow window = BuildRuleConditionWindow(metadataCandidates, forExceptBranch: true);
        window.Owner = CurrentWindow;

        if (window.ShowDialog() != true)
        {
            return;
        }

        await ApplyRuleEditAsync(() =>
        {
            // The except dialog is built for the Except branch, but saving uses the same
            // AddFromEditor call as the When branch. The branch comes from the condition group set
            // by the dialog.
            int nextSortOrder = _authoringService.NextConditionSortOrder(SelectedRule);
            _authoringService.AddFromEditor(SelectedRule, window.Model.Condition, nextSortOrder, window.Model.ConditionGroup);
            return Task.CompletedTask;
        },
        $"Поймать если добавлено в правило {SelectedRule.Name}.",
        "мониторинг",
        "добавление исключения");
    }

    [RelayCommand(CanExecute = nameof(CanEditWhenCondition))]
    private async Task EditWhenConditionAsync()
    {
        if (SelectedRule is null || SelectedWhenCondition is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери правило и условие ЕСЛИ.",
                "Нет выбранного условия",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        CreateOrEditRuleConditionWindow window = BuildRuleConditionWindow(GetCurrentMetadataCandidates());
        window.Owner = CurrentWindow;
        SetWindowModelFromEntities(window, SelectedRule, SelectedWhenCondition, null);

        if (window.ShowDialog() != true)
        {
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.UpdateRuleCondition(
            SelectedRule,
            SelectedWhenCondition,
            window.Model.Condition,
            window.Model.ConditionGroup),
        $"Условие ЕСЛИ обновлено в правиле {SelectedRule.Name}.",
        "мониторинг",
        "обновление условия ЕСЛИ");
    }

    [RelayCommand(CanExecute = nameof(CanMoveWhenConditionUp))]
    private async Task MoveWhenConditionUpAsync(RuleCondition? condition)
    {
        if (SelectedRule is null)
        {
            return;
        }

        // A condition passed as the command parameter, for example from a row button, replaces the
        // current selection before the move. Without a parameter, the existing selection is moved.
        if (condition is not null)
        {
            SelectedWhenCondition = condition;
        }
        else if (SelectedWhenCondition is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери условие ЕСЛИ для перемещения.",
                "Нет выбранного условия",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The null-forgiving operator relies on the checks above, which guarantee that
        // SelectedWhenCondition is set at this point.
        await ApplyRuleEditAsync(() => _authoringService.MoveRuleConditionUp(SelectedRule, SelectedWhenCondition!), "Порядок ЕСЛИ обновлен.");
    }

    [RelayCommand(CanExecute = nameof(CanMoveWhenConditionDown))]
    private async Task MoveWhenConditionDownAsync(RuleCondition? condition)
    {
        if (SelectedRule is null)
        {
            return;
        }

        if (condition is not null)
        {
            SelectedWhenCondition = condition;
        }
        else if (SelectedWhenCondition is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери условие ЕСЛИ для перемещения.",
                "Нет выбранного условия",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.MoveRuleConditionDown(SelectedRule, SelectedWhenCondition!), "Порядок ЕСЛИ обновлен.");
    }

    [RelayCommand(CanExecute = nameof(CanDeleteWhenCondition))]
    private async Task DeleteWhenConditionAsync()
    {
        if (SelectedRule is null || SelectedWhenCondition is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери условие ЕСЛИ.",
                "Нет выбранного условия",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Deletion always asks for a Yes confirmation. Any other answer leaves the rule untouched.
        System.Windows.MessageBoxResult confirmed = System.Windows.MessageBox.Show(
            $"Удалить условие ЕСЛИ \"{SelectedWhenCondition.Label}\"?",
            "Подтверждение",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmed != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.DeleteSelection(
            SelectedRule,
            SelectedWhenCondition,
            RuleConditionBranch.When),
        $"Условие удалено из правила {SelectedRule.Name}.",
        "мониторинг",
        "удаление условия");
    }

    [RelayCommand(CanExecute = nameof(CanEditExceptCondition))]
    private async Task EditExceptConditionAsync()
    {
        if (SelectedRule is null || SelectedExceptCondition is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери правило и исключение (поймать если).",
                "Нет выбранного исключения",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        CreateOrEditRuleConditionWindow window = BuildRuleConditionWindow(GetCurrentMetadataCandidates(), forExceptBranch: true);
        window.Owner = CurrentWindow;
        SetWindowModelFromEntities(window, SelectedRule, null, SelectedExceptCondition);

        if (window.ShowDialog() != true)
        {
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.UpdateRuleCondition(
            SelectedRule,
            SelectedExceptCondition,
            window.Model.Condition,
            window.Model.ConditionGroup),
        $"Поймать если обновлено в правиле {SelectedRule.Name}.",
        "мониторинг",
        "обновление исключения");
    }

    [RelayCommand(CanExecute = nameof(CanMoveExceptConditionUp))]
    private async Task MoveExceptConditionUpAsync(RuleCondition? condition)
    {
        if (SelectedRule is null)
        {
            return;
        }

        if (condition is not null)
        {
            SelectedExceptCondition = condition;
        }
        else if (SelectedExceptCondition is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери \"поймать если\" для перемещения.",
                "Нет выбранного исключения",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.MoveRuleConditionUp(SelectedRule, SelectedExceptCondition!), "Порядок исключений обновлен.");
    }

    [RelayCommand(CanExecute = nameof(CanMoveExceptConditionDown))]
    private async Task MoveExceptConditionDownAsync(RuleCondition? condition)
    {
        if (SelectedRule is null)
        {
            return;
        }

        if (condition is not null)
        {
            SelectedExceptCondition = condition;
        }
        else if (SelectedExceptCondition is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери \"поймать если\" для перемещения.",
                "Нет выбранного исключения",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.MoveRuleConditionDown(SelectedRule, SelectedExceptCondition!), "Порядок исключений обновлен.");
    }

    [RelayCommand(CanExecute = nameof(CanDeleteExceptCondition))]
    private async Task DeleteExceptConditionAsync()
    {
        if (SelectedRule is null || SelectedExceptCondition is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери исключение (поймать если).",
                "Нет выбранного исключения",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        System.Windows.MessageBoxResult confirmed = System.Windows.MessageBox.Show(
            $"Удалить исключение \"{SelectedExceptCondition.Label}\"?",
            "Подтверждение",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmed != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.DeleteSelection(
            SelectedRule,
            SelectedExceptCondition,
            RuleConditionBranch.Except),
        $"Исключение удалено из правила {SelectedRule.Name}.",
        "мониторинг",
        "удаление исключения");
    }

    /// <summary>
    /// New actions start as CopyTo in the dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddAction))]
    private async Task AddActionAsync()
    {
        if (SelectedRule is null)
        {
            return;
        }

        IReadOnlyList<DateMetadataCandidate> metadataCandidates = GetCurrentMetadataCandidates();
        CreateOrEditRuleActionWindow window = new(metadataCandidates)
        {
            Model =
            {
                Operation = RuleOperation.CopyTo,
            },
            Owner = CurrentWindow
        };

        if (window.ShowDialog() != true)
        {
            return;
        }

        await ApplyRuleEditAsync(() =>
        {
            int nextSortOrder = _authoringService.NextActionSortOrder(SelectedRule);
            _authoringService.AddFromEditor(SelectedRule, window.Model.Action, nextSortOrder);
            return Task.CompletedTask;
        },
        $"Действие добавлено в правило {SelectedRule.Name}.",
        "мониторинг",
        "добавление действия");
    }

    [RelayCommand(CanExecute = nameof(CanEditAction))]
    private async Task EditActionAsync()
    {
        if (SelectedRule is null || SelectedAction is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери правило и действие для редактирования.",
                "Нет выбранного действия",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        IReadOnlyList<DateMetadataCandidate> metadataCandidates = GetCurrentMetadataCandidates();
        CreateOrEditRuleActionWindow window = new(metadataCandidates)
        {
            Owner = CurrentWindow
        };
        // The dialog is filled from the stored action before it is shown, so that cancelling
        // leaves the entity unchanged.
        SetWindowModelFromEntities(window, SelectedRule, SelectedAction);

        if (window.ShowDialog() != true)
        {
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.UpdateActionAsync(SelectedRule, SelectedAction, window.Model.Action),
            $"Действие обновлено в правиле {SelectedRule.Name}.",
            "мониторинг",
            "обновление действия");
    }

    [RelayCommand(CanExecute = nameof(CanMoveActionUp))]
    private async Task MoveActionUpAsync(RuleAction? action)
    {
        if (SelectedRule is null)
        {
            return;
        }

        if (action is not null)
        {
            SelectedAction = action;
        }
        else if (SelectedAction is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери действие для перемещения.",
                "Нет действия",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.MoveActionUpAsync(SelectedRule, SelectedAction!), "Порядок действий обновлен.");
    }

    [RelayCommand(CanExecute = nameof(CanMoveActionDown))]
    private async Task MoveActionDownAsync(RuleAction? action)
    {
        if (SelectedRule is null)
        {
            return;
        }

        if (action is not null)
        {
            SelectedAction = action;
        }
        else if (SelectedAction is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери действие для перемещения.",
                "Нет действия",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.MoveActionDownAsync(SelectedRule, SelectedAction!), "Порядок действий обновлен.");
    }

    [RelayCommand(CanExecute = nameof(CanDeleteAction))]
    private async Task DeleteActionAsync()
    {
        if (SelectedRule is null || SelectedAction is null)
        {
            System.Windows.MessageBox.Show(
                "Сначала выбери действие для удаления.",
                "Нет действия",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        System.Windows.MessageBoxResult confirmed = System.Windows.MessageBox.Show(
            $"Удалить действие {SelectedAction.Operation} {System.IO.Path.GetFileName(SelectedAction.TargetPath)}?",
            "Подтверждение",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmed != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        await ApplyRuleEditAsync(() => _authoringService.DeleteSelectionAsync(SelectedRule, SelectedAction!), $"Действие удалено из правила {SelectedRule.Name}.");
    }

    [RelayCommand(CanExecute = nameof(CanShowRulePreviewWindow))]
    private async Task ShowRulePreviewWindowAsync()
    {
        // When a crash prompt is shown, it receives this same command to retry, and the command
        // stops here.
        if (ShowCrashPromptIfNeeded(() => ShowRulePreviewWindowAsync()))
        {
            return;
        }

        if (SelectedRule is null)
        {
            return;
        }

        (IReadOnlyList<DateMetadataCandidate> metadataCandidates, IReadOnlyList<PreviewItem> previewItems) =
            await _appOperations.ExecuteAsync(async () =>
            {
                // The database is made ready before the preview is built, because preview reads
                // stored rule data.
                await _sqliteAdminPersistence.EnsureInitializedAsync();
                IReadOnlyList<DateMetadataCandidate> candidates = GetCurrentMetadataCandidates();
                IReadOnlyList<PreviewItem> previews = await _ruleRunService.BuildPreviewAsync(SelectedRule);
                return (candidates, previews);
            }, "запросить preview в отдельном окне");

        // SelectedRule is checked again after the await, because the selection can change or be
        // cleared while the preview is being built. Without this recheck, the window would be
        // built for a rule that is no longer selected, or would throw.
        if (SelectedRule is null)
        {
            return;
        }

        PreviewRuleWindow window = new(
            metadataCandidates,
            SelectedRule.Name,
            PrepareExportRule,
            previewItems)
        {
            Owner = CurrentWindow
        };

        window.Show();
    }

    [RelayCommand(CanExecute = nameof(CanShowRuleHistoryWindow))]
    private async Task ShowRuleHistoryWindowAsync()
    {
        if (ShowCrashPromptIfNeeded(() => ShowRuleHistoryWindowAsync()))
        {
            return;
        }

        if (SelectedRule is null)
        {
            return;
        }

        (IReadOnlyList<DateMetadataCandidate> metadataCandidates, IReadOnlyList<RuleExecution> historyItems) =
            await _appOperations.ExecuteAsync(async () =>
            {
                await _sqliteAdminPersistence.EnsureInitializedAsync();
                IReadOnlyList<DateMetadataCandidate> candidates = GetCurrentMetadataCandidates();
                IReadOnlyList<RuleExecution> history = await _ruleRunService.GetHistoryAsync(SelectedRule.Id);
                return (candidates, history);
            }, "запросить историю правила");

        // This is the same re-check after the await as in the preview command. The history window
        // must not be opened for a rule that was deselected while the history was loading.
        if (SelectedRule is null)
        {
            return;
        }

        RuleHistoryWindow window = new(
            metadataCandidates,
            SelectedRule.Name,
            PrepareExportRule,
            historyItems)
        {
            Owner = CurrentWindow
        };

        window.Show();
    }

    [RelayCommand(CanExecute = nameof(CanRunNow))]
    private async Task RunNowAsync()
    {
        if (ShowCrashPromptIfNeeded(() => RunNowAsync()))
        {
            return;
        }

        await _appOperations.ExecuteAsync(async () =>
        {
            // This command always ends by throwing a cancellation exception, so ExecuteAsync never
            // runs a full-screen pass here.
            throw new ExecutionOverlayCancelledException("Старый полноэкранный запуск отключён.");
        }, "старт прогона");
    }

    [RelayCommand(CanExecute = nameof(CanRunSelectedRule))]
    private async Task RunSelectedRuleAsync()
    {
        if (ShowCrashPromptIfNeeded(() => RunSelectedRuleAsync()))
        {
            return;
        }

        var signal = await _appOperations.ExecuteAsync(async () =>
        {
            await _sqliteAdminPersistence.EnsureInitializedAsync();

            // In smart-set mode the run is limited to a copy of the preview items currently shown.
            // Otherwise null is passed and the run covers everything the rule matches.
            IReadOnlyList<PreviewItem>? applyLimitedPreview = IsSmartSetModeEnabled
                ? PreviewItems.ToList()
                : null;

            return await _ruleRunService.RunAsync(SelectedRule, includeDisabled: true, applyLimitedPreview: applyLimitedPreview);
        }, "запустить отдельное правило");

        // A null signal means no completion result came back, so the overlay and the summary are
        // skipped.
        if (signal is not null)
        {
            CloseExecutionOverlay();
            // SelectedRule is assumed to be still set after the run, because the null-forgiving
            // operator would throw otherwise.
            System.Windows.MessageBox.Show(
                $"Правило {SelectedRule!.Name} завершено. Действия: {signal.Summary.ActionsApplied}, ошибки: {signal.Summary.Errors}, пауза между запусками: {signal.ExecutionDelaySeconds} секунд.",
                "Однократный прогон завершен",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    [RelayCommand]
    private void CloseExecutionOverlay()
    {
        CancelExecution();
    }

    [RelayCommand(CanExecute = nameof(CanCancelExecution))]
    private void CancelExecution()
    {
        // Cancellation is a no-op when no execution is in progress.
        _executionCancellation?.Cancel();
    }

    [RelayCommand]
    private async Task TogglePauseAsync()
    {
        if (ShowCrashPromptIfNeeded(() => TogglePauseAsync()))
        {
            return;
        }

        await _appOperations.ExecuteAsync(async () =>
        {
            // The new state is the inverse of what the runtime reports now, not of the
            // view-model's MonitoringPaused, so a stale UI flag cannot invert the toggle.
            bool pauseRequested = !_monitoringRuntime.IsPaused;
            _monitoringRuntime.SetPaused(pauseRequested);
            await UpdateRuntimeSummaryAsync();
            // The folders are reloaded after the pause change, so that the per-folder state
            // reflects the new monitoring mode while the selection is kept.
            await LoadFoldersAsync(SelectedFolder?.Id, SelectedRule?.Id);
        }, "сменить состояние мониторинга");
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (ShowCrashPromptIfNeeded(() => OpenSettingsAsync()))
        {
            return;
        }

        await _appOperations.ExecuteAsync(async () =>
        {
            await _sqliteAdminPersistence.EnsureInitializedAsync();
            await RefreshTelegramSettingsAssistAsync();
            TelegramSettingsWindow window = new(
                _settingsPersistence,
                _backupPersistence,
                _sqliteAdminSnapshotImport,
                _sqliteAdminSnapshotExport,
                _sqliteAdminPersistence,
                _sqliteAdminValidation,
                _sqliteAdminRollback,
                _telegramBotTester,
                _telegramClientSmokeTester,
                _telegramSessionStore,
                _telegramRemoteCommandRunner,
                _licenseRuntimeService,
                this,
                TelegramAssist,
                CurrentWindow)
            {
                Owner = CurrentWindow
            };

            window.ShowDialog();
            // The assist state is taken back from the window even when nothing was saved, because
            // the dialog can change it while it is open.
            TelegramAssist = window.Assist;
            await RefreshTelegramSettingsAssistAsync();

            // Folders are reloaded only after a save. Cancelling the dialog leaves the loaded
            // rules untouched.
            if (window.WasSaved)
            {
                await LoadFoldersAsync(SelectedFolder?.Id, SelectedRule?.Id);
            }
        }, "открыть настройки");
    }

    [RelayCommand]
    private void OpenLegal()
    {
        try
        {
            Window window = new CommercialTermsWindow(_pathRules, _licenseRuntimeService)
            {
                Owner = CurrentWindow
            };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // Failures are recorded under a fixed key and shown as a warning, so a broken terms
            // window does not bring the app down.
            _crashJournal.RecordException("ui-open-legal", ex);
            System.Windows.MessageBox.Show(
                $"Не удалось открыть условия использования.\n{ex.Message}",
                "Условия",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void ShowAbout()
    {
        System.Windows.MessageBox.Show(
            $"Охранник v{ApplicationInfoService.GetApplicationVersion()}{Environment.NewLine}Сборка: {ApplicationInfoService.GetBuildTimestampUtc():yyyy-MM-dd HH:mm} UTC{Environment.NewLine}Интерфейс: сайдбар-aside{Environment.NewLine}Уведомления: Telegram{Environment.NewLine}Watcher: {(IsWatcherRunning ? "активен" : "остановлен")}",
            "Про программу",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ShowCurrentWork()
    {
        OpenCurrentWorkInExplorer();
    }

    [RelayCommand]
    private void ExitApplication()
    {
        System.Windows.Application.Current.Shutdown();
    }

    private CreateOrEditRuleConditionWindow BuildRuleConditionWindow(
        IReadOnlyList<DateMetadataCandidate> metadataCandidates,
        bool forExceptBranch = false)
    {
        return new CreateOrEditRuleConditionWindow(
            metadataCandidates,
            SelectedRule,
            forExceptBranch ? RuleConditionBranch.Except : RuleConditionBranch.When);
    }

    private IReadOnlyList<DateMetadataCandidate> GetCurrentMetadataCandidates()
    {
        // The candidates merge the known metadata with those readable from the selected folder. A
        // null folder path is passed on when no folder is selected.
        return MetadataCandidatePolicy.Merge(
            MetadataCandidates.ToList(),
            _filePropertyMetadataReader.GetAvailableCandidates(SelectedFolder?.Path));
    }

    private async Task<MainWindowLoadSnapshot> LoadInitialUiSnapshotAsync(
        Guid? remembered = null,
        Guid? preservedRuleId = null,
        bool preserveSelection = false)
    {
        ArgumentNullException.ThrowIfNull(_folderPersistence);
        ArgumentNullException.ThrowIfNull(_monitoringRuntime);
        ArgumentNullException.ThrowIfNull(_watchCoordinator);

        IReadOnlyList<MonitoredFolder> folders = await _folderPersistence.GetAllAsync();
        bool monitoringPaused = _monitoringRuntime.IsPaused;
        bool watcherRunning = _watchCoordinator.IsRunning;
        int activeWatcherCount = _watchCoordinator.ActiveWatcherCount;
        Guid? selectedFolderId = _folderSelectionCoordinator.Resolve(folders);
        // Single requires the resolved folder id to be present in the loaded list exactly once. It
        // throws if the coordinator returns an id that is not among the folders.
        Guid? selectedRuleId = selectedFolderId is not null
            ? GetRuleSelectionCoordinator(selectedFolderId.Value).Resolve(folders.Single(x => x.Id == selectedFolderId.Value).Rules)
            : null;
        // A preserved rule is applied only when the caller asks for it and a folder was resolved.
        // Otherwise the coordinator's own resolution stands as it is.
        if (preserveSelection && preservedRuleId is Guid preservedId && selectedFolderId is not null)
        {
            // When the preserved rule is already the resolved selection, no new request is issued.
            // The ignored request is only logged, so the selection is not rewritten.
            if (selectedRuleId == preservedId)
            {
                LogRuleSelectionIgnored(
                    "startup-restore-already-selected",
                    requestedRuleId: preservedId,
                    previousRuleId: preservedId,
                    resultingRuleId: selectedRuleId,
                    details: "preservedRuleId matches current selection during startup restore");
            }
            else
            {
                // The request is restricted to the ids of rules in the selected folder, so a
                // preserved id from another folder cannot become the selection.
                selectedRuleId = GetRuleSelectionCoordinator(selectedFolderId.Value).RequestSelection(
                    preservedId,
                    source: "startup-restore",
                    availableRuleIds: folders.Single(x => x.Id == selectedFolderId.Value).Rules.Select(x => x.Id).ToArray());
                // Pending selection values are cleared only when the request actually landed on
                // the preserved rule. If it was rejected, they stay for a later attempt.
                if (selectedRuleId == preservedId)
                {
                    ClearPendingSelectionValues();
                }
            }
        }

        // The folders are copied into a new collection, so the snapshot does not share the list
        // returned by persistence.
        System.Collections.ObjectModel.ObservableCollection<MonitoredFolder> restoredFolders = [];
        foreach (MonitoredFolder folder in folders)
        {
            restoredFolders.Add(folder);
        }

        return new MainWindowLoadSnapshot(
            restoredFolders,
            selectedFolderId,
            selectedRuleId,
            monitoringPaused,
            watcherRunning,
            activeWatcherCount);
    }

    private async Task ApplyUiSnapshotAsync(
        MainWindowLoadSnapshot snapshot)
    {
        // The collection is replaced inside a selection-sync scope. This keeps the intermediate
        // empty or partial states of Folders from being taken as user selection changes.
        using (BeginSelectionSync())
        {
            ReplaceCollectionItems(Folders, snapshot.Folders);
        }

        // Folders is raised explicitly after the replacement so that bindings re-read the whole
        // collection once the sync scope has closed.
        OnPropertyChanged(nameof(Folders));

        MonitoringPaused = snapshot.MonitoringPaused;
        IsWatcherRunning = snapshot.WatcherRunning;
        ActiveWatcherCount = snapshot.ActiveWatcherCount;
        BindSelection(
            snapshot.SelectedFolderId is not null ? GetRuleSelectionCoordinator(snapshot.SelectedFolderId.Value) : null,
            snapshot.SelectedFolderId,
            snapshot.SelectedRuleId);

        // When no rule survives the reload, the condition and action selections are cleared.
        // Metadata candidates are then reloaded, so the editor does not keep showing entities from
        // the previous rule.
        if (SelectedRule is null)
        {
            ClearRuleEditor();
            LoadMetadataCandidatesForSelectedRule();
        }
    }

    private void BindSelection(
        FolderRuleSelectionCoordinator? folderCoordinator,
        Guid? folderId,
        Guid? ruleId)
    {
        // The active coordinators are swapped before the selected properties are set. This way,
        // property change handlers that run during the assignment already see the new
        // coordinators.
        _activeFolderCoordinator = folderCoordinator;
        _activeRuleCoordinator = folderCoordinator?.RuleCoordinator;

        using (BeginSelectionSync())
        {
            SelectedFolder = folderCoordinator?.GetSelectedFolder();
            SelectedRule = folderCoordinator?.GetSelectedRule();
        }

        // The last-selected ids store the requested ids, not the ids of the objects the
        // coordinator actually returned.
        _lastSelectedFolderId = folderId;
        _lastSelectedRuleId = ruleId;
    }

    private async Task ApplyRuleEditAsync(
        Func<Task> edit,
        string successText,
        string targetTabName = "мониторинг",
        string? actionLabel = null)
    {
        // No edit is applied without a selected rule or a mutation service. The call returns
        // quietly, and no status or navigation happens.
        if (SelectedRule is null || _ruleMutationService is null)
        {
            return;
        }

        // The path prefers the rule's own folder and falls back to the selected folder, then to an
        // empty string. The recovery context is therefore always built with a non-null path.
        string folderPath = SelectedRule.Folder?.Path ?? SelectedFolder?.Path ?? string.Empty;
        // The rule id is captured before the edit runs, because the reload below can replace
        // SelectedRule with a new instance.
        Guid ruleId = SelectedRule.Id;
        string label = actionLabel ?? "применить изменение правила";

        await _appOperations.ExecuteWithUiRecoveryAsync(
            label,
            () => RecoveryPolicyService.BuildRuleUiContext(folderPath, SelectedRule.Name),
            async () =>
            {
                // The edit session is closed before the mutation runs, so that the reload that
                // follows is not treated as part of an open edit.
                IsRuleEditSessionActive = false;
                await _ruleMutationService.RunAsync(SelectedRule, edit);

                // The reload passes the captured id and asks to preserve the visible selection, so
                // the edited rule stays selected after its entities are reloaded.
                await LoadFoldersAsync(
                    SelectedFolder?.Id,
                    ruleId,
                    preserveVisibleRuleSelection: true);
                NavigateToTab(targetTabName);
                StatusText = successText;
            },
            () => Task.CompletedTask,
            CurrentWindow);
    }

    private void ClearRuleEditor()
    {
        SelectedWhenCondition = null;
        SelectedExceptCondition = null;
        SelectedAction = null;
    }

    private IReadOnlyList<PreviewItem> GetLastRunPreviewSnapshot()
    {
        return RulePreviewPresentation.CloneSnapshot(LastRunPreviewItems);
    }

    private static void SetWindowModelFromEntities(
        CreateOrEditRuleActionWindow window,
        RuleDefinition rule,
        RuleAction selectedAction)
    {
        // The target folder falls back to the rule's source path when the rule has no folder
        // loaded.
        RuleActionInfo actionModel = new()
        {
            Operation = selectedAction.Operation,
            TargetFolderPath = rule.Folder?.Path ?? rule.SourcePath,
            TargetPath = selectedAction.TargetPath,
            NewName = selectedAction.NewName,
            MetadataCopySourceName = selectedAction.MetadataCopySourceName,
            MetadataCopyTemplate = selectedAction.MetadataCopyTemplate,
            Expression = selectedAction.Expression,
            SortOrder = selectedAction.SortOrder
        };

        window.Model.Action = actionModel;
    }

    private void SetWindowModelFromEntities(
        CreateOrEditRuleConditionWindow window,
        RuleDefinition rule,
        RuleCondition? whenCondition,
        RuleCondition? exceptCondition)
    {
        // Both branch logics start as And. The flat condition lists and the grouped lists are
        // built from the same groups in the same group-then-condition SortOrder, so their
        // positions line up.
        RuleConditionGroupInfo group = new()
        {
            WhenLogic = BinaryConditionLogic.And,
            ExceptLogic = BinaryConditionLogic.And,
            WhenConditions = rule.ConditionGroups
                .Where(x => x.GroupRole == RuleGroupRole.When)
                .OrderBy(x => x.SortOrder)
                .SelectMany(x => x.Conditions.OrderBy(c => c.SortOrder))
                .Select(condition => new RuleConditionInfo
                {
                    SourceKind = condition.SourceKind,
                    FreeText = condition.FreeText,
                    ExtensionPattern = condition.ExtensionPattern,
                    NameRule = condition.NameRule,
                    DateField = condition.DateField,
                    DateDynamicPreset = condition.DateDynamicPreset,
                    DateDynamicCustomDays = condition.DateDynamicCustomDays,
                    DateDynamicCustomWeeks = condition.DateDynamicCustomWeeks,
                    DateDynamicCustomMonths = condition.DateDynamicCustomMonths,
                    DateOperator = condition.DateOperator,
                    DateValue = condition.DateValue,
                    DateFrom = condition.DateFrom,
                    DateTo = condition.DateTo,
                    SortOrder = condition.SortOrder
                })
                .ToList(),
            WhenGroups = rule.ConditionGroups
                .Where(x => x.GroupRole == RuleGroupRole.When)
                .OrderBy(x => x.SortOrder)
                .Select(x => new RuleConditionEntryGroupInfo
                {
                    Logic = x.Logic,
                    SortOrder = x.SortOrder,
                    Conditions = x.Conditions
                        .OrderBy(c => c.SortOrder)
                        .Select(condition => new RuleConditionInfo
                        {
                            SourceKind = condition.SourceKind,
                            FreeText = condition.FreeText,
                            ExtensionPattern = condition.ExtensionPattern,
                            NameRule = condition.NameRule,
                            DateField = condition.DateField,
                            DateDynamicPreset = condition.DateDynamicPreset,
                            DateDynamicCustomDays = condition.DateDynamicCustomDays,
                            DateDynamicCustomWeeks = condition.DateDynamicCustomWeeks,
                            DateDynamicCustomMonths = condition.DateDynamicCustomMonths,
                            DateOperator = condition.DateOperator,
                            DateValue = condition.DateValue,
                            DateFrom = condition.DateFrom,
                            DateTo = condition.DateTo,
                            SortOrder = condition.SortOrder
                        })
                        .ToList()
                })
                .ToList(),
            ExceptConditions = rule.ConditionGroups
                .Where(x => x.GroupRole == RuleGroupRole.Except)
                .OrderBy(x => x.SortOrder)
                .SelectMany(x => x.Conditions.OrderBy(c => c.SortOrder))
                .Select(condition => new RuleConditionInfo
                {
                    SourceKind = condition.SourceKind,
                    FreeText = condition.FreeText,
                    ExtensionPattern = condition.ExtensionPattern,
                    NameRule = condition.NameRule,
                    DateField = condition.DateField,
                    DateDynamicPreset = condition.DateDynamicPreset,
                    DateDynamicCustomDays = condition.DateDynamicCustomDays,
                    DateDynamicCustomWeeks = condition.DateDynamicCustomWeeks,
                    DateDynamicCustomMonths = condition.DateDynamicCustomMonths,
                    DateOperator = condition.DateOperator,
                    DateValue = condition.DateValue,
                    DateFrom = condition.DateFrom,
                    DateTo = condition.DateTo,
                    SortOrder = condition.SortOrder
                })
                .ToList(),
            ExceptGroups = rule.ConditionGroups
                .Where(x => x.GroupRole == RuleGroupRole.Except)
                .OrderBy(x => x.SortOrder)
                .Select(x => new RuleConditionEntryGroupInfo
                {
                    Logic = x.Logic,
                    SortOrder = x.SortOrder,
                    Conditions = x.Conditions
                        .OrderBy(c => c.SortOrder)
                        .Select(condition => new RuleConditionInfo
                        {
                            SourceKind = condition.SourceKind,
                            FreeText = condition.FreeText,
                            ExtensionPattern = condition.ExtensionPattern,
                            NameRule = condition.NameRule,
                            DateField = condition.DateField,
                            DateDynamicPreset = condition.DateDynamicPreset,
                            DateDynamicCustomDays = condition.DateDynamicCustomDays,
                            DateDynamicCustomWeeks = condition.DateDynamicCustomWeeks,
                            DateDynamicCustomMonths = condition.DateDynamicCustomMonths,
                            DateOperator = condition.DateOperator,
                            DateValue = condition.DateValue,
                            DateFrom = condition.DateFrom,
                            DateTo = condition.DateTo,
                            SortOrder = condition.SortOrder
                        })
                        .ToList()
                })
                .ToList()
        };

        // The fallback of 820 only applies when there is no current application or main window,
        // for example during shutdown or in tests.
        double dialogHeight = System.Windows.Application.Current?.MainWindow is { } owner
            ? owner.ActualHeight
            : 820;
        // Dialog height follows the main window: 94% of its height, clamped to 720..980. With an
        // 800 px owner this gives 752; with 1200 px it gives 980; with no main window the 820
        // fallback gives 770.8.
        window.Height = Math.Max(720, Math.Min(dialogHeight * 0.94, 980));
        window.ApplyModel(group, rule.MatchMode, whenCondition, exceptCondition);
    }
}
