using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Models;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Application.Services;

public sealed class ConditionEvaluator : IConditionEvaluator
{
    private readonly ILogger<ConditionEvaluator> _logger;

    // This list is used when a file-content rule needs to inspect the actual text inside a file.
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".json", ".xml", ".log", ".md", ".yml", ".yaml"
    };

    public ConditionEvaluator(ILogger<ConditionEvaluator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Evaluates a group against one entry. A null group counts as a match. An empty All group is
    /// true, an empty Any group is false, and an empty None group is true because no result is true.
    /// Any other operator yields false.
    /// </summary>
    public async Task<bool> EvaluateGroupAsync(RuleConditionGroup? group, FileSystemEntryContext item, CancellationToken cancellationToken = default)
    {
        // A missing group should not block a rule: no groups to evaluate means "true", not "false".
        if (group is null)
        {
            return true;
        }

        // Nested groups are evaluated recursively. That lets one rule express:
        // (extension is .pdf) AND (size > 1000000 OR name contains temp).
        var localResults = new List<bool>();

        // OrderBy is stable, so conditions with equal SortOrder keep their stored order. Every
        // condition and child is evaluated with no short-circuit, so each content rule still reads
        // its file even when the outcome is already decided.
        foreach (var condition in group.Conditions.OrderBy(x => x.SortOrder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            localResults.Add(await EvaluateConditionAsync(condition, item, cancellationToken));
        }

        // Child group results are appended after the leaf results. All operators below ignore
        // position, so this order only affects when cancellation is observed.
        foreach (var child in group.Children.OrderBy(x => x.SortOrder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            localResults.Add(await EvaluateGroupAsync(child, item, cancellationToken));
        }

        // The operator is applied after all leaf conditions and child groups have produced
        // booleans. This keeps AND/OR/NOT behavior predictable regardless of tree shape.
        return group.GroupOperator switch
        {
            ConditionGroupOperator.All => localResults.Count == 0 || localResults.All(x => x),
            ConditionGroupOperator.Any => localResults.Any(x => x),
            ConditionGroupOperator.None => localResults.All(x => !x),
            _ => false
        };
    }

    private async Task<bool> EvaluateConditionAsync(RuleCondition condition, FileSystemEntryContext item, CancellationToken cancellationToken)
    {
        // Text operators share one comparison strategy. Convert IgnoreCase into both a
        // string comparison and a regex option so contains/equals/matches behave consistently.
        var comparison = condition.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var regexOptions = condition.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;

        // Ages are truncated toward zero: an entry created 1.9 days ago has age 1. An unrecognised
        // ConditionType never matches.
        return condition.ConditionType switch
        {
            // Each condition type reads one fact from the filesystem entry. The operator then
            // describes how to compare that fact with Value and, where relevant, SecondaryValue.
            ConditionType.FileName => MatchString(item.Name, condition, comparison, regexOptions),
            ConditionType.Path => MatchString(item.FullPath, condition, comparison, regexOptions),
            ConditionType.Extension => MatchExtension(item.Extension, condition, comparison, regexOptions),
            ConditionType.ItemKind => MatchString(item.ItemKind.ToString(), condition, comparison, regexOptions),
            ConditionType.FileSize => MatchLong(item.SizeInBytes, condition),
            ConditionType.Age => MatchLong((long)(DateTimeOffset.UtcNow - item.CreatedUtc).TotalDays, condition),
            ConditionType.LastWriteTime => MatchLong((long)(DateTimeOffset.UtcNow - item.LastWriteUtc).TotalDays, condition),
            // CreationTime and Age use the same underlying calculation.
            ConditionType.CreationTime => MatchLong((long)(DateTimeOffset.UtcNow - item.CreatedUtc).TotalDays, condition),
            ConditionType.ArchiveType => MatchArchiveType(item, condition),
            ConditionType.Attributes => MatchAttributes(item.Attributes, condition, comparison),
            ConditionType.TextContent => await MatchTextContentAsync(item, condition, comparison, regexOptions, cancellationToken),
            _ => false
        };
    }

    private static bool MatchString(string actual, RuleCondition condition, StringComparison comparison, RegexOptions regexOptions)
    {
        // A null Value becomes empty. With an empty Value, Contains, StartsWith and EndsWith match
        // every name, and Equals matches only an empty string.
        var expected = condition.Value ?? string.Empty;
        return condition.Operator switch
        {
            ConditionOperator.Contains => actual.Contains(expected, comparison),
            ConditionOperator.StartsWith => actual.StartsWith(expected, comparison),
            ConditionOperator.EndsWith => actual.EndsWith(expected, comparison),
            ConditionOperator.Regex => SafeRegex(actual, expected, regexOptions),
            ConditionOperator.Equals => string.Equals(actual, expected, comparison),
            ConditionOperator.NotEquals => !string.Equals(actual, expected, comparison),
            _ => false
        };
    }

    private static bool MatchExtension(string actual, RuleCondition condition, StringComparison comparison, RegexOptions regexOptions)
    {
        // Users may enter ".pdf" or "pdf", and files may expose either shape depending on
        // whether the caller has already normalized the extension. Normalizing both sides
        // prevents false negatives from a harmless leading dot.
        var normalizedActual = NormalizeExtension(actual);
        // Both sides lose one leading dot, so ".PDF" and "pdf" compare equal when IgnoreCase is
        // set.
        var normalizedExpected = NormalizeExtension(condition.Value);

        // A copy is built so the caller's condition keeps its original Value. Only the fields
        // MatchString and its callers read are carried over.
        var normalizedCondition = new RuleCondition
        {
            Operator = condition.Operator,
            Value = normalizedExpected,
            SecondaryValue = NormalizeExtension(condition.SecondaryValue),
            IgnoreCase = condition.IgnoreCase
        };

        return MatchString(normalizedActual, normalizedCondition, comparison, regexOptions);
    }

    /// <summary>
    /// An unparseable or missing value counts as 0. For example, GreaterThan with Value "abc"
    /// matches every positive size. Between 10 and 5 is treated as the range 5..10.
    /// </summary>
    private static bool MatchLong(long actual, RuleCondition condition)
    {
        // Numeric values are stored as text and parsed here for typed comparison.
        var expected = long.TryParse(condition.Value, out var parsedValue) ? parsedValue : 0L;
        var secondary = long.TryParse(condition.SecondaryValue, out var parsedSecondary) ? parsedSecondary : 0L;

        return condition.Operator switch
        {
            ConditionOperator.GreaterThan => actual > expected,
            ConditionOperator.LessThan => actual < expected,
            ConditionOperator.Equals => actual == expected,
            // Between is inclusive and normalizes swapped min/max input into a valid range.
            ConditionOperator.Between => actual >= Math.Min(expected, secondary) && actual <= Math.Max(expected, secondary),
            _ => false
        };
    }

    private static bool MatchBoolean(bool actual, RuleCondition condition)
    {
        return condition.Operator switch
        {
            ConditionOperator.IsTrue => actual,
            ConditionOperator.IsFalse => !actual,
            _ => false
        };
    }

    private static bool MatchArchiveType(FileSystemEntryContext item, RuleCondition condition)
    {
        // Folders never match, for IsFalse as well as IsTrue.
        if (item.ItemKind != FileSystemItemKind.File)
        {
            return false;
        }

        var isArchive = ArchiveFormatCatalog.TryResolveFormatKey(item.Name, item.Extension, out var archiveType);
        if (condition.Operator == ConditionOperator.IsFalse)
        {
            return !isArchive;
        }

        // Any operator other than IsTrue or IsFalse never matches.
        if (condition.Operator != ConditionOperator.IsTrue || !isArchive)
        {
            return false;
        }

        // SecondaryValue stores selected archive type values. Empty selection means
        // "any supported archive"; otherwise require an exact catalog match.
        var selected = ArchiveFormatCatalog.ParseSelection(condition.SecondaryValue);
        // archiveType is set whenever TryResolveFormatKey returned true, which the earlier check
        // guarantees here.
        return selected.Count == 0 || selected.Contains(archiveType!);
    }

    private static bool MatchAttributes(FileAttributes attributes, RuleCondition condition, StringComparison comparison)
    {
        // Only "ReadOnly" and "Hidden" are recognised. Any other name gives matches = false, so
        // IsFalse turns it into true.
        var expected = condition.Value ?? string.Empty;

        // FileAttributes is a flags enum. Friendly names let an administrator target
        // ReadOnly or Hidden files without knowing bit values.
        var matches = expected.Equals("ReadOnly", comparison) && attributes.HasFlag(FileAttributes.ReadOnly)
                      || expected.Equals("Hidden", comparison) && attributes.HasFlag(FileAttributes.Hidden);

        // Every operator except IsFalse returns the raw flag test.
        return condition.Operator == ConditionOperator.IsFalse ? !matches : matches;
    }

    private async Task<bool> MatchTextContentAsync(FileSystemEntryContext item, RuleCondition condition, StringComparison comparison, RegexOptions regexOptions, CancellationToken cancellationToken)
    {
        // Content checks are intentionally limited to text/structured formats. Binary Office,
        // PDF, images, and media should be handled by metadata/path rules instead.
        if (item.ItemKind != FileSystemItemKind.File || !TextExtensions.Contains(item.Extension) || !File.Exists(item.FullPath))
        {
            return false;
        }

        try
        {
            // The whole file is read into memory before matching. File size is not checked.
            await using var stream = File.OpenRead(item.FullPath);
            // StreamReader defaults to UTF-8 and switches encoding if it detects a byte order
            // mark.
            using var reader = new StreamReader(stream);

            // Cancellation during the read throws inside the try. The catch below turns it into a
            // logged non-match rather than letting it propagate.
            var content = await reader.ReadToEndAsync(cancellationToken);
            return MatchString(content, condition, comparison, regexOptions);
        }
        catch (Exception ex)
        {
            // The warning carries the path, so repeated read failures can be traced to specific
            // files.
            _logger.LogWarning(ex, "Failed to read text content for {Path}", item.FullPath);
            return false;
        }
    }

    private static bool SafeRegex(string input, string pattern, RegexOptions options)
    {
        try
        {
            // The per-evaluation timeout protects scans from expensive or badly-authored
            // regex patterns. Invalid or timed-out regexes become a non-match, not a whole job failure.
            return Regex.IsMatch(input, pattern, options | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes empty. Only one dot is removed, so "..gz"
    /// becomes ".gz".
    /// </summary>
    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        // Normalization only removes the conventional leading dot.
        return extension.StartsWith('.') ? extension[1..] : extension;
    }
}
