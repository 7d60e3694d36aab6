/*
 * Code-behind for the main window that turns list box mouse gestures into view model calls and
 * sets license-dependent header and title text. The view model is bound in the constructor, but
 * loading waits until EnsureInitializedAsync, which starts it once and caches the task. Drag
 * reordering spans three handlers that share _dragStartPoint: the left-button press records a
 * point, mouse moves start a drag once the pointer passes the system threshold, and each Drop
 * handler finds the target item and asks the view model to move the dragged item onto it. Double
 * clicks select the clicked item and open its editor, and closing can become hiding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using License.Client;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.ViewModels;

namespace cydetra.guardian;

public partial class MainWindow : Controls.CydetraWindowNS.CydetraWindow
{
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Window-relative press point, written on left-button press and read by TryStartDrag; both use
    /// GetPosition(this), so the distances are measured in the same coordinate space.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// Null until the first EnsureInitializedAsync call, after which it holds that call's task so
    /// later callers await the same load.
    /// </summary>
    private Task? _initializationTask;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Runs in the constructor, so the header and title already show license or trial state
        // before the window is first shown.
        UpdateLicInfo();
    }

    /// <summary>
    /// Passed to LicenseManager.LoadLicense by UpdateLicInfo; as a field initializer it is set
    /// before the constructor body runs.
    /// </summary>
    public LicenseManagerConfig config = new LicenseManagerConfig("GUAR1", 
        "RSKGUARDIAN", 
        "vendor.example", 
        "de", 
        "https://operations.vendor.example"
    );


    /// <summary>
    /// Each text is looked up as an application resource first and falls back to the built-in
    /// English string when Application.Current is null or the key is missing or is not a string.
    /// </summary>
    private void UpdateLicInfo()
    {
        var lic = LicenseManager.LoadLicense(config);
        var app = System.Windows.Application.Current;

        // A null license selects the trial texts; otherwise the header format fills {0}, {1} and
        // {2} with first name, last name and e-mail, and the title format uses only the two names.
        if (lic != null)
        {
            var headerFormat = app?.TryFindResource("Header_LicensedFor") as string
                ?? "Licensed for: {0} {1} (E-mail: {2})";
            HeaderText = string.Format(headerFormat, lic.FirstName, lic.LastName, lic.Email);

            var titleFormat = app?.TryFindResource("Title_Licensed") as string
                ?? "cydetra.guardian - Licensed Version (licensed for: {0} {1})";
            Title = string.Format(titleFormat, lic.FirstName, lic.LastName);
        }
        else
        {
            HeaderText = app?.TryFindResource("Header_TrialVersion") as string
                ?? "Unregistered trial version.";
            Title = app?.TryFindResource("Title_Trial") as string
                ?? "cydetra.guardian - Trial Version";
        }
    }

    /// <summary>
    /// The first call stores the task from InitializeAsync; later calls return that stored task,
    /// even a faulted one, so LoadAsync runs at most once per window.
    /// </summary>
    public Task EnsureInitializedAsync() =>
        _initializationTask ?? (_initializationTask = InitializeAsync());

    private async Task InitializeAsync()
    {
        // Yielding at Background priority lets the dispatcher handle higher-priority work such as
        // rendering first, so the window can appear before its data is loaded.
        await Dispatcher.Yield(DispatcherPriority.Background);
        await _viewModel.LoadAsync();
    }

    public void OpenSettings()
    {
        _viewModel.OpenSettingsCommand.Execute(null);
    }

    public void RefreshRuntimeStatus()
    {
        _viewModel.RefreshRuntimeStatus();
    }

    /// <summary>
    /// Both editor events make the view model re-check whether the selected rule has unsaved
    /// changes.
    /// </summary>
    private void RuleEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        _viewModel.EvaluateSelectedRuleDirtyState();
    }

    private void RuleEditor_StateChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.EvaluateSelectedRuleDirtyState();
    }

    /// <summary>
    /// Shared by the sortable lists; it only records the press point and leaves the event
    /// unhandled, so normal selection still happens.
    /// </summary>
    private void SortableListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStartPoint = e.GetPosition(this);
    }

    private void ActionsListBox_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        TryStartDrag<RuleAction>(sender, e);
    }

    private void RulesListBox_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        TryStartDrag<RuleDefinition>(sender, e);
    }

    private async void RulesListBox_Drop(object sender, DragEventArgs e)
    {
        // Payloads of other types and drops on empty space outside any item are ignored, so the
        // view model always gets two concrete rules.
        if (!e.Data.GetDataPresent(typeof(RuleDefinition)) || sender is not ListBox listBox)
        {
            return;
        }

        var targetRule = GetItemUnderCursor<RuleDefinition>(listBox, e.OriginalSource as DependencyObject);
        if (targetRule is null)
        {
            return;
        }

        if (e.Data.GetData(typeof(RuleDefinition)) is RuleDefinition draggedRule)
        {
            await _viewModel.MoveRuleDropAsync(draggedRule, targetRule);
        }
    }

    private async void ActionsListBox_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(RuleAction)) || sender is not ListBox listBox)
        {
            return;
        }

        var targetAction = GetItemUnderCursor<RuleAction>(listBox, e.OriginalSource as DependencyObject);
        if (targetAction is null)
        {
            return;
        }

        if (e.Data.GetData(typeof(RuleAction)) is RuleAction draggedAction)
        {
            await _viewModel.MoveActionDropAsync(draggedAction, targetAction);
        }
    }

    private async void ActionsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        // The clicked row becomes the selected action before EditActionAsync runs, so the edit
        // applies to that row; e.Handled is set only after a row was hit and its edit has
        // finished.
        var action = GetItemUnderCursor<RuleAction>(listBox, e.OriginalSource as DependencyObject);
        if (action is null)
        {
            return;
        }

        _viewModel.SelectedAction = action;
        await _viewModel.EditActionAsync();
        e.Handled = true;
    }

    private async void FoldersListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        var folder = GetItemUnderCursor<MonitoredFolder>(listBox, e.OriginalSource as DependencyObject);
        if (folder is null)
        {
            return;
        }

        _viewModel.SelectedFolder = folder;
        await _viewModel.EditFolderAsync();
        e.Handled = true;
    }

    /// <summary>
    /// The when and except lists both drag RuleCondition; which list is reordered depends only on
    /// the drop handler that receives it.
    /// </summary>
    private void WhenConditionsListBox_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        TryStartDrag<RuleCondition>(sender, e);
    }

    private async void WhenConditionsListBox_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(RuleCondition)) || sender is not ListBox listBox)
        {
            return;
        }

        var targetCondition = GetItemUnderCursor<RuleCondition>(listBox, e.OriginalSource as DependencyObject);
        if (targetCondition is null)
        {
            return;
        }

        if (e.Data.GetData(typeof(RuleCondition)) is RuleCondition draggedCondition)
        {
            await _viewModel.MoveWhenConditionDropAsync(draggedCondition, targetCondition);
        }
    }

    private async void WhenConditionsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        var condition = GetItemUnderCursor<RuleCondition>(listBox, e.OriginalSource as DependencyObject);
        if (condition is null)
        {
            return;
        }

        _viewModel.SelectedWhenCondition = condition;
        await _viewModel.EditWhenConditionAsync();
        e.Handled = true;
    }

    private void ExceptConditionsListBox_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        TryStartDrag<RuleCondition>(sender, e);
    }

    private async void ExceptConditionsListBox_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(RuleCondition)) || sender is not ListBox listBox)
        {
            return;
        }

        var targetCondition = GetItemUnderCursor<RuleCondition>(listBox, e.OriginalSource as DependencyObject);
        if (targetCondition is null)
        {
            return;
        }

        if (e.Data.GetData(typeof(RuleCondition)) is RuleCondition draggedCondition)
        {
            await _viewModel.MoveExceptConditionDropAsync(draggedCondition, targetCondition);
        }
    }

    private async void ExceptConditionsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        var condition = GetItemUnderCursor<RuleCondition>(listBox, e.OriginalSource as DependencyObject);
        if (condition is null)
        {
            return;
        }

        _viewModel.SelectedExceptCondition = condition;
        await _viewModel.EditExceptConditionAsync();
        e.Handled = true;
    }

    private void TryStartDrag<T>(object sender, MouseEventArgs e) where T : class
    {
        if (e.LeftButton != MouseButtonState.Pressed || sender is not ListBox listBox)
        {
            return;
        }

        var position = e.GetPosition(this);
        // A drag starts once either axis reaches its threshold. Example: with a 4-pixel minimum
        // each way, a press at (10,10) and a move to (12,13) returns early, while a move to
        // (15,10) starts a drag.
        if (Math.Abs(position.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var draggedItem = GetItemUnderCursor<T>(listBox, e.OriginalSource as DependencyObject);
        if (draggedItem is null)
        {
            return;
        }

        // The item itself is the payload, so the Drop handlers read it back by type; DoDragDrop
        // returns only after the drop completes or is cancelled.
        DragDrop.DoDragDrop(listBox, draggedItem, DragDropEffects.Move);
    }

    /// <summary>
    /// Maps the element that raised the event to its data item by finding its ListBoxItem container
    /// and converting it back through ItemContainerGenerator; it returns null when no container is
    /// found or the item is not a T.
    /// </summary>
    private static T? GetItemUnderCursor<T>(ListBox listBox, DependencyObject? source) where T : class
    {
        var container = FindAncestor<ListBoxItem>(source);
        return container is null ? null : listBox.ItemContainerGenerator.ItemFromContainer(container) as T;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // When the App says the window may not close, the close is cancelled and the window is
        // hidden so it can be shown again; otherwise closing goes ahead normally.
        if (System.Windows.Application.Current is App app && !app.CanWindowClose())
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }
}
