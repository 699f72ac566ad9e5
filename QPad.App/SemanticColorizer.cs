using System.Windows;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using QPad.Themes;

namespace QPad.App;

/// <summary>Colours the editor's text by what the language service says each range is, in the theme's colours.</summary>
public sealed class SemanticColorizer : DocumentColorizingTransformer
{
    readonly TextEditor editor;
    IReadOnlyList<ClassifiedRange> ranges = [];

    public SemanticColorizer(TextEditor editor)
    {
        this.editor = editor;
        editor.TextArea.TextView.LineTransformers.Add(this);
    }

    /// <summary>Shows the ranges found for a text of the given length.</summary>
    public void Set(IReadOnlyList<ClassifiedRange> ranges, int textLength)
    {
        this.ranges = ranges.Where(r => r.Start + r.Length <= textLength).ToList();
        editor.TextArea.TextView.Redraw();
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        var palette = ThemeManager.Palette;
        foreach (var range in ranges)
        {
            // Offsets from before the last edit may reach past the line; only the part on this line is painted.
            var start = Math.Max(range.Start, line.Offset);
            var end = Math.Min(range.Start + range.Length, line.EndOffset);
            if (start >= end) continue;
            var brush = ThemeManager.Brush(palette.ColorOf(range.Kind));
            var italic = range.Kind == ClassificationKind.Comment && palette.ItalicComments;
            ChangeLinePart(start, end, element =>
            {
                element.TextRunProperties.SetForegroundBrush(brush);
                if (italic)
                    element.TextRunProperties.SetTypeface(new(element.TextRunProperties.Typeface.FontFamily,
                        FontStyles.Italic, element.TextRunProperties.Typeface.Weight, element.TextRunProperties.Typeface.Stretch));
            });
        }
    }
}
