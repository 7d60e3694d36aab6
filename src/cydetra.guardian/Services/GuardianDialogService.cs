/*
 * Opens the application's modal dialogs, each owned by and centred over the main window when there
 * is one. Every method builds its dialog, attaches the owner and then blocks in ShowDialog. The
 * editor methods return the dialog's Result only when it closes with true, so cancelling or
 * closing the dialog gives null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Models;
using cydetra.guardian.Dialogs;
using cydetra.guardian.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace cydetra.guardian.Services;

public sealed class GuardianDialogService
{
    public MonitoredFolder? ShowFolderDialog(MonitoredFolder? folder = null)
    {
        var dialog = new FolderDialog(folder);
        AttachMainWindowOwner(dialog);
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    public RuleCondition? ShowConditionDialog(RuleCondition? condition = null)
    {
        var dialog = new ConditionBuilderDialog(condition);
        AttachMainWindowOwner(dialog);
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    public RuleAction? ShowActionDialog(RuleAction? action = null)
    {
        var dialog = new ActionBuilderDialog(action);
        AttachMainWindowOwner(dialog);
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    public RuleAction? ShowArchiveActionDialog(RuleAction? action = null)
    {
        var dialog = new ArchiveActionDialog(action);
        AttachMainWindowOwner(dialog);
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    public bool ShowSettingsDialog(AppSettings settings)
    {
        var dialog = new SettingsDialog(settings);
        AttachMainWindowOwner(dialog);
        // Reports only whether the dialog was accepted; a cancelled or closed dialog gives false.
        return dialog.ShowDialog() == true;
    }

    public void ShowPreviewDialog(IEnumerable<PreviewItem> items, string name, bool isRuleScope = false)
    {
        var dialog = new PreviewDialog(items, name, isRuleScope);
        AttachMainWindowOwner(dialog);
        dialog.ShowDialog();
    }

    public void ShowHistoryDialog(IEnumerable<ExecutionJob> items, Guid folderId, string folderName, Guid? ruleId = null, string? ruleName = null)
    {
        var dialog = new HistoryDialog(items, folderId, folderName, ruleId, ruleName);
        AttachMainWindowOwner(dialog);
        dialog.ShowDialog();
    }

    public void ShowCurrentWorkDialog(ICommand cancelCommand)
    {
        // Its services come from the application's service container when the dialog opens; only
        // the cancel command comes from the caller.
        var dialog = new CurrentWorkDialog(
            App.GetRequiredService<IExecutionActivityService>(),
            App.GetRequiredService<IDbContextFactory<GuardianDbContext>>(),
            cancelCommand);
        AttachMainWindowOwner(dialog);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Must run before ShowDialog, because the owner and CenterOwner placement take effect only
    /// when the window is shown.
    /// </summary>
    private static void AttachMainWindowOwner(System.Windows.Window dialog)
    {
        var owner = System.Windows.Application.Current?.MainWindow;
        // WPF rejects a window as its own owner, so if the dialog is the main window, or there is
        // no main window, the dialog stays unowned at its default position.
        if (owner is null || ReferenceEquals(owner, dialog))
        {
            return;
        }

        dialog.Owner = owner;
        dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
    }
}
