/*
 * Edits one rule condition in a modal window bound to a ConditionDialogViewModel, built from the
 * optional existing condition. Save calls Apply, then closes with DialogResult true; Cancel closes
 * with false, and Result exposes the view model's result. A folder picker fills the condition
 * value, and clicking an archive format label toggles that format.
 */
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'WindowChrome' is unsupported on: 'ios', 'maccatalyst', 'tvos'
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using cydetra.Controls.CydetraWindowNS;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.ViewModels;

namespace cydetra.guardian.Dialogs;

public partial class ConditionBuilderDialog : CydetraDlgWindow
{
    private readonly ConditionDialogViewModel _viewModel;
    /// <summary>
    /// Stays false until the constructor has pushed the loaded condition's type and operator to the
    /// view model.
    /// </summary>
    private bool _isInitialized;

    public ConditionBuilderDialog(RuleCondition? condition = null)
    {
        InitializeComponent();

        _viewModel = new ConditionDialogViewModel(condition);
        DataContext = _viewModel;
        _viewModel.NotifyConditionTypeChanged();
        _viewModel.NotifyOperatorChanged();
        _isInitialized = true;
    }

    public RuleCondition Result => _viewModel.Result;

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

    private void ConditionTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Editors reset only when the user changes away from an earlier type. A selection event
        // during construction, or one with nothing removed, keeps the loaded condition's values.
        if (_isInitialized && e.RemovedItems.Count > 0)
        {
            _viewModel.ResetEditorsForConditionType();
        }

        _viewModel.NotifyConditionTypeChanged();
    }

    private void OperatorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.NotifyOperatorChanged();
    }

    private void BrowseConditionValue_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            InitialDirectory = _viewModel.ConditionValue
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _viewModel.ConditionValue = dialog.SelectedPath;
        }
    }

    private void ArchiveFormatLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only labels bound to an ArchiveFormatSelectionItem toggle and consume the click; others
        // let it bubble on.
        if (sender is FrameworkElement { DataContext: ArchiveFormatSelectionItem item })
        {
            item.IsSelected = !item.IsSelected;
            e.Handled = true;
        }
    }
}
