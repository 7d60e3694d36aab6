/*
 * Code-behind for a dialog that edits a RuleAction through ActionDialogViewModel, which serves as
 * the DataContext. The handlers open file and folder pickers and a JavaScript editor, and write
 * the chosen values back to the view model. Double-clicking a token in one of four token lists
 * inserts it into the matching pattern text box at the caret, replacing any selection. Save calls
 * Apply and then closes with DialogResult true; callers read Result afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using cydetra.Controls.CydetraWindowNS;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Models;
using cydetra.guardian.ViewModels;

namespace cydetra.guardian.Dialogs;

public partial class ActionBuilderDialog : CydetraDlgWindow
{
    private readonly ActionDialogViewModel _viewModel;

    public ActionBuilderDialog(RuleAction? action = null)
    {
        InitializeComponent();

        // The view model receives RuleActionType.Rename together with the optional action, which
        // is null when the dialog is opened without one.
        _viewModel = new ActionDialogViewModel(Domain.Enums.RuleActionType.Rename, action);
        DataContext = _viewModel;
        ActionTypeCombo.ItemsSource = _viewModel.ActionTypes;
        // Called once here so the type-dependent state matches the initial selection before any
        // SelectionChanged event has fired.
        _viewModel.NotifyActionTypeChanged();
    }

    /// <summary>
    /// Only Save_Click calls Apply before closing; Cancel closes without it.
    /// </summary>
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
        // When the view model reports that the destination is a file, a save dialog filtered to
        // ZIP files is shown; the return keeps the folder picker from opening as well.
        if (_viewModel.SupportsFileSaveForDestination)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ZIP archive (*.zip)|*.zip|All files (*.*)|*.*",
                FileName = _viewModel.DestinationPath
            };

            if (saveFileDialog.ShowDialog(this) == true)
            {
                _viewModel.DestinationPath = saveFileDialog.FileName;
            }

            return;
        }

        // The WinForms folder picker is disposed by the using declaration when the method returns.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            InitialDirectory = _viewModel.DestinationPath
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _viewModel.DestinationPath = dialog.SelectedPath;
        }
    }

    private void RenamePatternTokensListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        InsertTokenIntoTextBox(e, RenamePatternTextBox);
        // Marking the event handled stops the double-click from routing any further once the token
        // has been inserted.
        e.Handled = true;
    }

    private void DestinationPatternTokensListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        InsertTokenIntoTextBox(e, DestinationPathTextBox);
        e.Handled = true;
    }

    private void FolderPatternTokensListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        InsertTokenIntoTextBox(e, FolderPatternTextBox);
        e.Handled = true;
    }
    private void ZipNamePatternTokensListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        InsertTokenIntoTextBox(e, ZipNamePatternTextBox);
        e.Handled = true;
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

    private void OpenJavaScriptEditor_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new JavaScriptEditorDialog(_viewModel.JavaScriptCode)
        {
            Owner = this
        };

        // A cancelled or closed editor leaves the script unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _viewModel.JavaScriptCode = dialog.ResultScript;
        JavaScriptCodeTextBox.Focus();
        // The caret moves to the end of the new script; null text gives position 0.
        JavaScriptCodeTextBox.CaretIndex = JavaScriptCodeTextBox.Text?.Length ?? 0;
    }

    private static void InsertTokenIntoTextBox(System.Windows.Input.MouseButtonEventArgs e, TextBox targetTextBox)
    {
        var originalSource = e.OriginalSource as System.Windows.DependencyObject;
        var item = FindAncestor<ListBoxItem>(originalSource);
        // Double-clicks that land outside an item, or on an item whose DataContext is not a
        // TokenReferenceItem, are ignored.
        if (item?.DataContext is not TokenReferenceItem tokenItem)
        {
            return;
        }

        targetTextBox.Focus();

        var currentText = targetTextBox.Text ?? string.Empty;
        // Both values are clamped into the text bounds before editing. With "ab_cd", start 2 and
        // length 1, inserting "{x}" gives "ab{x}cd".
        var selectionStart = System.Math.Clamp(targetTextBox.SelectionStart, 0, currentText.Length);
        var selectionLength = System.Math.Clamp(targetTextBox.SelectionLength, 0, currentText.Length - selectionStart);
        var updatedText = currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, tokenItem.Token);

        targetTextBox.Text = updatedText;
        // The caret then sits right after the inserted token, at 2 + 3 = 5 in that example, with
        // no selection.
        targetTextBox.SelectionStart = selectionStart + tokenItem.Token.Length;
        targetTextBox.SelectionLength = 0;
    }
    
}
