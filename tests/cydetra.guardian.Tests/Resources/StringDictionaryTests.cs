/*
 * Loads each Strings.<language>.xaml as plain XML and maps x:Key to element text, using German as
 * the reference. Other languages must have exactly the German keys, and each text must use the
 * same set of numbered placeholders. A second test joins prefixes with enum member names and
 * requires each resulting key in German.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using cydetra.guardian.Application.Validation;
using cydetra.guardian.Domain.Enums;

namespace cydetra.guardian.Tests.Resources;

/// <summary>
/// Reads the string dictionaries as XML (no WPF) and checks them against the keys the app builds.
/// </summary>
public sealed class StringDictionaryTests
{
    private static readonly string[] Languages = ["de", "en", "fr", "it", "es", "pl"];
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    private static Dictionary<string, string> Load(string folder, string language)
    {
        // Walks up from the test output directory to the folder holding cydetra.guardian.sln, so
        // resource folders resolve from the repository root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "cydetra.guardian.sln")))
        {
            dir = dir.Parent!;
        }

        // Every child of the root element must carry x:Key, and ToDictionary throws on a duplicate
        // key.
        return XDocument.Load(Path.Combine(dir.FullName, folder, $"Strings.{language}.xaml")).Root!.Elements()
            .ToDictionary(e => (string)e.Attribute(Xaml + "Key")!, e => e.Value);
    }

    /// <summary>
    /// Reduces a text to its sorted, distinct placeholder indices, ignoring format parts and
    /// repeats. For example, "{1} von {0:N0} ({1})" yields "0,1".
    /// </summary>
    private static string Placeholders(string text)
        => string.Join(",", Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(m => m.Groups[1].Value).Distinct().Order());

    [Theory]
    [InlineData("src/cydetra.guardian/Resources/Lang")]
    [InlineData("src/License.Client/Resources")]
    public void EveryLanguageHasTheGermanKeysWithTheSamePlaceholders(string folder)
    {
        var german = Load(folder, "de");
        // Languages[0] is German, the reference, so it is skipped.
        foreach (var language in Languages.Skip(1))
        {
            var other = Load(folder, language);
            Assert.Equal(german.Keys.Order(), other.Keys.Order());
            Assert.All(german, pair => Assert.Equal(Placeholders(pair.Value), Placeholders(other[pair.Key])));
        }
    }

    [Fact]
    public void EveryKeyBuiltFromAnEnumHasAText()
    {
        static IEnumerable<string> Keys<TEnum>(string prefix) where TEnum : struct, Enum
            => Enum.GetNames<TEnum>().Select(name => prefix + name);

        var expected = Keys<ConditionGroupOperator>("ConditionGroupOperator_")
            .Concat(Keys<ConditionOperator>("ConditionOperator_"))
            .Concat(Keys<ConditionType>("ConditionType_"))
            .Concat(Keys<FileSystemItemKind>("FileSystemItemKind_"))
            .Concat(Keys<FolderSourceKind>("FolderSourceKind_"))
            .Concat(Keys<FolderSourceKind>("FolderSourceKindDescription_"))
            .Concat(Keys<MonitoringMode>("MonitoringMode_"))
            .Concat(Keys<MonitoringMode>("MonitoringModeDescription_"))
            .Concat(Keys<MonitoringMode>("MonitoringModeRuleHint_"))
            .Concat(Keys<MonitoringMode>("MonitoringModeMatrix_"))
            .Concat(Keys<RuleActionType>("RuleActionType_"))
            .Concat(Keys<TriggerType>("TriggerType_"))
            .Concat(Keys<RuleSanityIssueCode>("RuleSanity_"));

        var german = Load("src/cydetra.guardian/Resources/Lang", "de");
        // Only missing keys fail; extra German keys are allowed.
        Assert.Empty(expected.Except(german.Keys));
    }
}
