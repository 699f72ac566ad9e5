/*
 * Tests SchemaService over a temporary SQLite shop database registered as the only connection in
 * fresh settings. The tests cover load-state events, reuse of a loaded snapshot, the cached hash
 * seen by a new service on the same paths, refresh after a schema change, and failure on a file
 * that is not a database. The last test runs a script through the context assembly generated from
 * the schema.
 */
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
        // The first state is read before subscribing, so the list holds Empty, Loading and Loaded
        // only when each transition raises one event.
        var states = new List<SchemaLoadState> { schemas.GetState(connection.Id, out _) };
        schemas.StateChanged += (_, e) => states.Add(e.State);
        var loaded = await schemas.GetAsync(connection.Id);
        Assert.Equal(["BigOrders", "Customers", "Orders"], loaded.Objects.Select(o => o.ContextPropertyName));
        Assert.Equal([SchemaLoadState.Empty, SchemaLoadState.Loading, SchemaLoadState.Loaded], states);

        // The new table stays unseen: GetAsync returns the same instance. A new service finds a
        // cache entry with the same hash, and only RefreshAsync picks up the table, named
        // Products.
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
        // The settings JSON file gives SQLite a file it cannot open as a database.
        var broken = connection with { Database = Path.Combine(paths.Root, "settings.json") };
        var schemas = CreateService(broken);
        await Assert.ThrowsAnyAsync<Exception>(() => schemas.GetAsync(broken.Id));
        Assert.Equal(SchemaLoadState.Failed, schemas.GetState(broken.Id, out var error));
        Assert.Contains("not a database", error);
    }

    [Fact]
    public async Task AQueryReadsAndInsertsThroughTheGeneratedContext()
    {
        var context = await new ContextAssemblyProvider(CreateService(connection), paths).GetAsync(connection.Id);
        var messages = new List<ResultMessage>();
        var result = await new ScriptRunner().RunAsync(
            "this.Insert(new Customer { Name = \"Cy\" });\nthis.Insert(new Order { CustomerId = 1, Total = 150 });\n"
            + "string.Join(\",\", Customers.OrderBy(c => c.Id).Select(c => c.Name + \" \" + c.Orders.Count())).Dump();\nBigOrders.Count().Dump();",
            ScriptKind.CSharpStatements, messages.Add, default, [], new ScriptDatabase(connection.BuildConnectionString(), connection.Provider, context, null), null);

        // Cy gets id 3 with no orders. The order of 150 goes to customer 1, and it is the only
        // order above 100 that the BigOrders view counts.
        Assert.True(result.Completed);
        Assert.Equal(["<pre>Ann 1,Bob 0,Cy 0</pre>", "<pre>1</pre>"], messages.Where(m => m.Kind == ResultKind.Html).Select(m => m.Text));
        Assert.Contains(messages, m => m.Kind == ResultKind.Sql && m.Text.Contains("INSERT"));
    }
}
