namespace QPad;

/// <summary>
/// A project-wide fix for an unresolved identifier or member.
/// </summary>
public sealed record CodeFix(string Title, IReadOnlyList<CodeEdit> Edits);

/// <summary>An unresolved identifier or member, as reported by the compiler.</summary>
public sealed record MissingName(string Name, MissingNameKind Kind, IReadOnlyList<string> ReceiverTypes);

/// <summary>Result of code-fix resolution for one buffer.</summary>
public sealed record CodeFixResult(IReadOnlyList<CodeFix> Fixes, IReadOnlyList<MissingName> MissingNames)
{
    /// <summary>
    /// Shared instance backed by empty arrays, so it is never null and cannot be added to; callers
    /// can return it instead of allocating per buffer.
    /// </summary>
    public static CodeFixResult Empty { get; } = new(Array.Empty<CodeFix>(), Array.Empty<MissingName>());
}
