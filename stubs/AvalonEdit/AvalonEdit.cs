// Compile stand-in for AvalonEdit (the WPF editor control QPad uses), which NuGet does not serve here.
// It holds only the types and members the app calls, so that QPad.App builds off Windows; on Windows
// the app references the real AvalonEdit package instead. Nothing here edits or draws text.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// Text, Document, caret and selection values are separate auto-properties in this stub,
    /// whereas the real editor reads and writes them through its document. GetPositionFromPoint
    /// always gives null here.
    /// </summary>
    public class TextEditor : Control
    {
        public TextArea TextArea { get; } = new TextArea();
        public TextDocument Document { get; set; }
        public string Text { get; set; }
        public bool ShowLineNumbers { get; set; }
        public IHighlightingDefinition SyntaxHighlighting { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public Brush LineNumbersForeground { get; set; }
        public int CaretOffset { get; set; }
        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }
        public string SelectedText { get; set; }
        public event EventHandler TextChanged;
        public event MouseEventHandler MouseHover;
        public event MouseEventHandler MouseHoverStopped;
        public void ScrollToLine(int line) { }
        public TextViewPosition? GetPositionFromPoint(Point point) => null;
    }

    public struct TextViewPosition
    {
        public TextViewPosition(TextLocation location) => Location = location;
        public TextLocation Location { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea : Control
    {
        public TextView TextView { get; } = new TextView();
        public TextDocument Document { get; set; }
        public ObservableCollection<UIElement> LeftMargins { get; } = new();
        public Caret Caret { get; } = new Caret();
        public Brush SelectionBrush { get; set; }
        public Pen SelectionBorder { get; set; }
        public Brush SelectionForeground { get; set; }
        public event TextCompositionEventHandler TextEntering;
        public event TextCompositionEventHandler TextEntered;
    }

    public class Caret
    {
        public TextViewPosition Position { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public event EventHandler PositionChanged;
    }

    public abstract class AbstractMargin : FrameworkElement
    {
        public TextView TextView { get; set; }
        protected virtual void OnTextViewChanged(TextView oldTextView, TextView newTextView) { }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public struct TextLocation
    {
    }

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

    /// <summary>
    /// Every method in this stub returns null, zero or default, and the edits do nothing. The real
    /// document returns lines, text and anchors, and it applies each insert or replace.
    /// </summary>
    public class TextDocument
    {
        public string Text { get; set; }
        public int TextLength { get; }
        public int LineCount { get; }
        public DocumentLine GetLineByNumber(int number) => null;
        public DocumentLine GetLineByOffset(int offset) => null;
        public int GetOffset(TextLocation location) => 0;
        public TextLocation GetLocation(int offset) => default;
        public char GetCharAt(int offset) => default;
        public string GetText(int offset, int length) => null;
        public TextAnchor CreateAnchor(int offset) => null;
        public void Insert(int offset, string text) { }
        public void Replace(int offset, int length, string text) { }
        public void Replace(ISegment segment, string text) { }
        public void BeginUpdate() { }
        public void EndUpdate() { }
    }

    public class DocumentLine
    {
        public int Offset { get; }
        public int Length { get; }
        public int TotalLength { get; }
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
    public enum KnownLayer { Background, Selection }

    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }
        void Draw(TextView textView, DrawingContext drawingContext);
    }

    public interface IVisualLineTransformer { }

    public enum VisualYPosition { LineBottom }

    public class TextView : FrameworkElement
    {
        public Vector ScrollOffset { get; }
        public event EventHandler ScrollOffsetChanged;
        public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode) => default;
        public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
        public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();
        public TextDocument Document { get; }
        public ReadOnlyCollection<VisualLine> VisualLines { get; } = new(new List<VisualLine>());
        public bool VisualLinesValid { get; }
        public double VerticalOffset { get; }
        public double DefaultLineHeight { get; }
        /// <summary>
        /// Handlers added here are dropped and never run, unlike the real view, which raises this
        /// event when its visual lines change.
        /// </summary>
        public event EventHandler VisualLinesChanged { add { } remove { } }
        public void InvalidateLayer(KnownLayer knownLayer) { }
        public void Redraw() { }
    }

    public class VisualLine
    {
        public DocumentLine FirstDocumentLine { get; }
        public DocumentLine LastDocumentLine { get; }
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
        /// <summary>
        /// Gives no rectangles in this stub, where the real builder gives the rectangles that cover
        /// the segment.
        /// </summary>
        public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd = false) => [];
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
    }

    public class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new();
        /// <summary>
        /// Always null in this stub, where the real manager returns the built-in definition for a
        /// known name such as "C#".
        /// </summary>
        public IHighlightingDefinition GetDefinition(string name) => null;
    }
}

namespace ICSharpCode.AvalonEdit.Search
{
    public class SearchPanel
    {
        /// <summary>
        /// Attaches nothing in this stub; the real call adds a search panel to the editor's text
        /// area.
        /// </summary>
        public static SearchPanel Install(TextEditor editor) => new();
    }
}

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public class CompletionWindowBase : Window
    {
        public int StartOffset { get; set; }
    }

    public class CompletionWindow : CompletionWindowBase
    {
        public CompletionWindow(TextArea textArea) { }
        public CompletionList CompletionList { get; } = new();
    }

    public class CompletionList
    {
        public IList<ICompletionData> CompletionData { get; } = new List<ICompletionData>();
        public void SelectItem(string text) { }
        public void RequestInsertion(EventArgs e) { }
    }

    public class OverloadInsightWindow : CompletionWindowBase
    {
        public OverloadInsightWindow(TextArea textArea) { }
        public IOverloadProvider Provider { get; set; }
    }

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
