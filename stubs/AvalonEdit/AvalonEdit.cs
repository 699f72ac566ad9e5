// Compile stand-in for AvalonEdit (the WPF editor control QPad uses), which NuGet does not serve here.
// It holds only the types and members the app calls, so that QPad.App builds off Windows; on Windows
// the app references the real AvalonEdit package instead. Nothing here edits or draws text.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : Control
    {
        public TextArea TextArea { get; } = new TextArea();
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea : Control
    {
        public TextView TextView { get; } = new TextView();
        public TextDocument Document { get; set; }
    }

    public abstract class AbstractMargin : FrameworkElement
    {
        public TextView TextView { get; set; }
        protected virtual void OnTextViewChanged(TextView oldTextView, TextView newTextView) { }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public interface ISegment
    {
        int Offset { get; }
        int Length { get; }
        int EndOffset { get; }
    }

    public class TextSegment : ISegment
    {
        public int StartOffset { get; set; }
        public int Length { get; set; }
        public int EndOffset => StartOffset + Length;
        int ISegment.Offset => StartOffset;
    }

    public class TextDocument
    {
        public int TextLength { get; }
        public int LineCount { get; }
        public DocumentLine GetLineByNumber(int number) => null;
        public TextAnchor CreateAnchor(int offset) => null;
        public void Replace(ISegment segment, string text) { }
    }

    public class DocumentLine
    {
        public int Offset { get; }
        public int EndOffset { get; }
        public int LineNumber { get; }
    }

    public class TextAnchor
    {
        public int Line { get; }
        public bool IsDeleted { get; }
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    public enum KnownLayer { Background, Selection, Text, Caret }

    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }
        void Draw(TextView textView, DrawingContext drawingContext);
    }

    public interface IVisualLineTransformer { }

    public class TextView : FrameworkElement
    {
        public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
        public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();
        public TextDocument Document { get; }
        public ReadOnlyCollection<VisualLine> VisualLines { get; } = new(new List<VisualLine>());
        public bool VisualLinesValid { get; }
        public double VerticalOffset { get; }
        public double DefaultLineHeight { get; }
        public event EventHandler VisualLinesChanged { add { } remove { } }
        public void InvalidateLayer(KnownLayer knownLayer) { }
        public void Redraw() { }
    }

    public class VisualLine
    {
        public DocumentLine FirstDocumentLine { get; }
        public double VisualTop { get; }
        public double Height { get; }
    }

    public class VisualLineElement
    {
        public VisualLineElementTextRunProperties TextRunProperties { get; }
    }

    public class VisualLineElementTextRunProperties
    {
        public Typeface Typeface { get; }
        public void SetForegroundBrush(Brush foregroundBrush) { }
        public void SetTypeface(Typeface typeface) { }
    }

    public abstract class DocumentColorizingTransformer : IVisualLineTransformer
    {
        protected abstract void ColorizeLine(DocumentLine line);
        protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action) { }
    }

    public static class BackgroundGeometryBuilder
    {
        public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd = false) => [];
    }
}

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public interface ICompletionData
    {
        ImageSource Image { get; }
        string Text { get; }
        object Content { get; }
        object Description { get; }
        double Priority { get; }
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    public interface IOverloadProvider : INotifyPropertyChanged
    {
        int SelectedIndex { get; set; }
        int Count { get; }
        string CurrentIndexText { get; }
        object CurrentHeader { get; }
        object CurrentContent { get; }
    }
}
