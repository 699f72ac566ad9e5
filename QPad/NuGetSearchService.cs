using NuGet.Common;
using NuGet.Protocol.Core.Types;
using QPad.Settings;

namespace QPad;

/// <summary>A package a search found: its id, newest version and the source that has it.</summary>
public sealed record NuGetPackageInfo(string Id, string Version, string SourceUrl);

/// <summary>Searches NuGet sources for packages.</summary>
public interface INuGetSearchService
{
    Task<IReadOnlyList<NuGetPackageInfo>> SearchAsync(IReadOnlyList<NuGetSource> sources, string query, int take, CancellationToken ct);
}

/// <summary>Searches each enabled source in turn for stable packages; a source it can't reach is skipped.</summary>
public sealed class NuGetSearchService : INuGetSearchService
{
    public async Task<IReadOnlyList<NuGetPackageInfo>> SearchAsync(IReadOnlyList<NuGetSource> sources, string query, int take, CancellationToken ct)
    {
        var found = new List<NuGetPackageInfo>();
        foreach (var source in sources.Where(s => s.Enabled))
        {
            try
            {
                var resource = await NuGetResolver.Repository(source).GetResourceAsync<PackageSearchResource>(ct);
                var results = await resource.SearchAsync(query, new SearchFilter(includePrerelease: false), 0, take, NullLogger.Instance, ct);
                found.AddRange(results.Select(r => new NuGetPackageInfo(r.Identity.Id, r.Identity.Version.ToNormalizedString(), source.Url)));
            }
            catch (Exception ex) when (ex is HttpRequestException or FatalProtocolException)
            {
            }
        }
        return found;
    }
}
