namespace cydetra.guardian.Constants;

/// <summary>
/// Application-wide values that are not part of the licence configuration.
/// </summary>
public static class AppConstants
{
    /// <summary>
    /// Product website, opened by the About dialog's buy button; the same address the About dialog
    /// shows when no Lbl_Website resource is set.
    /// </summary>
    public const string WebSiteUrl = "https://www.vendor.example";
}
