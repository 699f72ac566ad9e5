/*
 * Converts a database column's declared type name into a C# type name, picking the lookup table by
 * provider and adding "?" when the column is nullable. Every table lowercases the name and matches
 * it exactly. The SQL Server and PostgreSQL tables return null for names they do not know. The
 * SQLite path never returns null, because unmatched names go to a substring-based fallback.
 */
using QPad.Data;

namespace QPad.Schema;

public sealed class TypeMapper {
    public string? Map(DatabaseProvider provider, RawColumn column) {
        // Any provider other than PostgreSql or Sqlite uses the SQL Server table.
        var nullableBase = provider switch {
            DatabaseProvider.PostgreSql => MapPostgres(column.DataType),
            DatabaseProvider.Sqlite => MapSqlite(column.DataType),
            _ => MapSqlServer(column.DataType)
        };

        // A null result means the type is unmapped, so it stays null whatever the column's
        // nullability. For example, a nullable SQL Server "bigint" gives "long?", and a nullable
        // "varbinary" gives "byte[]?".
        return nullableBase is null
            ? null
            : (column.IsNullable ? nullableBase + "?" : nullableBase);
    }

    /// <summary>
    /// Matching is exact, so a name that carries a size, such as "varchar(50)", finds no entry and
    /// returns null.
    /// </summary>
    private static string? MapSqlServer(string sqlType) => sqlType.ToLowerInvariant() switch {
        "int" => "int",
        "bigint" => "long",
        "smallint" => "short",
        "tinyint" => "byte",
        "bit" => "bool",
        "decimal" or "numeric" or "money" or "smallmoney" => "decimal",
        "float" => "double",
        "real" => "float",
        "date" => "DateOnly",
        "time" => "TimeSpan",
        "datetime" or "datetime2" or "smalldatetime" => "DateTime",
        "datetimeoffset" => "DateTimeOffset",
        "uniqueidentifier" => "Guid",
        "xml" or "nvarchar" or "varchar" or "sysname" or "nchar" or "ntext" or "text" or "char" => "string",
        "binary" or "image" or "rowversion" or "varbinary" or "timestamp" => "byte[]",
        _ => null
    };

    /// <summary>
    /// Both timestamp variants map to DateTime, and both "time" and "interval" map to TimeSpan.
    /// </summary>
    private static string? MapPostgres(string input) => input.ToLowerInvariant() switch {
        "integer" or "int4" or "serial" => "int",
        "int8" or "bigint" or "bigserial" => "long",
        "int2" or "smallint" => "short",
        "boolean" or "bool" => "bool",
        "numeric" or "decimal" or "money" => "decimal",
        "float8" or "double precision" => "double",
        "real" or "float4" => "float",
        "date" => "DateOnly",
        "time" or "time without time zone" => "TimeSpan",
        "interval" => "TimeSpan",
        "timestamp" or "timestamp without time zone" => "DateTime",
        "timestamp with time zone" or "timestamptz" => "DateTime",
        "uuid" => "Guid",
        "varchar" or "text" or "char" or "citext" or "bpchar" or "character varying" or "character" or "name" or "json" or "jsonb" or "xml" => "string",
        "bytea" => "byte[]",
        _ => null
    };

    /// <summary>
    /// Unlike the SQL Server table, GUID, json and xml names map to string here.
    /// </summary>
    private static string MapSqlite(string input) => input.ToLowerInvariant() switch {
        // SQLite "type affinity" is loose; common declared types are mapped here.
        "int2" or "smallint" => "short",
        "tinyint" => "byte",
        "int4" or "mediumint" or "int32" => "int",
        "boolean" or "bool" or "bit" => "bool",
        "numeric" or "decimal" or "money" or "smallmoney" => "decimal",
        "uniqueidentifier" or "guid" or "uuid" or "json" or "xml" => "string",
        "date" => "DateOnly",
        "time" => "TimeSpan",
        "datetime" or "datetime2" or "timestamp" or "smalldatetime" => "DateTime",
        "datetimeoffset" => "DateTimeOffset",
        _ => MapSqliteFallback(input.ToLowerInvariant())
    };

    /// <summary>
    /// Resolves other declared types by sniffing substrings, so unknown-but-obvious variants still resolve.
    /// </summary>
    private static string MapSqliteFallback(string normalized) {
        // The checks run in order, so "bigint" and "integer" become long before the text checks
        // run.
        if (normalized.Contains("int")) return "long";
        if (normalized.Contains("char") || normalized.Contains("clob") || normalized.Contains("text")) return "string";
        if (normalized.Contains("blob") || normalized.Contains("binary") || normalized == "image") return "byte[]";
        // The prefixes "floa" and "doub" catch names such as "float" and "double".
        if (normalized.Contains("real") || normalized.Contains("floa") || normalized.Contains("doub")) return "double";
        return "string"; // SQLite is dynamically typed, so string is the default.
    }
}
