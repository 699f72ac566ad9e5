using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;
using QPad.Themes;

namespace QPad.App.Debugging;

/// <summary>Paints the background of breakpoint lines, and of the line the debugger stopped on.</summary>
public sealed class DebugLineRenderer(Breakpoints breakpoints) : IBackgroundRenderer
{
    static readonly Brush BreakpointBrush = ThemeManager.Brush("#40E51400");
    static readonly Brush StoppedBrush = ThemeManager.Brush("#80FFE040");

    /// <summary>The 1-based line the debugger stopped on, or null while it runs; the editor repaints it on its next redraw.</summary>
    public int? StoppedLine { get; set; }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        var lines = breakpoints.Lines;
        foreach (var visualLine in textView.VisualLines)
        {
            var number = visualLine.FirstDocumentLine.LineNumber;
            var brush = number == StoppedLine ? StoppedBrush : lines.Contains(number) ? BreakpointBrush : null;
            if (brush != null)
                drawingContext.DrawRectangle(brush, null, new Rect(0, visualLine.VisualTop - textView.VerticalOffset,
                    textView.ActualWidth, visualLine.Height));
        }
    }
}
