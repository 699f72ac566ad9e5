using Microsoft.Data.Sqlite;
using QPad.Data;

namespace QPad.Schema;

/// <summary>
/// Reads the objects of a SQLite database's <c>main</c> schema directly with
/// <c>Microsoft.Data.Sqlite</c>. Attached and temporary databases are not read.
/// </summary>
public sealed partial class SqliteSchemaReader : ISchemaReader
{
    public DatabaseProvider Provider => DatabaseProvider.Sqlite;

    /// <summary>The database every object is gathered from: SQLite's <c>main</c>.</summary>
    public const string Schema = "main";

    /// <summary>
    /// The wr column is 1 for WITHOUT ROWID tables. The underscore is escaped because `_` is a LIKE
    /// wildcard; unescaped, a name such as `sqliteX1` would also be hidden.
    /// </summary>
    private const string TableListQuery = """
    SELECT name, type, wr
    FROM pragma_table_list
    WHERE schema = 'main'
      AND type IN ('table', 'view')
      AND name NOT LIKE 'sqlite\_%' ESCAPE '\'
    ORDER BY name
    """;

    // The second argument limits the lookup to `main`.
    private const string ColumnQuery = """
    SELECT name, type, "notnull", pk, hidden, cid
    FROM pragma_table_xinfo($name, 'main')
    WHERE hidden <> 1
    ORDER BY cid
    """;

    /// <summary>
    /// Ordering by id and then seq keeps each constraint's rows adjacent and its column pairs in
    /// declaration order, which the grouping in ReadForeignKeysAsync relies on.
    /// </summary>
    private const string ForeignKeyQuery = """
    SELECT id, "table", "from", "to"
    FROM pragma_foreign_key_list($name, 'main')
    ORDER BY id, seq
    """;

    public async Task<RawSchema> ReadAsync(string connectionString, CancellationToken ct = default)
    {
        await using var connection = new SqliteConnection(connectionString);

        // With Microsoft.Data.Sqlite's default open mode, opening a path to a missing file creates
        // an empty database unless the connection string sets another mode.
        await connection.OpenAsync(ct);

        // The table list is read to the end, and its command is disposed, before any per-object
        // query runs.
        var entries = new List<(string Name, DbObjectKind Kind, bool WithoutRowId)>();

        await using (var command = new SqliteCommand(TableListQuery, connection))
        {
            await using var reader = await command.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                entries.Add(
                (
                    reader.GetString(0),
                    reader.GetString(1) == "view" ? DbObjectKind.View : DbObjectKind.Table,
                    reader.GetInt64(2) != 0
                ));
            }
        }

        var objects = new List<RawObject>();

        foreach (var (name, kind, withoutRowId) in entries)
        {
            var rawObject = await ReadObjectAsync(connection, name, kind, withoutRowId, ct);

            if (rawObject is not null)
            {
                objects.Add(rawObject);
            }
        }

        var foreignKeys = new List<RawForeignKey>();

        // Foreign keys are read only after every object is known, because resolving a parent needs
        // its columns. Views are never used as sources.
        foreach (var table in objects.Where(o => o.Kind == DbObjectKind.Table))
        {
            await ReadForeignKeysAsync(connection, table, objects, foreignKeys, ct);
        }

        return new RawSchema(objects, foreignKeys);
    }

    // `pk` is a column's 1-based position within the primary key, `0` when it is not part of it;
    // `hidden` 2 and 3 mark generated columns. A view whose columns cannot be read is skipped.
    private static async Task<RawObject?> ReadObjectAsync(
    SqliteConnection connection,
        string name,
        DbObjectKind kind,
        bool withoutRowId,
        CancellationToken ct)
    {
        // Ordinal is 1-based, so cid 0 becomes 1.
        var columns = new List<(string Name, string Type, bool NotNull, int PrimaryKey, bool Generated, int Ordinal)>();

        try
        {
            await using var command = new SqliteCommand(ColumnQuery, connection);

            command.Parameters.AddWithValue("$name", name);

            await using var reader = await command.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                var hidden = reader.GetInt64(4);

                columns.Add((
                    reader.GetString(0), reader.GetString(1),
                    reader.GetInt64(2) != 0, reader.GetInt32(3),
                    hidden is 2 or 3,
                    reader.GetInt32(5) + 1
                ));
            }
        }
        catch (SqliteException) when (kind == DbObjectKind.View)
        {
            // Only views are dropped here; a table whose columns cannot be read still throws to
            // the caller.
            return null;
        }

        var primaryKey = columns.Where(x => x.PrimaryKey > 0).ToList();

        // Example: `id INTEGER PRIMARY KEY` on an ordinary table yields rowid column `id`. `id INT
        // PRIMARY KEY`, a composite key or a WITHOUT ROWID table yields none. The declared type is
        // compared whole, so `INTEGER(8)` also yields none.
        var rowIdColumn = kind == DbObjectKind.Table && !withoutRowId && primaryKey.Count == 1
                  && primaryKey[0].Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)
            ? primaryKey[0].Name
            : null;

        // A column counts as nullable only when it lacks NOT NULL and is outside the primary key,
        // so a key column is reported non-null even if it was declared without NOT NULL.
        return new RawObject(
            Schema, name, kind,
            [.. columns.Select(x => new RawColumn(x.Name, NormalizeTypeName(x.Type), x.Type, !x.NotNull && x.PrimaryKey == 0, x.PrimaryKey, x.Name == rowIdColumn, x.Generated, x.Ordinal))]);
    }

    private static async Task ReadForeignKeysAsync(
    SqliteConnection connection,
        RawObject source,
        List<RawObject> objects,
        List<RawForeignKey> foreignKeys,
        CancellationToken ct)
    {
        await using var command = new SqliteCommand(ForeignKeyQuery, connection);

        command.Parameters.AddWithValue("$name", source.Name);

        await using var reader = await command.ExecuteReaderAsync(ct);

        // Each row is one column pair; consecutive rows with the same id and parent table form
        // one constraint.
        var fromColumns = new List<string>();
        var toColumns = new List<string?>();
        (long Id, string Table)? key = null;

        while (await reader.ReadAsync(ct))
        {
            var rowKey = (reader.GetInt64(0), reader.GetString(1));

            // The first row always differs from the null key, so the flush it triggers finds no
            // group and returns.
            if (key != rowKey)
            {
                AddForeignKey();

                key = rowKey;
            }

            fromColumns.Add(reader.GetString(2));
            toColumns.Add(reader.IsDBNull(3) ? null : reader.GetString(3));
        }

        // Flushes the last group, which no key change follows.
        AddForeignKey();

        void AddForeignKey()
        {
            if (key is not { } current)
            {
                return;
            }

            var referenced = FindByName(objects, current.Table, o => o.Name);

            // References to views, or to names not found among the gathered objects (including
            // filtered `sqlite_` tables), produce no key.
            if (referenced is { Kind: DbObjectKind.Table })
            {
                // When every `to` is null, the constraint names only the parent table, so that
                // table's primary key columns, in key order, are used instead.
                var referencedColumns = toColumns.All(c => c is null)
                    ? referenced.Columns.Where(c => c.IsPrimaryKey).OrderBy(c => c.PrimaryKeyOrder).Select(c => c.Name).ToList()
                    : toColumns.Select(FindReferencedColumnName).OfType<string>().ToList();

                var sourceColumns = fromColumns.Select(FindSourceColumnName).OfType<string>().ToList();

                // Unresolved names are dropped by OfType, so any miss, or a parent key of another
                // width, fails this count check. For example, two child columns against a
                // one-column primary key give 1 against 2, and no key is added.
                if (referencedColumns.Count == fromColumns.Count && sourceColumns.Count == fromColumns.Count)
                {
                    // The name combines the child table and the constraint id, for example
                    // FK_orders_0.
                    foreignKeys.Add(new RawForeignKey(
                        $"FK_{source.Name}_{current.Id}",
                        Schema, source.Name, sourceColumns,
                        Schema, referenced.Name, referencedColumns));
                }
            }

            // Both lists are cleared for every group, whether or not a key was added, so the next
            // constraint starts empty.
            fromColumns.Clear();
            toColumns.Clear();

            string? FindReferencedColumnName(string? name) => FindByName(referenced!.Columns, name!, c => c.Name)?.Name;
        }

        string? FindSourceColumnName(string name) => FindByName(source.Columns, name, c => c.Name)?.Name;
    }

    /// <summary>
    /// Compares two names, ignoring the case of ASCII letters only.
    /// </summary>
    private static bool EqualsIgnoreAsciiCase(string left, string right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (var i = 0; i < left.Length; i++)
        {
            // Identical characters pass. Otherwise both characters must be ASCII and equal once
            // lowercased, so 'A' matches 'a' but 'É' does not match 'é'.
            if (left[i] != right[i] && (!char.IsAscii(left[i]) || !char.IsAscii(right[i])
                                 || char.ToLowerInvariant(left[i]) != char.ToLowerInvariant(right[i])))
            {
                return false;
            }
        }

        return true;
    }

    // SQLite has no catalog switch and no schemas inside a database other than the fixed `main`
    // (temp and attached databases are distinct address spaces): there is nothing to enumerate.
    public Task<IReadOnlyList<string>> ListDatabasesAsync(string connectionString, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>([]);

    public async Task<string> TestConnectionAsync(string connectionString, CancellationToken ct = default)
    {
        await using var connection = new SqliteConnection(connectionString);

        await connection.OpenAsync(ct);

        // ServerVersion gives the version of the SQLite library behind the connection.
        return "SQLite " + connection.ServerVersion;
    }

    // Drops any size arguments and folds the type name to lower case with single spaces.
    internal static string NormalizeTypeName(string typeName)
    {
        var parenthesis = typeName.IndexOf('(');

        var baseName = parenthesis >= 0 ? typeName[..parenthesis] : typeName;

        // Split with no separators breaks on any whitespace. For example, "UNSIGNED  BIG INT(8)"
        // becomes "unsigned big int", "VARCHAR (255)" becomes "varchar", and an empty type stays
        // empty.
        return string.Join(' ', baseName.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
