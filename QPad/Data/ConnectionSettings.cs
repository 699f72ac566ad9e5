using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace QPad.Data;

/// <summary>A saved database connection. For SQLite, Database is the file's path and Server is unused.</summary>
public sealed record ConnectionSettings(
    Guid Id,
    string Name,
    DatabaseProvider Provider,
    string Server,
    string Database,
    bool WindowsAuthentication = true,
    string? UserName = null,
    string? Password = null,
    EfCoreSettings? EfCore = null)
{
    /// <summary>The connection string the app's own readers and the generated context use.</summary>
    public string BuildConnectionString() => Provider switch
    {
        DatabaseProvider.Sqlite => new SqliteConnectionStringBuilder { DataSource = Database }.ConnectionString,
        _ => BuildSqlServer(),
    };

    /// <summary>The connection string handed to a script's EF Core context; the same as the app's, with the
    /// application name set so its sessions can be told apart on the server.</summary>
    public string BuildScriptConnectionString() => Provider switch
    {
        DatabaseProvider.Sqlite => BuildConnectionString(),
        _ => new SqlConnectionStringBuilder(BuildSqlServer()) { ApplicationName = "QPad query" }.ConnectionString,
    };

    private string BuildSqlServer()
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = Database,
            IntegratedSecurity = WindowsAuthentication,
            TrustServerCertificate = true,
        };
        if (!WindowsAuthentication)
        {
            builder.UserID = UserName ?? "";
            builder.Password = Password ?? "";
        }
        return builder.ConnectionString;
    }
}

/// <summary>How QPad creates the user's DbContext.</summary>
public enum EfContextCreation
{
    /// <summary>Through the context's constructor that takes DbContextOptions, with the connection's provider.</summary>
    Options,
    /// <summary>Through the project's IDesignTimeDbContextFactory.</summary>
    DesignTimeFactory,
    /// <summary>Through the parameterless constructor, which configures itself.</summary>
    Parameterless,
}

/// <summary>The user's own EF Core context for a connection: its assembly, its type and how to create it.</summary>
public sealed record EfCoreSettings(string AssemblyPath, string ContextType, EfContextCreation Creation = EfContextCreation.Options);
