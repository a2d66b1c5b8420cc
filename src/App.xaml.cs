/*
 * Starts the browser: switches the IE engine to IE11 mode before any WebBrowser exists, loads the
 * settings, notes whether the last run closed cleanly, builds the shared services once and shows
 * the main window with them.
 */
using System.Windows;
using JalviNex.Services;

namespace JalviNex;

public partial class App : Application
{
    /// <summary>
    /// Read by MainWindow_Loaded, which offers to restore the last tabs when this is false.
    /// </summary>
    public bool PreviousSessionClosedCleanly { get; private set; } = true;

    /// <summary>
    /// Set by the About page once an update install starts, so closing skips the prompt.
    /// </summary>
    public bool IsUpdateRestarting { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        InternetExplorerEmulation.Enable();
        var settingsService = new SettingsService();
        settingsService.Load();
        PreviousSessionClosedCleanly = settingsService.Settings.SessionClosedCleanly;
        var services = new BrowserServices(settingsService, new ChromiumEnvironmentService());
        services.Initialize();
        MainWindow = new MainWindow(services);
        MainWindow.Show();
    }
}
