/*
 * Immutable record holding two start positions that share one length, compared by value.
 */
namespace QPad;

internal sealed record ScriptSegment(int UserStart, int SourceStart, int Length);
