/*
 * A dialog view model that edits the settings of one rule action. The constructor builds a working
 * RuleAction in Result and loads its ConfigurationJson, a flat JSON object of string keys and
 * string values, into the observable fields. The Uses* and Supports* flags read Result.ActionType
 * each time they are read, so the view can show only the editors that apply to that type. Apply
 * then writes back only the keys that belong to the current type. Code that changes
 * Result.ActionType must call NotifyActionTypeChanged, and must call Apply before reading
 * Result.ConfigurationJson, or the edits are lost.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Helpers;
using cydetra.guardian.Models;

namespace cydetra.guardian.ViewModels;

public sealed partial class ActionDialogViewModel : ObservableObject
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
    public IReadOnlyList<LocalizedOption<RuleActionType>> ActionTypes { get; } = GuardianUiText.GetEnumOptions<RuleActionType>();
    
    /// <summary>
    /// The values zip, tar and tar.gz are the same three that ParseArchiveCreateFormat and
    /// TryDetectArchiveFormatFromPath return, so a loaded format always matches one of these
    /// options.
    /// </summary>
    public IReadOnlyList<ArchiveCreateFormatOption> ArchiveCreateFormats { get; } =
    [
        new("zip", ".zip"),
        new("tar", ".tar"),
        new("tar.gz", ".tar.gz")
    ];

    /// <summary>
    /// Each Value here is one of the four strings that ParseConflictMode can return, and "unique"
    /// is its fallback.
    /// </summary>
    public IReadOnlyList<LocalizedOption<string>> ConflictModes { get; } =
    [
        new() { Value = "unique", DisplayName = LocalizationHelper.GetString("ConflictMode_Unique"), IsEnabled = true },
        new() { Value = "skip", DisplayName = LocalizationHelper.GetString("ConflictMode_Skip"), IsEnabled = true },
        new() { Value = "overwrite", DisplayName = LocalizationHelper.GetString("ConflictMode_Overwrite"), IsEnabled = true },
        new() { Value = "fail", DisplayName = LocalizationHelper.GetString("ConflictMode_Fail"), IsEnabled = true }
    ];

    /// <summary>
    /// The values match the two results of ParseArchiveGroupingMode.
    /// </summary>
    public IReadOnlyList<LocalizedOption<string>> ArchiveGroupingModes { get; } =
    [
        new() { Value = "PerFile", DisplayName = LocalizationHelper.GetString("ArchiveGroupingMode_PerFile"), IsEnabled = true },
        new() { Value = "Shared", DisplayName = LocalizationHelper.GetString("ArchiveGroupingMode_Shared"), IsEnabled = true }
    ];

    /// <summary>
    /// These tokens are only listed for the user as a reference; nothing in this class replaces
    /// them in a pattern.
    /// </summary>
    public IReadOnlyList<TokenReferenceItem> AvailablePatternTokens { get; } =
    [
        new("{yyyy}", LocalizationHelper.GetString("TokenDescription_Year4")),
        new("{MM}", LocalizationHelper.GetString("TokenDescription_Month2")),
        new("{dd}", LocalizationHelper.GetString("TokenDescription_Day2")),
        new("{FileNameWithoutExtension}", LocalizationHelper.GetString("TokenDescription_FileNameWithoutExtension")),
        new("{Extension}", LocalizationHelper.GetString("TokenDescription_Extension"))
    ];

    [ObservableProperty]
    private string destinationPath = string.Empty;

    [ObservableProperty]
    private string renamePattern = string.Empty;

    [ObservableProperty]
    private string folderPattern = string.Empty;

    [ObservableProperty]
    private string zipNamePattern = string.Empty;

    /// <summary>
    /// The initial values of the three selectors match the fallbacks of their Parse* methods, so a
    /// blank configuration and an unrecognised value give the same selection.
    /// </summary>
    [ObservableProperty]
    private string selectedArchiveCreateFormat = "zip";

    [ObservableProperty]
    private string selectedConflictMode = "unique";

    [ObservableProperty]
    private string selectedArchiveGroupingMode = "PerFile";

    [ObservableProperty]
    private string notificationTitle = string.Empty;

    [ObservableProperty]
    private string notificationMessage = string.Empty;

    [ObservableProperty]
    private string logMessage = string.Empty;

    [ObservableProperty]
    private string backupDirectory = string.Empty;

    /// <summary>
    /// This sample script stays in place when the loaded configuration has no Script key, because
    /// ParseConfiguration falls back to the current value.
    /// </summary>
    [ObservableProperty]
    private string javaScriptCode = "function run(ctx) {\n    return { action: \"log\", message: ctx.fileName };\n}";

    /// <summary>
    /// Starts as true, and ParseConfiguration keeps it true unless the stored text is "false".
    /// </summary>
    [ObservableProperty]
    private bool includeRelativePath = true;

    /// <summary>
    /// Only Id, RuleDefinitionId, ActionType, ConfigurationJson and SortOrder are copied into a new
    /// RuleAction. Apply writes to that new object and never to the action that was passed in.
    /// </summary>
    public ActionDialogViewModel(RuleActionType defaultType, RuleAction? action = null)
    {
        Result = action is null
            ? new RuleAction
            {
                ActionType = defaultType
            }
            : new RuleAction
            {
                Id = action.Id,
                RuleDefinitionId = action.RuleDefinitionId,
                ActionType = action.ActionType,
                ConfigurationJson = action.ConfigurationJson,
                SortOrder = action.SortOrder
            };

        // This call has to follow the assignment of Result, because ParseConfiguration reads
        // Result.ActionType to choose the notification fallbacks and the archive path split.
        ParseConfiguration(Result.ConfigurationJson);
    }

    public RuleAction Result { get; }
    /// <summary>
    /// None of these flags raise change notifications by themselves; they are recomputed from
    /// Result.ActionType on each read.
    /// </summary>
    public bool UsesDestinationPath => Result.ActionType is RuleActionType.Copy or RuleActionType.Move or RuleActionType.CreateZip or RuleActionType.ExtractZip;
    public bool UsesDestinationPatternTokens => Result.ActionType is RuleActionType.CreateZip or RuleActionType.ExtractZip;
    public bool UsesArchiveCreateFormatSelector => Result.ActionType is RuleActionType.CreateZip;
    public bool UsesArchiveGroupingModeSelector => Result.ActionType is RuleActionType.CreateZip;
    /// <summary>
    /// CreateZip and ExtractZip are left out here, so Apply writes no ConflictMode for archive
    /// actions.
    /// </summary>
    public bool UsesConflictModeSelector => Result.ActionType is RuleActionType.Copy or RuleActionType.Move or RuleActionType.Rename or RuleActionType.SortIntoSubfolder;
    public bool UsesIncludeRelativePathToggle => Result.ActionType is RuleActionType.Copy or RuleActionType.Move
        or RuleActionType.SortIntoSubfolder or RuleActionType.CreateZip;
    public bool UsesRenamePattern => Result.ActionType == RuleActionType.Rename;
    public bool UsesFolderPattern => Result.ActionType == RuleActionType.SortIntoSubfolder;
    public bool UsesZipNamePattern => Result.ActionType == RuleActionType.CreateZip;
    public bool UsesArchivePipelineInstructions => Result.ActionType == RuleActionType.ZipWorkspacePipeline;
    public bool UsesNotificationEditor => Result.ActionType is RuleActionType.ShowNotification or RuleActionType.ShowToastNotification;
    public bool UsesLogMessage => Result.ActionType == RuleActionType.WriteLog;
    public bool UsesBackupDirectory => Result.ActionType == RuleActionType.ZipWorkspacePipeline;
    public bool UsesJavaScriptEditor => Result.ActionType == RuleActionType.RunJavaScript;
    public bool SupportsFolderBrowserForDestination => Result.ActionType is RuleActionType.Copy or RuleActionType.Move
        or RuleActionType.CreateZip or RuleActionType.ExtractZip;
    /// <summary>
    /// DestinationBrowseButtonText picks its resource key from this flag, so as written the button
    /// shows the "Btn_BrowseFolder" text.
    /// </summary>
    public bool SupportsFileSaveForDestination => false;
    /// <summary>
    /// Both texts look up a key chosen by the switch methods below, on every read.
    /// </summary>
    public string DestinationLabel => LocalizationHelper.GetString(GetDestinationLabelKey());
    public string DestinationHelpText => LocalizationHelper.GetString(GetDestinationHelpKey());
    public string DestinationBrowseButtonText => LocalizationHelper.GetString(
        SupportsFileSaveForDestination ? "Btn_BrowseFile" : "Btn_BrowseFolder");
    public string RenamePatternHelpText => LocalizationHelper.GetString("ActionHelp_RenamePattern");
    public string FolderPatternHelpText => LocalizationHelper.GetString("ActionHelp_FolderPattern");
    public string ZipNamePatternHelpText => LocalizationHelper.GetString("ActionHelp_ArchiveNamePattern");
    public string ArchiveCreateFormatLabelText => LocalizationHelper.GetString("Lbl_ArchiveFormat");
    public string ArchiveCreateFormatHelpText => LocalizationHelper.GetString("ActionHelp_ArchiveFormat");
    public string ConflictModeHelpText => LocalizationHelper.GetString("ActionHelp_ConflictMode");
    public string ArchiveGroupingModeHelpText => LocalizationHelper.GetString("ActionHelp_ArchiveGroupingMode");
    public string ExtractZipDestinationPatternHelpText => LocalizationHelper.GetString("ActionHelp_ExtractZipDestinationPattern");
    public string ArchivePipelineHelpText => LocalizationHelper.GetString("ActionHelp_ArchivePipeline");
    public string AvailableTokensLabel => LocalizationHelper.GetString("Lbl_AvailableTokens");
    public string PatternTokenHintText => LocalizationHelper.GetString("PatternTokenEditorHint");
    public string NotificationHelpText => LocalizationHelper.GetString("ActionHelp_NotificationKeys");
    public string LogMessageHelpText => LocalizationHelper.GetString("ActionHelp_LogMessage");
    public string BackupDirectoryHelpText => LocalizationHelper.GetString("ActionHelp_BackupDirectory");
    public string JavaScriptHelpText => LocalizationHelper.GetString("Lbl_JavaScriptHelp");
    public string IncludeRelativePathHelpText => LocalizationHelper.GetString("ActionHelp_IncludeRelativePath");

    /// <summary>
    /// Raises PropertyChanged for every computed property, including help texts that do not depend
    /// on the type. A new Uses* flag or text that is not added here will not refresh in bound views
    /// when the type changes.
    /// </summary>
    public void NotifyActionTypeChanged()
    {
        OnPropertyChanged(nameof(UsesDestinationPath));
        OnPropertyChanged(nameof(UsesDestinationPatternTokens));
        OnPropertyChanged(nameof(UsesArchiveCreateFormatSelector));
        OnPropertyChanged(nameof(UsesArchiveGroupingModeSelector));
        OnPropertyChanged(nameof(UsesConflictModeSelector));
        OnPropertyChanged(nameof(UsesIncludeRelativePathToggle));
        OnPropertyChanged(nameof(UsesRenamePattern));
        OnPropertyChanged(nameof(UsesFolderPattern));
        OnPropertyChanged(nameof(UsesZipNamePattern));
        OnPropertyChanged(nameof(UsesArchivePipelineInstructions));
        OnPropertyChanged(nameof(UsesNotificationEditor));
        OnPropertyChanged(nameof(UsesLogMessage));
        OnPropertyChanged(nameof(UsesBackupDirectory));
        OnPropertyChanged(nameof(UsesJavaScriptEditor));
        OnPropertyChanged(nameof(SupportsFolderBrowserForDestination));
        OnPropertyChanged(nameof(SupportsFileSaveForDestination));
        OnPropertyChanged(nameof(DestinationLabel));
        OnPropertyChanged(nameof(DestinationHelpText));
        OnPropertyChanged(nameof(DestinationBrowseButtonText));
        OnPropertyChanged(nameof(RenamePatternHelpText));
        OnPropertyChanged(nameof(FolderPatternHelpText));
        OnPropertyChanged(nameof(ZipNamePatternHelpText));
        OnPropertyChanged(nameof(ArchiveCreateFormatLabelText));
        OnPropertyChanged(nameof(ArchiveCreateFormatHelpText));
        OnPropertyChanged(nameof(ConflictModeHelpText));
        OnPropertyChanged(nameof(ArchiveGroupingModeHelpText));
        OnPropertyChanged(nameof(ExtractZipDestinationPatternHelpText));
        OnPropertyChanged(nameof(ArchivePipelineHelpText));
        OnPropertyChanged(nameof(AvailableTokensLabel));
        OnPropertyChanged(nameof(PatternTokenHintText));
        OnPropertyChanged(nameof(NotificationHelpText));
        OnPropertyChanged(nameof(LogMessageHelpText));
        OnPropertyChanged(nameof(BackupDirectoryHelpText));
        OnPropertyChanged(nameof(JavaScriptHelpText));
        OnPropertyChanged(nameof(IncludeRelativePathHelpText));
    }

    /// <summary>
    /// Rebuilds the whole configuration from scratch. Keys from the loaded JSON that the current
    /// type does not write are dropped, such as a DestinationPath left over after switching from
    /// Copy to Rename. For example, Copy with destination "D:\x", conflict "skip" and the toggle
    /// off gives {"DestinationPath":"D:\\x","ConflictMode":"skip","IncludeRelativePath":"false"}.
    /// </summary>
    public void Apply()
    {
        // Keys are compared without regard to case, which keeps one entry per key whatever casing
        // is used. The JSON keeps the casing written below.
        var config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Text fields that are blank are left out entirely, not stored as empty strings, and
        // ParseConfiguration then reads them back as empty.
        if (UsesDestinationPath && !string.IsNullOrWhiteSpace(DestinationPath))
        {
            config["DestinationPath"] = DestinationPath;
        }

        if (UsesRenamePattern && !string.IsNullOrWhiteSpace(RenamePattern))
        {
            config["RenamePattern"] = RenamePattern;
        }

        if (UsesFolderPattern && !string.IsNullOrWhiteSpace(FolderPattern))
        {
            config["FolderPattern"] = FolderPattern;
        }

        if (UsesZipNamePattern && !string.IsNullOrWhiteSpace(ZipNamePattern))
        {
            // The field is stored under ArchiveNamePattern. ParseConfiguration reads that key
            // first and also accepts a ZipNamePattern key.
            config["ArchiveNamePattern"] = ZipNamePattern;
        }

        // The conflict and grouping modes are written whenever they apply, even when they hold the
        // default value.
        if (UsesConflictModeSelector)
        {
            config["ConflictMode"] = SelectedConflictMode;
        }

        if (UsesArchiveGroupingModeSelector)
        {
            config["ArchiveGroupingMode"] = SelectedArchiveGroupingMode;
        }

        if (UsesArchiveCreateFormatSelector && !string.IsNullOrWhiteSpace(SelectedArchiveCreateFormat))
        {
            config["ArchiveFormat"] = SelectedArchiveCreateFormat;
        }

        if (UsesIncludeRelativePathToggle)
        {
            // Stored as the strings "true" or "false", not as a JSON boolean, because the
            // dictionary holds strings only.
            config["IncludeRelativePath"] = IncludeRelativePath ? "true" : "false";
        }

        if (UsesNotificationEditor)
        {
            // Blank fields are filled with localized default text, so the resolved text is saved
            // and not the TitleKey or MessageKey that loading may have used.
            config["Title"] = string.IsNullOrWhiteSpace(NotificationTitle) ? LocalizationHelper.GetString("Notification_Title") : NotificationTitle;
            config["Message"] = string.IsNullOrWhiteSpace(NotificationMessage) ? LocalizationHelper.GetString("Notification_Generic") : NotificationMessage;
        }

        // This shares the Message key with the notification editor. No action type sets both
        // UsesNotificationEditor and UsesLogMessage, so one never overwrites the other.
        if (UsesLogMessage && !string.IsNullOrWhiteSpace(LogMessage))
        {
            config["Message"] = LogMessage;
        }

        if (UsesBackupDirectory && !string.IsNullOrWhiteSpace(BackupDirectory))
        {
            config["BackupDirectory"] = BackupDirectory;
        }

        if (UsesJavaScriptEditor)
        {
            // For RunJavaScript a Script key is always written; blank code is replaced by a stub
            // that returns null.
            config["Script"] = string.IsNullOrWhiteSpace(JavaScriptCode)
                ? "function run(ctx) { return null; }"
                : JavaScriptCode;
        }

        Result.ConfigurationJson = JsonSerializer.Serialize(config, JsonOptions);
    }

    /// <summary>
    /// Reads every known key whatever the action type, so fields that are hidden for this type
    /// still hold values. A blank payload returns at once and leaves the field initializers in
    /// place.
    /// </summary>
    private void ParseConfiguration(string? configurationJson)
    {
        if (string.IsNullOrWhiteSpace(configurationJson))
        {
            return;
        }

        try
        {
            // JSON whose value is not an object of string values, such as a number or boolean
            // value, makes this call throw before any field is set, so the catch keeps every
            // default. A JSON null becomes an empty dictionary. Unlike the dictionary in Apply,
            // the lookups here are case-sensitive.
            var config = JsonSerializer.Deserialize<Dictionary<string, string>>(configurationJson) ?? [];
            DestinationPath = config.GetValueOrDefault("DestinationPath") ?? string.Empty;
            RenamePattern = config.GetValueOrDefault("RenamePattern") ?? string.Empty;
            FolderPattern = config.GetValueOrDefault("FolderPattern") ?? string.Empty;
            ZipNamePattern = config.GetValueOrDefault("ArchiveNamePattern")
                ?? config.GetValueOrDefault("ZipNamePattern")
                ?? string.Empty;
            SelectedArchiveCreateFormat = ParseArchiveCreateFormat(config.GetValueOrDefault("ArchiveFormat"));
            SelectedConflictMode = ParseConflictMode(config.GetValueOrDefault("ConflictMode"));
            // When no grouping is stored, the mode is inferred from the name pattern: a non-blank
            // pattern gives "Shared", otherwise "PerFile".
            SelectedArchiveGroupingMode = ParseArchiveGroupingMode(
                config.GetValueOrDefault("ArchiveGroupingMode"),
                ZipNamePattern);
            // The title uses the explicit Title first, then a localized TitleKey, then the default
            // resource key.
            NotificationTitle = config.GetValueOrDefault("Title")
                ?? LocalizationHelper.GetString(config.GetValueOrDefault("TitleKey") ?? "Notification_Title");
            // For types other than notifications, a missing Message stays empty. The block below
            // replaces it for notification types, where a stored MessageKey or the generic default
            // is used instead.
            NotificationMessage = config.GetValueOrDefault("Message") ?? string.Empty;
            if (Result.ActionType is RuleActionType.ShowNotification or RuleActionType.ShowToastNotification)
            {
                NotificationMessage = config.GetValueOrDefault("Message")
                    ?? LocalizationHelper.GetString(config.GetValueOrDefault("MessageKey") ?? "Notification_Generic");
            }

            // The log editor reads the same Message key as the notification editor.
            LogMessage = config.GetValueOrDefault("Message") ?? string.Empty;
            BackupDirectory = config.GetValueOrDefault("BackupDirectory") ?? string.Empty;
            JavaScriptCode = config.GetValueOrDefault("Script") ?? JavaScriptCode;
            // A missing key or any text other than "false" in any casing gives true. For example,
            // "FALSE" gives false and "no" gives true.
            IncludeRelativePath = !string.Equals(config.GetValueOrDefault("IncludeRelativePath"), "false", StringComparison.OrdinalIgnoreCase);

            // Older settings may keep the whole archive path, name and extension included, in
            // DestinationPath with no name pattern. That is split here into folder, name and
            // format, so "C:\out\report.tar.gz" gives folder "C:\out", pattern "report" and format
            // "tar.gz". It runs after the other fields are set because it overwrites
            // DestinationPath, ZipNamePattern and SelectedArchiveCreateFormat, and then decides the
            // grouping again from the extracted name pattern.
            if (Result.ActionType == RuleActionType.CreateZip
                && string.IsNullOrWhiteSpace(ZipNamePattern)
                && TryDetectArchiveFormatFromPath(DestinationPath, out var detectedFormat))
            {
                // GetFullPath can throw on a malformed path. The catch then swallows it, and the
                // fields assigned above keep their parsed values without the split.
                var fullPath = System.IO.Path.GetFullPath(DestinationPath);
                DestinationPath = System.IO.Path.GetDirectoryName(fullPath) ?? string.Empty;
                ZipNamePattern = StripArchiveExtension(System.IO.Path.GetFileName(fullPath), detectedFormat);
                SelectedArchiveCreateFormat = detectedFormat;
                SelectedArchiveGroupingMode = ParseArchiveGroupingMode(config.GetValueOrDefault("ArchiveGroupingMode"), ZipNamePattern);
            }
        }
        catch
        {
            // Keep defaults if the payload cannot be parsed.
        }
    }

    /// <summary>
    /// Action types without their own label fall back to the generic destination label.
    /// </summary>
    private string GetDestinationLabelKey()
        => Result.ActionType switch
        {
            RuleActionType.Copy => "ActionDestinationLabel_Copy",
            RuleActionType.Move => "ActionDestinationLabel_Move",
            RuleActionType.CreateZip => "ActionDestinationLabel_CreateZip",
            RuleActionType.ExtractZip => "ActionDestinationLabel_ExtractZip",
            _ => "Lbl_DestinationPath"
        };

    private string GetDestinationHelpKey()
        => Result.ActionType switch
        {
            RuleActionType.Copy => "ActionDestinationHelp_Copy",
            RuleActionType.Move => "ActionDestinationHelp_Move",
            RuleActionType.CreateZip => "ActionDestinationHelp_CreateZip",
            RuleActionType.ExtractZip => "ActionDestinationHelp_ExtractZip",
            _ => "ActionDestinationHelp_Default"
        };

    /// <summary>
    /// Matching ignores case and the result is in lowercase, so "TAR.GZ" gives "tar.gz". Null or
    /// any other text gives "zip".
    /// </summary>
    private static string ParseArchiveCreateFormat(string? rawValue)
    {
        if (string.Equals(rawValue, "tar", StringComparison.OrdinalIgnoreCase))
        {
            return "tar";
        }

        if (string.Equals(rawValue, "tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            return "tar.gz";
        }

        return "zip";
    }

    /// <summary>
    /// A null rawValue stays null after the null-conditional call and reaches the fallback,
    /// "unique". "Skip" gives "skip".
    /// </summary>
    private static string ParseConflictMode(string? rawValue)
        => rawValue?.ToLowerInvariant() switch
        {
            "skip" => "skip",
            "overwrite" => "overwrite",
            "fail" => "fail",
            _ => "unique"
        };

    /// <summary>
    /// An explicit value wins regardless of casing, so "shared" gives "Shared". With no recognised
    /// value, the pattern "report" gives "Shared" and a blank pattern gives "PerFile".
    /// </summary>
    private static string ParseArchiveGroupingMode(string? rawValue, string? archiveNamePattern)
    {
        if (string.Equals(rawValue, "Shared", StringComparison.OrdinalIgnoreCase))
        {
            return "Shared";
        }

        if (string.Equals(rawValue, "PerFile", StringComparison.OrdinalIgnoreCase))
        {
            return "PerFile";
        }

        return !string.IsNullOrWhiteSpace(archiveNamePattern)
            ? "Shared"
            : "PerFile";
    }

    /// <summary>
    /// Only the three suffixes .tar.gz, .tar and .zip are recognised, in any casing. On false,
    /// format is still set to "zip", so the out value is always assigned.
    /// </summary>
    private static bool TryDetectArchiveFormatFromPath(string? path, out string format)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            format = "zip";
            return false;
        }

        if (path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            format = "tar.gz";
            return true;
        }

        if (path.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
        {
            format = "tar";
            return true;
        }

        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            format = "zip";
            return true;
        }

        format = "zip";
        return false;
    }

    /// <summary>
    /// The slice lengths are the lengths of ".tar.gz" (7) and of ".tar" and ".zip" (4), so
    /// "Report.TAR.GZ" gives "Report". If the name does not end with the suffix of the given
    /// format, only the last extension is removed.
    /// </summary>
    private static string StripArchiveExtension(string fileName, string format)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        return format switch
        {
            "tar.gz" when fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) => fileName[..^7],
            "tar" when fileName.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) => fileName[..^4],
            "zip" when fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) => fileName[..^4],
            _ => System.IO.Path.GetFileNameWithoutExtension(fileName)
        };
    }
}
