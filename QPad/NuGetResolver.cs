using System.IO.Compression;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using QPad.Settings;

namespace QPad;

/// <summary>Downloads packages and their dependencies from the enabled sources into the packages folder.</summary>
public sealed class NuGetResolver(IReadOnlyList<NuGetSource> sources, string? packagesDirectory = null)
{
    private static readonly NuGetFramework Target = NuGetFramework.Parse("net10.0");

    private readonly string directory = packagesDirectory ?? AppPaths.Default.PackagesDirectory;

    private readonly List<SourceRepository> repositories = sources.Where(s => s.Enabled).Select(Repository).ToList();

    private readonly SourceCacheContext cache = new();

    internal static SourceRepository Repository(NuGetSource source)
    {
        var packageSource = new PackageSource(source.Url, source.Name);
        if (source.UserName is not null)
            packageSource.Credentials = new PackageSourceCredential(source.Url, source.UserName, source.Password ?? "", true, null);
        return NuGet.Protocol.Core.Types.Repository.Factory.GetCoreV3(packageSource);
    }

    /// <summary>
    /// Resolves the packages and their dependencies (the lowest version each range allows; where two
    /// ranges ask for one package, the higher wins) and returns the assemblies to reference.
    /// </summary>
    public async Task<IReadOnlyList<string>> ResolveAsync(IEnumerable<PackageRef> packages, CancellationToken ct = default)
    {
        var chosen = new Dictionary<string, (NuGetVersion Version, string Folder)>(StringComparer.OrdinalIgnoreCase);
        var pending = new Queue<(string Id, VersionRange Range)>(packages.Select(p => (p.Id, VersionRange.Parse(p.Version))));
        while (pending.TryDequeue(out var item))
        {
            if (chosen.TryGetValue(item.Id, out var have) && (item.Range.MinVersion is null || have.Version >= item.Range.MinVersion))
                continue;
            var (version, folder) = await DownloadAsync(item.Id, item.Range, ct);
            chosen[item.Id] = (version, folder);
            using var reader = new PackageFolderReader(folder);
            var dependencies = NuGetFrameworkUtility.GetNearest(reader.GetPackageDependencies(), Target);
            foreach (var dependency in dependencies?.Packages ?? [])
                pending.Enqueue((dependency.Id, dependency.VersionRange));
        }
        return chosen.Values.SelectMany(c => Assemblies(c.Folder)).ToList();
    }

    /// <summary>The newest version of a package in any enabled source, or null where none has it.</summary>
    public async Task<string?> GetLatestVersionAsync(string id, bool prerelease)
    {
        NuGetVersion? latest = null;
        foreach (var repository in repositories)
        {
            var resource = await repository.GetResourceAsync<FindPackageByIdResource>();
            foreach (var version in await resource.GetAllVersionsAsync(id, cache, NullLogger.Instance, CancellationToken.None))
                if ((prerelease || !version.IsPrerelease) && (latest is null || version > latest))
                    latest = version;
        }
        return latest?.ToNormalizedString();
    }

    /// <summary>
    /// The package folder for the best version in the range: the range's lowest version when it is
    /// already in the packages folder, else the first source's best match, downloaded and extracted.
    /// </summary>
    private async Task<(NuGetVersion, string)> DownloadAsync(string id, VersionRange range, CancellationToken ct)
    {
        if (range.MinVersion is { } min && range.Satisfies(min) && Directory.Exists(Folder(id, min)))
            return (min, Folder(id, min));
        foreach (var repository in repositories)
        {
            var resource = await repository.GetResourceAsync<FindPackageByIdResource>(ct);
            var version = range.FindBestMatch(await resource.GetAllVersionsAsync(id, cache, NullLogger.Instance, ct));
            if (version is null) continue;
            string folder = Folder(id, version);
            if (Directory.Exists(folder)) return (version, folder);
            using var package = new MemoryStream();
            await resource.CopyNupkgToStreamAsync(id, version, package, cache, NullLogger.Instance, ct);
            // Extracted beside the folder and then moved, so a folder that exists is always whole.
            string extracting = folder + ".part";
            if (Directory.Exists(extracting)) Directory.Delete(extracting, true);
            package.Position = 0;
            ZipFile.ExtractToDirectory(package, extracting);
            Directory.Move(extracting, folder);
            return (version, folder);
        }
        throw new InvalidOperationException($"{id} {range.PrettyPrint()} was not found in the enabled NuGet sources.");
    }

    private string Folder(string id, NuGetVersion version) =>
        Path.Combine(directory, id.ToLowerInvariant(), version.ToNormalizedString());

    /// <summary>The .dll files of the package's lib folder nearest to net10.0.</summary>
    private static IEnumerable<string> Assemblies(string folder)
    {
        using var reader = new PackageFolderReader(folder);
        var groups = reader.GetLibItems().ToList();
        var nearest = new FrameworkReducer().GetNearest(Target, groups.Select(g => g.TargetFramework));
        return groups.Where(g => g.TargetFramework.Equals(nearest))
            .SelectMany(g => g.Items)
            .Where(item => item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .Select(item => Path.Combine(folder, item));
    }
}
