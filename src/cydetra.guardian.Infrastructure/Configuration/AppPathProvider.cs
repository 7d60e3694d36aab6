namespace cydetra.guardian.Infrastructure.Configuration;

/// <summary>
/// The app's folders and files under the user's local application data folder. The root folder,
/// which also holds both databases, is created here; the other folders are created by their users.
/// </summary>
public sealed class AppPathProvider
{
    public AppPathProvider()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        RootPath = Path.Combine(localAppData, "cydetra.guardian");
        Directory.CreateDirectory(RootPath);
    }

    public string RootPath { get; }

    public string ConfigFilePath => Path.Combine(RootPath, "settings.json");

    public string DatabasePath => Path.Combine(RootPath, "guardian.db");

    public string HistoryDatabasePath => Path.Combine(RootPath, "history.db");

    public string LogsPath => Path.Combine(RootPath, "Logs");

    public string WorkspaceRootPath => Path.Combine(RootPath, "Workspaces");

    public string RecycleBinPath => Path.Combine(RootPath, "RecycleBin");
}
