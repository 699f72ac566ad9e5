using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace QPad.Debugging;

/// <summary>
/// Debugs one run: starts the runner, has the debug adapter attach to it and speaks the Debug Adapter Protocol with it
/// over its stdio. The window's lines are the user's; the adapter sees lines of the source file the script compiles as.
/// </summary>
public sealed class DebugSession : IAsyncDisposable
{
    private readonly string adapterPath;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private readonly TaskCompletionSource initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IReadOnlyList<int> breakpoints;
    private Process? adapter;
    private int seq, threadId;
    private string code = "", sourcePath = "";
    private ScriptSource? source;

    public DebugSession(string adapterPath, IReadOnlyList<int> breakpoints) => (this.adapterPath, this.breakpoints) = (adapterPath, breakpoints);

    public event Action<DebugStop>? Stopped;

    public event Action? Finished;

    public bool IsStopped { get; private set; }

    /// <summary>Called by ScriptRunner before RunAsync: the user's code, the source it compiles as and where that source is written.</summary>
    public void UseScript(string code, ScriptSource source, string sourcePath) => (this.code, this.source, this.sourcePath) = (code, source, sourcePath);

    /// <summary>Starts the runner, has the adapter attach to it, sets the breakpoints, lets the runner go and returns its exit code.</summary>
    public async Task<int> RunAsync(ProcessStartInfo runner, Action<string> onLine, CancellationToken ct)
    {
        using var process = Process.Start(runner)!;
        using var cancel = ct.Register(() => process.Kill(entireProcessTree: true));

        async Task ReadAsync()
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line) onLine(line);
        }

        // Started on the caller's context, so each line is handed on where the caller's awaits resume.
        Task output = ReadAsync();
        try
        {
            adapter = Process.Start(new ProcessStartInfo(adapterPath) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
            _ = ReadMessagesAsync(adapter.StandardOutput.BaseStream);
            await RequestAsync("initialize", new { clientID = "qpad", adapterID = "coreclr", linesStartAt1 = true, columnsStartAt1 = true, pathFormat = "path" });
            // The adapter may answer attach only after configurationDone, which it takes once it has sent initialized.
            Task attached = RequestAsync("attach", new { processId = process.Id });
            await initialized.Task;
            await SendBreakpointsAsync();
            await RequestAsync("configurationDone", new { });
            await attached;
        }
        catch
        {
            // The runner would take its closed stdin for "go" and run the script without the debugger.
            process.Kill(entireProcessTree: true);
            throw;
        }
        // The runner waits for "go" on its stdin.
        await process.StandardInput.WriteLineAsync("go");
        await process.StandardInput.FlushAsync();
        await process.WaitForExitAsync();
        await output;
        IsStopped = false;
        Finished?.Invoke();
        return process.ExitCode;
    }

    public async Task SetBreakpointsAsync(IReadOnlyList<int> lines)
    {
        breakpoints = lines;
        if (adapter is not null) await SendBreakpointsAsync();
    }

    public Task ContinueAsync()
    {
        IsStopped = false;
        return RequestAsync("continue", new { threadId });
    }

    public async Task<IReadOnlyList<DebugVariable>> GetLocalsAsync(int frameId)
    {
        JsonElement body = await RequestAsync("scopes", new { frameId });
        var locals = new List<DebugVariable>();
        foreach (JsonElement scope in body.GetProperty("scopes").EnumerateArray())
            locals.AddRange(await GetChildrenAsync(scope.GetProperty("variablesReference").GetInt32()));
        return locals;
    }

    public async Task<IReadOnlyList<DebugVariable>> GetChildrenAsync(int reference)
    {
        JsonElement body = await RequestAsync("variables", new { variablesReference = reference });
        return body.GetProperty("variables").EnumerateArray().Select(v => Variable(v.GetProperty("name").GetString()!, v, "value")).ToList();
    }

    /// <summary>The value of an expression in a frame, or null where the adapter cannot evaluate it.</summary>
    public async Task<DebugVariable?> EvaluateAsync(string expression, int frameId)
    {
        try
        {
            return Variable(expression, await RequestAsync("evaluate", new { expression, frameId, context = "hover" }), "result");
        }
        catch (DapException)
        {
            return null;
        }
    }

    /// <summary>The identifier at an offset with the member chain before it (<c>a.b</c> on the b of <c>a.b.c</c>), or null off an identifier.</summary>
    public static string? ExpressionAt(string text, int offset)
    {
        if (offset >= text.Length || !IsIdentifierChar(text[offset])) return null;
        int start = offset, end = offset;
        while (end < text.Length && IsIdentifierChar(text[end])) end++;
        while (start > 0 && (IsIdentifierChar(text[start - 1]) || text[start - 1] == '.' && start > 1 && IsIdentifierChar(text[start - 2])))
            start--;
        // A chain that starts with a digit is a number such as 1.5.
        return char.IsDigit(text[start]) ? null : text[start..end];
    }

    public async ValueTask DisposeAsync()
    {
        if (adapter is null) return;
        if (!adapter.HasExited)
        {
            try
            {
                await RequestAsync("disconnect", new { terminateDebuggee = true }).WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex) when (ex is DapException or IOException or TimeoutException)
            {
            }
            if (!adapter.WaitForExit(2000)) adapter.Kill(entireProcessTree: true);
        }
        adapter.Dispose();
    }

    private Task SendBreakpointsAsync() => RequestAsync("setBreakpoints", new
    {
        source = new { path = sourcePath },
        breakpoints = breakpoints.Select(line => new { line = LineOf(source!.Text, source.ToSource(StartOf(code, line))) }).ToArray(),
    });

    private Task<JsonElement> RequestAsync(string command, object arguments)
    {
        int id = Interlocked.Increment(ref seq);
        var response = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = response;
        DapWire.Write(adapter!.StandardInput.BaseStream, new { seq = id, type = "request", command, arguments });
        return response.Task;
    }

    private async Task ReadMessagesAsync(Stream stream)
    {
        while (await DapWire.ReadAsync(stream) is { } message)
        {
            JsonElement body = message.TryGetProperty("body", out var b) ? b : default;
            if (message.GetProperty("type").GetString() == "event")
                OnEvent(new DapEvent(message.GetProperty("event").GetString()!, body));
            else if (pending.TryRemove(message.GetProperty("request_seq").GetInt32(), out var request))
            {
                if (message.GetProperty("success").GetBoolean()) request.SetResult(body);
                else request.SetException(new DapException(message.GetProperty("command").GetString()!, message.GetProperty("message").GetString()!));
            }
        }
        var ended = new IOException("The debug adapter has ended.");
        foreach (var request in pending.Values) request.TrySetException(ended);
        initialized.TrySetException(ended);
    }

    private void OnEvent(DapEvent e)
    {
        switch (e.Name)
        {
            case "initialized":
                initialized.TrySetResult();
                break;
            case "stopped":
                IsStopped = true;
                _ = ReportStopAsync(e.Body);
                break;
            case "continued":
                IsStopped = false;
                break;
        }
    }

    private async Task ReportStopAsync(JsonElement stopped)
    {
        threadId = stopped.GetProperty("threadId").GetInt32();
        JsonElement trace = await RequestAsync("stackTrace", new { threadId });
        var frames = trace.GetProperty("stackFrames").EnumerateArray().Select(frame => new DebugFrame(
            frame.GetProperty("id").GetInt32(),
            frame.GetProperty("name").GetString()!,
            frame.TryGetProperty("source", out var s) && string.Equals(s.GetProperty("path").GetString(), sourcePath, StringComparison.OrdinalIgnoreCase)
                ? UserLine(frame.GetProperty("line").GetInt32())
                : null)).ToList();
        Stopped?.Invoke(new DebugStop(threadId, stopped.GetProperty("reason").GetString()!, frames,
            stopped.TryGetProperty("text", out var text) ? text.GetString() : null));
    }

    /// <summary>The user's line of a source line, or null where the source line is not the user's text.</summary>
    private int? UserLine(int sourceLine) => source!.ToUser(StartOf(source.Text, sourceLine)) is int offset ? LineOf(code, offset) : null;

    private static int StartOf(string text, int line)
    {
        int offset = 0;
        for (int i = 1; i < line; i++) offset = text.IndexOf('\n', offset) + 1;
        return offset;
    }

    private static int LineOf(string text, int offset) => text.AsSpan(0, offset).Count('\n') + 1;

    private static DebugVariable Variable(string name, JsonElement value, string valueName) => new(
        name,
        value.GetProperty(valueName).GetString()!,
        value.TryGetProperty("type", out var type) ? type.GetString()! : "",
        value.GetProperty("variablesReference").GetInt32());

    private static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
