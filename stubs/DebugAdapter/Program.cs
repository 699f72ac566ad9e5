// A plain stand-in for a .NET debug adapter, since none is served here. It is not a debugger: it speaks the Debug
// Adapter Protocol over stdio, attaches to the process it is given only to see it end, and keeps the breakpoints it
// is sent. It cannot stop the process: with breakpoints set it reports a stop at the first of them on configurationDone
// while the process runs on. When the process ends it sends terminated, but no exited: the exit code of a process
// it did not start is not to be had everywhere. It knows no variables and evaluates nothing.
using System.Diagnostics;
using System.Text.Json;
using QPad.Debugging;

Stream output = Console.OpenStandardOutput();
int seq = 0;
string sourcePath = "";
int[] lines = [];

void Event(string name, object body) =>
    DapWire.Write(output, new { seq = Interlocked.Increment(ref seq), type = "event", @event = name, body });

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
                body = new { supportsConfigurationDoneRequest = true };
                break;
            case "attach":
                _ = Process.GetProcessById(arguments.GetProperty("processId").GetInt32()).WaitForExitAsync().ContinueWith(_ => Event("terminated", new { }));
                break;
            case "setBreakpoints":
                sourcePath = arguments.GetProperty("source").GetProperty("path").GetString()!;
                lines = arguments.GetProperty("breakpoints").EnumerateArray().Select(b => b.GetProperty("line").GetInt32()).ToArray();
                body = new { breakpoints = lines.Select(line => new { verified = true, line }) };
                break;
            case "configurationDone" when lines.Length > 0:
                Event("stopped", new { reason = "breakpoint", threadId = 1, allThreadsStopped = true });
                break;
            case "continue":
                body = new { allThreadsContinued = true };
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
            case "configurationDone" or "disconnect":
                break;
            default:
                error = "This stand-in adapter cannot " + command + ".";
                break;
        }
    }
    catch (ArgumentException x)
    {
        error = x.Message;
    }
    DapWire.Write(output, new
    {
        seq = Interlocked.Increment(ref seq), type = "response", request_seq = request.GetProperty("seq").GetInt32(),
        success = error is null, command, message = error, body,
    });
    if (command == "initialize") Event("initialized", new { });
    if (command == "disconnect") break;
}
