using QPad.Context;
using QPad.Data;
using QPad.EfCore;

namespace QPad;

/// <summary>The database a script runs against: a generated linq2db context or the user's own EF Core context.</summary>
public sealed record ScriptDatabase(string ConnectionString, DatabaseProvider Provider, ContextAssembly? Context, EfScriptContext? EfCore)
{
    public static ScriptDatabase ForEfCore(string connectionString, EfScriptContext context) =>
        new(connectionString, context.Provider, null, context);
}
