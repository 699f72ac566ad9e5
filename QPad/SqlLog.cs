namespace QPad;

/// <summary>The SQL a script executes; the runner sends each text to the host.</summary>
public static class SqlLog
{
    public static Action<string>? Output { get; set; }

    public static void Log(string sql) => Output?.Invoke(sql);
}
