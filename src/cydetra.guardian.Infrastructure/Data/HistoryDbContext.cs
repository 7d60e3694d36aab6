/*
 * Maps only execution jobs and their items, with the same keys, text lengths, job-to-item cascade
 * delete and numeric DateTimeOffset storage as GuardianDbContext. Execution history can therefore
 * be handled through a context that knows nothing of folders, rules or settings. Whether it uses
 * the same database file as GuardianDbContext depends on the options passed in, not on this class.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using cydetra.guardian.Domain.Entities;

namespace cydetra.guardian.Infrastructure.Data;

public sealed class HistoryDbContext(DbContextOptions<HistoryDbContext> options) : DbContext(options)
{
    public DbSet<ExecutionJob> ExecutionJobs => Set<ExecutionJob>();

    public DbSet<ExecutionItem> ExecutionItems => Set<ExecutionItem>();

    // SQLite can neither order nor compare DateTimeOffset stored as text, so it is stored as a
    // number that sorts like the (UTC) time.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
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
    }
}
