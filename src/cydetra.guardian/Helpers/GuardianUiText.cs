/*
 * Turns domain enums, rule conditions and rule actions into localized UI text by building a
 * resource key and looking it up through LocalizationHelper. Enum labels use keys of the form
 * TypeName_Value, and the mode and source helpers are single lookups with a fixed key prefix.
 * Condition and action summaries join their parts with " | " and drop any part whose value is
 * blank. Action summaries read the action's configuration JSON as a flat string map, so missing or
 * unreadable configuration shrinks the summary to the localized action type alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Models;

namespace cydetra.guardian.Helpers
{
    public static class GuardianUiText
    {
        /// <summary>
        /// Builds one enabled option per value, in the order given, and returns a materialized list
        /// so the labels are looked up once.
        /// </summary>
        public static IReadOnlyList<LocalizedOption<TEnum>> GetEnumOptions<TEnum>(IEnumerable<TEnum>? values = null)
            where TEnum : struct, Enum
        {
            // A null argument means every declared value of the enum; an empty sequence yields an
            // empty list.
            IEnumerable<TEnum> source = values ?? Enum.GetValues<TEnum>();
            return source
                .Select(value => new LocalizedOption<TEnum>
                {
                    Value = value,
                    DisplayName = GetEnumText(value),
                    IsEnabled = true
                })
                .ToList();
        }

        public static string GetEnumText<TEnum>(TEnum value)
            where TEnum : struct, Enum
        {
            // The key is the enum type name and the value's name, so MonitoringMode.Watcher looks
            // up "MonitoringMode_Watcher"; a missing resource shows that key itself.
            return LocalizationHelper.GetString($"{typeof(TEnum).Name}_{value}");
        }

        public static string DescribeCondition(RuleCondition? condition)
        {
            if (condition == null)
            {
                // A missing condition gives an empty summary rather than a partial one.
                return string.Empty;
            }

            var conditionType = GetEnumText(condition.ConditionType);
            var @operator = GetEnumText(condition.Operator);
            // ItemKind values that parse as a FileSystemItemKind, ignoring case, are shown
            // localized; anything else is shown raw.
            var value = condition.ConditionType == ConditionType.ItemKind &&
                        Enum.TryParse<FileSystemItemKind>(condition.Value, true, out var itemKind)
                            ? GetEnumText(itemKind)
                            : condition.Value ?? string.Empty;

            // An archive type IsTrue condition (the condition dialog's format selection) lists its
            // selected catalog formats; if none parse, it falls through to the generic summary.
            if (condition.ConditionType == ConditionType.ArchiveType
                && condition.Operator == ConditionOperator.IsTrue)
            {
                // Keys that are absent from the catalog are still listed, shown as a dot followed
                // by the key.
                var catalogKeys = ArchiveFormatCatalog.ParseSelection(condition.SecondaryValue);
                var labels = catalogKeys
                    .Select(key => ArchiveFormatCatalog.ByKey.TryGetValue(key, out var entry) ? entry.DisplayLabel : "." + key)
                    .ToList();
                if (labels.Count > 0)
                {
                    return $"{conditionType} | {@operator} | {string.Join(", ", labels)}";
                }
            }

            // Between conditions show both values, e.g. "Type | Op | a - b", but only when the
            // second value is not blank.
            if (condition.Operator == ConditionOperator.Between &&
                !string.IsNullOrWhiteSpace(condition.SecondaryValue))
            {
                return $"{conditionType} | {@operator} | {value} - {condition.SecondaryValue}";
            }

            // A blank value leaves only the type and operator, so no trailing " | " separator
            // appears.
            return string.IsNullOrWhiteSpace(value) ? $"{conditionType} | {@operator}" : $"{conditionType} | {@operator} | {value}";
        }

        public static string DescribeAction(RuleAction? action)
        {
            // A missing action gives an empty summary.
            if (action == null)
            {
                return string.Empty;
            }

            var actionType = GetEnumText(action.ActionType);
            var config = ParseConfig(action.ConfigurationJson);

            // Each action type shows only its key setting; CreateZip falls back to ZipNamePattern
            // when ArchiveNamePattern is absent, and ShowNotification falls back to MessageKey
            // when Message is absent.
            var detail = action.ActionType switch
            {
                RuleActionType.Move or RuleActionType.Copy
                    => BuildKeyValue("Lbl_DestinationPath", config.GetValueOrDefault("DestinationPath")),
                RuleActionType.CreateZip
                    => BuildJoin(
                        BuildKeyValue("Lbl_DestinationPath", config.GetValueOrDefault("DestinationPath")),
                        BuildKeyValue("Lbl_ArchiveNamePattern", config.GetValueOrDefault("ArchiveNamePattern") ?? config.GetValueOrDefault("ZipNamePattern"))),
                RuleActionType.Rename
                    => BuildKeyValue("Lbl_RenamePattern", config.GetValueOrDefault("RenamePattern")),
                RuleActionType.SortIntoSubfolder
                    => BuildKeyValue("Lbl_FolderPattern", config.GetValueOrDefault("FolderPattern")),
                RuleActionType.ShowNotification
                    => BuildKeyValue("Lbl_NotificationMessage", config.GetValueOrDefault("Message") ?? config.GetValueOrDefault("MessageKey")),
                RuleActionType.WriteLog
                    => BuildKeyValue("Lbl_LogMessage", config.GetValueOrDefault("Message")),
                RuleActionType.ZipWorkspacePipeline
                    => BuildKeyValue("Lbl_BackupDirectory", config.GetValueOrDefault("BackupDirectory")),
                RuleActionType.RunJavaScript
                    => LocalizationHelper.GetString("Lbl_JavaScriptActionSummary"),
                _ => string.Empty
            };

            // With no detail, for example a Move whose configuration has no DestinationPath, only
            // the action type is shown.
            return string.IsNullOrWhiteSpace(detail) ? actionType : $"{actionType} | {detail}";
        }

        public static string GetMonitoringModeDescription(MonitoringMode mode)
        {
            return LocalizationHelper.GetString($"MonitoringModeDescription_{mode}");
        }

        public static string GetMonitoringModeRuleHint(MonitoringMode mode)
        {
            return LocalizationHelper.GetString($"MonitoringModeRuleHint_{mode}");
        }

        public static string GetFolderSourceDescription(FolderSourceKind sourceKind)
        {
            return LocalizationHelper.GetString($"FolderSourceKindDescription_{sourceKind}");
        }

        public static string GetTriggerMonitoringHint(MonitoringMode? mode, TriggerType? triggerType)
        {
            // Either value being unset gives no hint at all.
            if (mode == null || triggerType == null)
            {
                return string.Empty;
            }

            // Arms are checked in order, so a compatible pairing wins; Manual and AppStart count
            // as always available only when no compatible arm matched.
            return mode.Value switch
            {
                MonitoringMode.Watcher when triggerType is TriggerType.FileCreated or TriggerType.FileChanged or TriggerType.FileRenamed => LocalizationHelper.GetString("TriggerModeHint_Compatible"),
                MonitoringMode.Interval when triggerType is TriggerType.Interval => LocalizationHelper.GetString("TriggerModeHint_Compatible"),
                MonitoringMode.Scheduled when triggerType is TriggerType.TimePoint => LocalizationHelper.GetString("TriggerModeHint_Compatible"),
                MonitoringMode.Hybrid when triggerType is TriggerType.FileCreated or TriggerType.FileChanged or TriggerType.FileRenamed or TriggerType.Interval or TriggerType.TimePoint or TriggerType.Manual => LocalizationHelper.GetString("TriggerModeHint_Compatible"),
                _ when triggerType is TriggerType.Manual or TriggerType.AppStart => LocalizationHelper.GetString("TriggerModeHint_AlwaysAvailable"),
                _ => LocalizationHelper.GetString("TriggerModeHint_NotCompatible")
            };
        }

        public static string GetMonitoringModeMatrixTriggerSummary(MonitoringMode mode)
        {
            return LocalizationHelper.GetString($"MonitoringModeMatrix_{mode}");
        }

        /// <summary>
        /// Returns an empty string for a blank value so that BuildJoin drops the whole label
        /// instead of showing "Label: ".
        /// </summary>
        private static string BuildKeyValue(string key, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return $"{LocalizationHelper.GetString(key)}: {value}";
        }

        private static string BuildJoin(params string[] parts)
        {
            // Blank parts are skipped, so ("Path: C:\x", "") yields "Path: C:\x" with no dangling
            // separator.
            return string.Join(" | ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Expects a flat JSON object of string values; malformed JSON, a non-string value or a
        /// JSON null all end in an empty dictionary, so lookups simply find nothing.
        /// </summary>
        private static Dictionary<string, string> ParseConfig(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }
    }
}
