/*
 * Declares one reader per database kind, matched by Provider, that reads a catalog, lists
 * databases or tests a connection, each from a connection string.
 */
using QPad.Schema;

namespace QPad.Data;

/// <summary>Reads the catalog of one kind of database.</summary>
public interface ISchemaReader
{
    DatabaseProvider Provider { get; }

    Task<RawSchema> ReadAsync(string connectionString, CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListDatabasesAsync(string connectionString, CancellationToken ct = default);

    Task<string> TestConnectionAsync(string connectionString, CancellationToken ct = default);
}
