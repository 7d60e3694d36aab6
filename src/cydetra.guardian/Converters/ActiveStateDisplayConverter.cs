/*
 * Builds display text for a WPF multi-binding. The first value becomes the text, and unless the
 * second value is boolean true, a localized inactive suffix is added in parentheses. Blank text
 * gives an empty string, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using cydetra.guardian.Helpers;

namespace cydetra.guardian.Converters;

public sealed class ActiveStateDisplayConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var text = values.Length > 0
            ? values[0]?.ToString() ?? string.Empty
            : string.Empty;
        // Only a boxed true counts as active; false, null or a missing second value all give "text
        // (suffix)".
        var isActive = values.Length > 1 && values[1] is true;

        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return isActive
            ? text
            : $"{text} ({LocalizationHelper.GetString("Status_InactiveSuffix")})";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
