using System.Text;
using QPad.Data;

namespace QPad.Schema;

/// <summary>The C# names a schema gets: the context class, a singular class and a plural context property per
/// object, a property per column and navigations for both ends of each foreign key.</summary>
public sealed class NameResolver
{
    public string ContextClassName(string databaseName) => Pascal(Path.GetFileNameWithoutExtension(databaseName), "Query") + "Db";

    public IReadOnlyDictionary<(string Schema, string Name), ObjectNames> ResolveObjects(
        string contextClass,
        IEnumerable<(string Schema, string Name, IReadOnlyList<string> Columns)> objects,
        DatabaseProvider provider)
    {
        var defaultSchema = provider switch
        {
            DatabaseProvider.Sqlite => "main",
            DatabaseProvider.PostgreSql => "public",
            _ => "dbo",
        };
        // Class names and context properties share the context's scope with the context and the query class.
        var scope = new UniqueNames([contextClass, ScriptSource.ClassName]);
        var result = new Dictionary<(string, string), ObjectNames>();
        foreach (var (schema, name, columns) in objects)
        {
            var prefix = string.Equals(schema, defaultSchema, StringComparison.OrdinalIgnoreCase) ? "" : Pascal(schema, "Schema") + "_";
            var baseName = Pascal(name, "Object");
            var className = scope.Add(prefix + Singular(baseName));
            var property = scope.Add(prefix + Plural(Singular(baseName)));
            var members = new UniqueNames([className]);
            var columnProperties = columns.ToDictionary(c => c, c => members.Add(Pascal(c, "Column")));
            result[(schema, name)] = new ObjectNames(className, property, columnProperties);
        }
        return result;
    }

    /// <summary>The reference on the dependent (named after its key column without "Id" or "ID", else after the
    /// principal) and the collection on the principal (the dependents, plural).</summary>
    public (string Reference, string Collection) ResolveRelation(string dependentClass, string principalClass,
        IReadOnlyList<string> foreignKeyColumns, Dictionary<string, UniqueNames> naming)
    {
        var column = foreignKeyColumns.Count == 1 ? Pascal(foreignKeyColumns[0], "") : "";
        var reference = column.Length > 2 && (column.EndsWith("Id", StringComparison.Ordinal) || column.EndsWith("ID", StringComparison.Ordinal))
            ? column[..^2] : principalClass;
        return (naming[dependentClass].Add(reference), naming[principalClass].Add(Plural(dependentClass)));
    }

    /// <summary>A C# identifier from a database name: words joined, each capitalized; "order_items" gives OrderItems.</summary>
    internal static string Pascal(string name, string fallback)
    {
        var result = new StringBuilder();
        foreach (var word in System.Text.RegularExpressions.Regex.Split(name, "[^\\p{L}\\p{Nd}]+").Where(w => w.Length > 0))
            result.Append(char.ToUpperInvariant(word[0])).Append(word, 1, word.Length - 1);
        if (result.Length == 0) return fallback;
        if (char.IsDigit(result[0])) result.Insert(0, '_');
        return result.ToString();
    }

    internal static string Singular(string name)
    {
        if (name.EndsWith("ies", StringComparison.Ordinal) && name.Length > 3) return name[..^3] + "y";
        if (name.EndsWith("sses", StringComparison.Ordinal) || name.EndsWith("xes", StringComparison.Ordinal)
            || name.EndsWith("ches", StringComparison.Ordinal) || name.EndsWith("shes", StringComparison.Ordinal)) return name[..^2];
        // "Statuses" and "Bonuses" drop "es"; "Houses" and "Causes" only the "s".
        if (name.Length > 4 && name.EndsWith("uses", StringComparison.Ordinal) && !"aeiou".Contains(char.ToLowerInvariant(name[^5]))) return name[..^2];
        if (name.EndsWith('s') && !name.EndsWith("ss", StringComparison.Ordinal) && !name.EndsWith("us", StringComparison.Ordinal)
            && !name.EndsWith("is", StringComparison.Ordinal) && name.Length > 1) return name[..^1];
        return name;
    }

    internal static string Plural(string name)
    {
        if (name.EndsWith('y') && name.Length > 1 && !"aeiou".Contains(char.ToLowerInvariant(name[^2]))) return name[..^1] + "ies";
        if (name.EndsWith('s') || name.EndsWith('x') || name.EndsWith("ch", StringComparison.Ordinal) || name.EndsWith("sh", StringComparison.Ordinal))
            return name + "es";
        return name + "s";
    }
}

/// <summary>The names of one table or view: its class, its context property and its columns' properties.</summary>
public sealed record ObjectNames(string ClassName, string ContextPropertyName, IReadOnlyDictionary<string, string> ColumnProperties);

/// <summary>Names in one scope: a name already taken gets the first free number appended.</summary>
public sealed class UniqueNames(IEnumerable<string> taken)
{
    private readonly HashSet<string> names = new(taken, StringComparer.Ordinal);

    public string Add(string name)
    {
        var candidate = name;
        for (var i = 1; !names.Add(candidate); i++) candidate = name + i;
        return candidate;
    }
}
