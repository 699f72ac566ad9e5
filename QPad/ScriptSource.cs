using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace QPad;

/// <summary>
/// The C# source a tab's code compiles as: the user's text placed inside a class <c>Query</c> (derived from the
/// database's context when there is one), with the common namespaces imported and an entry <c>Query.__Main</c>.
/// Segments map each piece of the user's text to where it stands in the source.
/// </summary>
public sealed class ScriptSource
{
    public const string ClassName = "Query";

    /// <summary>The QPAD_ENTRY value that names the entry.</summary>
    public const string Entry = ClassName + "|__Main";

    public static readonly string[] CommonNamespaces =
        ["System", "System.Linq", "System.Collections.Generic", "System.IO", "System.Text", "System.Threading.Tasks", "QPad"];

    public string Text { get; }

    internal IReadOnlyList<ScriptSegment> Segments { get; }

    private ScriptSource(string text, IReadOnlyList<ScriptSegment> segments) => (Text, Segments) = (text, segments);

    public static ScriptSource Build(string code, ScriptKind kind, ScriptDatabase? database)
    {
        var text = new System.Text.StringBuilder();
        var segments = new List<ScriptSegment>();
        void User(int start, int end)
        {
            segments.Add(new ScriptSegment(start, text.Length, end - start));
            text.Append(code, start, end - start).Append('\n');
        }

        foreach (var ns in CommonNamespaces) text.Append("using ").Append(ns).Append(";\n");
        if (database?.Context is not null) text.Append("using LinqToDB;\n");

        // Leading using directives stay at the top of the file; the rest goes into the class.
        var (header, types) = kind == ScriptKind.Expression ? (0, code.Length) : Split(code);
        if (header > 0) User(0, header);

        string contextClass = database?.Context?.ContextClassName is { Length: > 0 } name ? " : global::" + name : "";
        text.Append("public partial class ").Append(ClassName).Append(contextClass).Append("\n{\n");
        if (contextClass.Length > 0)
            text.Append("public ").Append(ClassName).Append("() : base(").Append(Literal(database!.ConnectionString)).Append(") { }\n");
        if (database?.EfCore is { } ef)
            text.Append(ef.ScriptMembers(database.ConnectionString)).Append('\n');
        text.Append("public static async Task __Main() { var query = new ").Append(ClassName)
            .Append("(); try { await query.__Run(); } finally { (query as IDisposable)?.Dispose(); } }\n");

        switch (kind)
        {
            case ScriptKind.Expression:
                text.Append("async Task __Run() { await Task.CompletedTask; (\n");
                User(0, code.Length);
                text.Append(").Dump(); }\n");
                break;
            case ScriptKind.CSharpProgram:
                text.Append("Task __Run() => __Call(Main);\n")
                    .Append("static Task __Call(Action main) { main(); return Task.CompletedTask; }\n")
                    .Append("static Task __Call(Func<Task> main) => main();\n");
                User(header, code.Length);
                break;
            default:
                // Types declared after the statements, as top-level code declares them, are members of the class.
                text.Append("async Task __Run() {\n");
                User(header, types);
                text.Append("}\n");
                if (types < code.Length) User(types, code.Length);
                break;
        }
        text.Append("}\n");
        return new ScriptSource(text.ToString(), segments);
    }

    /// <summary>The user's offset for a source offset, or null where the source is not the user's text.</summary>
    public int? ToUser(int sourceOffset)
    {
        foreach (var s in Segments)
            if (sourceOffset >= s.SourceStart && sourceOffset <= s.SourceStart + s.Length)
                return s.UserStart + sourceOffset - s.SourceStart;
        return null;
    }

    /// <summary>The source offset of a user offset.</summary>
    public int ToSource(int userOffset)
    {
        // The last segment that starts at or before the offset holds it; the end of one segment is
        // the start of the next, which wins.
        var segment = Segments.LastOrDefault(s => s.UserStart <= userOffset) ?? Segments[0];
        return segment.SourceStart + Math.Min(userOffset - segment.UserStart, segment.Length);
    }

    /// <summary>Where the leading usings end, and where the type declarations after the statements start (else the end).</summary>
    internal static (int Header, int Types) Split(string code)
    {
        var root = (CompilationUnitSyntax)CSharpSyntaxTree.ParseText(code).GetRoot();
        return (root.Usings.Count == 0 ? 0 : root.Usings[^1].Span.End,
            root.Members.OfType<BaseTypeDeclarationSyntax>().FirstOrDefault()?.SpanStart ?? code.Length);
    }

    internal static string Literal(string value) => SymbolDisplay.FormatLiteral(value, quote: true);
}
