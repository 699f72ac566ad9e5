// A plain stand-in for a .NET debug adapter, since none is served here. It is not a debugger: it speaks the Debug
// Adapter Protocol over stdio, starts the program it is asked to launch with its environment, forwards the program's
// stdout as output events and passes it the lines of "input" requests. It cannot stop the program: with breakpoints
// set it reports a stop at the first of them instead of passing on the first "go", and passes that on at "continue".
// It knows no variables and evaluates nothing.
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using QPad.Debugging;

Stream output = Console.OpenStandardOutput();
int seq = 0, stops = 0;
Process? program = null;
string sourcePath = "";
int[] lines = [];

void Event(string name, object body) =>
    DapWire.Write(output, new { seq = Interlocked.Increment(ref seq), type = "event", @event = name, body });

Process Launch(JsonElement arguments)
{
    var start = new ProcessStartInfo(arguments.GetProperty("program").GetString()!)
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        StandardOutputEncoding = Encoding.UTF8,
        WorkingDirectory = arguments.GetProperty("cwd").GetString(),
    };
    foreach (JsonElement arg in arguments.GetProperty("args").EnumerateArray()) start.ArgumentList.Add(arg.GetString()!);
    foreach (JsonProperty variable in arguments.GetProperty("env").EnumerateObject()) start.Environment[variable.Name] = variable.Value.GetString();
    var process = Process.Start(start)!;
    _ = Task.Run(async () =>
    {
        while (await process.StandardOutput.ReadLineAsync() is { } line) Event("output", new { category = "stdout", output = line + "\n" });
        await process.WaitForExitAsync();
        Event("exited", new { exitCode = process.ExitCode });
        Event("terminated", new { });
    });
    return process;
}

while (await DapWire.ReadAsync(Console.OpenStandardInput()) is { } request)
{
    string command = request.GetProperty("command").GetString()!;
    JsonElement arguments = request.TryGetProperty("arguments", out var given) ? given : default;
    object body = new { };
    string? error = null;
    try
    {
        switch (command)
        {
            case "initialize":
                body = new { supportsConfigurationDoneRequest = true, supportsTerminateRequest = true };
                break;
            case "launch":
                program = Launch(arguments);
                break;
            case "setBreakpoints":
                sourcePath = arguments.GetProperty("source").GetProperty("path").GetString()!;
                lines = arguments.GetProperty("breakpoints").EnumerateArray().Select(b => b.GetProperty("line").GetInt32()).ToArray();
                body = new { breakpoints = lines.Select(line => new { verified = true, line }) };
                break;
            case "input" when arguments.GetProperty("text").GetString() == "go" && lines.Length > 0 && stops++ == 0:
                Event("stopped", new { reason = "breakpoint", threadId = 1, allThreadsStopped = true });
                break;
            case "input":
                program!.StandardInput.WriteLine(arguments.GetProperty("text").GetString());
                break;
            case "continue":
                program!.StandardInput.WriteLine("go");
                body = new { allThreadsContinued = true };
                break;
            case "threads":
                body = new { threads = new[] { new { id = 1, name = "main" } } };
                break;
            case "stackTrace":
                body = new { stackFrames = new[] { new { id = 1, name = Path.GetFileName(sourcePath), line = lines[0], column = 1, source = new { path = sourcePath } } }, totalFrames = 1 };
                break;
            case "scopes":
                body = new { scopes = new[] { new { name = "Locals", variablesReference = 1, expensive = false } } };
                break;
            case "variables":
                body = new { variables = Array.Empty<object>() };
                break;
            case "terminate" or "disconnect":
                program?.Kill(entireProcessTree: true);
                break;
            case "configurationDone":
                break;
            default:
                error = "This stand-in adapter cannot " + command + ".";
                break;
        }
    }
    catch (Win32Exception x)
    {
        error = x.Message;
    }
    DapWire.Write(output, new
    {
        seq = Interlocked.Increment(ref seq), type = "response", request_seq = request.GetProperty("seq").GetInt32(),
        success = error is null, command, message = error, body,
    });
    if (command == "disconnect") break;
}
program?.Kill(entireProcessTree: true);
