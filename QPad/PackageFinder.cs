using System.Collections.Immutable;
using PackageRegistry;
using QPad.Settings;

namespace QPad;

/// <summary>Suggests NuGet packages for names the compiler could not resolve.</summary>
public static class PackageFinder
{
    private const int SearchResults = 5;

    /// <summary>
    /// True when a missing name is a type-like identifier (upper-case first letter) that the
    /// catalog does not know, so only a NuGet search can find its package.
    /// </summary>
    public static bool NeedsSearch(IReadOnlyList<MissingName> missing) => missing.Any(Searched);

    /// <summary>
    /// The catalog's packages for the missing names: types for identifiers, methods for members
    /// (a receiver-bound method only when the member's receiver types include its receiver),
    /// leaving out packages the query already references.
    /// </summary>
    public static IReadOnlyList<PackageSuggestion> Known(IReadOnlyList<MissingName> missing, ImmutableArray<PackageRef> packages)
    {
        var suggestions = new List<PackageSuggestion>();
        foreach (var name in missing)
        {
            if (name.Kind == MissingNameKind.Identifier && PackageCatalog.TypePackages.TryGetValue(name.Name, out var type))
                suggestions.Add(new PackageSuggestion(type.PackageId, type.Namespace));
            if (name.Kind == MissingNameKind.Member && PackageCatalog.MethodPackages.TryGetValue(name.Name, out var methods))
                suggestions.AddRange(methods
                    .Where(m => m.ReceiverType is null || name.ReceiverTypes.Contains(m.ReceiverType))
                    .Select(m => new PackageSuggestion(m.PackageId, m.Namespace)));
        }
        return suggestions.Where(s => !Referenced(s.PackageId, packages)).Distinct().ToList();
    }

    /// <summary>The known packages, then what a search of the sources finds for each name the catalog lacks.</summary>
    public static async Task<IReadOnlyList<PackageSuggestion>> FindAsync(INuGetSearchService search, IReadOnlyList<NuGetSource> sources, IReadOnlyList<MissingName> missing, ImmutableArray<PackageRef> packages, CancellationToken ct)
    {
        var suggestions = Known(missing, packages).ToList();
        foreach (var name in missing.Where(Searched).Select(m => m.Name).Distinct())
            foreach (var found in await search.SearchAsync(sources, name, SearchResults, ct))
                if (!Referenced(found.Id, packages) && !suggestions.Any(s => string.Equals(s.PackageId, found.Id, StringComparison.OrdinalIgnoreCase)))
                    suggestions.Add(new PackageSuggestion(found.Id, null, found.Version, found.SourceUrl));
        return suggestions;
    }

    private static bool Searched(MissingName name) =>
        name.Kind == MissingNameKind.Identifier && char.IsUpper(name.Name[0]) && !PackageCatalog.TypePackages.ContainsKey(name.Name);

    private static bool Referenced(string id, ImmutableArray<PackageRef> packages) =>
        packages.Any(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
}
