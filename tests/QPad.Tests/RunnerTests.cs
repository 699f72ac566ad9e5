/*
 * Starts the QPad.Runner process through dotnet on a freshly compiled library and reads its
 * standard output as one JSON object per line. QPAD_ENTRY names the class and the method to call,
 * separated by a bar. Another test lays out a deps.json and a runtimes folder in a temp folder and
 * checks the EF runner resolver's managed and native lookups.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using QPad.EfCore;
using Xunit;

namespace QPad.Tests;

public class RunnerTests
{
    const string Script = """
        using System;
        public static class Query
        {
            public static void Run()
            {
                Console.Write("hello ");
                Console.WriteLine("world");
            }
        }
        """;

    [Fact]
    public void RunnerMergesPartialWritesIntoOneOutputLine()
    {
        var (exit, lines) = RunRunner(Compile(Script), ("QPAD_ENTRY", "Query|Run"));

        Assert.Equal(0, exit);
        var line = Assert.Single(lines);
        Assert.Equal(("out", "hello world"), (line.GetProperty("type").GetString(), line.GetProperty("text").GetString()));
    }

    [Fact]
    public void RunnerExitsWithTwoWithoutAnAssemblyAndWithOneWithoutAnEntry()
    {
        // Exit code 2 means no assembly argument was given. Exit code 1 comes with a last output
        // line that reports the missing entry point.
        Assert.Equal(2, RunRunner(null).Exit);
        var (exit, lines) = RunRunner(Compile(Script), ("QPAD_ENTRY", "Query|Missing"));
        Assert.Equal(1, exit);
        Assert.Contains("no entry point", lines[^1].GetProperty("text").GetString());
    }

    [Fact]
    public void ResolverFindsAssembliesInTheOutputFolderAndNativesForThisPlatform()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The runtime identifier is the OS prefix plus the lowercased process architecture, for
        // example linux-x64, so the native file lands in this platform's folder.
        string rid = (OperatingSystem.IsWindows() ? "win-" : OperatingSystem.IsMacOS() ? "osx-" : "linux-")
            + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        Directory.CreateDirectory(Path.Combine(folder, "runtimes", rid, "native"));
        File.WriteAllText(Path.Combine(folder, "runtimes", rid, "native", "libdemo.so"), "");
        File.WriteAllText(Path.Combine(folder, "Shop.Data.dll"), "");
        File.WriteAllText(Path.Combine(folder, "Shop.deps.json"), $$"""
            { "targets": { ".NETCoreApp,Version=v10.0": { "Demo/1.0.0": {
                "runtime": { "lib/net10.0/Shop.Data.dll": {} },
                "runtimeTargets": { "runtimes/{{rid}}/native/libdemo.so": { "rid": "{{rid}}", "assetType": "native" } } } } },
              "libraries": { "Demo/1.0.0": { "type": "package", "path": "demo/1.0.0" } } }
            """);

        // Shop.dll itself is never created; the test relies on its folder and on the
        // Shop.deps.json beside it.
        var resolver = new EfRunnerSupport.Resolver(Path.Combine(folder, "Shop.dll"));

        Assert.Equal(Path.Combine(folder, "Shop.Data.dll"), resolver.ResolveAssembly(new AssemblyName("Shop.Data")));
        // The bare name demo resolves to libdemo.so, which the deps.json registers as a native
        // runtimeTarget for this identifier.
        Assert.Equal(Path.Combine(folder, "runtimes", rid, "native", "libdemo.so"), resolver.ResolveUnmanaged("demo"));
        Assert.Null(resolver.ResolveAssembly(new AssemblyName("Other")));
    }

    static string Compile(string source) => TestAssembly.Compile(Path.Combine(Directory.CreateTempSubdirectory().FullName, "script.dll"), source);

    static (int Exit, List<JsonElement> Lines) RunRunner(string? assembly, params (string Name, string Value)[] environment)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "QPad.Runner.dll"));
        if (assembly != null) start.ArgumentList.Add(assembly);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child process. Empty entries from trailing newlines are dropped before each line is
        // parsed.
        var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
        process.WaitForExit();
        return (process.ExitCode, lines);
    }
}
