namespace QPad.Schema;

public sealed partial class SqliteSchemaReader
{
    /// <summary>SQLite matches names ignoring ASCII case: the exact name wins, else the first such match.</summary>
    private static T? FindByName<T>(IEnumerable<T> items, string name, Func<T, string> nameOf) where T : class
        => items.FirstOrDefault(i => nameOf(i) == name) ?? items.FirstOrDefault(i => EqualsIgnoreAsciiCase(nameOf(i), name));
}
