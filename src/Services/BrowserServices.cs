/*
 * Builds one instance of each browser service and holds it, so every part of the app shares the
 * same instances. The constructor wires the dependencies in order. Initialize then prepares the
 * data directory and the database schema, and only after that do favorites and downloads load from
 * the database.
 */
namespace JalviNex.Services;

public sealed class BrowserServices
{
    public BrowserServices(SettingsService settingsService, ChromiumEnvironmentService chromiumEnvironment)
    {
        SettingsService = settingsService;
        ChromiumEnvironment = chromiumEnvironment;
        Database = new BrowserDatabase(AppPaths.DatabaseFile);
        Favorites = new FavoriteService(Database);
        History = new HistoryService(Database);
        Downloads = new DownloadService(Database);
        // BrowsingData receives the same History and Downloads instances, so clearing data changes
        // the records the rest of the app sees.
        BrowsingData = new BrowsingDataService(History, Downloads);
        InstallationIdentity = new InstallationIdentityService();
        Updates = new UpdateService(InstallationIdentity);
    }

    public SettingsService SettingsService { get; }
    public ChromiumEnvironmentService ChromiumEnvironment { get; }
    public BrowserDatabase Database { get; }
    public FavoriteService Favorites { get; }
    public HistoryService History { get; }
    public DownloadService Downloads { get; }
    public BrowsingDataService BrowsingData { get; }
    public InstallationIdentityService InstallationIdentity { get; }
    public UpdateService Updates { get; }

    /// <summary>
    /// Call this after construction and before using Favorites or Downloads. The schema must exist
    /// before Load reads the tables.
    /// </summary>
    public void Initialize()
    {
        AppPaths.EnsureCreated();
        Database.Initialize();
        Favorites.Load();
        Downloads.Load();
    }
}
