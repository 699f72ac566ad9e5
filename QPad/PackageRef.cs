namespace QPad;

/// <summary>A NuGet package a query references, by id and version.</summary>
public sealed record PackageRef(string Id, string Version)
{
    /// <summary>The reference as a script directive.</summary>
    public string ToDirective() => $"#r \"nuget: {Id}, {Version}\"";

    public override string ToString() => Id + "/" + Version;
}
