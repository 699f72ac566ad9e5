using System.Collections.Concurrent;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace QPad;

/// <summary>
/// A tab's code as the language services see it: the ScriptSource text in a Roslyn document, with the references
/// a run has (the framework, QPad, linq2db, the tab's assemblies and the database's context).
/// </summary>
internal sealed class ScriptWorkspace
{
    private static readonly ConcurrentDictionary<string, MetadataReference> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static readonly CSharpParseOptions ParseOptions = new(LanguageVersion.Latest);

    public ScriptSource Source { get; }

    public Document Document { get; }

    private ScriptWorkspace(ScriptSource source, Document document) => (Source, Document) = (source, document);

    /// <summary>The workspace of a C# kind's code.</summary>
    public static ScriptWorkspace Open(string text, ScriptKind kind, IEnumerable<string> references, ScriptDatabase? database)
    {
        var source = ScriptSource.Build(text, kind, database);
        var project = ProjectInfo.Create(ProjectId.CreateNewId(), VersionStamp.Create(), "Query", "Query", LanguageNames.CSharp,
            compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
            parseOptions: ParseOptions,
            metadataReferences: References(references, database));
        var solution = new AdhocWorkspace().CurrentSolution.AddProject(project);
        var documentId = DocumentId.CreateNewId(project.Id);
        solution = solution.AddDocument(documentId, "Query.cs", SourceText.From(source.Text));
        return new ScriptWorkspace(source, solution.GetDocument(documentId)!);
    }

    /// <summary>The user's span of a source span, or null when it starts outside the user's text.</summary>
    public static (int Start, int Length)? ToUser(ScriptSource source, TextSpan span)
    {
        if (source.ToUser(span.Start) is not { } start) return null;
        int end = source.ToUser(span.End) is { } e && e >= start ? e : start;
        return (start, end - start);
    }

    public (int Start, int Length)? ToUser(TextSpan span) => ToUser(Source, span);

    internal static List<MetadataReference> References(IEnumerable<string> references, ScriptDatabase? database)
    {
        if (database?.Context is { } context) references = references.Append(context.Path);
        if (database?.EfCore is { } ef) references = references.Concat(ef.References);
        return [.. ScriptRunner.BaseReferences.Value, .. references.Distinct(StringComparer.OrdinalIgnoreCase).Select(Reference)];
    }

    /// <summary>A file's reference, read again when the file has changed since.</summary>
    private static MetadataReference Reference(string path) => Cache.GetOrAdd(path + "|" + File.GetLastWriteTimeUtc(path).Ticks, _ =>
    {
        string xml = Path.ChangeExtension(path, ".xml");
        return MetadataReference.CreateFromFile(path, documentation: File.Exists(xml) ? XmlDocumentationProvider.CreateFromFile(xml) : null);
    });
}
