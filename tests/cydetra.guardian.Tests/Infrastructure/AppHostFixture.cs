using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Application.Extensions;
using cydetra.guardian.Infrastructure;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Infrastructure.Seeding;

namespace cydetra.guardian.Tests.Infrastructure;

/// <summary>
/// The app's services over a temporary app folder (XDG_DATA_HOME), started the way App.xaml.cs
/// starts them: settings loaded, main database migrated and seeded, history journal initialised.
/// The environment variable is process-wide, so every test that uses it joins the "AppData" collection.
/// </summary>
public sealed class AppHostFixture : IAsyncLifetime
{
    public string DataHome { get; } = Directory.CreateTempSubdirectory("guardian-tests-").FullName;

    public ServiceProvider Services { get; private set; } = null!;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Services = new ServiceCollection().AddLogging().AddGuardianApplication().AddGuardianInfrastructure().BuildServiceProvider();
        await Get<ISettingsService>().LoadAsync();
        await using (var db = await Get<IDbContextFactory<GuardianDbContext>>().CreateDbContextAsync())
        {
            await db.Database.MigrateAsync();
            await GuardianSeedData.SeedAsync(db);
        }

        await Get<IExecutionJournalService>().InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(DataHome, recursive: true);
    }
}

[CollectionDefinition("AppData")]
public sealed class AppDataCollection : ICollectionFixture<AppHostFixture>;
