using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using QPad.Themes;

namespace QPad.App;

/// <summary>Wavy underlines under the compiler's errors (red) and warnings (green) in an editor.</summary>
public sealed class DiagnosticMarkers : IBackgroundRenderer
{
    static readonly Pen ErrorPen = Frozen("#FF0000");
    static readonly Pen WarningPen = Frozen("#2E9E2E");

    readonly TextEditor editor;
    IReadOnlyList<CompileDiagnostic> diagnostics = [];

    public IReadOnlyList<CompileDiagnostic> Diagnostics => diagnostics;

    public DiagnosticMarkers(TextEditor editor)
    {
        this.editor = editor;
        editor.TextArea.TextView.BackgroundRenderers.Add(this);
    }

    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>Shows the diagnostics found for a text of the given length.</summary>
    public void Set(IReadOnlyList<CompileDiagnostic> diagnostics, int textLength)
    {
        this.diagnostics = diagnostics.Where(d => d.Start + d.Length <= textLength).ToList();
        editor.TextArea.TextView.InvalidateLayer(Layer);
    }

    /// <summary>The diagnostics whose underline covers the offset.</summary>
    public IEnumerable<CompileDiagnostic> At(int offset) =>
        diagnostics.Where(d => d.Start <= offset && offset <= d.Start + Math.Max(1, d.Length));

    /// <summary>Whether any diagnostic touches the range.</summary>
    public bool Any(int offset, int length) =>
        diagnostics.Any(d => d.Start <= offset + length && offset <= d.Start + d.Length);

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        var textLength = textView.Document.TextLength;
        foreach (var diagnostic in diagnostics)
        {
            // An empty span still gets a mark one character wide; spans left past the end by an edit are cut.
            var start = Math.Min(diagnostic.Start, textLength);
            var segment = new TextSegment { StartOffset = start, Length = Math.Min(Math.Max(1, diagnostic.Length), textLength - start) };
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
                drawingContext.DrawGeometry(null, diagnostic.IsError ? ErrorPen : WarningPen, Wave(rect.BottomLeft, rect.Right));
        }
    }

    static StreamGeometry Wave(Point start, double right)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(start, false, false);
            for (var (x, up) = (start.X + 2, true); x <= right + 2; x += 2, up = !up)
                context.LineTo(new Point(x, start.Y + (up ? -2 : 0)), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    static Pen Frozen(string color)
    {
        var pen = new Pen(ThemeManager.Brush(color), 1);
        pen.Freeze();
        return pen;
    }
}
