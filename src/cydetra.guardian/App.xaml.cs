/*
 * Starts the WPF app as a single instance per logon session, builds a generic host with the app's
 * services, loads settings, asks for a language once, applies resource dictionaries and runs a
 * license check before showing the tray and main window. The rest of startup (host start, database
 * migration and seeding, journal setup, window data, license readiness, update check, watcher
 * start) continues in a background task that reports any failure and exits. OnExit disposes the
 * watcher coordinator, tray and host, then releases the mutex. Windows close only after
 * RequestExit sets the exit flag. RequestRestart relaunches through a delayed cmd command before
 * exiting. The static GetRequiredService works only once the host has been built.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using cydetra.guardian.Application.Extensions;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Models;
using cydetra.guardian.ViewModels;
using cydetra.guardian.Helpers;
using cydetra.guardian.Services;
using cydetra.guardian.Infrastructure;

namespace cydetra.guardian;

/// <summary>
/// WPF application entry point and dependency wiring.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so another user on the same
    /// machine can run their own instance.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\cydetra.guardian.Singleton";
    private IHost? _host;
    /// <summary>
    /// Set only by RequestExit and never reset; CanWindowClose exposes it.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Holds the background startup sequence begun at the end of OnStartup; that sequence handles
    /// its own failures in its catch block.
    /// </summary>
    private Task? _startupInitializationTask;
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process created the mutex; OnExit releases it only then, because
    /// ReleaseMutex throws on a mutex the thread does not own.
    /// </summary>
    private bool _ownsSingleInstanceMutex;
    public const string CurrentVersion = "1.1.2";
    private const string ManifestUrl = "https://update.vendor.example/cydetra.guardian/update.json";

    protected override async void OnStartup(StartupEventArgs e)
    {
        // With initiallyOwned true, this thread owns the mutex at once if the name is new; if the
        // name already exists, createdNew is false and no ownership is taken.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        _ownsSingleInstanceMutex = createdNew;
        if (!createdNew)
        {
            System.Windows.MessageBox.Show(
                LocalizationHelper.GetString("InstanceAlreadyRunning_Message"),
                LocalizationHelper.GetString("App_Title"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            // OnExit still runs after this, but _host is null and ownership is false, so it only
            // disposes the mutex handle.
            Shutdown();
            return;
        }

        var startupStopwatch = Stopwatch.StartNew();
        // Closing the language dialog or the main window does not end the app; it ends only
        // through an explicit Shutdown call.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Marking the exception handled stops UI dispatcher exceptions from ending the process;
        // the error is logged and shown instead.
        DispatcherUnhandledException += (_, args) =>
        {
            HandleException(args.Exception);
            args.Handled = true;
        };

        // Exceptions from other threads cannot be marked handled here. If ExceptionObject is not
        // an Exception, null is passed and "Unknown error" is logged.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            HandleException(args.ExceptionObject as Exception);
        };

        // The host is built but not started here; StartAsync runs later in CompleteStartupAsync,
        // after the window has been shown.
        _host = Host.CreateDefaultBuilder()
            .ConfigureLogging(logging => logging.AddDebug())
            .ConfigureServices(services =>
            {
                services.AddGuardianApplication();
                services.AddGuardianInfrastructure();
                services.AddSingleton<ITrayService, TrayService>();
                services.AddSingleton<INotificationService, DesktopNotificationService>();
                services.AddSingleton<WindowsStartupService>();
                services.AddSingleton<GuardianDialogService>();
                // The view model and window are singletons, so each GetRequiredService<MainWindow>
                // call returns the same instance.
                services.AddSingleton<MainWindowViewModel>();
                services.AddSingleton<MainWindow>();
            })
            .Build();

        // Settings are loaded first because language, theme, autostart, tray state and window
        // visibility all come from them.
        var settingsService = GetRequiredService<ISettingsService>();
        var settings = await settingsService.LoadAsync();

        if (!settings.HasCompletedLanguageSelection)
        {
            var languageDialog = new Dialogs.LanguageSelectionDialog(settings.LanguageCode);
            var result = languageDialog.ShowDialog();
            if (result == true)
            {
                settings.LanguageCode = languageDialog.SelectedLanguageCode;
            }

            // The flag is set even if the dialog is cancelled, which keeps the stored language, so
            // the dialog appears at most once.
            settings.HasCompletedLanguageSelection = true;
            await settingsService.SaveAsync();
        }

        // Resources looked up after this, such as the update prompt texts below, come from the
        // chosen language.
        ApplyLanguage(settings.LanguageCode);
        ApplyTheme(settings.Theme);
        GetRequiredService<WindowsStartupService>().ApplyStartupRegistration(settings.StartWithWindows);

        try
        {
            var licenseConfig = new License.Client.LicenseManagerConfig(
                appKey: "GUAR1",
                appConfigFolderName: "RSKGUARDIAN",
                companyFolder: "vendor.example",
                languageCode: settings.LanguageCode,
                licenseServerUrl: "https://operations.vendor.example");
            // A false result ends the app before the tray or main window is created.
            if (!License.Client.LicenseManager.EnsureLicensedOrTrial(licenseConfig, trialDays: 7))
            {
                Shutdown();
                return;
            }
        }
        catch (Exception ex)
        {
            // Any exception during the check also ends the app, after showing its message and
            // stack trace.
            System.Windows.MessageBox.Show(
                $"License check error: {ex.Message}\n\nStack: {ex.StackTrace}",
                "License Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Shutdown();
            return;
        }

        var trayService = GetRequiredService<ITrayService>();
        trayService.Initialize();
        trayService.UpdatePausedState(settings.MonitoringPaused);

        var mainWindow = GetRequiredService<MainWindow>();
        MainWindow = mainWindow;

        // When starting minimized, the window is still resolved and assigned to MainWindow but not
        // shown.
        if (!settings.StartMinimizedToTray)
        {
            mainWindow.Show();
            mainWindow.Activate();
        }

        // Not awaited: OnStartup goes on while the remaining startup steps run.
        // CompleteStartupAsync catches its own failures.
        _startupInitializationTask = CompleteStartupAsync(settings, mainWindow, startupStopwatch);

        var app = System.Windows.Application.Current;
        // TryFindResource searches the language dictionary applied above; each fallback text is
        // used when its key is missing.
        var message = app?.TryFindResource("Update_Message") as string ?? "A new version is available. Do you want to open the update page?";
        var promptTitle = app?.TryFindResource("Update_Title") as string ?? "Update Found";
        var yesButton = app?.TryFindResource("Update_YesButton") as string ?? "Open now";
        var noButton = app?.TryFindResource("Update_NoButton") as string ?? "Later";

        var options = new cydetra.Update.UpdateCheckOptions
        {
            PromptMessage = message,
            PromptTitle = promptTitle,
            UseCustomDialog = true,
            YesButtonText = yesButton,
            NoButtonText = noButton
        };

        // Fire-and-forget, so its result and any exception are discarded. It runs separately from
        // the IUpdateService check in CompleteStartupAsync.
        _ = cydetra.Update.SimpleUpdateChecker.CheckForUpdateAndPromptAsync(ManifestUrl, CurrentVersion, options);

        base.OnStartup(e);
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            try
            {
                // Failures while disposing the watcher coordinator are swallowed so that the tray,
                // host and mutex are still cleaned up.
                await GetRequiredService<IWatcherCoordinator>().DisposeAsync();
            }
            catch
            {
            }

            GetRequiredService<ITrayService>().Dispose();
            await _host.StopAsync();
            _host.Dispose();
        }

        // ReleaseMutex must run on the thread that took ownership. The awaits above use no
        // ConfigureAwait(false), so execution resumes on the UI thread that acquired the mutex in
        // OnStartup.
        if (_ownsSingleInstanceMutex && _singleInstanceMutex is not null)
        {
            _singleInstanceMutex.ReleaseMutex();
        }

        // The handle is disposed in every case, including the second-instance path where the mutex
        // was never owned.
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        _ownsSingleInstanceMutex = false;

        base.OnExit(e);
    }

    public static void ApplyLanguage(string languageCode)
    {
        // Swaps the existing Strings.* dictionary for the requested language; for example, "en"
        // loads Resources/Lang/Strings.en.xaml, and if that fails to load, the German file is
        // used.
        ReplaceDictionaryBySourcePrefix("Resources/Lang/Strings.", $"Resources/Lang/Strings.{languageCode}.xaml", "Resources/Lang/Strings.de.xaml");
    }

    public static void ApplyTheme(string theme)
    {
        ReplaceDictionaryBySourcePrefix("Resources/Themes/LightTheme.xaml", "Resources/Themes/LightTheme.xaml", "Resources/Themes/LightTheme.xaml");
    }

    /// <summary>
    /// Throws InvalidOperationException before the host is built, for example on the
    /// second-instance path. It also throws if T is not registered.
    /// </summary>
    public static T GetRequiredService<T>() where T : class
    {
        if (Current is not App app || app._host is null)
        {
            throw new InvalidOperationException("Host not initialized.");
        }

        return app._host.Services.GetRequiredService<T>();
    }

    public void RequestExit()
    {
        _exitRequested = true;
        Shutdown();
    }

    /// <summary>
    /// The relaunch is scheduled before this process exits. If no executable path is found, the app
    /// still exits but does not relaunch.
    /// </summary>
    public void RequestRestart()
    {
        var executablePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;

        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            var arguments = BuildRestartArguments();
            StartRestartProcessDelayed(executablePath, arguments);
        }

        RequestExit();
    }

    public bool CanWindowClose() => _exitRequested;

    /// <summary>
    /// Pads MergedDictionaries with empty dictionaries until index exists, then replaces that slot,
    /// so an index equal to Count appends one. If the path throws, the fallback is loaded instead,
    /// and a failure there propagates.
    /// </summary>
    private static void ReplaceDictionary(int index, string path, string fallback)
    {
        while (Current.Resources.MergedDictionaries.Count <= index)
        {
            Current.Resources.MergedDictionaries.Add(new ResourceDictionary());
        }

        try
        {
            Current.Resources.MergedDictionaries[index] = new ResourceDictionary
            {
                Source = new Uri(path, UriKind.Relative)
            };
        }
        catch
        {
            Current.Resources.MergedDictionaries[index] = new ResourceDictionary
            {
                Source = new Uri(fallback, UriKind.Relative)
            };
        }
    }

    /// <summary>
    /// Returns without action when there is no Application. When no dictionary matches, the new one
    /// is appended at the end.
    /// </summary>
    private static void ReplaceDictionaryBySourcePrefix(string sourcePrefix, string path, string fallback)
    {
        if (Current is null)
        {
            return;
        }

        var dictionaries = Current.Resources.MergedDictionaries;
        var index = FindDictionaryIndexBySourcePrefix(dictionaries, sourcePrefix);

        if (index < 0)
        {
            ReplaceDictionary(dictionaries.Count, path, fallback);
            return;
        }

        ReplaceDictionary(index, path, fallback);
    }

    private static int FindDictionaryIndexBySourcePrefix(IList<ResourceDictionary> dictionaries, string sourcePrefix)
    {
        for (var index = 0; index < dictionaries.Count; index++)
        {
            var source = dictionaries[index].Source?.OriginalString;
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            // Any source that contains the prefix, compared case-insensitively, counts as a match,
            // and the first match in list order wins.
            if (source.EndsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase) ||
                source.Contains(sourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Migrations run before seeding so the seed data meets the current schema. The context is
    /// disposed when the method returns.
    /// </summary>
    private async Task InitializeDatabaseAsync()
    {
        var dbFactory = GetRequiredService<IDbContextFactory<cydetra.guardian.Infrastructure.Data.GuardianDbContext>>();

        await using var db = await dbFactory.CreateDbContextAsync();
        await db.Database.MigrateAsync();
        await cydetra.guardian.Infrastructure.Seeding.GuardianSeedData.SeedAsync(db);
    }

    private async Task CompleteStartupAsync(AppSettings settings, MainWindow mainWindow, Stopwatch startupStopwatch)
    {
        try
        {
            // Task.Yield hands control back to OnStartup at once, before any host work starts.
            await Task.Yield();

            // After ConfigureAwait(false) the later steps may run off the UI thread, so UI work is
            // sent back through Dispatcher.InvokeAsync.
            await _host!.StartAsync().ConfigureAwait(false);
            LogStartupStep("Host started", startupStopwatch);

            await InitializeDatabaseAsync().ConfigureAwait(false);
            LogStartupStep("Database initialized", startupStopwatch);

            await GetRequiredService<IExecutionJournalService>().InitializeAsync().ConfigureAwait(false);
            LogStartupStep("History database initialized", startupStopwatch);

            // The window's initialization yields on its dispatcher, so it is started on the UI thread.
            await Dispatcher.InvokeAsync(mainWindow.EnsureInitializedAsync).Task.Unwrap().ConfigureAwait(false);
            LogStartupStep("Main window data loaded", startupStopwatch);

            // If the license is not ready, the app exits on the UI thread and the update check and
            // watcher start are skipped.
            var licenseReady = await GetRequiredService<ILicenseService>().EnsureReadyAsync(settings).ConfigureAwait(false);
            if (!licenseReady)
            {
                await Dispatcher.InvokeAsync(RequestExit);
                return;
            }
            LogStartupStep("License ready", startupStopwatch);

            await GetRequiredService<IUpdateService>().CheckForUpdatesAsync(settings).ConfigureAwait(false);
            LogStartupStep("Update check completed", startupStopwatch);

            // The watcher starts last, once the database and license are ready. The window is then
            // refreshed on the UI thread to show the running state.
            await GetRequiredService<IWatcherCoordinator>().StartAsync().ConfigureAwait(false);
            await Dispatcher.InvokeAsync(mainWindow.RefreshRuntimeStatus);
            LogStartupStep("Watcher started", startupStopwatch);
        }
        catch (Exception exception)
        {
            // A failed step is reported and the app then exits, with both calls made on the UI
            // thread.
            await Dispatcher.InvokeAsync(() => HandleException(exception));
            await Dispatcher.InvokeAsync(RequestExit);
        }
    }

    /// <summary>
    /// Appends an entry to a temp-folder log (a round-trip "O" timestamp, the exception text, then
    /// a 60-dash separator) and then shows the message. A failure to write the log never stops the
    /// message box.
    /// </summary>
    private static void HandleException(Exception? exception)
    {
        try
        {
            var logPath = Path.Combine(Path.GetTempPath(), "cydetra.guardian-error.log");
            var logBody = new StringBuilder()
                .AppendLine(DateTime.Now.ToString("O"))
                .AppendLine(exception?.ToString() ?? "Unknown error")
                .AppendLine(new string('-', 60))
                .ToString();
            File.AppendAllText(logPath, logBody);
        }
        catch
        {
            // Ignore logging errors in the exception handler.
        }

        System.Windows.MessageBox.Show(
            exception?.Message ?? string.Empty,
            LocalizationHelper.GetString("App_Title"),
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
    }

    private static void LogStartupStep(string step, Stopwatch stopwatch)
    {
    }

    /// <summary>
    /// Element 0 of GetCommandLineArgs is the program path, so only the remaining arguments are
    /// forwarded; for example, ["app.exe", "--tray", "a b"] becomes --tray "a b".
    /// </summary>
    private static string BuildRestartArguments()
    {
        var args = Environment.GetCommandLineArgs();
        if (args.Length <= 1)
        {
            return string.Empty;
        }

        return string.Join(" ", args.Skip(1).Select(QuoteArgument));
    }

    private static string QuoteArgument(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        // Arguments with no whitespace, quotes or cmd metacharacters pass through unchanged. Any
        // others are wrapped in quotes with inner quotes doubled, so say"hi becomes "say""hi".
        if (value.IndexOfAny([' ', '\t', '"', '&', '|', '<', '>', '^', '(', ')']) < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// cmd waits one second with timeout and then runs start; the empty "" is the window title that
    /// start expects before a quoted program path. A launch failure is reported, and RequestRestart
    /// still exits.
    /// </summary>
    private static void StartRestartProcessDelayed(string executablePath, string arguments)
    {
        try
        {
            var quotedExe = QuoteForCmd(executablePath);
            var commandLine = string.IsNullOrWhiteSpace(arguments)
                ? $"/c timeout /t 1 /nobreak >nul & start \"\" {quotedExe}"
                : $"/c timeout /t 1 /nobreak >nul & start \"\" {quotedExe} {arguments}";

            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = commandLine,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }
        catch (Exception exception)
        {
            HandleException(exception);
        }
    }

    /// <summary>
    /// The path is always quoted because cmd passes it on and it may contain spaces; an empty or
    /// blank value becomes "".
    /// </summary>
    private static string QuoteForCmd(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "\"\"";
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
