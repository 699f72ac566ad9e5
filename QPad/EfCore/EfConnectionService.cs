using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using QPad.Data;

namespace QPad.EfCore;

/// <summary>
/// Loads the user's own DbContext type from its project's output, with the project's dependencies, and keeps what
/// scripts need of it per connection. When the assembly is rebuilt, the kept context is dropped and
/// ProjectRebuilt is raised.
/// </summary>
public sealed class EfConnectionService
{
    private readonly ConcurrentDictionary<Guid, EfScriptContext> contexts = new();
    private readonly ConcurrentDictionary<Guid, FileSystemWatcher> watchers = new();

    public event EventHandler<ProjectRebuiltEventArgs>? ProjectRebuilt;

    public EfScriptContext? TryGetCached(Guid connectionId) => contexts.GetValueOrDefault(connectionId);

    public EfScriptContext GetContext(ConnectionSettings connection) => TryGetCached(connection.Id) ?? Load(connection);

    /// <summary>Loads the context type the connection's EF Core settings name, with the factory its creation mode may need.</summary>
    public EfScriptContext Load(ConnectionSettings connection)
    {
        var settings = connection.EfCore!;
        var path = Path.GetFullPath(settings.AssemblyPath);
        // A collectible context of its own, resolving through the project's .deps.json, so the file stays free
        // for the next build and the app's own assemblies are not mixed with the project's.
        var loader = new ProjectLoadContext(path);
        try
        {
            var assembly = loader.LoadFromAssemblyPath(path);
            var type = assembly.GetType(settings.ContextType, throwOnError: false)
                ?? throw new InvalidOperationException($"{settings.ContextType} is not in {Path.GetFileName(path)}.");
            string? factory = settings.Creation != EfContextCreation.DesignTimeFactory ? null
                : assembly.GetTypes().FirstOrDefault(t => t.GetInterfaces().Any(i =>
                    i.Name == "IDesignTimeDbContextFactory`1" && i.GetGenericArguments()[0] == type))?.FullName
                ?? throw new InvalidOperationException($"No IDesignTimeDbContextFactory<{type.Name}> in {Path.GetFileName(path)}.");

            var sets = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition().FullName == "Microsoft.EntityFrameworkCore.DbSet`1")
                .Select(p => new EfDbSet(p.Name, p.PropertyType.GetGenericArguments()[0].FullName!.Replace('+', '.')))
                .ToList();
            var context = new EfScriptContext(path, type.FullName!.Replace('+', '.'), sets, settings.Creation, factory, connection.Provider);
            contexts[connection.Id] = context;
            Watch(connection.Id, path);
            return context;
        }
        finally
        {
            loader.Unload();
        }
    }

    private void Watch(Guid connectionId, string path)
    {
        if (watchers.TryGetValue(connectionId, out var old) && Path.Combine(old.Path, old.Filter) == path) return;
        old?.Dispose();
        var watcher = new FileSystemWatcher(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        watcher.Changed += (_, _) => Rebuilt(connectionId);
        watcher.Created += (_, _) => Rebuilt(connectionId);
        watcher.EnableRaisingEvents = true;
        watchers[connectionId] = watcher;
    }

    private void Rebuilt(Guid connectionId)
    {
        // A build writes the file in several steps; only the first one finds the context still kept.
        if (contexts.TryRemove(connectionId, out _))
            ProjectRebuilt?.Invoke(this, new ProjectRebuiltEventArgs(connectionId));
    }

    private sealed class ProjectLoadContext(string path) : AssemblyLoadContext("QPad EF project", isCollectible: true)
    {
        private readonly EfRunnerSupport.Resolver resolver = new(path);

        protected override Assembly? Load(AssemblyName name) => resolver.ResolveAssembly(name) is { } file ? LoadFromAssemblyPath(file) : null;
    }
}

public sealed class ProjectRebuiltEventArgs(Guid connectionId) : EventArgs
{
    public Guid ConnectionId { get; } = connectionId;
}
