namespace QPad;

public enum RunErrorKind
{
    Runtime,
    Compile,
    Warning,
}

/// <summary>
/// One row of the error panel. Code is the compiler's id or the exception's type; Line and Column are 1-based in the
/// user's text; ReportPath is the saved error report.
/// </summary>
public sealed record RunError(RunErrorKind Kind, string Message, string? Code, int? Line, int? Column, string? Details, string? ReportPath)
{
    public string Heading =>
        (Code ?? (Kind == RunErrorKind.Warning ? "Warning" : "Error"))
        + (Line is { } line ? $" (line {line}" + (Column is { } column ? $", column {column})" : ")") : "");

    public string CopyText => Heading + ": " + Message + (Details is { Length: > 0 } ? "\n" + Details : "");

    public static RunError FromMessage(ResultMessage message) =>
        new(RunErrorKind.Runtime, message.Text, message.Title, message.Line, null, message.Detail, null);

    public static IReadOnlyList<RunError> FromDiagnostics(IReadOnlyList<CompileDiagnostic> diagnostics) =>
        diagnostics.Select(d => new RunError(d.IsError ? RunErrorKind.Compile : RunErrorKind.Warning, d.Message, d.Id, d.Line, d.Column, null, null))
            .ToList();

    /// <summary>The panel's heading, such as "2 errors, 1 warning".</summary>
    public static string Summary(IReadOnlyList<RunError> errors)
    {
        int warnings = errors.Count(e => e.Kind == RunErrorKind.Warning), failures = errors.Count - warnings;
        var parts = new List<string>();
        if (failures > 0) parts.Add(failures == 1 ? "1 error" : $"{failures} errors");
        if (warnings > 0) parts.Add(warnings == 1 ? "1 warning" : $"{warnings} warnings");
        return string.Join(", ", parts);
    }

    public static string CopyAll(IReadOnlyList<RunError> errors) => string.Join("\n\n", errors.Select(e => e.CopyText));
}
