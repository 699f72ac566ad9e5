namespace QPad;

/// <summary>What a tab's code is, in the order the kind box lists them.</summary>
public enum ScriptKind
{
    Expression,
    CSharpStatements,
    CSharpProgram,
    Sql,
}
