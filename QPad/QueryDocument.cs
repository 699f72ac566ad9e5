using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QPad;

/// <summary>
/// A saved query file: a first line <c>// qpad: {json}</c> with the kind, packages, assemblies and connection,
/// then the code. A file without that line is C# statements.
/// </summary>
public sealed record QueryDocument(string Code, ScriptKind Kind, ImmutableArray<PackageRef> Packages, ImmutableArray<string> Assemblies,
    Guid? ConnectionId)
{
    private const string HeaderStart = "// qpad: ";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record Header(ScriptKind Kind, PackageRef[]? Packages, string[]? Assemblies, Guid? Connection);

    /// <summary>Reads a query file; a broken header throws JsonException.</summary>
    public static QueryDocument Parse(string fileText)
    {
        if (!fileText.StartsWith(HeaderStart, StringComparison.Ordinal))
            return new QueryDocument(fileText, ScriptKind.CSharpStatements, [], [], null);
        var lineEnd = fileText.IndexOf('\n');
        var headerText = lineEnd < 0 ? fileText[HeaderStart.Length..] : fileText[HeaderStart.Length..lineEnd];
        var header = JsonSerializer.Deserialize<Header>(headerText, Options) ?? throw new JsonException("The query file's header is empty.");
        return new QueryDocument(lineEnd < 0 ? "" : fileText[(lineEnd + 1)..], header.Kind,
            [.. header.Packages ?? []], [.. header.Assemblies ?? []], header.Connection);
    }

    /// <summary>The text of the query file.</summary>
    public string ToFileText() =>
        HeaderStart + JsonSerializer.Serialize(new Header(Kind, Packages.IsDefaultOrEmpty ? null : [.. Packages],
            Assemblies.IsDefaultOrEmpty ? null : [.. Assemblies], ConnectionId), Options) + "\n" + Code;
}
