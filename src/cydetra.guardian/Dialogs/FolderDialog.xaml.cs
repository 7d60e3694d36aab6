/*
 * Creates or edits a monitored folder through FolderDialogViewModel. The view model is built from
 * the optional folder and becomes the DataContext, and the caller reads Result from it after the
 * dialog closes. Combo selection changes and the folder browser push their updates into the view
 * model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.ViewModels;

namespace cydetra.guardian.Dialogs;

public partial class FolderDialog : Controls.CydetraWindowNS.CydetraDlgWindow
{
    private readonly FolderDialogViewModel _viewModel;

    public FolderDialog(MonitoredFolder? folder = null)
    {
        InitializeComponent();
        _viewModel = new FolderDialogViewModel(folder);
        DataContext = _viewModel;
        // Both notifications run once here so that state depending on mode and source kind matches
        // the initial values before any selection changes.
        _viewModel.NotifyMonitoringModeChanged();
        _viewModel.NotifySourceKindChanged();
    }

    public MonitoredFolder Result => _viewModel.Result;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // This uses the WinForms browser, disposed by using, and it opens at the current path.
        using var dialog = new FolderBrowserDialog
        {
            InitialDirectory = _viewModel.PhysicalPath
        };

        // Only OK replaces the path. Cancelling leaves the existing value.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _viewModel.PhysicalPath = dialog.SelectedPath;
        }
    }

    private void MonitoringModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.NotifyMonitoringModeChanged();
    }

    private void SourceKindCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _viewModel.NotifySourceKindChanged();
    }
}
