/*
 * Immutable record pairing a compile result with a completion flag and elapsed time.
 */
namespace QPad;

public sealed record RunResult(
    CompileResult Compile,
    bool Completed,
    TimeSpan Elapsed);
