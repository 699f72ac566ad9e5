namespace QPad;

/// <summary>Replaces Length characters at Start of the user's text with NewText.</summary>
public sealed record CodeEdit(int Start, int Length, string NewText);

/// <summary>Whether an unresolved name stands alone (a type or identifier) or after a dot (a member).</summary>
public enum MissingNameKind
{
    Identifier,
    Member,
}
