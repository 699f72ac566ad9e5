/*
 * Colours a tab's C# code. The user's text is opened inside the generated source, and Roslyn
 * classifies the spans of that whole source. Each span's classification name is then mapped to a
 * palette kind, and only spans that start in the user's text are kept, at their user offsets. The
 * ranges come out in the order Roslyn returns its spans.
 */
using Microsoft.CodeAnalysis.Classification;
using Microsoft.CodeAnalysis.Text;
using Names = Microsoft.CodeAnalysis.Classification.ClassificationTypeNames;

namespace QPad;

/// <summary>The colours of a tab's C# code, from Roslyn's syntactic and semantic classification.</summary>
public static class ScriptClassifier
{
    /// <summary>
    /// Roslyn classification names map to palette kinds. Any name missing here, such as
    /// punctuation, operators or local and parameter names, gets no range unless KindOf matches it
    /// as an XML doc comment.
    /// </summary>
    private static readonly Dictionary<string, ClassificationKind> Kinds = new()
    {
        [Names.Comment] = ClassificationKind.Comment,
        [Names.ExcludedCode] = ClassificationKind.Comment,
        [Names.Keyword] = ClassificationKind.Keyword,
        [Names.ControlKeyword] = ClassificationKind.Keyword,
        [Names.StringLiteral] = ClassificationKind.String,
        [Names.VerbatimStringLiteral] = ClassificationKind.String,
        [Names.NumericLiteral] = ClassificationKind.Number,
        [Names.ClassName] = ClassificationKind.Type,
        [Names.RecordClassName] = ClassificationKind.Type,
        [Names.StructName] = ClassificationKind.Type,
        [Names.RecordStructName] = ClassificationKind.Type,
        [Names.InterfaceName] = ClassificationKind.Type,
        [Names.EnumName] = ClassificationKind.Type,
        [Names.DelegateName] = ClassificationKind.Type,
        [Names.TypeParameterName] = ClassificationKind.Type,
        [Names.MethodName] = ClassificationKind.Method,
        [Names.ExtensionMethodName] = ClassificationKind.Method,
        [Names.PropertyName] = ClassificationKind.Property,
        [Names.EventName] = ClassificationKind.Property,
        [Names.FieldName] = ClassificationKind.Field,
        [Names.ConstantName] = ClassificationKind.Field,
        [Names.EnumMemberName] = ClassificationKind.Field,
    };

    /// <summary>The classified ranges of the user's text, in order; punctuation, operators and plain names get none.</summary>
    public static async Task<IReadOnlyList<ClassifiedRange>> ClassifyAsync(string text, ScriptKind kind, List<string> references, ScriptDatabase? database, CancellationToken ct)
    {
        var script = ScriptWorkspace.Open(text, kind, references, database);
        // The span covers the whole generated source, because source offsets differ from user
        // offsets.
        var spans = await Classifier.GetClassifiedSpansAsync(script.Document, new TextSpan(0, script.Source.Text.Length), ct);
        var ranges = new List<ClassifiedRange>();
        // A span whose start falls outside the user's text is dropped. One whose end does not map
        // back keeps its start with a length of zero.
        foreach (var span in spans)
            if (KindOf(span.ClassificationType) is { } classification && script.ToUser(span.TextSpan) is { } user)
                ranges.Add(new ClassifiedRange(user.Start, user.Length, classification));
        return ranges;
    }

    /// <summary>
    /// Roslyn gives each part of an XML doc comment its own name, each beginning "xml doc comment",
    /// so an ordinal prefix match colours them all as Comment.
    /// </summary>
    private static ClassificationKind? KindOf(string type) =>
        Kinds.TryGetValue(type, out var kind) ? kind : type.StartsWith("xml doc comment", StringComparison.Ordinal) ? ClassificationKind.Comment : null;
}
