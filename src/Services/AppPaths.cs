/*
 * Defines the app's folder layout under local application data, plus a fixed download folder, and
 * a small append-only logger that writes into the logs folder. EnsureCreated makes all the
 * folders. IsStartPage compares a URL with the start page file's URI.
 */
using System.IO;

namespace JalviNex.Services;

/// <summary>极速浏览器日志工具。</summary>
public static class AppLog
{
    /// <summary>
    /// One lock serves all writers, so lines from different threads are appended whole and one at a
    /// time.
    /// </summary>
    private static readonly object SyncRoot = new();

    public static string LogFile => Path.Combine(AppPaths.LogDirectory, "app.log");

    public static void Info(string area, string message)
    {
        Write("INFO", area, message);
    }

    public static void Error(string area, Exception exception)
    {
        Write("ERROR", area, exception.ToString());
    }

    public static void Error(string area, string message)
    {
        Write("ERROR", area, message);
    }

    private static void Write(string level, string area, string message)
    {
        // Any failure, including an unwritable file, is swallowed so logging never throws into the
        // caller.
        try
        {
            lock (SyncRoot)
            {
                // Creating the folder on each write lets logging work even before EnsureCreated
                // has run.
                Directory.CreateDirectory(AppPaths.LogDirectory);
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{area}] {message}{Environment.NewLine}";
                File.AppendAllText(LogFile, line);
            }
        }
        catch
        {
        }
    }
}

/// <summary>应用目录集中定义。</summary>
public static class AppPaths
{
    /// <summary>
    /// Static initializers run in declaration order, so RootDirectory must stay above the paths
    /// built from it, just as StartPageFile must stay above StartPageUri.
    /// </summary>
    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalviNex");

    public static string SettingsFile { get; } = Path.Combine(RootDirectory, "settings.json");
    public static string InstallationFile { get; } = Path.Combine(RootDirectory, "installation.json");
    public static string DatabaseFile { get; } = Path.Combine(RootDirectory, "browser.db");

    public static string WebViewDataDirectory { get; } = Path.Combine(RootDirectory, "WebView2");

    /// <summary>下载目录固定为 %USERPROFILE%\Downloads\JalviNex。</summary>
    public static string DownloadDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Downloads",
        "JalviNex");

    public static string UpdateDirectory { get; } = Path.Combine(RootDirectory, "updates");
    public static string LogDirectory { get; } = Path.Combine(RootDirectory, "logs");

    /// <summary>内置起始页文件路径。</summary>
    public static string StartPageFile { get; } = Path.Combine(AppContext.BaseDirectory, "Assets", "start.html");

    public static string StartPageUri { get; } = new Uri(StartPageFile).AbsoluteUri;

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(WebViewDataDirectory);
        Directory.CreateDirectory(DownloadDirectory);
        Directory.CreateDirectory(UpdateDirectory);
        Directory.CreateDirectory(LogDirectory);
    }

    /// <summary>判断 URL 是否为内置起始页。</summary>
    public static bool IsStartPage(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var candidate)
            || !Uri.TryCreate(StartPageUri, UriKind.Absolute, out var start))
        {
            return false;
        }

        // Two file URIs are compared by full local path, ignoring case, so different spellings of
        // the same file still match. Otherwise the absolute URI strings are compared, also
        // ignoring case.
        if (candidate.IsFile && start.IsFile)
        {
            return string.Equals(
                Path.GetFullPath(candidate.LocalPath),
                Path.GetFullPath(start.LocalPath),
                StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(candidate.AbsoluteUri, start.AbsoluteUri, StringComparison.OrdinalIgnoreCase);
    }
}
