using System;
using System.Globalization;
using System.Windows.Data;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Helpers;

namespace cydetra.guardian.Converters;

/// <summary>
/// Shows a condition or an action of the main window's lists as its one-line summary.
/// </summary>
public sealed class RuleItemTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            RuleCondition condition => GuardianUiText.DescribeCondition(condition),
            RuleAction action => GuardianUiText.DescribeAction(action),
            _ => value?.ToString() ?? string.Empty
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
