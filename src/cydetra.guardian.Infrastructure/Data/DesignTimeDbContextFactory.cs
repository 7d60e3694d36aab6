/*
 * Builds a GuardianDbContext on SQLite at the path that AppPathProvider reports, for EF Core
 * design-time tools such as migrations; the args passed to CreateDbContext go unused.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace cydetra.guardian.Infrastructure.Data;

public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<GuardianDbContext>
{
    public GuardianDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<GuardianDbContext>();
        var pathProvider = new Configuration.AppPathProvider();

        optionsBuilder.UseSqlite($"Data Source={pathProvider.DatabasePath}");

        return new GuardianDbContext(optionsBuilder.Options);
    }
}
