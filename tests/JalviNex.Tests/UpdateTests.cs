/*
 * Checks the update service against a small HTTP server that the test runs on the loopback
 * address. The feed URL is passed through an environment variable, and the check compares the
 * feed's version with the running one. The download step saves the installer in the update folder.
 * Also checks the installation identity, whose uuid is sent with each check and survives restarts.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalviNex.Models;
using JalviNex.Services;

namespace JalviNex.Tests;

public class UpdateTests
{
    /// <summary>
    /// Binding port 0 lets the system pick a free port, which is released at once so HttpListener
    /// can take it. When the port is used on its own, nothing listens on it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Serves the feed JSON at /latest.json and a small file at /setup.exe on 127.0.0.1, keeping
    /// the query strings it was asked with.
    /// </summary>
    private static (HttpListener Listener, List<string> Queries, string Feed) ServeFeed(string version)
    {
        var root = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        var queries = new List<string>();
        // Requests are answered on a background task until the listener stops. At that point
        // GetContextAsync throws and the loop returns.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                // /latest.json gets the feed, with a download link pointing back to this server.
                // Any other path gets the installer body.
                var body = context.Request.Url!.AbsolutePath == "/latest.json"
                    ? $$"""{"version":"{{version}}","downloadUrl":"{{root}}setup.exe","notes":"修复问题"}"""
                    : "installer";
                // The list is locked because requests are handled on a different thread from the
                // test.
                lock (queries) queries.Add(context.Request.Url.Query);
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return (listener, queries, root + "latest.json");
    }

    [Fact]
    public async Task UpdateCheckFindsNewerVersionsAndDownloadsThem()
    {
        var services = TestServices.StartFresh();
        var (newer, queries, feed) = ServeFeed("9.1.0");
        // Disposing the listener at the end of the test stops it, which also ends its loop.
        using var _ = newer;
        Environment.SetEnvironmentVariable(UpdateService.FeedVariable, feed);
        UpdateCheckResult? raised = null;
        services.Updates.StatusChanged += (_, result) => raised = result;

        // 9.1.0 is newer than the running 1.0.0, so the result is Available and the same result
        // object is raised through StatusChanged.
        var found = await services.Updates.CheckForUpdatesAsync(true);

        Assert.Equal(UpdateCheckStatus.Available, found.Status);
        Assert.Equal("9.1.0", found.LatestVersion);
        Assert.Equal("1.0.0", found.CurrentVersion);
        Assert.Same(found, raised);
        Assert.True(services.Updates.HasAvailableUpdate);
        // Only the feed has been fetched so far, and its query carries this installation's uuid.
        Assert.Contains("uuid=" + services.InstallationIdentity.GetOrCreate().Uuid, queries.Single());

        var installer = await services.Updates.DownloadUpdateAsync(found);
        // The installer is saved under the file name taken from the download URL.
        Assert.Equal(Path.Combine(AppPaths.UpdateDirectory, "setup.exe"), installer);
        Assert.Equal("installer", File.ReadAllText(installer));

        var (same, _, sameFeed) = ServeFeed("1.0.0");
        using var __ = same;
        Environment.SetEnvironmentVariable(UpdateService.FeedVariable, sameFeed);
        // A feed with the running version reports Latest and clears HasAvailableUpdate.
        Assert.Equal(UpdateCheckStatus.Latest, (await services.Updates.CheckForUpdatesAsync(false)).Status);
        Assert.False(services.Updates.HasAvailableUpdate);
    }

    [Fact]
    public async Task UpdateCheckReportsFeedsThatDoNotAnswer()
    {
        var updates = TestServices.StartFresh().Updates;
        var raised = 0;
        updates.StatusChanged += (_, _) => raised++;

        // A port with nothing listening makes the request fail.
        Environment.SetEnvironmentVariable(UpdateService.FeedVariable, $"http://127.0.0.1:{FreePort()}/latest.json");
        // With true, the failure is returned without raising StatusChanged. With false, the event
        // is raised and the result carries a message.
        Assert.Equal(UpdateCheckStatus.Error, (await updates.CheckForUpdatesAsync(true)).Status);
        Assert.Equal(0, raised);
        var failed = await updates.CheckForUpdatesAsync(false);
        Assert.Equal(UpdateCheckStatus.Error, failed.Status);
        Assert.NotEmpty(failed.Message);
        Assert.Equal(1, raised);

        // With no feed set, the message names the variable to set.
        Environment.SetEnvironmentVariable(UpdateService.FeedVariable, null);
        Assert.Contains(UpdateService.FeedVariable, (await updates.CheckForUpdatesAsync(false)).Message);
        Assert.False(updates.HasAvailableUpdate);
    }

    [Fact]
    public void InstallationIdentityLastsAcrossRunsAndIsRenewedWhenCorrupt()
    {
        TestServices.StartFresh();
        // Deleting the file makes the next GetOrCreate behave as a first launch.
        File.Delete(AppPaths.InstallationFile);

        var first = new InstallationIdentityService().GetOrCreate();
        // A new service reads the saved file, so the uuid is kept and FirstLaunch is false.
        var second = new InstallationIdentityService().GetOrCreate();

        Assert.True(first.FirstLaunch);
        Assert.False(second.FirstLaunch);
        Assert.Equal(first.Uuid, second.Uuid);

        // A file that is not JSON is replaced by a new identity, which counts as a first launch.
        File.WriteAllText(AppPaths.InstallationFile, "{ broken");
        var renewed = new InstallationIdentityService().GetOrCreate();
        Assert.True(renewed.FirstLaunch);
        Assert.NotEqual(first.Uuid, renewed.Uuid);
    }
}
