namespace ScriptRunner;

using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using QPad;
using QPad.EfCore;

/// <summary>
/// Runs a compiled QPad script and reports what it writes, dumps, tables, SQL and errors to the host as JSON
/// lines on stdout. With "-" the script assembly arrives base64-encoded on stdin; otherwise the first argument
/// is its path. The remaining arguments are the references the script may load. A "cancel" line on stdin
/// cancels the script's database work.
/// </summary>
internal static class ScriptHost
{
    /// <summary>ERROR_VIRUS_INFECTED as an HRESULT: antivirus software denied loading the image.</summary>
    const int SignatureBlocked = unchecked((int)0x800700E1);

    static async Task<int> Main(string[] args)
    {
        // UTF8Encoding(false) writes no byte-order mark, which would otherwise come before the
        // first JSON record. AutoFlush sends every record as soon as it is written.
        StreamWriter output = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        object sync = new();

        void WriteMessage(string type, string? title, string text, string? detail = null, int? line = null)
        {
            string record = JsonSerializer.Serialize(new { type, title, text, detail, line });
            // The script, the stderr writer and the SQL log may write from different threads; the
            // lock keeps each JSON record on its own line.
            lock (sync) output.WriteLine(record);
        }

        void WriteException(Exception x)
        {
            if (x is SqlScriptException sql)
            {
                WriteMessage("error", null, sql.Message, null, sql.Line);
                return;
            }

            WriteMessage("exception", x.GetType().FullName, x.Message, x.ToString());
        }

        LineBufferWriter stdout = new(line => WriteMessage("out", null, line));
        Console.SetOut(stdout);
        Console.SetError(new LineBufferWriter(line => WriteMessage("error", null, line)));
        Dumper.Output = (title, text) => WriteMessage("dump", title, text);
        Dumper.TableOutput = text => WriteMessage("table", null, text);
        SqlLog.Output = text => WriteMessage("sql", null, text);

        // Exit code 2 means the usage is wrong, 1 means loading or running failed, and 0 means
        // success.
        if (args.Length < 1) {
            WriteMessage("error", null, "Usage: QPad.Runner <assembly>");
            return 2;
        }

        // args[0] is "-" when the assembly comes over stdin, otherwise its path; the rest are the script's references.
        Dictionary<string, string> references = args.Skip(1)
            .GroupBy(GetAssemblyName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        byte[] assembly;
        try {
            assembly = args[0] == "-"
                ? Convert.FromBase64String(Console.In.ReadLine() ?? throw new InvalidDataException("No script assembly on stdin."))
                : File.ReadAllBytes(args[0]);
        } catch (Exception x) when (x is IOException or InvalidDataException or FormatException or UnauthorizedAccessException) {
            WriteException(x);
            return 1;
        }

        if (Environment.GetEnvironmentVariable("QPAD_WAIT_FOR_DEBUGGER") == "1") {
            // The script waits here until the host sends "go". If stdin closes first, it carries
            // on.
            while (Console.In.ReadLine() is { } line && line != "go") {
            }
        }

        using CancellationTokenSource cancel = new();
        ScriptDb.CancellationToken = cancel.Token;
        // This reader takes over stdin for the rest of the run. The base64 line and the "go" line
        // are read before it starts, so it never reads them. Lines other than "cancel" are
        // ignored.
        _ = Task.Run(() => {
            while (Console.In.ReadLine() is { } line) {
                if (line == "cancel") cancel.Cancel();
            }
        });

        string? scriptFile = Environment.GetEnvironmentVariable("QPAD_SCRIPT_FILE");
        string? ef = Environment.GetEnvironmentVariable("QPAD_EF_ASSEMBLY");
        EfRunnerSupport.Resolver? project = string.IsNullOrEmpty(ef) ? null : new EfRunnerSupport.Resolver(ef);
        using IDisposable? capture = project == null ? null : EfRunnerSupport.CaptureSql();

        ScriptLoadContext loader = new(references, project);
        try {
            using MemoryStream stream = new(assembly);

            // The script file is loaded by path when the host names one, so the debugger can match its frames to
            // it; otherwise the bytes read above load from the stream.
            Assembly loaded;
            try {
                // Both paths load into the same collectible context, so the script's dependencies
                // resolve through ScriptLoadContext.Load.
                loaded = scriptFile is { Length: > 0 } ? loader.LoadFromAssemblyPath(scriptFile) : loader.LoadFromStream(stream);
            } catch (Exception x) when (x.HResult == SignatureBlocked) {
                WriteMessage("error", null,
                    "Windows Security (Microsoft Defender) blocked the compiled query, taking it for malware. This is a false positive that depends on the exact "
                    + "code: changing the query a little (for example .ToList() before .First()) usually helps. You can report the "
                    + "false positive to Microsoft at https://www.microsoft.com/wdsi/filesubmission.");
                return 1;
            }

            MethodInfo entry = loaded.EntryPoint
                ?? FindEntryPoint(loaded)
                ?? throw new InvalidOperationException("The script has no entry point.");
            // Main(string[]) gets an empty array rather than null, because Invoke needs one
            // argument per parameter.
            object?[]? arguments = entry.GetParameters().Length == 0 ? null : [Array.Empty<string>()];
            // An async entry point returns once it first yields, so the task is awaited here;
            // otherwise its later writes and errors would come after the exit code.
            if (entry.Invoke(null, arguments) is Task task)
                await task;

            // A final write without a newline stays buffered until this flush, so it leaves as an
            // "out" line before the process ends.
            stdout.Flush();
            return 0;
        } catch (TargetInvocationException x) {
            // The script's last partial output goes out before the exception, which keeps the
            // messages in the order they happened.
            stdout.Flush();
            // Invoke wraps whatever the script throws, so the inner exception is reported; the
            // wrapper is used only when no inner exception is set.
            WriteException(x.InnerException ?? x);
            return 1;
        } catch (Exception x) {
            stdout.Flush();
            WriteException(x);
            return 1;
        } finally {
            // Unload only begins collecting the context once nothing refers to the script's types
            // any more.
            loader.Unload();
        }
    }

    /// <summary>Finds the method that QPAD_ENTRY names as "type|method", for a script without an entry point.</summary>
    internal static MethodInfo? FindEntryPoint(Assembly loaded)
    {
        // QPAD_ENTRY must hold exactly one '|'; any other shape, or no variable at all, gives
        // null.
        if (Environment.GetEnvironmentVariable("QPAD_ENTRY")?.Split('|') is not [string typeName, string methodName])
            return null;

        // Returns null when the type or method is absent. DeclaredOnly skips methods inherited
        // from base types.
        return loaded.GetType(typeName, false)?.GetMethod(
            methodName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
    }

    internal static string GetAssemblyName(string path)
    {
        try {
            // Any of these errors falls back to the file name. With duplicate names, the first
            // reference is the one that is kept.
            return System.Reflection.AssemblyName.GetAssemblyName(path).Name ?? Path.GetFileNameWithoutExtension(path);
        } catch (Exception x) when (x is BadImageFormatException or FileNotFoundException or FileLoadException) {
            return Path.GetFileNameWithoutExtension(path);
        }
    }
}

/// <summary>
/// Loads a script's dependencies from the references the host passed, by assembly name, and then through the
/// EF project's resolver; anything else falls through to the default context.
/// </summary>
internal sealed class ScriptLoadContext(IReadOnlyDictionary<string, string> references, EfRunnerSupport.Resolver? project) : AssemblyLoadContext("QPad script", isCollectible: true)
{
    protected override Assembly? Load(AssemblyName name)
    {
        // A name passed as a reference wins over the EF project's resolver. Returning null from
        // Load lets the default context try.
        if (name.Name is { } simple && references.TryGetValue(simple, out string? path))
            return LoadFromAssemblyPath(path);

        if (project?.ResolveAssembly(name) is { } file)
            return LoadFromAssemblyPath(file);

        return null;
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        // Returning zero lets the runtime use its default native probing.
        if (project?.ResolveUnmanaged(unmanagedDllName) is not { } path)
            return nint.Zero;

        return LoadUnmanagedDllFromPath(path);
    }
}

/// <summary>
/// Splits written text into lines, dropping a trailing carriage return, and hands each complete line to the
/// callback; writes without a trailing newline belong with the next line, and Flush hands over what is pending.
/// </summary>
internal sealed class LineBufferWriter(Action<string> onLine) : TextWriter
{
    readonly StringBuilder partial = new();

    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value) => Write(new ReadOnlySpan<char>(in value));

    public override void Write(string? value) => Write(value.AsSpan());

    public override void Write(char[] buffer, int index, int count) => Write(buffer.AsSpan(index, count));

    public override void Write(ReadOnlySpan<char> value)
    {
        lock (partial) {
            while (value.Length > 0) {
                int newline = value.IndexOf('\n');
                ReadOnlySpan<char> chunk = newline < 0 ? value : value[..newline];
                // A carriage return is dropped wherever it ends a chunk, so "a\r\n" and "a\n" hand
                // over the same line "a".
                if (chunk.Length > 0 && chunk[^1] == '\r') chunk = chunk[..^1];
                partial.Append(chunk);

                if (newline < 0) break;
                EmitLine();
                value = value[(newline + 1)..];
            }
        }
    }

    public override void Flush()
    {
        lock (partial) {
            if (partial.Length > 0)
                EmitLine();
        }
    }

    void EmitLine()
    {
        // When "\r" and "\n" arrive in separate writes, the "\r" is already in the buffer, so it
        // is stripped here before the line goes out.
        if (partial.Length > 0 && partial[^1] == '\r') partial.Length--;
        onLine(partial.ToString());
        partial.Clear();
    }
}
