/*
 * A typed settings tree with defaults: German language code, Light theme, 1200 ms debounce,
 * 15-minute rescan, cleanup on with 30-day and 1024 MB limits, and both integration endpoints off
 * with empty addresses. Nested objects start via new(), so a fresh tree has no null branches.
 */
namespace cydetra.guardian.Domain.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Starts false even though LanguageCode already has a value.
    /// </summary>
    public bool HasCompletedLanguageSelection { get; set; }
    public string LanguageCode { get; set; } = "de";
    public string Theme { get; set; } = "Light";
    public bool StartWithWindows { get; set; }
    public bool StartMinimizedToTray { get; set; }
    public bool MonitoringPaused { get; set; }
    public int DebounceMilliseconds { get; set; } = 1200;
    public int RescanIntervalMinutes { get; set; } = 15;
    public CleanupSettings Cleanup { get; set; } = new();
    public IntegrationSettings Integrations { get; set; } = new();
}

public sealed class CleanupSettings
{
    public bool EnableRecycleBinCleanup { get; set; } = true;
    public int RecycleBinMaxAgeDays { get; set; } = 30;
    public int RecycleBinMaxSizeMb { get; set; } = 1024;
    public bool EnableWorkspaceCleanup { get; set; } = true;
    public bool EnableHistoryCleanup { get; set; } = true;
    public int HistoryRetentionDays { get; set; } = 30;
}

public sealed class IntegrationSettings
{
    public EndpointSettings LicenseClient { get; set; } = new();
    public EndpointSettings UpdateClient { get; set; } = new();
}

public sealed class EndpointSettings
{
    public bool Enabled { get; set; }
    public string Endpoint { get; set; } = string.Empty;
}
