/*
 * Edits one archive-type rule action in a modal window bound to an ActionDialogViewModel. The
 * constructor loads the optional existing action, binds the view model and narrows the type combo
 * to Copy, CreateZip and ZipWorkspacePipeline. Save calls Apply before closing with DialogResult
 * true, and Result exposes the view model's result; Cancel closes with false. Browse buttons open
 * a folder picker that starts at the current path. Double-clicking a token list item splices that
 * token into the matching pattern text box.
 */
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'WindowChrome' is unsupported on: 'ios', 'maccatalyst', 'tvos'
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using cydetra.Controls.CydetraWindowNS;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Models;
using cydetra.guardian.ViewModels;

namespace cydetra.guardian.Dialogs;

public partial class ArchiveActionDialog : CydetraDlgWindow
{
    private readonly ActionDialogViewModel _viewModel;

    public ArchiveActionDialog(RuleAction? action = null)
    {
        InitializeComponent();

        // The view model starts on Copy (a copy into the backup directory) when no action is
        // passed; the combo below offers only the three archive types.
        _viewModel = new ActionDialogViewModel(RuleActionType.Copy, action);
        DataContext = _viewModel;
        ArchiveActionTypeCombo.ItemsSource = _viewModel.ActionTypes
            .Where(x => x.Value is RuleActionType.Copy
                or RuleActionType.CreateZip
                or RuleActionType.ZipWorkspacePipeline)
            .ToList();
        // Called here and again on every combo selection change, so the view model's
        // type-dependent state follows the starting type as well as later choices.
        _viewModel.NotifyActionTypeChanged();
    }

    public RuleAction Result => _viewModel.Result;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Apply();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ActionTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.NotifyActionTypeChanged();
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            InitialDirectory = _viewModel.DestinationPath
        };

        // Only OK writes back; a cancelled picker leaves the stored path unchanged.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _viewModel.DestinationPath = dialog.SelectedPath;
        }
    }

    private void BrowseBackup_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            InitialDirectory = _viewModel.BackupDirectory
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _viewModel.BackupDirectory = dialog.SelectedPath;
        }
    }

    private void ZipNamePatternTokensListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        InsertTokenIntoTextBox(e, ZipNamePatternTextBox);
        // Marked handled so the double-click goes no further up the element tree.
        e.Handled = true;
    }

    private void DestinationPatternTokensListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        InsertTokenIntoTextBox(e, DestinationPathTextBox);
        e.Handled = true;
    }

    private static void InsertTokenIntoTextBox(MouseButtonEventArgs e, TextBox targetTextBox)
    {
        // Double-clicks that don't land inside an item bound to a TokenReferenceItem, such as on
        // empty list space, insert nothing.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext is not TokenReferenceItem tokenItem)
        {
            return;
        }

        targetTextBox.Focus();
        var text = targetTextBox.Text ?? string.Empty;
        var insertionIndex = Math.Clamp(targetTextBox.SelectionStart, 0, text.Length);
        // Both clamps keep Remove in range: for text "abc" with SelectionStart 1 and
        // SelectionLength 5, the index stays 1, the length drops to 2, and the result is "a" plus
        // the token.
        var selectionLength = Math.Clamp(targetTextBox.SelectionLength, 0, text.Length - insertionIndex);
        var updatedText = text.Remove(insertionIndex, selectionLength).Insert(insertionIndex, tokenItem.Token);
        targetTextBox.Text = updatedText;
        // The caret lands just after the token, so repeated double-clicks insert tokens one after
        // another.
        targetTextBox.SelectionStart = insertionIndex + tokenItem.Token.Length;
        targetTextBox.SelectionLength = 0;
    }
}
