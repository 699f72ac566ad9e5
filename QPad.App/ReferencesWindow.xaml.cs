using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;
using NuGet.Protocol.Core.Types;
using QPad.Settings;

namespace QPad.App;

/// <summary>A query's NuGet packages (searched in the enabled sources, downloaded when added) and its assembly files.</summary>
public partial class ReferencesWindow : Window
{
    readonly ISettingsService settings;
    readonly INuGetSearchService search;
    readonly Func<IReadOnlyList<NuGetSource>, NuGetResolver> resolverFor;
    readonly ObservableCollection<PackageRef> packages;
    readonly ObservableCollection<string> assemblies;
    readonly CancellationTokenSource cts = new();

    public ReferencesWindow(ISettingsService settings, INuGetSearchService search, Func<IReadOnlyList<NuGetSource>, NuGetResolver> resolverFor,
        ImmutableArray<PackageRef> packages, ImmutableArray<string> assemblies)
    {
        InitializeComponent();
        this.settings = settings;
        this.search = search;
        this.resolverFor = resolverFor;
        this.packages = [.. packages];
        this.assemblies = [.. assemblies];
        PackageList.ItemsSource = this.packages;
        AssemblyList.ItemsSource = this.assemblies;
        // Closing abandons a search or download still running.
        Closed += (_, _) => cts.Cancel();
        Loaded += (_, _) => SearchBox.Focus();
    }

    public ImmutableArray<PackageRef> Packages => [.. packages];

    public ImmutableArray<string> Assemblies => [.. assemblies];

    async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (SearchBox.Text.Trim().Length == 0) return;
        await RunAsync("Searching…", async () =>
        {
            var found = await search.SearchAsync(settings.NuGetSources, SearchBox.Text.Trim(), 30, cts.Token);
            ResultsList.ItemsSource = found;
            return found.Count == 0 ? "No package found." : "";
        });
    }

    async void AddPackage_Click(object sender, RoutedEventArgs e)
    {
        if (ResultsList.SelectedItem is not NuGetPackageInfo info) return;
        var reference = new PackageRef(info.Id, info.Version);
        await RunAsync("Downloading " + reference + "…", async () =>
        {
            // The source that found the package is asked first; the package is downloaded before it is added,
            // so a query never lists a package that can't be had.
            var sources = settings.NuGetSources.OrderBy(s => s.Url == info.SourceUrl ? 0 : 1).ToList();
            await resolverFor(sources).ResolveAsync([reference], cts.Token);
            // One version per package: an earlier version of the same id is replaced.
            foreach (var old in packages.Where(p => string.Equals(p.Id, info.Id, StringComparison.OrdinalIgnoreCase)).ToList())
                packages.Remove(old);
            packages.Add(reference);
            return "Added " + reference + ".";
        });
    }

    void RemovePackage_Click(object sender, RoutedEventArgs e)
    {
        if (PackageList.SelectedItem is PackageRef package) packages.Remove(package);
    }

    void AddAssembly_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Assemblies|*.dll;*.exe", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var file in dialog.FileNames.Where(f => !assemblies.Contains(f, StringComparer.OrdinalIgnoreCase)))
            assemblies.Add(file);
    }

    void RemoveAssembly_Click(object sender, RoutedEventArgs e)
    {
        if (AssemblyList.SelectedItem is string file) assemblies.Remove(file);
    }

    void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>Runs a search or download with the window's status line telling what happens, and what went wrong.</summary>
    async Task RunAsync(string status, Func<Task<string>> action)
    {
        StatusText.Text = status;
        IsEnabled = false;
        try
        {
            StatusText.Text = await action();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or FatalProtocolException)
        {
            StatusText.Text = ex.Message;
        }
        IsEnabled = true;
    }
}
