/*
 * Checks ConditionEvaluator only through EvaluateGroupAsync. It covers group operators over
 * conditions and child groups, each condition type against one fixed item, archive format
 * selection, and text content read from real files. Item builds that item without touching the
 * disk: a 1500-byte read-only file under <temp>/root/sub, created 10.5 days ago and last written
 * 2.5 days ago. Item and Condition are internal static because RuleEngineTests imports them with
 * using static.
 */
using cydetra.guardian.Application.Models;
using cydetra.guardian.Application.Services;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using Microsoft.Extensions.Logging.Abstractions;

namespace cydetra.guardian.Tests.Application;

public sealed class ConditionEvaluatorTests
{
    private readonly ConditionEvaluator _evaluator = new(NullLogger<ConditionEvaluator>.Instance);

    /// <summary>
    /// By default the item sits in &lt;temp&gt;/root/sub, with the root one level up; RelativePath
    /// is always sub/ plus the name, even for another directory. Directories get an empty
    /// Extension. The half days put the ages between whole days, 10.5 and 2.5, so the comparisons
    /// with 9, 10 and 3 do not fall on a boundary.
    /// </summary>
    internal static FileSystemEntryContext Item(string name, FileSystemItemKind kind = FileSystemItemKind.File, string? directory = null,
        long size = 1500, FileAttributes attributes = FileAttributes.ReadOnly)
    {
        directory ??= Path.Combine(Path.GetTempPath(), "root", "sub");
        return new FileSystemEntryContext
        {
            FullPath = Path.Combine(directory, name),
            Name = name,
            DirectoryPath = directory,
            RootFolderPath = Path.GetDirectoryName(directory)!,
            RelativePath = "sub/" + name,
            Extension = kind == FileSystemItemKind.File ? Path.GetExtension(name) : string.Empty,
            ItemKind = kind,
            SizeInBytes = size,
            CreatedUtc = DateTimeOffset.UtcNow.AddDays(-10.5),
            LastWriteUtc = DateTimeOffset.UtcNow.AddDays(-2.5),
            Attributes = attributes
        };
    }

    internal static RuleCondition Condition(ConditionType type, ConditionOperator op, string? value, string? secondary = null)
        => new() { ConditionType = type, Operator = op, Value = value, SecondaryValue = secondary };

    /// <summary>
    /// Wraps the one condition in a group with no operator set, so that single condition decides
    /// the result.
    /// </summary>
    private Task<bool> EvaluateAsync(RuleCondition condition, FileSystemEntryContext item)
        => _evaluator.EvaluateGroupAsync(new RuleConditionGroup { Conditions = { condition } }, item);

    /// <summary>
    /// Upper case letters are conditions of the group, lower case letters child groups holding one
    /// condition; T and t are true, F and f false.
    /// </summary>
    [Theory]
    [InlineData(ConditionGroupOperator.All, "TT", true)]
    [InlineData(ConditionGroupOperator.All, "Tf", false)]
    [InlineData(ConditionGroupOperator.All, "", true)]
    [InlineData(ConditionGroupOperator.Any, "Ft", true)]
    [InlineData(ConditionGroupOperator.Any, "FF", false)]
    [InlineData(ConditionGroupOperator.Any, "", false)]
    [InlineData(ConditionGroupOperator.None, "Ff", true)]
    [InlineData(ConditionGroupOperator.None, "Ft", false)]
    [InlineData(ConditionGroupOperator.None, "", true)]
    public async Task GroupOperatorsCombineConditionsAndChildGroups(ConditionGroupOperator groupOperator, string shape, bool expected)
    {
        var group = new RuleConditionGroup { GroupOperator = groupOperator };
        foreach (var c in shape)
        {
            // A true condition names report.pdf while the item is Report.pdf, so it matches only
            // because the file name comparison ignores case. The empty-shape rows give All true,
            // Any false and None true.
            var condition = Condition(ConditionType.FileName, ConditionOperator.Equals, char.ToUpperInvariant(c) == 'T' ? "report.pdf" : "other");
            if (char.IsUpper(c))
                group.Conditions.Add(condition);
            else
                group.Children.Add(new RuleConditionGroup { Conditions = { condition } });
        }

        Assert.Equal(expected, await _evaluator.EvaluateGroupAsync(group, Item("Report.pdf")));
    }

    /// <summary>
    /// Rows worth noting: the invalid pattern [ gives false instead of throwing, and Extension pdf
    /// without the dot matches .PDF. Between takes 2000 and 1000 in reverse order and still
    /// includes 1500, while GreaterThan 1500 is false for 1500, so it is strict. Age Equals 10
    /// holds for an item created 10.5 days ago, and ArchiveType is false for a PDF.
    /// </summary>
    [Theory]
    [InlineData(ConditionType.FileName, ConditionOperator.StartsWith, "rep", null, true)]
    [InlineData(ConditionType.FileName, ConditionOperator.Regex, @"^report\.\w+$", null, true)]
    [InlineData(ConditionType.FileName, ConditionOperator.Regex, "[", null, false)]
    [InlineData(ConditionType.Path, ConditionOperator.Contains, "sub", null, true)]
    [InlineData(ConditionType.Extension, ConditionOperator.Equals, "pdf", null, true)]
    [InlineData(ConditionType.Extension, ConditionOperator.NotEquals, ".pdf", null, false)]
    [InlineData(ConditionType.ItemKind, ConditionOperator.Equals, "File", null, true)]
    [InlineData(ConditionType.FileSize, ConditionOperator.Between, "2000", "1000", true)]
    [InlineData(ConditionType.FileSize, ConditionOperator.GreaterThan, "1500", null, false)]
    [InlineData(ConditionType.Age, ConditionOperator.Equals, "10", null, true)]
    [InlineData(ConditionType.CreationTime, ConditionOperator.GreaterThan, "9", null, true)]
    [InlineData(ConditionType.LastWriteTime, ConditionOperator.LessThan, "3", null, true)]
    [InlineData(ConditionType.LastWriteTime, ConditionOperator.GreaterThan, "3", null, false)]
    [InlineData(ConditionType.Attributes, ConditionOperator.IsTrue, "ReadOnly", null, true)]
    [InlineData(ConditionType.Attributes, ConditionOperator.IsFalse, "Hidden", null, true)]
    [InlineData(ConditionType.ArchiveType, ConditionOperator.IsTrue, null, null, false)]
    [InlineData(ConditionType.ArchiveType, ConditionOperator.IsFalse, null, null, true)]
    public async Task ConditionTypesReadTheirFact(ConditionType type, ConditionOperator op, string? value, string? secondary, bool expected)
        => Assert.Equal(expected, await EvaluateAsync(Condition(type, op, value, secondary), Item("Report.PDF")));

    /// <summary>
    /// The selection is SecondaryValue, a comma-separated list: gz accepts a.tar.gz, an empty list
    /// accepts any archive, and 7z,rar rejects a zip.
    /// </summary>
    [Theory]
    [InlineData("a.tar.gz", "gz", true)]
    [InlineData("a.zip", "", true)]
    [InlineData("a.zip", "7z,rar", false)]
    public async Task ArchiveTypeHonoursSelectedFormats(string name, string selection, bool expected)
        => Assert.Equal(expected, await EvaluateAsync(Condition(ConditionType.ArchiveType, ConditionOperator.IsTrue, null, selection), Item(name)));

    [Fact]
    public async Task TextContentReadsTextFilesOnly()
    {
        // Real files are used because text content is read from disk. The same text matches in
        // .txt but not in .pdf, and a missing file gives false rather than an exception.
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(directory, "invoice.txt"), "Rechnung Nr. 42");
            await File.WriteAllTextAsync(Path.Combine(directory, "invoice.pdf"), "Rechnung Nr. 42");
            var condition = Condition(ConditionType.TextContent, ConditionOperator.Regex, @"Nr\. \d+");

            Assert.True(await EvaluateAsync(condition, Item("invoice.txt", directory: directory)));
            Assert.False(await EvaluateAsync(condition, Item("invoice.pdf", directory: directory)));
            Assert.False(await EvaluateAsync(condition, Item("missing.txt", directory: directory)));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
