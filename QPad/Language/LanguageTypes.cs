namespace QPad;

/// <summary>What a piece of code is, as the editor palette colours it.</summary>
public enum ClassificationKind
{
    Plain,
    Comment,
    Keyword,
    String,
    Number,
    Type,
    Method,
    Property,
    Field,
}

/// <summary>Length characters at Start of the user's text are of the given kind.</summary>
public sealed record ClassifiedRange(int Start, int Length, ClassificationKind Kind);

/// <summary>
/// The completions at a position: each entry replaces the user's text from Start to the caret. In suggestion mode
/// (for example where a new name is declared) the editor should not commit an entry on its own.
/// </summary>
public sealed record CompletionResult(int Start, IReadOnlyList<CompletionEntry> Items, bool IsSuggestionMode);

/// <summary>One completion; Description is fetched only when asked for, as it takes a lookup of its own.</summary>
public sealed record CompletionEntry(string DisplayText, string InsertText, Func<Task<string>> Description);

/// <summary>What the code at a position is: its declaration and its documentation.</summary>
public sealed record QuickInfo(string Description, string Documentation);

/// <summary>The overloads of the call at a position, the one that fits best and the argument the caret is in.</summary>
public sealed record SignatureHelp(IReadOnlyList<SignatureHelpItem> Signatures, int ActiveSignature, int ActiveParameter);

/// <summary>One overload, shown as Prefix, the Parameters separated by ", ", then ")".</summary>
public sealed record SignatureHelpItem(string Prefix, IReadOnlyList<string> Parameters, string Documentation);
