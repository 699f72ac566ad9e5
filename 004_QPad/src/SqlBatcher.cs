namespace QPad;

/// <summary>A T-SQL batch ready to send to the server: a slice of the source script.</summary>
public sealed record SqlBatch(string Text, int StartLine, int Count = 1);

/// <summary>
/// Script error that carries the source line it occurred on, alongside any underlying cause.
/// </summary>
public sealed class SqlScriptException : Exception
{
    /// <summary>
    /// Line in the source script the error refers to.
    /// </summary>
    public int Line { get; }

    public SqlScriptException(string message, int line, Exception? inner) : base(message, inner)
        => Line = line;
}
