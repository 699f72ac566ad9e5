namespace QPad;

/// <summary>Turns a tab's code into the text of another kind when the user switches kinds.</summary>
public static class ScriptConverter
{
    /// <summary>
    /// Statements or an expression as a program: the code becomes the body of Main (async when it awaits), its
    /// leading usings stay on top and the types declared after the statements follow Main. Null for kinds that
    /// do not convert.
    /// </summary>
    public static string? ToProgram(string code, ScriptKind from)
    {
        if (from is not (ScriptKind.Expression or ScriptKind.CSharpStatements)) return null;
        var (header, types) = from == ScriptKind.Expression ? (0, code.Length) : ScriptSource.Split(code);
        string body = from == ScriptKind.Expression ? "(" + code.Trim() + ").Dump();" : code[header..types].Trim();
        string main = body.Contains("await") ? "async Task Main()" : "void Main()";
        var indented = string.Join("\n", body.Split('\n').Select(line => line.TrimEnd('\r').Length == 0 ? "" : "    " + line.TrimEnd('\r')));
        return (header > 0 ? code[..header].Trim() + "\n\n" : "") + main + "\n{\n" + indented + "\n}\n"
            + (types < code.Length ? "\n" + code[types..].Trim() + "\n" : "");
    }
}
