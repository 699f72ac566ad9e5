using QPad.Data;

namespace QPad.EfCore;

/// <summary>What a script needs of the user's EF Core context: its type, its DbSets, how it is created and the
/// assemblies of its project.</summary>
public sealed record EfScriptContext(
    string AssemblyPath,
    string ContextTypeName,
    IReadOnlyList<EfDbSet> DbSets,
    EfContextCreation Creation,
    string? FactoryTypeName,
    DatabaseProvider Provider)
{
    /// <summary>The project's managed assemblies the script compiles against: everything beside the context's assembly.</summary>
    public IReadOnlyList<string> References { get; } =
        Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(AssemblyPath))!, "*.dll").Where(IsManaged).ToList();

    /// <summary>The members the script class gets: Context, a property per DbSet and SaveChanges().</summary>
    public string ScriptMembers(string connectionString)
    {
        var context = "global::" + ContextTypeName;
        var options = $"new global::Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<{context}>()";
        var literal = ScriptSource.Literal(connectionString);
        var create = Creation switch
        {
            EfContextCreation.DesignTimeFactory => $"new global::{FactoryTypeName}().CreateDbContext(new string[0])",
            EfContextCreation.Parameterless => $"new {context}()",
            _ when Provider == DatabaseProvider.Sqlite =>
                $"new {context}(global::Microsoft.EntityFrameworkCore.SqliteDbContextOptionsBuilderExtensions.UseSqlite({options}, {literal}).Options)",
            _ => $"new {context}(global::Microsoft.EntityFrameworkCore.SqlServerDbContextOptionsExtensions.UseSqlServer({options}, {literal}).Options)",
        };
        var members = new System.Text.StringBuilder();
        members.Append($"public {context} Context {{ get; }} = {create};\n");
        foreach (var set in DbSets)
            members.Append($"public global::Microsoft.EntityFrameworkCore.DbSet<global::{set.EntityTypeName}> {set.Name} => Context.{set.Name};\n");
        members.Append("public int SaveChanges() => Context.SaveChanges();\n");
        return members.ToString();
    }

    private static bool IsManaged(string path)
    {
        try
        {
            System.Reflection.AssemblyName.GetAssemblyName(path);
            return true;
        }
        catch (BadImageFormatException)
        {
            return false;
        }
    }
}

/// <summary>One DbSet property of the context and the full name of its entity type.</summary>
public sealed record EfDbSet(string Name, string EntityTypeName);
