namespace QPad.Debugging;

/// <summary>One stack frame of a stopped script; Line is 1-based in the user's text.</summary>
public sealed record DebugFrame(int Id, string Name, int? Line);
