/*
 * Registers the infrastructure layer's services with the dependency injection container, each as a
 * singleton. It includes two Entity Framework Core context factories for separate SQLite
 * databases, whose file locations come from the shared AppPathProvider. Call it once while
 * building the service collection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Infrastructure.Configuration;
using cydetra.guardian.Infrastructure.Data;
using cydetra.guardian.Infrastructure.Services;

namespace cydetra.guardian.Infrastructure;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddGuardianInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<AppPathProvider>();
        services.AddSingleton<ISettingsService, SettingsService>();
        // The options lambda resolves AppPathProvider from the container when the factory builds
        // its options. The Singleton lifetime lets the singleton services registered below take
        // this factory as a dependency.
        services.AddDbContextFactory<GuardianDbContext>((provider, options) =>
        {
            var paths = provider.GetRequiredService<AppPathProvider>();
            options.UseSqlite($"Data Source={paths.DatabasePath}");
        }, ServiceLifetime.Singleton);
        // History data goes to its own SQLite file, configured the same way as the main context
        // but using HistoryDatabasePath.
        services.AddDbContextFactory<HistoryDbContext>((provider, options) =>
        {
            var paths = provider.GetRequiredService<AppPathProvider>();
            options.UseSqlite($"Data Source={paths.HistoryDatabasePath}");
        }, ServiceLifetime.Singleton);
        services.AddSingleton<IArchiveService, ArchiveService>();
        services.AddSingleton<IFolderSourceService, FolderSourceService>();
        services.AddSingleton<IRuleRuntimeStateService, RuleRuntimeStateService>();
        services.AddSingleton<IJavaScriptActionService, JavaScriptActionService>();
        services.AddSingleton<IGuardianCleanupService, GuardianCleanupService>();
        services.AddSingleton<IExecutionJournalService, ExecutionJournalService>();
        services.AddSingleton<IExecutionActivityService, ExecutionActivityService>();
        services.AddSingleton<IDiagnosticExportService, DiagnosticExportService>();
        services.AddSingleton<IActionExecutor, ActionExecutor>();
        services.AddSingleton<IWatcherCoordinator, WatcherCoordinator>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        // Returns the same collection so further registrations can be chained.
        return services;
    }
}
