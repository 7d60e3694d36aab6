/*
 * Holds the fixed list of archive formats, a case-insensitive lookup by key, and helpers that
 * resolve a format from an extension or file name and convert a format selection to and from a
 * comma-separated string. ParseSelection and SerializeSelection both drop anything not in ByKey,
 * and the comma they join with is one of the separators ParseSelection splits on, so a serialized
 * selection parses back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cydetra.guardian.Application.Models;

public sealed record ArchiveFormatDescriptor(string Key, string DisplayLabel)
{
    /// <summary>
    /// Dot plus key, so multi-part keys give multi-part suffixes: "tar.gz" yields ".tar.gz".
    /// </summary>
    public string FileNameSuffix => "." + Key;
}

public static class ArchiveFormatCatalog
{
    public static IReadOnlyList<ArchiveFormatDescriptor> SupportedFormats { get; } =
    [
        new("zip", ".zip"),
        new("7z", ".7z"),
        new("rar", ".rar"),
        new("tar", ".tar"),
        new("gz", ".gz"),
        new("bz2", ".bz2"),
        new("xz", ".xz"),
        new("tar.gz", ".tar.gz"),
        new("tar.bz2", ".tar.bz2"),
        new("tar.xz", ".tar.xz"),
        new("tgz", ".tgz"),
        new("tbz2", ".tbz2"),
        new("txz", ".txz"),
        new("cab", ".cab"),
        new("iso", ".iso")
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate key, compared ignoring case, so an entry that clashes
    /// with an existing key breaks type initialization.
    /// </summary>
    public static IReadOnlyDictionary<string, ArchiveFormatDescriptor> ByKey { get; } =
        SupportedFormats.ToDictionary(x => x.Key, x => x, StringComparer.OrdinalIgnoreCase);

    public static bool TryResolveFormatKey(string? fileName, string? extension, out string formatKey)
    {
        // The extension is tried first: a name "a.tar.gz" with extension ".gz" resolves to "gz",
        // because "gz" is a key; the suffix scan below runs only when the extension is empty or
        // unknown.
        var normalizedExtension = (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(normalizedExtension) && ByKey.ContainsKey(normalizedExtension))
        {
            formatKey = normalizedExtension;
            return true;
        }

        var normalizedName = (fileName ?? string.Empty).Trim();
        // Only dotted keys are tried, longest first, so with no extension "DATA.TAR.BZ2" resolves
        // to "tar.bz2".
        foreach (var descriptor in SupportedFormats.Where(x => x.Key.Contains('.')).OrderByDescending(x => x.Key.Length))
        {
            if (normalizedName.EndsWith(descriptor.FileNameSuffix, StringComparison.OrdinalIgnoreCase))
            {
                formatKey = descriptor.Key;
                return true;
            }
        }

        formatKey = string.Empty;
        return false;
    }

    public static HashSet<string> ParseSelection(string? serializedSelection)
    {
        if (string.IsNullOrWhiteSpace(serializedSelection))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var values = serializedSelection.Split([',', ';', '\n', '\r', '|'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim().TrimStart('.'))
            .Where(x => !string.IsNullOrWhiteSpace(x));

        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            if (ByKey.ContainsKey(value))
            {
                // Keeps the caller's casing, e.g. "ZIP", but the set ignores case, so lookups for
                // "zip" still succeed and "zip;ZIP" yields one entry.
                result.Add(value);
            }
        }

        return result;
    }

    public static string SerializeSelection(IEnumerable<string> keys)
    {
        // Each element is trimmed, so keys must not contain null; casing of the first occurrence
        // survives Distinct.
        var values = keys
            .Select(x => x.Trim().TrimStart('.'))
            .Where(x => ByKey.ContainsKey(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

        return string.Join(",", values);
    }
}
