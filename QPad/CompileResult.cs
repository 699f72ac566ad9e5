namespace QPad;

/// <summary>Whether the script compiled, and what the compiler said, at positions in the user's text.</summary>
public sealed record CompileResult(bool Success, IReadOnlyList<CompileDiagnostic> Diagnostics);

/// <summary>One compiler message; Start and Length are offsets in the user's text, Line and Column 1-based.</summary>
public sealed record CompileDiagnostic(int Start, int Length, int Line, int Column, string Id, string Message, bool IsError);
