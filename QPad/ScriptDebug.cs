using System.Diagnostics;

namespace QPad;

/// <summary>
/// Remembers the last unhandled script exception and reports whether a debugger
/// is attached, so callers can use it as an exception filter.
/// </summary>
public static class ScriptDebug
{
    /// <summary>
    /// Called from an exception filter: returning true lets the catch run only when a debugger is
    /// attached.
    /// </summary>
    public static bool Unhandled(Exception exception)
    {
        // Overwritten on every call, so only the most recent exception is kept.
        LastException = exception;
        return Debugger.IsAttached;
    }

    public static Exception? LastException { get; private set; }
}
