using QPad.Context;
using QPad.Data;
using QPad.Schema;
using QPad.Settings;
using Xunit;

namespace QPad.Tests;

public class SchemaServiceTests
{
    private readonly AppPaths paths = new(Directory.CreateTempSubdirectory("qpad").FullName);
    private readonly ConnectionSettings connection = new(Guid.NewGuid(), "Shop", DatabaseProvider.Sqlite, "", SchemaTests.CreateDatabase(SchemaTests.ShopSql));

    private SchemaService CreateService(ConnectionSettings connection)
    {
        var settings = new SettingsService(paths);
        settings.Update(s => s with { Connections = [connection] });
        return new SchemaService([new SqlServerSchemaReader(), new SqliteSchemaReader()], settings, paths);
    }

    [Fact]
    public async Task ASchemaIsLoadedKeptAndRefreshed()
    {
        var schemas = CreateService(connection);
        var states = new List<SchemaLoadState> { schemas.GetState(connection.Id, out _) };
        schemas.StateChanged += (_, e) => states.Add(e.State);
        var loaded = await schemas.GetAsync(connection.Id);
        Assert.Equal(["BigOrders", "Customers", "Orders"], loaded.Objects.Select(o => o.ContextPropertyName));
        Assert.Equal([SchemaLoadState.Empty, SchemaLoadState.Loading, SchemaLoadState.Loaded], states);

        SchemaTests.Execute(connection.Database, "CREATE TABLE products (id INTEGER PRIMARY KEY, name TEXT)");
        Assert.Same(loaded, await schemas.GetAsync(connection.Id));
        var nextSession = CreateService(connection);
        Assert.Equal(loaded.Hash, nextSession.TryGetCached(connection.Id)?.Hash);
        var refreshed = await nextSession.RefreshAsync(connection.Id);
        Assert.Equal(["BigOrders", "Customers", "Orders", "Products"], refreshed.Objects.Select(o => o.ContextPropertyName));
    }

    [Fact]
    public async Task AnUnreadableDatabaseFails()
    {
        var broken = connection with { Database = Path.Combine(paths.Root, "settings.json") };
        var schemas = CreateService(broken);
        await Assert.ThrowsAnyAsync<Exception>(() => schemas.GetAsync(broken.Id));
        Assert.Equal(SchemaLoadState.Failed, schemas.GetState(broken.Id, out var error));
        Assert.Contains("not a database", error);
    }
}
