/*
 * Drives DebugSession against the DebugAdapter executable beside the test assembly. A run stops at
 * a breakpoint, finishes after Continue and hands its output to the thread that started it. A
 * failed adapter request raises DapException, and an adapter that can't start keeps the script
 * from running. ExpressionAt picks the expression under an offset.
 */
using System.Collections.Concurrent;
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
        // The breakpoint list [2] names the second of the script's three lines.
        await using var session = new DebugSession(Adapter, [2]);
        var stopped = new TaskCompletionSource<DebugStop>();
        var finished = false;
        // SetResult completes the task on the first stop; a second stop event would make it throw.
        session.Stopped += stopped.SetResult;
        session.Finished += () => finished = true;
        var messages = new List<(ResultMessage Message, int Thread)>();
        // The window's thread: every runner line must be handed on there, as a plain run does.
        var window = new OneThreadContext();
        var started = new TaskCompletionSource<Task<RunResult>>();
        // RunAsync is called inside a posted callback, so it starts on the window thread with
        // OneThreadContext current, where every message must land. The started source hands the
        // run's task back out.
        window.Post(_ => started.SetResult(new ScriptRunner().RunAsync(
            "Console.WriteLine(\"before\");\nConsole.WriteLine(\"after\");\nthrow new Exception(\"boom\");", ScriptKind.CSharpStatements,
            message => messages.Add((message, Environment.CurrentManagedThreadId)), CancellationToken.None, [], null, session)), null);
        Task<RunResult> run = await started.Task;

        // The 60-second limits turn a hung adapter into a failed test instead of one that never
        // ends.
        DebugStop stop = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(2, stop.Current!.Line);
        await session.ContinueAsync();
        // Completed is false because the third script line throws, and its message "boom" follows
        // the two printed lines.
        Assert.False((await run.WaitAsync(TimeSpan.FromSeconds(60))).Completed);
        Assert.True(finished);
        Assert.Equal(["before", "after", "boom"], messages.Select(m => m.Message.Text));
        Assert.All(messages, m => Assert.Equal(window.Thread.ManagedThreadId, m.Thread));
    }

    /// <summary>
    /// Runs posted callbacks one at a time, in order, on a single background thread that drains a
    /// blocking queue. The thread installs this context first, so awaits inside those callbacks
    /// resume on it.
    /// </summary>
    private sealed class OneThreadContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = [];

        public OneThreadContext()
        {
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in queue.GetConsumingEnumerable()) callback(state);
            }) { IsBackground = true };
            Thread.Start();
        }

        public Thread Thread { get; }

        public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));
    }

    [Fact]
    public async Task AFailedRequestRaisesDapException()
    {
        await using var session = new DebugSession(Adapter, []);
        // This "runner" ends at once, so the adapter is asked to attach to a process that no longer exists.
        var runner = new ProcessStartInfo("dotnet", "--list-runtimes") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The exception names the request that failed, here attach.
        var error = await Assert.ThrowsAsync<DapException>(() => session.RunAsync(runner, _ => { }, CancellationToken.None));
        Assert.Equal("attach", error.Command);
    }

    [Fact]
    public async Task ADebugRunWhoseAdapterFailsToStartRunsNothing()
    {
        // Nothing exists at this adapter path, so starting it fails with the Win32Exception that
        // Process.Start raises for a missing file.
        await using var session = new DebugSession(Path.Combine(AppContext.BaseDirectory, "missing-adapter"), [1]);
        var marker = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ran");
        await Assert.ThrowsAsync<Win32Exception>(() => new ScriptRunner().RunAsync($"File.WriteAllText(@\"{marker}\", \"\");",
            ScriptKind.CSharpStatements, _ => { }, CancellationToken.None, [], null, session));
        // Waits three seconds so that a script started despite the failure would have had time to
        // create the marker.
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void ExpressionAtTakesTheMemberChainUpToTheIdentifier()
    {
        const string text = "var total = order.Lines.Count + 1.5;";
        // An offset inside "Lines" gives the chain from "order" up to the end of "Lines" and
        // leaves out ".Count". An operator, a digit of a numeric literal and the end of the text
        // each give null.
        Assert.Equal("order.Lines", DebugSession.ExpressionAt(text, text.IndexOf("Lines") + 2));
        Assert.Equal("order", DebugSession.ExpressionAt(text, text.IndexOf("order")));
        Assert.Null(DebugSession.ExpressionAt(text, text.IndexOf('+')));
        Assert.Null(DebugSession.ExpressionAt(text, text.IndexOf('5')));
        Assert.Null(DebugSession.ExpressionAt(text, text.Length));
    }
}
