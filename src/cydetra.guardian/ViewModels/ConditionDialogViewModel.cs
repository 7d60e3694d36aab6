/*
 * Backs a dialog that edits one rule condition by working on a copy held in Result, so the
 * condition passed in is not changed. The editor properties push each change straight into Result
 * through their change handlers, while the visibility flags, labels and operator list are derived
 * from Result's condition type and operator. Result raises no change events of its own, so the
 * caller has to call NotifyConditionTypeChanged or NotifyOperatorChanged after changing Result's
 * type or operator, and call Apply before reading Result. ArchiveFormatSelectionItem is one
 * checkbox row in the archive format list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Models;

namespace cydetra.guardian.ViewModels;

public sealed partial class ConditionDialogViewModel : ObservableObject
{
    /// <summary>
    /// Operators offered for each condition type. Order matters, because RebuildOperators falls
    /// back to the first entry when the current operator is not listed: switching a FileSize
    /// condition that uses Contains gives LessThan. A type missing from the table is offered Equals
    /// only.
    /// </summary>
    private static readonly Dictionary<ConditionType, ConditionOperator[]> SupportedOperators = new()
    {
        [ConditionType.FileName] = [ConditionOperator.Contains, ConditionOperator.StartsWith, ConditionOperator.EndsWith, ConditionOperator.Regex, ConditionOperator.Equals, ConditionOperator.NotEquals],
        [ConditionType.Path] = [ConditionOperator.Contains, ConditionOperator.StartsWith, ConditionOperator.EndsWith, ConditionOperator.Regex, ConditionOperator.Equals, ConditionOperator.NotEquals],
        [ConditionType.Extension] = [ConditionOperator.Equals, ConditionOperator.NotEquals, ConditionOperator.Regex],
        [ConditionType.ItemKind] = [ConditionOperator.Equals, ConditionOperator.NotEquals],
        [ConditionType.FileSize] = [ConditionOperator.LessThan, ConditionOperator.GreaterThan, ConditionOperator.Equals, ConditionOperator.Between],
        [ConditionType.Age] = [ConditionOperator.LessThan, ConditionOperator.GreaterThan, ConditionOperator.Equals, ConditionOperator.Between],
        [ConditionType.LastWriteTime] = [ConditionOperator.LessThan, ConditionOperator.GreaterThan, ConditionOperator.Equals, ConditionOperator.Between],
        [ConditionType.CreationTime] = [ConditionOperator.LessThan, ConditionOperator.GreaterThan, ConditionOperator.Equals, ConditionOperator.Between],
        [ConditionType.ArchiveType] = [ConditionOperator.IsTrue, ConditionOperator.IsFalse],
        [ConditionType.Attributes] = [ConditionOperator.IsTrue, ConditionOperator.IsFalse],
        [ConditionType.TextContent] = [ConditionOperator.Contains, ConditionOperator.StartsWith, ConditionOperator.EndsWith, ConditionOperator.Regex, ConditionOperator.Equals, ConditionOperator.NotEquals]
    };

    /// <summary>
    /// Free-text editor for the main value. Its change handler writes every edit into Result.Value,
    /// which the item kind and attribute handlers also write, so Result.Value holds whichever
    /// editor changed last until Apply picks the right one.
    /// </summary>
    [ObservableProperty]
    private string conditionValue = string.Empty;

    /// <summary>
    /// Second bound, used when the operator is Between; its handler mirrors edits into
    /// Result.SecondaryValue.
    /// </summary>
    [ObservableProperty]
    private string secondaryConditionValue = string.Empty;

    [ObservableProperty]
    private bool ignoreCase = true;

    /// <summary>
    /// Picker value for ItemKind conditions; its handler stores the enum name in Result.Value.
    /// </summary>
    [ObservableProperty]
    private FileSystemItemKind selectedItemKind = FileSystemItemKind.File;

    /// <summary>
    /// Picker value for Attributes conditions; "ReadOnly" matches the first entry of
    /// AttributeNames.
    /// </summary>
    [ObservableProperty]
    private string selectedAttributeName = "ReadOnly";

    /// <summary>
    /// With no condition, starts a new one as FileName with Contains; otherwise copies each field
    /// into a new RuleCondition.
    /// </summary>
    public ConditionDialogViewModel(RuleCondition? condition = null)
    {
        Result = condition is null
            ? new RuleCondition
            {
                ConditionType = ConditionType.FileName,
                Operator = ConditionOperator.Contains
            }
            : new RuleCondition
            {
                Id = condition.Id,
                RuleConditionGroupId = condition.RuleConditionGroupId,
                ConditionType = condition.ConditionType,
                Operator = condition.Operator,
                Value = condition.Value,
                SecondaryValue = condition.SecondaryValue,
                IgnoreCase = condition.IgnoreCase,
                SortOrder = condition.SortOrder
            };

        // Each assignment below goes through a generated setter, which runs its change handler
        // only when the value actually changes, so Result may be written again during
        // construction.
        ConditionValue = Result.Value ?? string.Empty;
        SecondaryConditionValue = Result.SecondaryValue ?? string.Empty;
        IgnoreCase = Result.IgnoreCase;
        // Parsing ignores case, and any value that does not parse falls back to File.
        SelectedItemKind = Enum.TryParse(Result.Value, true, out FileSystemItemKind itemKind)
            ? itemKind
            : FileSystemItemKind.File;
        // Seeded even when the type is not Attributes, so this may hold unrelated text such as a
        // file name; only Apply and the change handler decide whether it is written back.
        SelectedAttributeName = string.IsNullOrWhiteSpace(Result.Value)
            ? "ReadOnly"
            : Result.Value;

        // Ticks the formats whose keys are stored in Result.SecondaryValue.
        RebuildArchiveFormatSelection();
        // Fills Operators and may replace Result.Operator when the stored one is not offered for
        // this type.
        RebuildOperators();
    }

    public IReadOnlyList<LocalizedOption<ConditionType>> ConditionTypes { get; } = GuardianUiText.GetEnumOptions<ConditionType>();

    public ObservableCollection<LocalizedOption<ConditionOperator>> Operators { get; } = [];

    public ObservableCollection<ArchiveFormatSelectionItem> AvailableArchiveFormats { get; } = [];

    public IReadOnlyList<LocalizedOption<FileSystemItemKind>> ItemKinds { get; } = GuardianUiText.GetEnumOptions<FileSystemItemKind>();

    public IReadOnlyList<string> AttributeNames { get; } = ["ReadOnly", "Hidden"];

    /// <summary>
    /// Working copy that the dialog edits and hands back to the caller.
    /// </summary>
    public RuleCondition Result { get; }

    public bool UsesItemKindSelector => Result.ConditionType == ConditionType.ItemKind;

    public bool UsesAttributeSelector => Result.ConditionType == ConditionType.Attributes;

    /// <summary>
    /// True for ArchiveType and Attributes, whose table entries are only IsTrue and
    /// IsFalse.
    /// </summary>
    public bool UsesBooleanOperatorOnly => Result.ConditionType is ConditionType.ArchiveType or ConditionType.Attributes;

    /// <summary>
    /// IsFalse shows no format list; Apply clears SecondaryValue in that case.
    /// </summary>
    public bool UsesArchiveFormatSelection => Result.ConditionType == ConditionType.ArchiveType
        && Result.Operator == ConditionOperator.IsTrue;

    /// <summary>
    /// Depends only on the operator; the table offers Between only for FileSize, Age, LastWriteTime
    /// and CreationTime.
    /// </summary>
    public bool UsesSecondaryValue => Result.Operator == ConditionOperator.Between;

    public bool UsesIgnoreCase => Result.ConditionType is ConditionType.FileName or ConditionType.Path or ConditionType.Extension or ConditionType.TextContent;

    public bool UsesBrowseValueButton => Result.ConditionType == ConditionType.Path;

    public bool UsesMultilineValueEditor => Result.ConditionType == ConditionType.TextContent;

    /// <summary>
    /// These four texts are looked up on each read, but bound views refresh them only when
    /// NotifyConditionTypeChanged or NotifyOperatorChanged raises their names.
    /// </summary>
    public string ValueLabel => LocalizationHelper.GetString(GetValueLabelKey());

    public string ValueHelpText => LocalizationHelper.GetString(GetValueHelpKey());

    public string SecondaryValueLabel => LocalizationHelper.GetString(GetSecondaryValueLabelKey());

    public string SecondaryValueHelpText => LocalizationHelper.GetString(GetSecondaryValueHelpKey());

    public string BrowseValueButtonText => LocalizationHelper.GetString("Btn_BrowseFolder");

    public string ArchiveFormatsLabel => LocalizationHelper.GetString("Lbl_ArchiveFormats");

    public string ArchiveFormatsHelpText => LocalizationHelper.GetString("ConditionArchiveFormatsHelp");

    /// <summary>
    /// Call after Result.ConditionType has been changed, so the operator list and every flag and
    /// label that depends on the type are rebuilt and announced.
    /// </summary>
    public void NotifyConditionTypeChanged()
    {
        RebuildOperators();

        // Rebuilding empties the operator list, which clears the combo's selection; Result raises
        // no change events, so its bindings are refreshed to show the (possibly reset) operator.
        OnPropertyChanged(nameof(Result));
        OnPropertyChanged(nameof(UsesItemKindSelector));
        OnPropertyChanged(nameof(UsesAttributeSelector));
        OnPropertyChanged(nameof(UsesBooleanOperatorOnly));
        OnPropertyChanged(nameof(UsesArchiveFormatSelection));
        OnPropertyChanged(nameof(UsesSecondaryValue));
        OnPropertyChanged(nameof(UsesIgnoreCase));
        OnPropertyChanged(nameof(UsesBrowseValueButton));
        OnPropertyChanged(nameof(UsesMultilineValueEditor));
        OnPropertyChanged(nameof(ValueLabel));
        OnPropertyChanged(nameof(ValueHelpText));
        OnPropertyChanged(nameof(SecondaryValueLabel));
        OnPropertyChanged(nameof(SecondaryValueHelpText));
    }

    /// <summary>
    /// Clears every editor back to its default for a fresh condition type. Setting the item kind
    /// and attribute properties can write "File" or "ReadOnly" into Result.Value through their
    /// handlers, and a handler does not run when the value is unchanged, so the last two lines set
    /// Result directly.
    /// </summary>
    public void ResetEditorsForConditionType()
    {
        ConditionValue = string.Empty;
        SecondaryConditionValue = string.Empty;
        IgnoreCase = true;
        SelectedItemKind = FileSystemItemKind.File;
        SelectedAttributeName = "ReadOnly";

        // Archive ticks live only on the rows until Apply serializes them, so clearing the rows is
        // enough.
        foreach (ArchiveFormatSelectionItem archiveFormat in AvailableArchiveFormats)
        {
            archiveFormat.IsSelected = false;
        }

        Result.Value = string.Empty;
        Result.SecondaryValue = null;
    }

    /// <summary>
    /// Call after Result.Operator has been changed; only flags and labels that depend on the
    /// operator are announced.
    /// </summary>
    public void NotifyOperatorChanged()
    {
        OnPropertyChanged(nameof(UsesSecondaryValue));
        OnPropertyChanged(nameof(UsesBooleanOperatorOnly));
        OnPropertyChanged(nameof(UsesArchiveFormatSelection));
        OnPropertyChanged(nameof(SecondaryValueLabel));
        OnPropertyChanged(nameof(SecondaryValueHelpText));
    }

    /// <summary>
    /// Writes the editors into Result in their final form. The value comes from the editor that
    /// matches the type: for ItemKind it is the enum name, for Attributes "ReadOnly" or "Hidden",
    /// and otherwise the free text.
    /// </summary>
    public void Apply()
    {
        Result.IgnoreCase = IgnoreCase;
        Result.Value = UsesItemKindSelector
            ? SelectedItemKind.ToString()
            : UsesAttributeSelector
                ? SelectedAttributeName
                : ConditionValue;
        // Between takes priority: its second bound goes into SecondaryValue, otherwise
        // SecondaryValue carries the archive key list for IsTrue on ArchiveType, and every
        // other combination clears it.
        if (UsesSecondaryValue)
        {
            Result.SecondaryValue = SecondaryConditionValue;
        }
        else if (UsesArchiveFormatSelection)
        {
            // Collects the keys of ticked rows; when nothing is ticked, the serialized text is
            // blank and SecondaryValue is stored as null.
            string serializedSelection = ArchiveFormatCatalog.SerializeSelection(AvailableArchiveFormats
                .Where(archive => archive.IsSelected)
                .Select(archive => archive.Key));
            Result.SecondaryValue = string.IsNullOrWhiteSpace(serializedSelection) ? null : serializedSelection;
        }
        else
        {
            Result.SecondaryValue = null;
        }
    }

    /// <summary>
    /// The five handlers below keep Result in step with the editors as the user types, not only
    /// when Apply runs.
    /// </summary>
    partial void OnConditionValueChanged(string value)
    {
        Result.Value = value;
    }

    partial void OnSecondaryConditionValueChanged(string value)
    {
        Result.SecondaryValue = value;
    }

    partial void OnIgnoreCaseChanged(bool value)
    {
        Result.IgnoreCase = value;
    }

    partial void OnSelectedItemKindChanged(FileSystemItemKind value)
    {
        Result.Value = value.ToString();
    }

    partial void OnSelectedAttributeNameChanged(string value)
    {
        Result.Value = value;
    }

    /// <summary>
    /// Builds one row per supported format, in catalog order, and ticks a row when its key is in
    /// the set parsed from Result.SecondaryValue.
    /// </summary>
    private void RebuildArchiveFormatSelection()
    {
        HashSet<string> selectedKeys = ArchiveFormatCatalog.ParseSelection(Result.SecondaryValue);

        AvailableArchiveFormats.Clear();
        foreach (ArchiveFormatDescriptor archive in ArchiveFormatCatalog.SupportedFormats)
        {
            AvailableArchiveFormats.Add(new ArchiveFormatSelectionItem
            {
                Key = archive.Key,
                DisplayLabel = archive.DisplayLabel,
                IsSelected = selectedKeys.Contains(archive.Key)
            });
        }
    }

    /// <summary>
    /// Replaces the contents of Operators instead of swapping the collection, so bindings to the
    /// collection stay in place.
    /// </summary>
    private void RebuildOperators()
    {
        ConditionOperator[] supportedOperators = SupportedOperators.GetValueOrDefault(Result.ConditionType, [ConditionOperator.Equals]);

        Operators.Clear();
        foreach (ConditionOperator conditionOperator in supportedOperators)
        {
            Operators.Add(new LocalizedOption<ConditionOperator>
            {
                Value = conditionOperator,
                DisplayName = GuardianUiText.GetEnumText(conditionOperator),
                IsEnabled = true
            });
        }

        // Keeps Result.Operator valid for the type: for example, IsTrue on ArchiveType becomes
        // Equals when the type switches to ItemKind.
        if (!supportedOperators.Contains(Result.Operator))
        {
            Result.Operator = supportedOperators[0];
        }
    }

    /// <summary>
    /// Picks a resource key for the value label; types without their own entry, such as ItemKind,
    /// ArchiveType and Attributes, get the generic label.
    /// </summary>
    private string GetValueLabelKey()
    {
        return Result.ConditionType switch
        {
            ConditionType.FileName => "ConditionValueLabel_FileName",
            ConditionType.Path => "ConditionValueLabel_Path",
            ConditionType.Extension => "ConditionValueLabel_Extension",
            ConditionType.FileSize => "ConditionValueLabel_FileSize",
            ConditionType.Age => "ConditionValueLabel_Age",
            ConditionType.LastWriteTime => "ConditionValueLabel_LastWriteTime",
            ConditionType.CreationTime => "ConditionValueLabel_CreationTime",
            ConditionType.TextContent => "ConditionValueLabel_TextContent",
            _ => "Lbl_Value"
        };
    }

    /// <summary>
    /// Same mapping as the label keys, but for help text, with a default key for the remaining
    /// types.
    /// </summary>
    private string GetValueHelpKey()
    {
        return Result.ConditionType switch
        {
            ConditionType.FileName => "ConditionValueHelp_FileName",
            ConditionType.Path => "ConditionValueHelp_Path",
            ConditionType.Extension => "ConditionValueHelp_Extension",
            ConditionType.FileSize => "ConditionValueHelp_FileSize",
            ConditionType.Age => "ConditionValueHelp_Age",
            ConditionType.LastWriteTime => "ConditionValueHelp_LastWriteTime",
            ConditionType.CreationTime => "ConditionValueHelp_CreationTime",
            ConditionType.TextContent => "ConditionValueHelp_TextContent",
            _ => "ConditionValueHelp_Default"
        };
    }

    /// <summary>
    /// Only the four types whose table entries include Between have their own second-bound label;
    /// every other type gets the generic one.
    /// </summary>
    private string GetSecondaryValueLabelKey()
    {
        return Result.ConditionType switch
        {
            ConditionType.FileSize => "ConditionSecondaryLabel_FileSize",
            ConditionType.Age => "ConditionSecondaryLabel_Age",
            ConditionType.LastWriteTime => "ConditionSecondaryLabel_LastWriteTime",
            ConditionType.CreationTime => "ConditionSecondaryLabel_CreationTime",
            _ => "Lbl_SecondaryValue"
        };
    }

    /// <summary>
    /// Help text for the second bound, following the same mapping as its label.
    /// </summary>
    private string GetSecondaryValueHelpKey()
    {
        return Result.ConditionType switch
        {
            ConditionType.FileSize => "ConditionSecondaryHelp_FileSize",
            ConditionType.Age => "ConditionSecondaryHelp_Age",
            ConditionType.LastWriteTime => "ConditionSecondaryHelp_LastWriteTime",
            ConditionType.CreationTime => "ConditionSecondaryHelp_CreationTime",
            _ => "ConditionSecondaryHelp_Default"
        };
    }
}

public sealed partial class ArchiveFormatSelectionItem : ObservableObject
{
    /// <summary>
    /// Format key, written into the serialized selection by Apply and matched against the parsed
    /// selection when the rows are built.
    /// </summary>
    [ObservableProperty]
    private string key = string.Empty;

    [ObservableProperty]
    private string displayLabel = string.Empty;

    /// <summary>
    /// Checkbox state, read by Apply and cleared by ResetEditorsForConditionType.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
