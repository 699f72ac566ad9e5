using Microsoft.CodeAnalysis;

namespace QPad;

/// <summary>The compiler's errors and warnings for a tab's code, as it would compile for a run.</summary>
public static class ScriptCompiler
{
    /// <summary>
    /// The diagnostics at positions in the user's text; those that fall in the code QPad adds around it are
    /// left out. Kinds that are not C# have none.
    /// </summary>
    public static IReadOnlyList<CompileDiagnostic> Analyze(string text, ScriptKind kind, List<string> references, ScriptDatabase? database, CancellationToken ct)
    {
        if (ScriptWorkspace.Open(text, kind, references, database) is not { } script) return [];
        var compilation = script.Document.Project.GetCompilationAsync(ct).GetAwaiter().GetResult()!;
        return ToUser(script.Source, text, compilation.GetDiagnostics(ct)).ToList();
    }

    /// <summary>The errors and warnings of a compilation of the source that start in the user's text, mapped to it.</summary>
    internal static IEnumerable<CompileDiagnostic> ToUser(ScriptSource source, string text, IEnumerable<Diagnostic> diagnostics)
    {
        foreach (var d in diagnostics)
        {
            if (d.Severity < DiagnosticSeverity.Warning || !d.Location.IsInSource || ScriptWorkspace.ToUser(source, d.Location.SourceSpan) is not { } span)
                continue;
            int lineStart = text.AsSpan(0, span.Start).LastIndexOf('\n') + 1;
            int line = 1 + text.AsSpan(0, lineStart).Count('\n');
            yield return new CompileDiagnostic(span.Start, span.Length, line, span.Start - lineStart + 1, d.Id,
                d.GetMessage(), d.Severity == DiagnosticSeverity.Error);
        }
    }
}
