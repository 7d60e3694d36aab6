/*
 * Fills an empty configuration database once with two sample monitored folders and three rules,
 * and records a SeedVersion app setting so that later runs do nothing. SeedAsync checks for that
 * marker first; when there is no marker but folders already exist, it only writes the marker.
 * Otherwise it builds each folder's rule graph in memory, where each rule has a When root group
 * holding one condition, an empty Except group and one action. MarkSeedCompletedAsync then saves
 * that graph together with the marker in a single SaveChangesAsync.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using cydetra.guardian.Domain.Entities;
using cydetra.guardian.Domain.Enums;
using cydetra.guardian.Infrastructure.Data;
using System.Threading;
using System.Threading.Tasks;

namespace cydetra.guardian.Infrastructure.Seeding;

public static class GuardianSeedData
{
    public const string SeedVersionKey = "SeedVersion";

    /// <summary>
    /// This is only written as the marker's value; SeedAsync checks for the key alone, so changing
    /// it does not cause a reseed.
    /// </summary>
    private const string CurrentSeedVersion = "1";

    public static async Task SeedAsync(GuardianDbContext dbContext, CancellationToken cancellationToken = default)
    {
        if (await dbContext.AppSettings.AnyAsync(x => x.Key == SeedVersionKey, cancellationToken))
        {
            return;
        }

        var hasFolders = await dbContext.MonitoredFolders.AnyAsync(cancellationToken);
        if (hasFolders)
        {
            // Folders without a marker mean the database was set up before seeding ran, so only
            // the marker is written, which skips this check from now on, and no sample data is
            // added.
            await MarkSeedCompletedAsync(dbContext, cancellationToken);
            return;
        }

        var inbox = new MonitoredFolder
        {
            DisplayName = "Rechnungen Eingang",
            PhysicalPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            IncludeSubfolders = true,
            MonitoringMode = MonitoringMode.Watcher,
            Notes = "Seed: Eingangsordner fuer Dokumente."
        };

        var zipInbox = new MonitoredFolder
        {
            DisplayName = "Archiv Dropzone",
            PhysicalPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            IncludeSubfolders = false,
            MonitoringMode = MonitoringMode.Watcher,
            Notes = "Seed: ZIP-Dropzone."
        };

        // The folder Id is passed in, and adding the rule to the Rules navigation also lets EF set
        // MonitoredFolderId from the folder when the graph is added.
        inbox.Rules.Add(CreateSortRule(inbox.Id));
        inbox.Rules.Add(CreateNotificationRule(inbox.Id));
        zipInbox.Rules.Add(CreateExtractRule(zipInbox.Id));

        // AddRange marks the whole graph reachable from both folders as Added, and nothing is
        // written until the save in MarkSeedCompletedAsync, so the samples and the marker are
        // stored together in one transaction or not at all.
        dbContext.MonitoredFolders.AddRange(inbox, zipInbox);
        await MarkSeedCompletedAsync(dbContext, cancellationToken);
    }

    /// <summary>
    /// Adds the marker row and then saves every pending change in the context, including anything
    /// the caller added earlier; a second SeedVersion row would fail on the unique Key index.
    /// </summary>
    private static async Task MarkSeedCompletedAsync(GuardianDbContext dbContext, CancellationToken cancellationToken)
    {
        dbContext.AppSettings.Add(new AppSetting
        {
            Key = SeedVersionKey,
            Value = CurrentSeedVersion
        });

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Priority 10, triggered on file creation, with one When condition Extension Equals ".pdf" and
    /// one SortIntoSubfolder action whose FolderPattern is "{yyyy}".
    /// </summary>
    private static RuleDefinition CreateSortRule(Guid folderId)
    {
        var rule = new RuleDefinition
        {
            MonitoredFolderId = folderId,
            Name = "PDF nach Jahr sortieren",
            Priority = 10,
            TriggerType = TriggerType.FileCreated,
            TriggerConfig = JsonSerializer.Serialize(new Application.Models.TriggerConfiguration())
        };

        // Each rule gets a When root group with All, so every condition inside must match, and an
        // empty Except root group with Any, as AddRuleAsync makes them; ParentGroupId stays unset.
        var rootGroup = new RuleConditionGroup
        {
            RuleDefinitionId = rule.Id,
            GroupRole = RuleGroupRole.When,
            GroupOperator = ConditionGroupOperator.All,
            Name = "Wenn"
        };

        rootGroup.Conditions.Add(new RuleCondition
        {
            RuleConditionGroupId = rootGroup.Id,
            ConditionType = ConditionType.Extension,
            Operator = ConditionOperator.Equals,
            Value = ".pdf"
        });

        rule.ConditionGroups.Add(rootGroup);
        rule.ConditionGroups.Add(new RuleConditionGroup { RuleDefinitionId = rule.Id, GroupRole = RuleGroupRole.Except, GroupOperator = ConditionGroupOperator.Any, Name = "Ausser" });
        rule.Actions.Add(new RuleAction
        {
            RuleDefinitionId = rule.Id,
            ActionType = RuleActionType.SortIntoSubfolder,
            ConfigurationJson = "{\"FolderPattern\":\"{yyyy}\"}"
        });

        return rule;
    }

    /// <summary>
    /// Manual trigger at priority 20, with a FileSize GreaterThan condition whose Value is the
    /// string "10485760", from 10 * 1024 * 1024, and a ShowNotification action with a fixed title
    /// and message.
    /// </summary>
    private static RuleDefinition CreateNotificationRule(Guid folderId)
    {
        var rule = new RuleDefinition
        {
            MonitoredFolderId = folderId,
            Name = "Große Dateien melden",
            Priority = 20,
            TriggerType = TriggerType.Manual,
            TriggerConfig = JsonSerializer.Serialize(new Application.Models.TriggerConfiguration())
        };

        var rootGroup = new RuleConditionGroup
        {
            RuleDefinitionId = rule.Id,
            GroupRole = RuleGroupRole.When,
            GroupOperator = ConditionGroupOperator.All,
            Name = "Wenn"
        };

        rootGroup.Conditions.Add(new RuleCondition
        {
            RuleConditionGroupId = rootGroup.Id,
            ConditionType = ConditionType.FileSize,
            Operator = ConditionOperator.GreaterThan,
            Value = (10 * 1024 * 1024).ToString()
        });

        rule.ConditionGroups.Add(rootGroup);
        rule.ConditionGroups.Add(new RuleConditionGroup { RuleDefinitionId = rule.Id, GroupRole = RuleGroupRole.Except, GroupOperator = ConditionGroupOperator.Any, Name = "Ausser" });
        rule.Actions.Add(new RuleAction
        {
            RuleDefinitionId = rule.Id,
            ActionType = RuleActionType.ShowNotification,
            ConfigurationJson = "{\"Title\":\"cydetra.guardian\",\"Message\":\"Mindestens eine grosse Datei wurde erkannt.\"}"
        });

        return rule;
    }

    /// <summary>
    /// Priority 5 with StopProcessingOnMatch set, triggered on file creation, and running
    /// ExtractZip with DestinationPath "Extracted".
    /// </summary>
    private static RuleDefinition CreateExtractRule(Guid folderId)
    {
        var rule = new RuleDefinition
        {
            MonitoredFolderId = folderId,
            Name = "ZIP automatisch entpacken",
            Priority = 5,
            StopProcessingOnMatch = true,
            TriggerType = TriggerType.FileCreated,
            TriggerConfig = JsonSerializer.Serialize(new Application.Models.TriggerConfiguration())
        };

        var rootGroup = new RuleConditionGroup
        {
            RuleDefinitionId = rule.Id,
            GroupRole = RuleGroupRole.When,
            GroupOperator = ConditionGroupOperator.All,
            Name = "Wenn"
        };

        // This condition keeps its argument "zip" in SecondaryValue, leaves Value unset and uses
        // IsTrue as the operator.
        rootGroup.Conditions.Add(new RuleCondition
        {
            RuleConditionGroupId = rootGroup.Id,
            ConditionType = ConditionType.ArchiveType,
            Operator = ConditionOperator.IsTrue,
            SecondaryValue = "zip"
        });

        rule.ConditionGroups.Add(rootGroup);
        rule.ConditionGroups.Add(new RuleConditionGroup { RuleDefinitionId = rule.Id, GroupRole = RuleGroupRole.Except, GroupOperator = ConditionGroupOperator.Any, Name = "Ausser" });
        rule.Actions.Add(new RuleAction
        {
            RuleDefinitionId = rule.Id,
            ActionType = RuleActionType.ExtractZip,
            ConfigurationJson = "{\"DestinationPath\":\"Extracted\"}"
        });

        return rule;
    }
}
