namespace QPad;

/// <summary>What a tab's code is, in the order the kind box lists them. PowerShell and Markdown are named by
/// the code but not offered or run.</summary>
public enum ScriptKind
{
    Expression,
    CSharpStatements,
    CSharpProgram,
    Sql,
    PowerShell,
    Markdown,
}
