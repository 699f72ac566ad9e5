namespace QPad.EfCore;

/// <summary>What a script needs of the user's EF Core context: its type, its DbSets and its assembly.</summary>
public sealed record EfScriptContext(string AssemblyPath, string ContextTypeName, IReadOnlyList<string> DbSetNames)
{
    /// <summary>The members the script class gets: Context, a property per DbSet and SaveChanges().</summary>
    public string ScriptMembers(string connectionString) => "";
}
