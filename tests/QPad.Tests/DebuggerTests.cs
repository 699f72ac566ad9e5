using System.ComponentModel;
using System.Diagnostics;
using QPad.Debugging;
using Xunit;

namespace QPad.Tests;

public class DebuggerTests
{
    private static readonly string Adapter = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "DebugAdapter.exe" : "DebugAdapter");

    [Fact]
    public async Task RunStopsAtTheBreakpointAndContinuesToTheEnd()
    {
        await using var session = new DebugSession(Adapter, [2]);
        var stopped = new TaskCompletionSource<DebugStop>();
        var finished = false;
        session.Stopped += stopped.SetResult;
        session.Finished += () => finished = true;
        var messages = new List<ResultMessage>();
        Task<RunResult> run = new ScriptRunner().RunAsync("Console.WriteLine(\"before\");\nConsole.WriteLine(\"after\");",
            ScriptKind.CSharpStatements, messages.Add, CancellationToken.None, [], null, session);

        DebugStop stop = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(2, stop.Current!.Line);
        await session.ContinueAsync();
        Assert.True((await run.WaitAsync(TimeSpan.FromSeconds(60))).Completed);
        Assert.True(finished);
        Assert.Equal(["before", "after"], messages.Select(message => message.Text));
    }

    [Fact]
    public async Task AFailedRequestRaisesDapException()
    {
        await using var session = new DebugSession(Adapter, []);
        // This "runner" ends at once, so the adapter is asked to attach to a process that no longer exists.
        var runner = new ProcessStartInfo("dotnet", "--list-runtimes") { RedirectStandardInput = true, RedirectStandardOutput = true };
        var error = await Assert.ThrowsAsync<DapException>(() => session.RunAsync(runner, _ => { }, CancellationToken.None));
        Assert.Equal("attach", error.Command);
    }

    [Fact]
    public async Task ADebugRunWhoseAdapterFailsToStartRunsNothing()
    {
        await using var session = new DebugSession(Path.Combine(AppContext.BaseDirectory, "missing-adapter"), [1]);
        var marker = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ran");
        await Assert.ThrowsAsync<Win32Exception>(() => new ScriptRunner().RunAsync($"File.WriteAllText(@\"{marker}\", \"\");",
            ScriptKind.CSharpStatements, _ => { }, CancellationToken.None, [], null, session));
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.False(File.Exists(marker));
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
