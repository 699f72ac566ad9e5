using System.Collections.Generic;

namespace QPad.App;

/// <summary>The quick fixes offered for a position in a piece of code.</summary>
public sealed record QuickFixSet(
    string Code,
    int Position,
    IReadOnlyList<CodeFix> Fixes,
    IReadOnlyList<MissingName> MissingNames,
    IReadOnlyList<PackageSuggestion> KnownPackages)
{
    /// <summary>
    /// Empty only when there are no fixes, no known packages and no missing name that needs a
    /// package search.
    /// </summary>
    public bool IsEmpty =>
        Fixes.Count == 0 && KnownPackages.Count == 0 && !PackageFinder.NeedsSearch(MissingNames);
}
