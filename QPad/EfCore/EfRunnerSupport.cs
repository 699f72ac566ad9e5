using System.Data.Common;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace QPad.EfCore;

/// <summary>What the runner needs to run a script against the user's EF Core project, without referencing EF Core.</summary>
public static class EfRunnerSupport
{
    /// <summary>
    /// Finds the project's assemblies and native libraries by name: first in its output folder, then where its
    /// .deps.json places them (the NuGet packages folder; runtimes/&lt;rid&gt;/native for native libraries).
    /// </summary>
    public sealed class Resolver
    {
        readonly Dictionary<string, string> assemblies = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> natives = new(StringComparer.OrdinalIgnoreCase);

        public Resolver(string efAssemblyPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(efAssemblyPath))!;
            string packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            string rid = (OperatingSystem.IsWindows() ? "win-" : OperatingSystem.IsMacOS() ? "osx-" : "linux-")
                + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

            string deps = Path.ChangeExtension(efAssemblyPath, ".deps.json");
            if (File.Exists(deps))
            {
                using var json = JsonDocument.Parse(File.ReadAllText(deps));
                var libraries = json.RootElement.GetProperty("libraries");
                foreach (var library in json.RootElement.GetProperty("targets").EnumerateObject().First().Value.EnumerateObject())
                {
                    // A package's files are under its path in the packages folder; a project's are in the output folder.
                    string root = libraries.TryGetProperty(library.Name, out var entry) && entry.TryGetProperty("path", out var path)
                        ? Path.Combine(packages, path.GetString()!) : folder;
                    foreach (var asset in Assets(library.Value, "runtime"))
                        Add(assemblies, Path.Combine(folder, Path.GetFileName(asset)), Path.Combine(root, asset));
                    foreach (var asset in Assets(library.Value, "native"))
                        Add(natives, Path.Combine(folder, Path.GetFileName(asset)), Path.Combine(root, asset));
                    if (library.Value.TryGetProperty("runtimeTargets", out var targets))
                        foreach (var target in targets.EnumerateObject())
                            if (target.Value.TryGetProperty("rid", out var r) && r.GetString() == rid
                                && target.Value.TryGetProperty("assetType", out var type) && type.GetString() == "native")
                                Add(natives, Path.Combine(folder, target.Name), Path.Combine(root, target.Name));
                }
            }

            // The files the build put in the output folder win over the packages folder.
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
                assemblies[Path.GetFileNameWithoutExtension(file)] = file;
            string native = Path.Combine(folder, "runtimes", rid, "native");
            if (Directory.Exists(native))
                foreach (var file in Directory.GetFiles(native))
                    Add(natives, file);
        }

        public string? ResolveAssembly(AssemblyName name) =>
            name.Name is { } simple && assemblies.TryGetValue(simple, out var path) ? path : null;

        /// <summary>Takes the name as the runtime asks for it: with or without "lib" and an extension.</summary>
        public string? ResolveUnmanaged(string name) =>
            natives.TryGetValue(name, out var path) || natives.TryGetValue(Path.GetFileNameWithoutExtension(name), out path) ? path : null;

        static IEnumerable<string> Assets(JsonElement library, string kind) =>
            library.TryGetProperty(kind, out var assets) ? assets.EnumerateObject().Select(a => a.Name) : [];

        /// <summary>Files under the names the runtime may ask for: "libfoo.so", "libfoo" and "foo".</summary>
        void Add(Dictionary<string, string> names, params string[] candidates)
        {
            if (candidates.FirstOrDefault(File.Exists) is not { } file) return;
            string name = Path.GetFileNameWithoutExtension(file);
            if (names == natives) names.TryAdd(Path.GetFileName(file), file);
            names.TryAdd(name, file);
            if (name.StartsWith("lib", StringComparison.Ordinal)) names.TryAdd(name[3..], file);
        }
    }

    /// <summary>Until disposed, hands the SQL text of every command EF Core executes to SqlLog.</summary>
    public static IDisposable CaptureSql()
    {
        var subscriptions = new Subscriptions();
        subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            if (listener.Name == "Microsoft.EntityFrameworkCore")
                subscriptions.Add(listener.Subscribe(new Observer<KeyValuePair<string, object?>>(LogCommand)));
        })));
        return subscriptions;
    }

    static void LogCommand(KeyValuePair<string, object?> e)
    {
        if (e.Key.EndsWith("Database.Command.CommandExecuting", StringComparison.Ordinal)
            && e.Value?.GetType().GetProperty("Command")?.GetValue(e.Value) is DbCommand command)
            SqlLog.Log(command.CommandText);
    }

    sealed class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }

    sealed class Subscriptions : IDisposable
    {
        readonly List<IDisposable> all = [];

        public void Add(IDisposable subscription)
        {
            lock (all) all.Add(subscription);
        }

        public void Dispose()
        {
            lock (all) all.ForEach(s => s.Dispose());
        }
    }
}
