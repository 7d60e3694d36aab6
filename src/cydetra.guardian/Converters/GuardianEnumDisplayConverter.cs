/*
 * Turns domain enum values into localized display text for WPF bindings, passing each known enum
 * type to the matching GuardianUiText.GetEnumText overload. Values of any other type fall back to
 * ToString, and null becomes an empty string. ConvertBack returns Binding.DoNothing, so a two-way
 * binding leaves its source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;

namespace cydetra.guardian.Converters;

public sealed class GuardianEnumDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Each arm matches on the runtime type of the boxed value, so an enum that is not listed
        // shows its raw name.
        return value switch
        {
            TriggerType triggerType => GuardianUiText.GetEnumText(triggerType),
            MonitoringMode monitoringMode => GuardianUiText.GetEnumText(monitoringMode),
            FolderSourceKind folderSourceKind => GuardianUiText.GetEnumText(folderSourceKind),
            ConditionType conditionType => GuardianUiText.GetEnumText(conditionType),
            ConditionOperator conditionOperator => GuardianUiText.GetEnumText(conditionOperator),
            FileSystemItemKind fileSystemItemKind => GuardianUiText.GetEnumText(fileSystemItemKind),
            RuleActionType actionType => GuardianUiText.GetEnumText(actionType),
            _ => value?.ToString() ?? string.Empty
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
