/*
 * Builds SQLite files from SQL text in temp folders and checks how a read raw schema becomes a
 * snapshot. The checks cover names, CLR types, key, identity and foreign-key flags, relations in
 * both directions, and a hash that ignores catalog order. Other tests check the connection test's
 * version string and the naming rules for collisions, schemas, plurals and navigations.
 * CreateDatabase and Execute also serve other test classes.
 */
using Microsoft.Data.Sqlite;
using QPad.Data;
using QPad.Schema;
using Xunit;

namespace QPad.Tests;

public class SchemaTests
{
    internal const string ShopSql = """
        CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL, note TEXT);
        CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER NOT NULL REFERENCES customers, total DECIMAL);
        CREATE VIEW big_orders AS SELECT id, total FROM orders WHERE total > 100;
        INSERT INTO customers (name) VALUES ('Ann'), ('Bob');
        """;

    internal static string CreateDatabase(string sql)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("qpad").FullName, "shop.db");
        Execute(path, sql);
        return path;
    }

    internal static void Execute(string path, string sql)
    {
        // With pooling off, the file is released when the using ends, so the test can change or
        // reopen it.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        new SqliteCommand(sql, connection).ExecuteNonQuery();
    }

    private static SchemaSnapshot Build(RawSchema raw) =>
        new SchemaSnapshotBuilder(new NameResolver(), new TypeMapper(), TimeProvider.System)
            .Build(Guid.NewGuid(), DatabaseProvider.Sqlite, "/data/shop.db", raw);

    private static IEnumerable<string> Describe(DbObject o) =>
        o.Columns.Select(c => $"{c.PropertyName} {c.ClrType}{(c.IsPrimaryKey ? " key" : "")}{(c.IsIdentity ? " identity" : "")}{(c.IsForeignKey ? " fk" : "")}")
            .Concat(o.Relations.Select(r => $"{r.Property}: {r.TargetTable} {r.Inverse} {r.CanBeNull} {string.Join(",", r.Columns)}={string.Join(",", r.TargetColumns)}"));

    [Fact]
    public async Task SqliteFileBuildsIntoANamedTypedRelatedSnapshot()
    {
        var raw = await new SqliteSchemaReader().ReadAsync($"Data Source={CreateDatabase(ShopSql)};Pooling=False");
        var snapshot = Build(raw);

        Assert.Equal("ShopDb", snapshot.ContextClassName);
        Assert.Equal(["View big_orders BigOrder BigOrders", "Table customers Customer Customers", "Table orders Order Orders"],
            snapshot.Objects.Select(o => $"{o.Kind} {o.Name} {o.ClassName} {o.ContextPropertyName}"));
        // The objects are listed as big_orders, customers, orders. Each relation shows property:
        // target, inverse flag, nullability, then local columns = target columns. The NOT NULL
        // customer_id makes the Customer side non-nullable.
        Assert.Equal(["Id long key identity", "Name string", "Note string?", "Orders: orders True False id=customer_id"], Describe(snapshot.Objects[1]));
        Assert.Equal(["Id long key identity", "CustomerId long fk", "Total decimal?", "Customer: customers False False customer_id=id"],
            Describe(snapshot.Objects[2]));

        // Another connection, another time and the catalog in another order: the same hash.
        var shuffled = new RawSchema([.. raw.Objects.Reverse()], [.. raw.ForeignKeys.Reverse()]);
        Assert.Equal(snapshot.Hash, Build(shuffled).Hash);
    }

    [Fact]
    public async Task SqliteTestConnectionAnswersWithTheVersionOrThrows()
    {
        var reader = new SqliteSchemaReader();
        Assert.Matches(@"^SQLite 3\.\d+\.\d+$", await reader.TestConnectionAsync($"Data Source={CreateDatabase(ShopSql)};Pooling=False"));
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "shop.db");
        // A path under a directory that does not exist makes the test connection throw.
        await Assert.ThrowsAsync<SqliteException>(() => reader.TestConnectionAsync($"Data Source={missing}"));
    }

    [Fact]
    public void NamesFollowTheRules()
    {
        var names = new NameResolver();
        // A file path becomes a Pascal-cased name ending in Db, and a name with no letters falls
        // back to QueryDb.
        Assert.Equal("MyShopDb", names.ContextClassName("/data/my-shop.sqlite"));
        Assert.Equal("QueryDb", names.ContextClassName("--"));

        var objects = names.ResolveObjects("ShopDb",
        [
            ("dbo", "Orders", ["order id", "Order_Id", "order"]),
            ("Sales", "Orders", ["Id"]),
            ("dbo", "order_statuses", ["Id"]),
            ("dbo", "status", ["Id"]),
            ("dbo", "warehouses", ["Id"]),
            ("dbo", "Query", ["Id"]),
        ], DatabaseProvider.SqlServer);

        // Columns that map to the same property get suffixes in order, and the column order
        // clashes with the class name Order, so it becomes Order1. A schema other than dbo
        // prefixes the names, and the class Query becomes Query1 while its property stays Queries.
        Assert.Equal(["OrderId", "OrderId1", "Order1"], objects[("dbo", "Orders")].ColumnProperties.Values);
        Assert.Equal(["Order Orders", "Sales_Order Sales_Orders", "OrderStatus OrderStatuses", "Status Statuses", "Warehouse Warehouses", "Query1 Queries"],
            objects.Values.Select(o => $"{o.ClassName} {o.ContextPropertyName}"));
    }

    [Fact]
    public void NavigationNamesStayUnique()
    {
        var names = new NameResolver();
        var naming = new Dictionary<string, UniqueNames>
        {
            ["Order"] = new(["Order", "CustomerID", "BillToCustomerID", "Customer"]),
            ["Customer"] = new(["Customer", "Id"]),
        };

        // Customer is already taken on Order, so the first navigation becomes Customer1. Each call
        // adds the names it picks, so the inverse Orders becomes Orders1 and then Orders2, and the
        // third navigation becomes Customer2.
        Assert.Equal(("Customer1", "Orders"), names.ResolveRelation("Order", "Customer", ["CustomerID"], naming));
        Assert.Equal(("BillToCustomer", "Orders1"), names.ResolveRelation("Order", "Customer", ["BillToCustomerID"], naming));
        Assert.Equal(("Customer2", "Orders2"), names.ResolveRelation("Order", "Customer", ["Customer"], naming));
    }
}
