namespace QPad.Settings;

/// <summary>
/// Persisted settings for a single editor tab. One per tab.
/// Scratch vs file-backed is determined by <see cref="FilePath"/>:
/// <list type="bullet">
/// <item><description>Scratch: <see cref="FilePath"/> is <c>null</c>.</description></item>
/// <item><description>File-backed: <see cref="FilePath"/> is the path of the
/// associated <c>.cs</c> file.</description></item>
/// </list>
/// </summary>
public sealed record TabSettings(
    ScriptKind Kind,
    string Code,
    string? FilePath = null,
    bool Dirty = false,
    IReadOnlyList<PackageRef>? Packages = null,
    IReadOnlyList<string>? Assemblies = null,
    Guid? ConnectionId = null,
    string? Title = null,
    IReadOnlyList<int>? Breakpoints = null);
