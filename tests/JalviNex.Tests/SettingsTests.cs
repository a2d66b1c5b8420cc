/*
 * Checks that settings written to the settings file load back unchanged. Also checks that Load
 * repairs compatibility domains and old start pages and falls back to defaults when the file is
 * not JSON. Save raises Changed unless passed false, and compatibility domains are normalised,
 * kept sorted and removed.
 */
using System.IO;
using JalviNex.Models;
using JalviNex.Services;

namespace JalviNex.Tests;

public class SettingsTests
{
    [Fact]
    public void SessionSavedIsTheSessionLoaded()
    {
        var services = TestServices.StartFresh();
        var settings = services.SettingsService.Settings;
        settings.LastSession = [new SessionTab { Url = "https://a.example/", Engine = BrowserEngineKind.InternetExplorer }, new SessionTab { Url = "quavidor://history" }];
        settings.ActiveTabIndex = 1;
        settings.SessionClosedCleanly = false;
        // Passing false saves without raising Changed.
        services.SettingsService.Save(false);

        // A separate service reads the file, so the check covers the saved JSON rather than the
        // object in memory.
        var loaded = new SettingsService();
        loaded.Load();

        // The second tab had no engine set, so it loads as Chromium.
        Assert.Equal(
            [("https://a.example/", BrowserEngineKind.InternetExplorer), ("quavidor://history", BrowserEngineKind.Chromium)],
            loaded.Settings.LastSession.Select(tab => (tab.Url, tab.Engine)));
        Assert.Equal(1, loaded.Settings.ActiveTabIndex);
        Assert.False(loaded.Settings.SessionClosedCleanly);
        // The engine is written by name, not as a number.
        Assert.Contains("\"InternetExplorer\"", File.ReadAllText(AppPaths.SettingsFile));
    }

    [Fact]
    public void LoadCleansDomainsResetsOldStartPagesAndSurvivesACorruptFile()
    {
        var service = TestServices.StartFresh().SettingsService;
        File.WriteAllText(AppPaths.SettingsFile,
            """{ "HomePageUrl": "file:///opt/old/Assets/start.html", "ShowBookmarkBar": false, "CompatibilityDomains": ["", "Example.com", "example.COM", "b.org"] }""");

        service.Load();

        // The empty entry is dropped, and Example.com and example.COM collapse into one entry that
        // keeps the first spelling.
        Assert.Equal(["Example.com", "b.org"], service.Settings.CompatibilityDomains);
        // A home page pointing at an old start.html file is reset to the current start page. Other
        // values such as ShowBookmarkBar are kept.
        Assert.Equal(AppPaths.StartPageUri, service.Settings.HomePageUrl);
        Assert.False(service.Settings.ShowBookmarkBar);

        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        // Unparsable JSON gives default settings: the bookmark bar is shown, there are no domains
        // and the start page is the home page.
        service.Load();

        Assert.True(service.Settings.ShowBookmarkBar);
        Assert.Empty(service.Settings.CompatibilityDomains);
        Assert.Equal(AppPaths.StartPageUri, service.Settings.HomePageUrl);
    }

    [Fact]
    public void SaveRaisesChangedUnlessToldNotTo()
    {
        var service = TestServices.StartFresh().SettingsService;
        var raised = 0;
        service.Changed += (_, _) => raised++;

        service.Save(false);
        Assert.Equal(0, raised);
        service.Save();
        Assert.Equal(1, raised);
    }

    [Fact]
    public void CompatibilitySitesAreNormalisedSortedAndRemoved()
    {
        var services = TestServices.StartFresh();
        var settings = services.SettingsService.Settings;

        Assert.True(CompatibilityRuleService.AddDomain(settings, "https://WWW.Example.com/x", out var normalized));
        Assert.Equal("example.com", normalized);
        Assert.True(CompatibilityRuleService.AddDomain(settings, "a.net", out _));
        // A domain that is already present still returns true but is not added twice.
        Assert.True(CompatibilityRuleService.AddDomain(settings, "EXAMPLE.com", out _));
        Assert.False(CompatibilityRuleService.AddDomain(settings, "   ", out var blank));
        Assert.Equal(string.Empty, blank);
        // Domains are kept sorted.
        Assert.Equal(["a.net", "example.com"], settings.CompatibilityDomains);

        Assert.True(CompatibilityRuleService.RemoveDomain(settings, "Example.com"));
        // Removal ignores case. A second removal returns false because the domain is already gone.
        Assert.False(CompatibilityRuleService.RemoveDomain(settings, "example.com"));
        Assert.Equal(["a.net"], settings.CompatibilityDomains);
    }
}
