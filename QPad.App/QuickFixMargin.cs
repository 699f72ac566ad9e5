/*
 * Draws a quick-fix lightbulb in a fixed 20 px editor margin beside one document line, and raises
 * Activated when the bulb is clicked or hovered for 350 ms. Show and Hide set the target line.
 * BulbRect maps that line to margin coordinates through the text view's current visual lines, and
 * rendering, hover tracking and click handling all use that one rectangle. Hovering starts a
 * one-shot timer whose tick raises Activated only if the pointer is still over the bulb. The
 * margin repaints whenever the attached text view's visual lines or scroll offset change.
 */
using System;
using System.Linq;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using Sys = System;
using Wpf = System.Windows;
using WpfInput = System.Windows.Input;
using WpfMedia = System.Windows.Media;

namespace QPad.App
{
    /// <summary>
    /// The leftmost margin in the editor — 20 px wide. Holds the "quick fix" lightbulb.
    /// The margin reserves its own space permanently; the lightbulb only appears on the line
    /// it is shown for, so it never shifts the editor text.
    /// </summary>
    public sealed class QuickFixMargin : AbstractMargin
    {
        /// <summary>
        /// Width reported by MeasureOverride whether or not a bulb is shown, so showing the bulb
        /// never moves the text.
        /// </summary>
        private const double MarginWidth = 20;

        /// <summary>
        /// Width of the bulb's hit and hover rectangle, leaving 2 px of the margin outside it.
        /// </summary>
        private const double BulbSize = 18;

        private static readonly Sys::TimeSpan ShowDelay = Sys::TimeSpan.FromMilliseconds(350);

        /// <summary>
        /// Started when hover begins and stopped on hover end, click or its own tick, so it fires
        /// at most once per hover.
        /// </summary>
        private readonly Sys::Windows.Threading.DispatcherTimer _showTimer;

        /// <summary>
        /// True while the pointer is inside BulbRect; drives the hover background and the timer.
        /// </summary>
        private bool _isBulbHovered;

        // Frozen shared resources.
        private static readonly WpfMedia::Brush BulbFill = Freeze(new WpfMedia::SolidColorBrush(
            WpfMedia::Color.FromRgb(0xF2, 0xC2, 0x2E)));
        private static readonly WpfMedia::Pen BulbOutline = Freeze(new WpfMedia::Pen(
            Freeze(new WpfMedia::SolidColorBrush(WpfMedia::Color.FromRgb(0x8A, 0x6A, 0x00))), 0.8));
        private static readonly WpfMedia::Brush BulbBase = Freeze(new WpfMedia::SolidColorBrush(
            WpfMedia::Color.FromRgb(0x8C, 0x8C, 0x8C)));
        private static readonly WpfMedia::Brush ArrowFill = Freeze(new WpfMedia::SolidColorBrush(
            WpfMedia::Color.FromRgb(0x9A, 0x9A, 0x9A)));
        private static readonly WpfMedia::Brush HoverFill = Freeze(new WpfMedia::SolidColorBrush(
            WpfMedia::Color.FromArgb(0x40, 0x80, 0x80, 0x80)));

        public QuickFixMargin()
        {
            _showTimer = new Sys::Windows.Threading.DispatcherTimer
            {
                Interval = ShowDelay,
            };
            _showTimer.Tick += OnShowTimerTick;
        }

        /// <summary>Raised when the lightbulb flyout is requested.</summary>
        public event EventHandler? Activated;

        /// <summary>The document line the bulb is fixed to, or null when there is nothing to fix.</summary>
        public int? Line { get; private set; }

        /// <summary>Shows the bulb for the given document line.</summary>
        public void Show(int line)
        {
            // Repeating the current line skips a redundant repaint.
            if (Line == line)
                return;

            Line = line;
            InvalidateVisual();
        }

        /// <summary>Hides the bulb.</summary>
        public void Hide()
        {
            if (Line == null)
                return;

            Line = null;
            // Stops any pending hover timer, so no delayed Activated is raised for a bulb that is
            // gone.
            SetHovered(false);
            InvalidateVisual();
        }

        /// <summary>
        /// The bulb's hit rectangle, in the margin's coordinates, or null when the bulb is not
        /// displayed. This is the same rectangle OnRender/hit-testing use.
        /// </summary>
        public Wpf::Rect? BulbRect
        {
            get
            {
                // Null when no line is set or the text view's visual lines are not valid to read.
                if (Line is not int line ||
                    TextView is not { VisualLinesValid: true } textView)
                {
                    return null;
                }

                // Matches by range because one visual line can cover several document lines; a
                // line scrolled out of view finds none and the bulb is not shown.
                VisualLine visualLine = textView.VisualLines.FirstOrDefault(
                    l => l.FirstDocumentLine.LineNumber <= line &&
                         line <= l.LastDocumentLine.LineNumber);
                if (visualLine is null)
                    return null;

                // Caps the bulb at one default line height, so on a wrapped three-row line of 48
                // px with a 16 px default it sits in the top 16 px.
                double lineHeight = Sys::Math.Min(visualLine.Height, textView.DefaultLineHeight);

                // VisualTop is measured from the document top, so subtracting the scroll offset
                // gives margin coordinates: top 160 with offset 100 gives y = 60.
                return new Wpf::Rect(
                    0,
                    visualLine.VisualTop - textView.VerticalOffset,
                    BulbSize,
                    lineHeight);
            }
        }

        protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
        {
            // Detaches from the old view so it no longer repaints this margin.
            if (oldTextView != null)
            {
                oldTextView.VisualLinesChanged -= Redraw;
                oldTextView.ScrollOffsetChanged -= Redraw;
            }

            base.OnTextViewChanged(oldTextView, newTextView);

            if (newTextView != null)
            {
                newTextView.VisualLinesChanged += Redraw;
                newTextView.ScrollOffsetChanged += Redraw;
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Any layout or scroll change can move the bulb's line, so the margin repaints.
        /// </summary>
        private void Redraw(object? sender, EventArgs e) => InvalidateVisual();

        protected override Wpf::Size MeasureOverride(Wpf::Size availableSize)
        {
            // Zero height lets the surrounding layout give the margin the editor's height.
            return new Wpf::Size(MarginWidth, 0);
        }

        protected override void OnRender(WpfMedia::DrawingContext dc)
        {
            // A transparent fill is still hit-testable, so the whole margin receives mouse move
            // and leave events, not just the bulb.
            dc.DrawRectangle(
                WpfMedia.Brushes.Transparent,
                null,
                new Wpf::Rect(RenderSize));

            if (BulbRect is not Wpf::Rect rect)
                return;

            // Hover state (mouse directly on the bulb).
            if (_isBulbHovered)
            {
                dc.DrawRoundedRectangle(HoverFill, null, rect, 2, 2);
            }

            // The lightbulb
            double centerX = rect.Left + 6.5; // Shifted left to make room for arrow
            // For a rect at top 60 with height 16, the bulb centre is (6.5, 66.5), nudged up to
            // leave room for the base plate below.
            double centerY = rect.Top + (rect.Height / 2) - 1.5;
            
            // Draw body (circle)
            dc.DrawEllipse(BulbFill, BulbOutline, new Wpf::Point(centerX, centerY), 4.2, 4.2);
            
            // Draw base (the plate below the bulb)
            dc.DrawRectangle(BulbBase, null, new Wpf::Rect(centerX - 2.2, centerY + 4.4, 4.4, 2.6));

            // Flyout arrow (to the right of the bulb)
            double arrowCx = rect.Left + 13.0;
            // Downward-pointing triangle: top edge 5 px wide, tip 2.5 px in and 3 px lower.
            double arrowCy = rect.Top + (rect.Height / 2) + 1.0;
            
            WpfMedia::StreamGeometry triangle = new();
            using (WpfMedia::StreamGeometryContext ctx = triangle.Open())
            {
                ctx.BeginFigure(new Wpf::Point(arrowCx, arrowCy - 1.5), isFilled: true, isClosed: true);
                ctx.LineTo(new Wpf::Point(arrowCx + 5.0, arrowCy - 1.5), isStroked: true, isSmoothJoin: false);
                ctx.LineTo(new Wpf::Point(arrowCx + 2.5, arrowCy + 1.5), isStroked: true, isSmoothJoin: false);
            }
            // The geometry is built anew on each render and frozen before drawing.
            triangle.Freeze();
            dc.DrawGeometry(ArrowFill, null, triangle);
        }

        protected override void OnMouseMove(WpfInput::MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // A null cursor falls back to the inherited cursor when the pointer leaves the bulb.
            bool overBulb = BulbRect is Wpf::Rect rect &&
                rect.Contains(e.GetPosition(this));
            SetHovered(overBulb);
            Cursor = overBulb ? WpfInput::Cursors.Hand : null;
        }

        protected override void OnMouseLeave(WpfInput::MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            SetHovered(false);
        }

        protected override void OnMouseLeftButtonDown(WpfInput::MouseButtonEventArgs e)
        {
            // A click on the bulb activates at once and stops the timer, so the hover tick cannot
            // raise a second Activated; other clicks go to the base handler.
            if (BulbRect is Wpf::Rect rect &&
                rect.Contains(e.GetPosition(this)))
            {
                e.Handled = true;
                _showTimer.Stop();
                Activated?.Invoke(this, EventArgs.Empty);
                return;
            }

            base.OnMouseLeftButtonDown(e);
        }

        private void SetHovered(bool hovered)
        {
            // Returning early means repeated moves inside the bulb do not call Start again.
            if (_isBulbHovered == hovered)
                return;

            _isBulbHovered = hovered;
            if (hovered)
            {
                _showTimer.Start();
            }
            else
            {
                _showTimer.Stop();
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Returns the same instance so static initializers can freeze inline.
        /// </summary>
        private static T Freeze<T>(T freezable) where T : Wpf::Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        private void OnShowTimerTick(object? sender, System.EventArgs e)
        {
            // One-shot: a second activation needs the pointer to leave and re-enter the bulb.
            _showTimer.Stop();
            if (_isBulbHovered)
            {
                Activated?.Invoke(this, System.EventArgs.Empty);
            }
        }}
}
