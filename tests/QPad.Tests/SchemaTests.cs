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

    /// <summary>A new SQLite file under a fresh folder, with the given SQL run on it.</summary>
    internal static string CreateDatabase(string sql)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("qpad").FullName, "shop.db");
        Execute(path, sql);
        return path;
    }

    internal static void Execute(string path, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private static SchemaSnapshot Build(RawSchema raw) =>
        new SchemaSnapshotBuilder(new NameResolver(), new TypeMapper(), TimeProvider.System)
            .Build(Guid.NewGuid(), DatabaseProvider.Sqlite, "/data/shop.db", raw);

    [Fact]
    public async Task SqliteFileBuildsIntoANamedTypedRelatedSnapshot()
    {
        var path = CreateDatabase(ShopSql);
        var raw = await new SqliteSchemaReader().ReadAsync($"Data Source={path};Pooling=False");
        var snapshot = Build(raw);

        Assert.Equal("ShopDb", snapshot.ContextClassName);
        Assert.Equal(["big_orders", "customers", "orders"], snapshot.Objects.Select(o => o.Name));
        var view = snapshot.Objects[0];
        Assert.Equal((DbObjectKind.View, "BigOrder", "BigOrders"), (view.Kind, view.ClassName, view.ContextPropertyName));
        var customer = snapshot.Objects[1];
        Assert.Equal(["Id long key identity", "Name string", "Note string?"],
            customer.Columns.Select(c => $"{c.PropertyName} {c.ClrType}{(c.IsPrimaryKey ? " key" : "")}{(c.IsIdentity ? " identity" : "")}"));
        var order = snapshot.Objects[2];
        Assert.True(order.Columns.Single(c => c.Name == "customer_id").IsForeignKey);
        Assert.Equal("decimal?", order.Columns.Single(c => c.Name == "total").ClrType);

        var reference = Assert.Single(order.Relations);
        Assert.Equal(("Customer", "customers", false, false), (reference.Property, reference.TargetTable, reference.Inverse, reference.CanBeNull));
        Assert.Equal(["customer_id", "id"], [.. reference.Columns, .. reference.TargetColumns]);
        var collection = Assert.Single(customer.Relations);
        Assert.Equal(("Orders", "orders", true), (collection.Property, collection.TargetTable, collection.Inverse));
        Assert.Equal(["id", "customer_id"], [.. collection.Columns, .. collection.TargetColumns]);

        // Another connection, another time and the catalog in another order: the same hash.
        var shuffled = new RawSchema([.. raw.Objects.Reverse()], [.. raw.ForeignKeys.Reverse()]);
        Assert.Equal(snapshot.Hash, Build(shuffled).Hash);
    }

    [Fact]
    public void NamesFollowTheRules()
    {
        var names = new NameResolver();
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

        var orders = objects[("dbo", "Orders")];
        Assert.Equal(("Order", "Orders"), (orders.ClassName, orders.ContextPropertyName));
        Assert.Equal(["OrderId", "OrderId1", "Order1"], orders.ColumnProperties.Values);
        Assert.Equal(["Sales_Order Sales_Orders", "OrderStatus OrderStatuses", "Status Statuses", "Warehouse Warehouses", "Query1 Queries"],
            objects.Values.Skip(1).Select(o => $"{o.ClassName} {o.ContextPropertyName}"));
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

        Assert.Equal(("Customer1", "Orders"), names.ResolveRelation("Order", "Customer", ["CustomerID"], naming));
        Assert.Equal(("BillToCustomer", "Orders1"), names.ResolveRelation("Order", "Customer", ["BillToCustomerID"], naming));
        Assert.Equal(("Customer2", "Orders2"), names.ResolveRelation("Order", "Customer", ["Customer"], naming));
    }
}
