namespace QPad;

/// <summary>Where QPad keeps its files: under the user's local application data, or under a root a test gives.</summary>
public sealed class AppPaths(string root)
{
    public static AppPaths Default { get; } =
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QPad"));

    public string Root => root;

    public string SettingsFile => Path.Combine(root, "settings.json");

    public string QueriesFolder => Path.Combine(root, "Queries");

    public string ReportsDirectory => Path.Combine(root, "Reports");

    public string WebView2Directory => Path.Combine(root, "WebView2");

    public string PackagesDirectory => Path.Combine(root, "Packages");

    public string CacheDirectory => Path.Combine(root, "Cache");

    public string LicenseFile => Path.Combine(root, "license.token");
}
