using System.Diagnostics;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using QPad.Debugging;
using Xunit;

namespace QPad.Tests;

public class DebuggerTests
{
    private static readonly string Adapter = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "DebugAdapter.exe" : "DebugAdapter");

    [Fact]
    public async Task RunStopsAtTheBreakpointAndContinuesToTheEnd()
    {
        string code = "Console.WriteLine(\"before\");\nConsole.WriteLine(\"after\");";
        string folder = Directory.CreateTempSubdirectory().FullName;
        string sourcePath = Path.Combine(folder, "query.cs"), assembly = Path.Combine(folder, "query.dll");
        var source = ScriptSource.Build(code, ScriptKind.CSharpStatements, null);
        File.WriteAllText(sourcePath, source.Text);
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Append(typeof(ScriptSource).Assembly.Location).Select(path => MetadataReference.CreateFromFile(path));
        var compilation = CSharpCompilation.Create("query", [CSharpSyntaxTree.ParseText(source.Text)], references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        Assert.True(compilation.Emit(assembly).Success);
        var runner = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "QPad.Runner.dll"), assembly } };
        runner.Environment["QPAD_SCRIPT_FILE"] = assembly;
        runner.Environment["QPAD_ENTRY"] = ScriptSource.Entry;

        await using var session = new DebugSession(Adapter, [2]);
        session.UseScript(code, source, sourcePath);
        var stopped = new TaskCompletionSource<DebugStop>();
        var finished = false;
        session.Stopped += stopped.SetResult;
        session.Finished += () => finished = true;
        var lines = new List<string>();
        Task<int> run = session.RunAsync(runner, lines.Add, CancellationToken.None);

        DebugStop stop = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(2, stop.Current!.Line);
        Assert.True(session.IsStopped);
        Assert.Empty(lines);
        await session.ContinueAsync();
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(finished);
        Assert.Equal(["before", "after"], lines.Select(line => System.Text.Json.JsonDocument.Parse(line).RootElement.GetProperty("text").GetString()));
    }

    [Fact]
    public async Task AFailedRequestRaisesDapException()
    {
        await using var session = new DebugSession(Adapter, []);
        var runner = new ProcessStartInfo(Path.Combine(Directory.CreateTempSubdirectory().FullName, "missing"));
        var error = await Assert.ThrowsAsync<DapException>(() => session.RunAsync(runner, _ => { }, CancellationToken.None));
        Assert.Equal("launch", error.Command);
    }

    [Fact]
    public void ExpressionAtTakesTheMemberChainUpToTheIdentifier()
    {
        const string text = "var total = order.Lines.Count + 1.5;";
        Assert.Equal("order.Lines", DebugSession.ExpressionAt(text, text.IndexOf("Lines") + 2));
        Assert.Equal("order", DebugSession.ExpressionAt(text, text.IndexOf("order")));
        Assert.Null(DebugSession.ExpressionAt(text, text.IndexOf('+')));
        Assert.Null(DebugSession.ExpressionAt(text, text.IndexOf('5')));
        Assert.Null(DebugSession.ExpressionAt(text, text.Length));
    }
}
