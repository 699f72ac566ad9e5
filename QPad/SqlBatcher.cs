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

/// <summary>Splits a SQL script into batches at "GO" lines ("GO 3" runs the batch three times).</summary>
public static class SqlBatcher
{
    public static IReadOnlyList<SqlBatch> Split(string script)
    {
        var batches = new List<SqlBatch>();
        var lines = script.Split('\n');
        int start = 0;
        for (int i = 0; i <= lines.Length; i++)
        {
            int count = 1;
            if (i < lines.Length && !IsGo(lines[i], out count)) continue;
            // A batch starts on its first line that is not blank; a batch of blank lines is none.
            int first = start;
            while (first < i && string.IsNullOrWhiteSpace(lines[first])) first++;
            if (first < i)
                batches.Add(new SqlBatch(string.Join("\n", lines[first..i]).TrimEnd(), first + 1, count));
            start = i + 1;
        }
        return batches;
    }

    static bool IsGo(string line, out int count)
    {
        var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        count = 1;
        return words.Length is 1 or 2 && words[0].Equals("GO", StringComparison.OrdinalIgnoreCase)
            && (words.Length == 1 || int.TryParse(words[1], out count));
    }
}
