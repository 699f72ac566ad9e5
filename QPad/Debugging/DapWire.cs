/*
 * Frames Debug Adapter Protocol messages on a stream: ReadAsync reads header lines up to the blank
 * one, then exactly Content-Length bytes of JSON; Write sends header and body together.
 */
using System.Text;
using System.Text.Json;

namespace QPad.Debugging;

/// <summary>Debug Adapter Protocol framing: a Content-Length header, a blank line, then the JSON body.</summary>
internal static class DapWire
{
    /// <summary>The next message, or null when the stream has ended.</summary>
    public static async Task<JsonElement?> ReadAsync(Stream stream)
    {
        // Stays -1 until a Content-Length header arrives, so a blank line before it is skipped
        // rather than starting a body.
        int length = -1;
        while (await ReadHeaderLineAsync(stream) is { } line)
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(line["Content-Length:".Length..]);
            else if (line.Length == 0 && length >= 0)
            {
                var body = new byte[length];
                await stream.ReadExactlyAsync(body);
                using var document = JsonDocument.Parse(body);
                // Cloned because disposing the document frees the memory its root element points
                // into.
                return document.RootElement.Clone();
            }
        }
        return null;
    }

    public static void Write(Stream stream, object message)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message);
        // The lock keeps the headers and bodies of concurrent writers from interleaving.
        lock (stream)
        {
            stream.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
            stream.Write(body);
            stream.Flush();
        }
    }

    private static async Task<string?> ReadHeaderLineAsync(Stream stream)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1)
        {
            if (one[0] == '\n') return line.ToString();
            // Each byte is taken as one char and carriage returns are dropped, so both CRLF and LF
            // end a line.
            if (one[0] != '\r') line.Append((char)one[0]);
        }
        return null;
    }
}
