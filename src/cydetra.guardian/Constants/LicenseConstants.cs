namespace cydetra.guardian.Constants;

/// <summary>
/// Konstante Werte für Lizenz-Management und Anwendungskonfiguration
/// </summary>
public static class LicenseConstants
{
    /// <summary>
    /// Unique identifier for this application for license server and Update Client
    /// </summary>
    public const string AppKey = "GUAR1";

    /// <summary>
    /// Configuration folder name in LocalApplicationData (used by Update Client)
    /// </summary>
    public const string AppConfigFolderName = "RSKGUARDIAN";
    /// <summary>
    /// Vendor folder name, kept beside AppConfigFolderName. Being a const, its value is copied into
    /// every assembly that references it at compile time, so changing it requires rebuilding those
    /// assemblies too.
    /// </summary>
    public const string CompanyFolder = "vendor.example";

    /// <summary>
    /// Default language code
    /// </summary>
    public const string DefaultLanguageCode = "de";
    
    /// <summary>
    /// License Server URL
    /// </summary>
    public const string LicenseServerUrl = "https://operations.vendor.example";
}
