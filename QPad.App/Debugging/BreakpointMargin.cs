/*
 * Draws a 16-pixel strip with a dot for each line held in a Breakpoints object, and toggles the
 * breakpoint of the clicked line. It repaints when the breakpoints change and whenever the text
 * view's visual lines change, such as on scrolling or editing.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using QPad.Themes;

namespace QPad.App.Debugging;

/// <summary>The strip left of the line numbers: a red dot on each breakpoint line; a click sets or removes one.</summary>
public sealed class BreakpointMargin : AbstractMargin
{
    static readonly Brush DotBrush = ThemeManager.Brush("#E51400");

    readonly Breakpoints breakpoints;

    public BreakpointMargin(Breakpoints breakpoints)
    {
        this.breakpoints = breakpoints;
        Cursor = Cursors.Hand;
        // The lines' background belongs to DebugLineRenderer, on the text view's background layer.
        breakpoints.Changed += (_, _) =>
        {
            InvalidateVisual();
            TextView?.InvalidateLayer(KnownLayer.Background);
        };
    }

    protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
        // The old view is unhooked first, so a margin moved to another view stops repainting for
        // the old one.
        if (oldTextView != null) oldTextView.VisualLinesChanged -= Redraw;
        base.OnTextViewChanged(oldTextView, newTextView);
        if (newTextView != null) newTextView.VisualLinesChanged += Redraw;
        InvalidateVisual();
    }

    void Redraw(object? sender, EventArgs e) => InvalidateVisual();

    /// <summary>
    /// The width is fixed at 16; the desired height of 0 leaves the height to the editor's layout.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(16, 0);

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The transparent fill lets a click anywhere in the strip reach this margin.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (TextView is not { VisualLinesValid: true } textView) return;
        var lines = breakpoints.Lines;
        foreach (var visualLine in textView.VisualLines)
        {
            if (!lines.Contains(visualLine.FirstDocumentLine.LineNumber)) continue;
            // The dot centre is the line top in document coordinates minus the scroll offset, plus
            // half a line: top 300, offset 280 and line height 16 give y = 28.
            var middle = visualLine.VisualTop - textView.VerticalOffset + textView.DefaultLineHeight / 2;
            drawingContext.DrawEllipse(DotBrush, null, new Point(8, middle), 5, 5);
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (TextView is not { VisualLinesValid: true } textView) return;
        // Adding the scroll offset turns the click into document coordinates, the space VisualTop
        // uses.
        var y = e.GetPosition(this).Y + textView.VerticalOffset;
        var visualLine = textView.VisualLines.FirstOrDefault(l => l.VisualTop <= y && y < l.VisualTop + l.Height);
        if (visualLine == null) return;
        // Marking the event handled stops the click from bubbling further once a line is hit.
        e.Handled = true;
        breakpoints.Toggle(visualLine.FirstDocumentLine.LineNumber);
    }
}
