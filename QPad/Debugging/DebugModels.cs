/*
 * Immutable records holding debugger variables and a thread stop with its frames and optional
 * exception.
 */
namespace QPad.Debugging;

public sealed record DebugVariable(
    string Name,
    string Value,
    string Type,
    int Reference
);

public sealed record DebugStop(
    int ThreadId,
    string Reason,
    IReadOnlyList<DebugFrame> Frames,
    string? Exception
)
{
    /// <summary>
    /// Null when Frames is empty, otherwise the first listed frame.
    /// </summary>
    public DebugFrame? Current => Frames.FirstOrDefault();
}
