namespace QPad.Settings;

/// <summary>
/// One configured NuGet source. Credentials are stored as plain
/// text on the model.
/// </summary>
public sealed record NuGetSource(
    string Name,
    string Url,
    bool Enabled = true,
    string? UserName = null,
    string? Password = null)
{
    /// <summary>
    /// Default nuget.org feed.
    /// </summary>
    public const string NuGetOrgUrl = "https://api.nuget.org/v3/index.json";

    /// <summary>
    /// True if this source's URL is nuget.org's v3 index URL. Tolerant of
    /// trailing-slash differences so a user who wrote
    /// <c>https://api.nuget.org/v3/index.json/</c> still matches.
    /// </summary>
    public bool IsNuGetOrg => string.Equals(
        Url.TrimEnd('/'),
        NuGetOrgUrl,
        StringComparison.OrdinalIgnoreCase);
}
