using System.Collections.Concurrent;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using QPad.Data;
using QPad.Schema;

namespace QPad.Context;

public sealed class ContextChangedEventArgs(ContextAssembly assembly) : EventArgs
{
    public ContextAssembly Assembly => assembly;
}

/// <summary>
/// The linq2db data context of a connection's schema, compiled into an assembly kept per schema hash under
/// <see cref="AppPaths.CacheDirectory"/>: the context class derives from <see cref="ScriptDb"/> and has a table
/// property per table and view; the entity classes are nested in it, so a query that derives from the context
/// names them directly.
/// </summary>
public sealed class ContextAssemblyProvider
{
    public const string Namespace = "QPad.Generated";

    private readonly ISchemaService schemas;
    private readonly AppPaths paths;
    /// <summary>
    /// The last context built or found for each connection.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ContextAssembly> assemblies = new();

    public ContextAssemblyProvider(ISchemaService schemas, AppPaths paths)
    {
        this.schemas = schemas;
        this.paths = paths;
        // A context in use is built again as soon as its schema changes.
        schemas.SchemaChanged += (_, e) =>
        {
            // Only connections whose context was already built are rebuilt, and only when the hash
            // differs. Done in the background; listeners hear of it through ContextChanged.
            if (assemblies.TryGetValue(e.Snapshot.ConnectionId, out var used) && used.SchemaHash != e.Snapshot.Hash)
                _ = GetAsync(e.Snapshot.ConnectionId);
        };
    }

    public event EventHandler<ContextChangedEventArgs>? ContextChanged;

    public async Task<ContextAssembly> GetAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var snapshot = await schemas.GetAsync(connectionId);
        var assembly = Describe(snapshot);
        // The file is named by schema hash, so a file left by an earlier session is reused and
        // compilation only runs when it is missing.
        if (!File.Exists(assembly.Path)) await Task.Run(() => Compile(snapshot, assembly.Path, cancellationToken), cancellationToken);
        // When the new description equals the stored one, ContextChanged is not raised.
        if (assemblies.TryGetValue(connectionId, out var known) && known == assembly) return known;
        assemblies[connectionId] = assembly;
        ContextChanged?.Invoke(this, new ContextChangedEventArgs(assembly));
        return assembly;
    }

    /// <summary>The context built in this session, else the one an earlier session left for the kept schema.</summary>
    public ContextAssembly? TryGetCached(Guid connectionId) =>
        assemblies.TryGetValue(connectionId, out var known) ? known
        : schemas.TryGetCached(connectionId) is { } snapshot && File.Exists(Describe(snapshot).Path) ? assemblies.GetOrAdd(connectionId, Describe(snapshot))
        : null;

    /// <summary>
    /// Hash "ab12" gives "context-ab12.dll" with type "QPad.Generated." plus the context class
    /// name.
    /// </summary>
    private ContextAssembly Describe(SchemaSnapshot snapshot) => new(snapshot.ConnectionId, snapshot.Hash,
        Path.Combine(paths.CacheDirectory, $"context-{snapshot.Hash}.dll"), Namespace + "." + snapshot.ContextClassName);

    private static void Compile(SchemaSnapshot snapshot, string path, CancellationToken cancellationToken)
    {
        // The assembly name comes from the file name, so each schema hash gets a distinct assembly
        // name.
        var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(path),
            [CSharpSyntaxTree.ParseText(Generate(snapshot), cancellationToken: cancellationToken)], ScriptRunner.BaseReferences.Value,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
        using var image = new MemoryStream();
        var emitted = compilation.Emit(image, cancellationToken: cancellationToken);
        // Only the first five errors are listed in the exception message.
        if (!emitted.Success)
            throw new InvalidOperationException("The data context does not compile: "
                + string.Join("; ", emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(5)));
        // Written only after a successful emit, so a failed compile leaves no file and the next
        // call tries again.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, image.ToArray());
    }

    /// <summary>The C# source of the context: <c>[Table]</c> classes with <c>[Column]</c> properties and
    /// <c>[Association]</c> navigations.</summary>
    internal static string Generate(SchemaSnapshot snapshot)
    {
        // Relation targets are looked up here. Two objects with the same schema and name make
        // ToDictionary throw, and a target missing from the snapshot throws at the lookup.
        var objects = snapshot.Objects.ToDictionary(o => (o.Schema, o.Name));
        // Any other provider is mapped as SQL Server.
        var provider = snapshot.Provider switch
        {
            DatabaseProvider.Sqlite => "ProviderName.SQLiteMS",
            DatabaseProvider.PostgreSql => "ProviderName.PostgreSQL",
            _ => "ProviderName.SqlServer",
        };
        var code = new StringBuilder("using System;\nusing System.Collections.Generic;\nusing LinqToDB;\nusing LinqToDB.Mapping;\n\n")
            .Append($"namespace {Namespace};\n\npublic partial class {snapshot.ContextClassName} : global::QPad.ScriptDb\n{{\n")
            .Append($"    public {snapshot.ContextClassName}(string connectionString) : base({provider}, connectionString) {{ }}\n");
        foreach (var o in snapshot.Objects)
            code.Append($"    public ITable<{o.ClassName}> {o.ContextPropertyName} => this.GetTable<{o.ClassName}>();\n");
        foreach (var o in snapshot.Objects)
        {
            // Table, schema and column names go through ScriptSource.Literal instead of being
            // pasted into the code as they are.
            code.Append($"\n    [Table({ScriptSource.Literal(o.Name)}, Schema = {ScriptSource.Literal(o.Schema)}{(o.Kind == DbObjectKind.View ? ", IsView = true" : "")})]\n")
                .Append($"    public partial class {o.ClassName}\n    {{\n");
            foreach (var c in o.Columns)
            {
                // A key identity column Id gives: Column("Id", CanBeNull = false), PrimaryKey(1),
                // Identity. Computed columns are left out of inserts and updates.
                var attributes = $"Column({ScriptSource.Literal(c.Name)}, CanBeNull = {(c.IsNullable ? "true" : "false")}"
                    + (c.IsComputed ? ", SkipOnInsert = true, SkipOnUpdate = true)" : ")")
                    + (c.IsPrimaryKey ? $", PrimaryKey({c.PrimaryKeyOrder})" : "") + (c.IsIdentity ? ", Identity" : "");
                // Nullable checks are on, so non-nullable string and byte[] properties get "=
                // null!" to avoid nullable warnings.
                code.Append($"        [{attributes}] public {c.ClrType} {c.PropertyName} {{ get; set; }}{(c.ClrType is "string" or "byte[]" ? " = null!;" : "")}\n");
            }
            foreach (var r in o.Relations)
            {
                var target = objects[(r.TargetSchema, r.TargetTable)];
                // The inverse side of a relation is a collection; the forward side is one object,
                // nullable when the key can be null.
                var type = r.Inverse ? $"IEnumerable<{target.ClassName}>" : target.ClassName + (r.CanBeNull ? "?" : "");
                code.Append($"        [Association(ThisKey = \"{Properties(o, r.Columns)}\", OtherKey = \"{Properties(target, r.TargetColumns)}\", ")
                    .Append($"CanBeNull = {(r.Inverse || r.CanBeNull ? "true" : "false")})] public {type} {r.Property} {{ get; set; }}{(type.EndsWith('?') ? "" : " = null!;")}\n");
            }
            code.Append("    }\n");
        }
        return code.Append("}\n").ToString();
    }

    /// <summary>
    /// Maps column names to property names, comma-joined as linq2db keys; a name that is not a
    /// column of o makes First throw.
    /// </summary>
    private static string Properties(DbObject o, IEnumerable<string> columns) =>
        string.Join(",", columns.Select(name => o.Columns.First(c => c.Name == name).PropertyName));
}
