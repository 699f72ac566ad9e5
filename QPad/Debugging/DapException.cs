/*
 * Exception that records which command failed alongside the error message.
 */
namespace QPad.Debugging;

public sealed class DapException : System.Exception
{
    public string Command { get; }

    public DapException(string command, string message) : base(message) => Command = command;
}
