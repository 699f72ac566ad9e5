using QPad.Data;
using QPad.Settings;
using Xunit;

namespace QPad.Tests;

public class SettingsTests
{
    private readonly AppPaths paths = new(Directory.CreateTempSubdirectory("qpad").FullName);

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        var settings = new SettingsService(paths);
        Assert.Equal(paths.QueriesFolder, settings.Current.QueriesFolder);
        Assert.True(Assert.Single(settings.NuGetSources).IsNuGetOrg);

        var connection = new ConnectionSettings(Guid.NewGuid(), "Shop", DatabaseProvider.Sqlite, "", "/data/shop.db");
        var feed = new NuGetSource("local", "/feeds/local");
        var sourcesChanged = 0;
        settings.NuGetSourcesChanged += (_, _) => sourcesChanged++;
        settings.Update(s => s with { Connections = [connection], NuGetSources = [.. s.NuGetSources, feed], Theme = ThemeSetting.Dark });
        settings.Update(s => s with { Tabs = [new TabSettings(ScriptKind.Sql, "SELECT 1", Packages: [new PackageRef("Dapper", "2.1.35")])] });

        var read = new SettingsService(paths);
        Assert.Equal(connection, read.GetConnection(connection.Id));
        Assert.Equal(feed, read.NuGetSources[1]);
        Assert.Equal(ThemeSetting.Dark, read.Current.Theme);
        var tab = Assert.Single(read.Current.Tabs);
        Assert.Equal((ScriptKind.Sql, "SELECT 1", new PackageRef("Dapper", "2.1.35")), (tab.Kind, tab.Code, Assert.Single(tab.Packages!)));
        Assert.Equal(1, sourcesChanged);
    }

    [Fact]
    public void ABrokenFileGivesTheDefaults()
    {
        Directory.CreateDirectory(paths.Root);
        File.WriteAllText(paths.SettingsFile, "{ \"Tabs\": [");
        var settings = new SettingsService(paths);
        Assert.Empty(settings.Current.Tabs);
        Assert.Equal(paths.QueriesFolder, settings.Current.QueriesFolder);
        Assert.True(Assert.Single(settings.NuGetSources).IsNuGetOrg);
    }
}
