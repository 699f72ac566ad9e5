namespace QPad.Themes;

/// <summary>The editor's colours for one look; colours are "#RRGGBB".</summary>
public sealed record EditorPalette(string Foreground, string Background, string LineNumbers, string Selection,
    bool ItalicComments, string Keyword, string Type, string String, string Number, string Comment, string Member)
{
    /// <summary>
    /// Methods, properties and fields share the Member colour; every other kind, plain text
    /// included, uses Foreground.
    /// </summary>
    public string ColorOf(ClassificationKind kind) => kind switch
    {
        ClassificationKind.Keyword => Keyword,
        ClassificationKind.Type => Type,
        ClassificationKind.String => String,
        ClassificationKind.Number => Number,
        ClassificationKind.Comment => Comment,
        ClassificationKind.Method or ClassificationKind.Property or ClassificationKind.Field => Member,
        _ => Foreground,
    };
}

/// <summary>An editor colour theme, with its colours for the light and the dark look.</summary>
public sealed record EditorTheme(string Id, string Name, string Description, EditorPalette Light, EditorPalette Dark);

public static class EditorThemes
{
    /// <summary>
    /// Palette arguments follow EditorPalette's order: foreground, background, line numbers,
    /// selection, italic comments, then keyword, type, string, number, comment, member. Each theme
    /// gives Light first, then Dark.
    /// </summary>
    public static IReadOnlyList<EditorTheme> All { get; } =
    [
        new("classic", "Classic", "Blue keywords, green comments, red strings.",
            new("#000000", "#FFFFFF", "#2B91AF", "#ADD6FF", false, "#0000FF", "#2B91AF", "#A31515", "#098658", "#008000", "#74531F"),
            new("#D4D4D4", "#1E1E1E", "#858585", "#264F78", false, "#569CD6", "#4EC9B0", "#D69D85", "#B5CEA8", "#57A64A", "#DCDCAA")),
        new("soft", "Soft", "Muted purple keywords and grey italic comments.",
            new("#383A42", "#FAFAFA", "#9D9D9F", "#E5E5E6", true, "#A626A4", "#C18401", "#50A14F", "#986801", "#A0A1A7", "#4078F2"),
            new("#ABB2BF", "#282C34", "#636D83", "#3E4451", true, "#C678DD", "#E5C07B", "#98C379", "#D19A66", "#7F848E", "#61AFEF")),
        new("sand", "Sand", "Low contrast on a warm background, easy on the eyes.",
            new("#657B83", "#FDF6E3", "#93A1A1", "#EEE8D5", true, "#859900", "#B58900", "#2AA198", "#D33682", "#93A1A1", "#268BD2"),
            new("#839496", "#002B36", "#586E75", "#073642", true, "#859900", "#B58900", "#2AA198", "#D33682", "#586E75", "#268BD2")),
    ];
}

/// <summary>The sample the theme dialog paints in each palette.</summary>
public static class ThemePreview
{
    /// <summary>
    /// Joined in order, the texts make the preview; "\n" inside the texts breaks lines. It covers
    /// every colour a palette has, and fields share Member.
    /// </summary>
    public static IReadOnlyList<(string Text, ClassificationKind Kind)> Tokens { get; } =
    [
        ("// Orders of the last week", ClassificationKind.Comment), ("\n", ClassificationKind.Plain),
        ("var", ClassificationKind.Keyword), (" since = ", ClassificationKind.Plain), ("DateTime", ClassificationKind.Type),
        (".", ClassificationKind.Plain), ("Today", ClassificationKind.Property), (".", ClassificationKind.Plain),
        ("AddDays", ClassificationKind.Method), ("(-", ClassificationKind.Plain), ("7", ClassificationKind.Number),
        (");\n", ClassificationKind.Plain),
        ("Orders", ClassificationKind.Property), (".", ClassificationKind.Plain), ("Where", ClassificationKind.Method),
        ("(o => o.Date >= since)\n    .", ClassificationKind.Plain), ("Dump", ClassificationKind.Method), ("(", ClassificationKind.Plain),
        ("\"Orders\"", ClassificationKind.String), (");", ClassificationKind.Plain),
    ];
}
