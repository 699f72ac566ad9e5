/*
 * Reads a SQL Server database's user tables and views, their columns, primary keys and foreign
 * keys, and builds a RawSchema from them. It also lists online databases and tests a connection.
 * ReadAsync sends one three-statement batch and reads the result sets on one reader in a fixed
 * order: columns, then primary key ordinals, then foreign key columns. Columns and foreign keys
 * are grouped into per-object and per-constraint lists as rows arrive. The primary key ordinals
 * are joined back onto the columns at the end.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using QPad.Data;

namespace QPad.Schema;

/// <summary>
/// Reads schema from SQL Server with plain ADO.NET and <c>sys.*</c> catalog views. One ordered query
/// per section (columns, primary keys, foreign keys), assembled into thin records.
///
/// Tables and views are limited to user objects (<c>is_ms_shipped = 0</c>), so nothing from
/// <c>sys</c>/<c>INFORMATION_SCHEMA</c> lands in the catalog.
/// </summary>
public sealed class SqlServerSchemaReader : ISchemaReader
{
    public DatabaseProvider Provider => DatabaseProvider.SqlServer;

    /// <summary>
    /// Collects everything into mutable lists first, then projects them into immutable records only
    /// after all three result sets are read.
    /// </summary>
    public async Task<RawSchema> ReadAsync(string connectionString, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // The order of the three SELECTs is a contract with the NextResultAsync calls below, so
        // reordering statements means reordering the reading loops too.
        const string sql =
            """
            WITH objs AS (
                SELECT object_id, schema_id, name, 'U' AS kind FROM sys.tables WHERE is_ms_shipped = 0
                UNION ALL
                SELECT object_id, schema_id, name, 'V' FROM sys.views WHERE is_ms_shipped = 0)
            -- Alias types report their base type; CLR types (geography, hierarchyid) have no base and keep their own name.
            SELECT o.object_id, s.name, o.name, o.kind, c.column_id, c.name, COALESCE(TYPE_NAME(c.system_type_id), t.name),
                   c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, c.is_computed
            FROM objs o
            JOIN sys.schemas s ON s.schema_id = o.schema_id
            JOIN sys.columns c ON c.object_id = o.object_id
            JOIN sys.types t ON t.user_type_id = c.user_type_id
            ORDER BY s.name, o.name, c.column_id;

            SELECT ic.object_id, ic.column_id, ic.key_ordinal
            FROM sys.indexes i
            JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
            WHERE i.is_primary_key = 1;

            SELECT fk.object_id, fk.name,
                   OBJECT_SCHEMA_NAME(fk.parent_object_id), OBJECT_NAME(fk.parent_object_id),
                   COL_NAME(fkc.parent_object_id, fkc.parent_column_id),
                   OBJECT_SCHEMA_NAME(fk.referenced_object_id), OBJECT_NAME(fk.referenced_object_id),
                   COL_NAME(fkc.referenced_object_id, fkc.referenced_column_id)
            FROM sys.foreign_keys fk
            JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
            ORDER BY fk.object_id, fkc.constraint_column_id;
            """;

        await using var cmd = new SqlCommand(sql, conn);
        // Allows 120 seconds for the batch, since large catalogs can make the column query slow.
        cmd.CommandTimeout = 120;

        // Each entry gathers one object's column rows, and its object id is used later to look up
        // primary key ordinals.
        var builders = new List<(int ObjectId, string Schema, string Name, DbObjectKind Kind, List<ColumnRow> Cols)>();
        var foreignKeys = new List<(int ObjectId, RawForeignKey Fk, List<string> Cols, List<string> Targets)>();

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            var objectId = reader.GetInt32(0);
            // Only the last entry is checked, which works because ORDER BY schema, name, column_id
            // keeps each object's rows adjacent.
            if (builders.Count == 0 || builders[^1].ObjectId != objectId)
            {
                builders.Add((objectId, reader.GetString(1), reader.GetString(2),
                    reader.GetString(3) == "V" ? DbObjectKind.View : DbObjectKind.Table, []));
            }

            // The type name is used twice: as-is as the column's data type, and formatted with its
            // length, precision and scale. For example, nvarchar with max_length 100 becomes
            // nvarchar(50), and -1 becomes nvarchar(max).
            var sqlType = reader.GetString(6);
            // GetInt16 and GetByte match the catalog's smallint max_length and tinyint precision
            // and scale, so a different getter would throw a cast exception.
            builders[^1].Cols.Add(new ColumnRow(reader.GetInt32(4), reader.GetString(5), sqlType,
                FormatSqlType(sqlType, reader.GetInt16(7), reader.GetByte(8), reader.GetByte(9)),
                reader.GetBoolean(10), reader.GetBoolean(11), reader.GetBoolean(12)));
        }

        // The return value is ignored because the batch always produces the next result set.
        await reader.NextResultAsync(ct);

        // The key is (object id, column id) and the value is the 1-based position in the primary
        // key. Rows for objects not in the builders are kept but never looked up.
        var pkOrdinals = new Dictionary<(int Object, int Column), int>();
        while (await reader.ReadAsync(ct))
            pkOrdinals[(reader.GetInt32(0), reader.GetInt32(1))] = reader.GetByte(2);

        await reader.NextResultAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            var objectId = reader.GetInt32(0);
            // Rows are ordered by constraint and then constraint_column_id, so a new object id
            // starts a new foreign key. For a composite key, Cols and Targets stay paired by
            // position: (A, B) maps to (X, Y).
            if (foreignKeys.Count == 0 || foreignKeys[^1].ObjectId != objectId)
            {
                // The record is created with empty column lists, and the gathered lists are
                // substituted through `with` when the result is built.
                foreignKeys.Add((objectId, new RawForeignKey(
                    reader.GetString(1), reader.GetString(2), reader.GetString(3), [],
                    reader.GetString(5), reader.GetString(6), []), [], []));
            }
            foreignKeys[^1].Cols.Add(reader.GetString(4));
            foreignKeys[^1].Targets.Add(reader.GetString(7));
        }

        // A column missing from pkOrdinals gets 0, meaning it is not a key column. For example,
        // the second column of a two-column key gets 2.
        var objects = builders.Select(o => new RawObject(o.Schema, o.Name, o.Kind,
            o.Cols.Select(c => new RawColumn(c.Name, c.DataType, c.SqlType, c.IsNullable,
                pkOrdinals.GetValueOrDefault((o.ObjectId, c.ColumnId)), c.IsIdentity, c.IsComputed, c.ColumnId)).ToList()))
            .ToList();

        return new RawSchema(objects,
            foreignKeys.Select(f => f.Fk with { Columns = f.Cols, TargetColumns = f.Targets }).ToList());
    }

    public async Task<IReadOnlyList<string>> ListDatabasesAsync(string connectionString, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // Only databases whose state is ONLINE are returned, sorted by name.
        await using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE state_desc = 'ONLINE' ORDER BY name", conn);
        var names = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) names.Add(reader.GetString(0));
        return names;
    }

    public async Task<string> TestConnectionAsync(string connectionString, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);
        // Opening the connection is the test itself, and a failure surfaces as the exception from
        // OpenAsync.
        return "SQL Server " + conn.ServerVersion;
    }

    // ---------------------------------------------------------------- SQL type rendering

    private sealed record ColumnRow(int ColumnId, string Name, string DataType, string SqlType,
        bool IsNullable, bool IsIdentity, bool IsComputed);

    /// <summary>
    /// Renders a column's declared type. nvarchar/nchar lengths are reported in bytes and halved.
    /// Length-less types (int, datetime, bit, ...) keep their system base name.
    /// </summary>
    internal static string FormatSqlType(string baseType, short maxLength, byte precision, byte scale) => baseType switch
    {
        "char" or "varchar" or "binary" or "varbinary" => $"{baseType}({(maxLength == -1 ? "max" : maxLength.ToString())})",
        "nchar" or "nvarchar" => $"{baseType}({(maxLength == -1 ? "max" : (maxLength / 2).ToString())})",
        "decimal" or "numeric" => $"{baseType}({precision},{scale})",
        // time/datetime2/datetimeoffset: scale 7 is the default, other scales are explicit.
        "time" or "datetime2" or "datetimeoffset" when scale != 7 => $"{baseType}({scale})",
        _ => baseType,
    };
}
