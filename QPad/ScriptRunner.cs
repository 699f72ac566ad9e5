using System.Diagnostics;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using QPad.Debugging;

namespace QPad;

/// <summary>
/// Compiles a tab's code with Roslyn and runs it in QPad.Runner: the assembly goes to the runner base64-encoded on
/// stdin, and each JSON line the runner writes comes back to the caller as a ResultMessage.
/// </summary>
public sealed class ScriptRunner
{
    /// <summary>The runner's apphost beside the app.</summary>
    public static string DefaultRunnerPath { get; } = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "QPad.Runner.exe" : "QPad.Runner");

    /// <summary>How long a cancelled script has to stop after "cancel" before its process is killed.</summary>
    static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(2);

    /// <summary>The framework's assemblies, QPad and linq2db: what every script compiles against.</summary>
    internal static readonly Lazy<MetadataReference[]> BaseReferences = new(() =>
        ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Where(path => Path.GetDirectoryName(path) == Path.GetDirectoryName(typeof(object).Assembly.Location))
            .Append(typeof(ScriptRunner).Assembly.Location)
            .Append(typeof(LinqToDB.Data.DataConnection).Assembly.Location)
            .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
            .ToArray());

    public async Task<RunResult> RunAsync(string code, ScriptKind kind, Action<ResultMessage> onMessage, CancellationToken ct,
        List<string> assemblies, ScriptDatabase? database, DebugSession? debug)
    {
        var clock = Stopwatch.StartNew();
        // QPad and linq2db are not passed to the runner: the script must share the runner's own copies.
        var references = new List<string>(assemblies);
        if (database?.Context is { } context) references.Add(context.Path);
        string? file = debug is null ? null : Path.Combine(Path.GetTempPath(), "QPad", "query_" + Guid.NewGuid().ToString("N") + ".dll");
        var (compile, image, script) = await Task.Run(() => Compile(code, kind, database, ScriptWorkspace.References(assemblies, database), file), ct);
        if (!compile.Success) return new RunResult(compile, false, clock.Elapsed);

        var start = new ProcessStartInfo
        {
            FileName = DefaultRunnerPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add(file ?? "-");
        references.ForEach(start.ArgumentList.Add);
        start.Environment["QPAD_ENTRY"] = ScriptSource.Entry;
        if (database?.EfCore is { } ef) start.Environment["QPAD_EF_ASSEMBLY"] = ef.AssemblyPath;

        int exitCode;
        if (debug is null)
        {
            exitCode = await RunProcessAsync(start, Convert.ToBase64String(image!), onMessage, ct);
        }
        else
        {
            start.Environment["QPAD_SCRIPT_FILE"] = file;
            start.Environment["QPAD_WAIT_FOR_DEBUGGER"] = "1";
            debug.UseScript(code, script!, Path.ChangeExtension(file!, ".cs"));
            exitCode = await debug.RunAsync(start, line => onMessage(ResultMessage.Parse(line)), ct);
        }
        return new RunResult(compile, exitCode == 0, clock.Elapsed);
    }

    /// <summary>Compiles the script; with a file, writes the assembly, its pdb and its source there for the debugger.</summary>
    static (CompileResult, byte[]?, ScriptSource?) Compile(string code, ScriptKind kind, ScriptDatabase? database, List<MetadataReference> references, string? file)
    {
        ScriptSource? script = kind == ScriptKind.Sql ? null : ScriptSource.Build(code, kind, database);
        var tree = CSharpSyntaxTree.ParseText(script?.Text ?? SqlProgram(code, database), ScriptWorkspace.ParseOptions,
            path: file is null ? "" : Path.ChangeExtension(file, ".cs"), encoding: Encoding.UTF8);
        var compilation = CSharpCompilation.Create(
            Path.GetFileNameWithoutExtension(file) ?? "query_" + Guid.NewGuid().ToString("N"),
            [tree],
            references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: file is null ? OptimizationLevel.Release : OptimizationLevel.Debug));

        using var image = new MemoryStream();
        using var pdb = new MemoryStream();
        var emitted = compilation.Emit(image, file is null ? null : pdb);
        var diagnostics = ScriptCompiler.ToUser(script, code, emitted.Diagnostics).ToList();
        if (!emitted.Success) return (new CompileResult(false, diagnostics), null, script);
        if (file is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, image.ToArray());
            File.WriteAllBytes(Path.ChangeExtension(file, ".pdb"), pdb.ToArray());
            File.WriteAllText(Path.ChangeExtension(file, ".cs"), tree.ToString());
        }
        return (new CompileResult(true, diagnostics), image.ToArray(), script);
    }

    /// <summary>The program a SQL tab runs as: the script handed to SqlScript with the tab's connection.</summary>
    static string SqlProgram(string script, ScriptDatabase? database)
    {
        if (database is null) throw new InvalidOperationException("A SQL query needs a connection.");
        return "public static class " + ScriptSource.ClassName + "\n{\n    public static System.Threading.Tasks.Task __Main() => QPad.SqlScript.RunAsync(QPad.Data.DatabaseProvider."
            + database.Provider + ", " + ScriptSource.Literal(database.ConnectionString) + ", "
            + ScriptSource.Literal(script) + ");\n}\n";
    }

    static async Task<int> RunProcessAsync(ProcessStartInfo start, string image, Action<ResultMessage> onMessage, CancellationToken ct)
    {
        using var process = Process.Start(start)!;
        await process.StandardInput.WriteLineAsync(image);
        await process.StandardInput.FlushAsync();
        var errors = process.StandardError.ReadToEndAsync();

        async Task ReadAsync()
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
                onMessage(ResultMessage.Parse(line));
        }

        var output = ReadAsync();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // "cancel" stops the script's database work; a script that does not end soon after is killed.
            try
            {
                await process.StandardInput.WriteLineAsync("cancel");
                await process.StandardInput.FlushAsync();
            }
            catch (IOException)
            {
            }
            using var grace = new CancellationTokenSource(CancelGrace);
            try
            {
                await process.WaitForExitAsync(grace.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
        }
        await output;
        // The runner writes its own failures as JSON; anything on stderr comes from the host that starts it.
        if ((await errors).Trim() is { Length: > 0 } error)
            onMessage(new ResultMessage(ResultKind.Error, null, error, null, null));
        return process.ExitCode;
    }
}
