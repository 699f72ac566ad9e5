/*
 * Keeps each connection's schema snapshot, built from the reader whose provider matches the
 * connection and then named and typed by SchemaSnapshotBuilder, both in a concurrent in-memory map
 * and as a JSON file in the cache directory. GetAsync returns the snapshot from memory or from
 * disk and reads the database only when neither has one, while RefreshAsync always reads it. A
 * second map records each connection's load state and last error. StateChanged fires on every
 * state change, and SchemaChanged fires only after a refresh succeeds.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using QPad.Data;
using QPad.Settings;

namespace QPad.Schema;

/// <summary>
/// Empty is reported for a connection with no recorded state and no snapshot in memory or on disk.
/// </summary>
public enum SchemaLoadState
{
    Empty,
    Loading,
    Loaded,
    Failed,
}

public sealed class SchemaChangedEventArgs(SchemaSnapshot snapshot) : EventArgs
{
    public SchemaSnapshot Snapshot => snapshot;
}

public sealed class SchemaStateChangedEventArgs(Guid connectionId, SchemaLoadState state, string? error) : EventArgs
{
    public Guid ConnectionId => connectionId;

    public SchemaLoadState State => state;

    public string? Error => error;
}

/// <summary>The schema of each connection, read once and then kept.</summary>
public interface ISchemaService
{
    /// <summary>The kept schema, or the one read now.</summary>
    Task<SchemaSnapshot> GetAsync(Guid connectionId);

    /// <summary>Reads the schema again.</summary>
    Task<SchemaSnapshot> RefreshAsync(Guid connectionId);

    SchemaSnapshot? TryGetCached(Guid connectionId);

    SchemaLoadState GetState(Guid connectionId, out string? error);

    event EventHandler<SchemaChangedEventArgs>? SchemaChanged;

    event EventHandler<SchemaStateChangedEventArgs>? StateChanged;
}

/// <summary>Reads a connection's schema with the reader of its provider and keeps the snapshot in memory and,
/// as JSON, under <see cref="AppPaths.CacheDirectory"/>.</summary>
public sealed class SchemaService(IEnumerable<ISchemaReader> readers, ISettingsService settings, AppPaths paths) : ISchemaService
{
    private readonly SchemaSnapshotBuilder builder = new(new NameResolver(), new TypeMapper(), TimeProvider.System);
    private readonly ConcurrentDictionary<Guid, SchemaSnapshot> snapshots = new();
    private readonly ConcurrentDictionary<Guid, (SchemaLoadState State, string? Error)> states = new();

    public event EventHandler<SchemaChangedEventArgs>? SchemaChanged;

    public event EventHandler<SchemaStateChangedEventArgs>? StateChanged;

    public async Task<SchemaSnapshot> GetAsync(Guid connectionId) => TryGetCached(connectionId) ?? await RefreshAsync(connectionId);

    /// <summary>
    /// An unknown connection throws before any state is set. After Loading, the outcome is either
    /// Failed, with the exception's message, followed by a rethrow, or Loaded.
    /// </summary>
    public async Task<SchemaSnapshot> RefreshAsync(Guid connectionId)
    {
        var connection = settings.GetConnection(connectionId)
            ?? throw new InvalidOperationException($"There is no connection {connectionId}.");
        SetState(connectionId, SchemaLoadState.Loading, null);
        SchemaSnapshot snapshot;
        try
        {
            var reader = readers.FirstOrDefault(r => r.Provider == connection.Provider)
                ?? throw new NotSupportedException($"QPad cannot read the schema of a {connection.Provider} database.");
            var raw = await reader.ReadAsync(connection.BuildConnectionString());
            snapshot = builder.Build(connectionId, connection.Provider, connection.Database, raw);
            Directory.CreateDirectory(paths.CacheDirectory);
            await File.WriteAllTextAsync(CacheFile(connectionId), JsonSerializer.Serialize(snapshot, SchemaSnapshotBuilder.SerializerOptions));
        }
        catch (Exception ex)
        {
            SetState(connectionId, SchemaLoadState.Failed, ex.Message);
            throw;
        }
        // Memory is updated only after the file is written, so a failed write leaves any older
        // snapshot in memory.
        snapshots[connectionId] = snapshot;
        SetState(connectionId, SchemaLoadState.Loaded, null);
        SchemaChanged?.Invoke(this, new SchemaChangedEventArgs(snapshot));
        return snapshot;
    }

    /// <summary>The snapshot in memory, else the one kept on disk by an earlier session.</summary>
    public SchemaSnapshot? TryGetCached(Guid connectionId)
    {
        // A missing or unreadable cache file, or bad JSON, yields null rather than an exception.
        if (snapshots.TryGetValue(connectionId, out var snapshot)) return snapshot;
        try
        {
            snapshot = JsonSerializer.Deserialize<SchemaSnapshot>(File.ReadAllText(CacheFile(connectionId)), SchemaSnapshotBuilder.SerializerOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
        // GetOrAdd keeps a snapshot another thread stored in the meantime and drops the one read
        // from disk.
        return snapshot is null ? null : snapshots.GetOrAdd(connectionId, snapshot);
    }

    public SchemaLoadState GetState(Guid connectionId, out string? error)
    {
        // With no recorded state, a snapshot on disk counts as Loaded; this check may load that
        // file into memory.
        var (state, message) = states.TryGetValue(connectionId, out var known) ? known
            : (TryGetCached(connectionId) is null ? SchemaLoadState.Empty : SchemaLoadState.Loaded, null);
        error = message;
        return state;
    }

    /// <summary>
    /// The N format writes the id as 32 hex digits without hyphens.
    /// </summary>
    private string CacheFile(Guid connectionId) => Path.Combine(paths.CacheDirectory, $"schema-{connectionId:N}.json");

    private void SetState(Guid connectionId, SchemaLoadState state, string? error)
    {
        // The state is stored before the event, so handlers that call GetState see the new state.
        states[connectionId] = (state, error);
        StateChanged?.Invoke(this, new SchemaStateChangedEventArgs(connectionId, state, error));
    }
}
