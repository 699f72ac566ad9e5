using Microsoft.CodeAnalysis;

namespace QPad;

/// <summary>The compiler's errors and warnings for a tab's code, as it would compile for a run.</summary>
public static class ScriptCompiler
{
    /// <summary>
    /// The diagnostics at positions in the user's text: warnings that fall in the code QPad adds around it are left
    /// out, errors there stand at its start.
    /// </summary>
    public static IReadOnlyList<CompileDiagnostic> Analyze(string text, ScriptKind kind, List<string> references, ScriptDatabase? database, CancellationToken ct)
    {
        var script = ScriptWorkspace.Open(text, kind, references, database);
        var compilation = script.Document.Project.GetCompilationAsync(ct).GetAwaiter().GetResult()!;
        return ToUser(script.Source, text, compilation.GetDiagnostics(ct)).ToList();
    }

    /// <summary>The errors and warnings of a compilation of the source mapped to the user's text (see Analyze).</summary>
    internal static IEnumerable<CompileDiagnostic> ToUser(ScriptSource? source, string text, IEnumerable<Diagnostic> diagnostics)
    {
        foreach (var d in diagnostics)
        {
            var span = d.Location.IsInSource && source is not null ? ScriptWorkspace.ToUser(source, d.Location.SourceSpan) : null;
            bool error = d.Severity == DiagnosticSeverity.Error;
            if (!error && (d.Severity != DiagnosticSeverity.Warning || span is null))
                continue;
            var (start, length) = span ?? (0, 0);
            int lineStart = text.AsSpan(0, start).LastIndexOf('\n') + 1;
            int line = 1 + text.AsSpan(0, lineStart).Count('\n');
            yield return new CompileDiagnostic(start, length, line, start - lineStart + 1, d.Id, d.GetMessage(), error);
        }
    }
}
