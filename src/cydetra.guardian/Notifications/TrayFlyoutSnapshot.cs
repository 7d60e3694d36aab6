using System.Collections.Generic;

namespace cydetra.guardian.Notifications
{
    /// <summary>
    /// Immutable tray flyout view data.
    /// </summary>
    public sealed record TrayFlyoutSnapshot(
        string PauseResumeText,
        string PauseResumeGlyph,
        string WatcherStatusShortText,
        string WatcherStatusTooltip,
        string WatchedFoldersShortText,
        string WatchedFoldersTooltip,
        string IntervalRulesShortText,
        string IntervalRulesTooltip,
        string DailyRulesShortText,
        string DailyRulesTooltip,
        IReadOnlyList<TrayFlyoutManualRuleItem> ManualRules,
        IReadOnlyList<TrayFlyoutHistoryItem> RecentHistory);
}
