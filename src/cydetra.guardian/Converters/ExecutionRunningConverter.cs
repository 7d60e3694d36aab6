/*
 * Decides whether a running-execution indicator is shown for a folder or a rule by asking
 * MainWindowViewModel. The last bound value picks the mode. "Folder" expects the item id and then
 * the view model; any other mode expects the item id, the folder id and the view model. Any value
 * of the wrong type, or fewer than four values, collapses the indicator.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using cydetra.guardian.ViewModels;

namespace cydetra.guardian.Converters;

public sealed class ExecutionRunningConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 4 || values[0] is not Guid itemId)
        {
            return Visibility.Collapsed;
        }

        // The mode is read from the last element, so a folder binding also needs four values even
        // though only the first two are used.
        if (string.Equals(values[values.Length - 1] as string, "Folder", StringComparison.Ordinal))
        {
            var viewModel = values[1] as MainWindowViewModel;
            return viewModel is not null && viewModel.IsFolderExecutionRunning(itemId) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (values[1] is not Guid folderId)
        {
            return Visibility.Collapsed;
        }

        var ruleViewModel = values[2] as MainWindowViewModel;
        var isRunning = ruleViewModel is not null && ruleViewModel.IsRuleExecutionRunning(folderId, itemId);
        return isRunning ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
