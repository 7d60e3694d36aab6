/*
 * Maps every domain entity of the guardian configuration to SQLite through EF Core. It has one
 * DbSet per entity and a convention that stores all DateTimeOffset values as numbers, and
 * OnModelCreating sets the keys, text lengths, relations and unique indexes. Deletes cascade from
 * monitored folder to rules and runtime states, from rule to condition groups, actions and runtime
 * state, from group to conditions, and from execution job to items. Only the nesting of groups
 * under parent groups has no cascade.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Infrastructure.Data;

public sealed class GuardianDbContext(DbContextOptions<GuardianDbContext> options) : DbContext(options)
{
    public DbSet<MonitoredFolder> MonitoredFolders => Set<MonitoredFolder>();

    public DbSet<RuleDefinition> RuleDefinitions => Set<RuleDefinition>();

    public DbSet<RuleConditionGroup> RuleConditionGroups => Set<RuleConditionGroup>();

    public DbSet<RuleCondition> RuleConditions => Set<RuleCondition>();

    public DbSet<RuleAction> RuleActions => Set<RuleAction>();

    public DbSet<ExecutionJob> ExecutionJobs => Set<ExecutionJob>();

    public DbSet<ExecutionItem> ExecutionItems => Set<ExecutionItem>();

    public DbSet<ArchiveWorkspace> ArchiveWorkspaces => Set<ArchiveWorkspace>();

    public DbSet<RuleRuntimeState> RuleRuntimeStates => Set<RuleRuntimeState>();

    public DbSet<AppSetting> AppSettings => Set<AppSetting>();

    // SQLite can neither order nor compare DateTimeOffset stored as text, so it is stored as a
    // number that sorts like the (UTC) time.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MonitoredFolder>(entity =>
        {
            entity.HasKey(x => x.Id);
            // SQLite does not enforce declared text lengths, so these HasMaxLength limits do not
            // reject longer strings on this database.
            entity.Property(x => x.DisplayName).HasMaxLength(200);
            entity.Property(x => x.PhysicalPath).HasMaxLength(1024);
            entity.Property(x => x.IncludePattern).HasMaxLength(1024);
            entity.Property(x => x.ExcludePattern).HasMaxLength(1024);
            entity.HasMany(x => x.Rules)
                .WithOne(x => x.MonitoredFolder)
                .HasForeignKey(x => x.MonitoredFolderId)
                .OnDelete(DeleteBehavior.Cascade);
            // RuleRuntimeState is reached by two cascade paths, directly from the folder and
            // through its rule, so deleting either the folder or the rule removes it.
            entity.HasMany(x => x.RuntimeStates)
                .WithOne(x => x.MonitoredFolder)
                .HasForeignKey(x => x.MonitoredFolderId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RuleDefinition>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Name).HasMaxLength(200);
            entity.Property(x => x.TriggerConfig).HasMaxLength(4000);
            entity.HasMany(x => x.ConditionGroups)
                .WithOne(x => x.RuleDefinition)
                .HasForeignKey(x => x.RuleDefinitionId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasMany(x => x.Actions)
                .WithOne(x => x.RuleDefinition)
                .HasForeignKey(x => x.RuleDefinitionId)
                .OnDelete(DeleteBehavior.Cascade);
            // This is one-to-one with the foreign key on RuleRuntimeState, and the unique index on
            // RuleDefinitionId further down keeps a second state row for the same rule from
            // saving.
            entity.HasOne(x => x.RuntimeState)
                .WithOne(x => x.RuleDefinition)
                .HasForeignKey<RuleRuntimeState>(x => x.RuleDefinitionId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RuleConditionGroup>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Name).HasMaxLength(120);
            // Restrict puts no cascade or null-out on this self-reference, so a group that still
            // has child groups pointing at it cannot be deleted on its own; the children must be
            // removed or detached first.
            entity.HasOne(x => x.ParentGroup)
                .WithMany(x => x.Children)
                .HasForeignKey(x => x.ParentGroupId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasMany(x => x.Conditions)
                .WithOne(x => x.RuleConditionGroup)
                .HasForeignKey(x => x.RuleConditionGroupId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RuleCondition>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Value).HasMaxLength(2000);
            entity.Property(x => x.SecondaryValue).HasMaxLength(2000);
        });

        modelBuilder.Entity<RuleAction>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.ConfigurationJson).HasMaxLength(4000);
        });

        // The job and item mappings match those in HistoryDbContext, with the same keys, lengths
        // and cascade.
        modelBuilder.Entity<ExecutionJob>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.HasMany(x => x.Items)
                .WithOne(x => x.ExecutionJob)
                .HasForeignKey(x => x.ExecutionJobId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ExecutionItem>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Path).HasMaxLength(1024);
            entity.Property(x => x.RuleName).HasMaxLength(200);
            entity.Property(x => x.Details).HasMaxLength(4000);
        });

        modelBuilder.Entity<ArchiveWorkspace>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.ArchivePath).HasMaxLength(1024);
            entity.Property(x => x.WorkspacePath).HasMaxLength(1024);
            entity.Property(x => x.Mode).HasMaxLength(120);
        });

        modelBuilder.Entity<RuleRuntimeState>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.LastOutcome).HasMaxLength(200);
            entity.HasIndex(x => x.RuleDefinitionId).IsUnique();
        });

        modelBuilder.Entity<AppSetting>(entity =>
        {
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Key).HasMaxLength(200);
            entity.Property(x => x.Value).HasMaxLength(4000);
            // Only one row per Key can be saved, and GuardianSeedData relies on this for its
            // single SeedVersion marker.
            entity.HasIndex(x => x.Key).IsUnique();
        });
    }
}
