/*
 * Checks EF Core support end to end. A model compiled against EF Core, next to a SQLite file, is
 * loaded through EfConnectionService. A script then adds and saves a row through the user's
 * DbContext, and a SQL script on the same connection sees that row. Loading with the design-time
 * factory option fails when the model has no factory.
 */
using Microsoft.CodeAnalysis;
using QPad.Data;
using QPad.EfCore;
using QPad.Export;
using Xunit;

namespace QPad.Tests;

public class EfCoreTests
{
    /// <summary>
    /// One entity, plus a context whose only constructor takes DbContextOptions; there is no
    /// IDesignTimeDbContextFactory.
    /// </summary>
    const string Model = """
        using Microsoft.EntityFrameworkCore;
        namespace Shop;
        public class Customer { public int Id { get; set; } public string Name { get; set; } = ""; }
        public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
        {
            public DbSet<Customer> Customers => Set<Customer>();
        }
        """;

    [Fact]
    public async Task ScriptQueriesAndSavesThroughTheUsersDbContext()
    {
        var connection = MakeProject(EfContextCreation.Options);
        var context = new EfConnectionService().Load(connection);
        Assert.Equal("Customers", Assert.Single(context.DbSets).Name);

        var messages = new List<ResultMessage>();
        var database = ScriptDatabase.ForEfCore(connection.BuildScriptConnectionString(), context);
        // The database starts with Ann, so once Bob is saved the dumped count is 2, and the SQL
        // messages must show the INSERT that SaveChanges issued.
        var result = await new ScriptRunner().RunAsync(
            "Customers.Add(new Shop.Customer { Name = \"Bob\" });\nSaveChanges();\nCustomers.Count().Dump();",
            ScriptKind.CSharpStatements, messages.Add, CancellationToken.None, [], database, null);

        // The failure text joins every message with its detail, so a compile or run error appears
        // in the test output.
        Assert.True(result.Completed, string.Join("\n", messages.Select(m => m.Text + m.Detail)));
        Assert.Contains(messages, m => m.Kind == ResultKind.Html && m.Text.Contains('2'));
        Assert.Contains(messages, m => m.Kind == ResultKind.Sql && m.Text.Contains("INSERT", StringComparison.OrdinalIgnoreCase));
        // A SQL tab on the same connection reads the saved row.
        messages.Clear();
        await new ScriptRunner().RunAsync("SELECT COUNT(*) FROM Customers", ScriptKind.Sql, messages.Add, default, [], database, null);
        // Row 0, column 0 of the exported table is the count, read by a new runner on the same
        // database.
        Assert.Equal("2", ExportTable.FromJson(messages.Single(m => m.Kind == ResultKind.Table).Text)!.Rows[0][0].Text);
    }

    [Fact]
    public void LoadFailsWithoutTheDesignTimeFactoryItIsToUse()
    {
        var error = Assert.Throws<InvalidOperationException>(() => new EfConnectionService().Load(MakeProject(EfContextCreation.DesignTimeFactory)));
        Assert.Contains("IDesignTimeDbContextFactory<ShopContext>", error.Message);
    }

    /// <summary>A SQLite file with one customer and, beside it, a project output folder holding the model compiled
    /// against EF Core with the EF Core assemblies the tests run with (the runner brings SQLite itself).</summary>
    static ConnectionSettings MakeProject(EfContextCreation creation)
    {
        var file = SchemaTests.CreateDatabase("CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL); INSERT INTO Customers (Name) VALUES ('Ann');");
        var project = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(file)!, "bin")).FullName;
        // Keeps only the EF Core and Microsoft.Extensions assemblies in the test output folder.
        // They are copied next to Shop.dll and also serve as its compile references.
        var efAssemblies = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Where(f => Path.GetFileName(f) is var name
            && (name.StartsWith("Microsoft.EntityFrameworkCore") || name.StartsWith("Microsoft.Extensions"))).ToList();
        efAssemblies.ForEach(f => File.Copy(f, Path.Combine(project, Path.GetFileName(f))));
        var assembly = TestAssembly.Compile(Path.Combine(project, "Shop.dll"), Model, efAssemblies.Select(p => MetadataReference.CreateFromFile(p)));
        // The settings name the compiled assembly, the context type and the creation mode under
        // test.
        return new ConnectionSettings(Guid.NewGuid(), "Shop", DatabaseProvider.Sqlite, "", file,
            EfCore: new EfCoreSettings(assembly, "Shop.ShopContext", creation));
    }
}
