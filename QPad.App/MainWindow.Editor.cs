/*
 * Reacts to editor events per tab: an edit marks the tab dirty, restarts the analysis timer and
 * schedules a margin update, and typed characters decide whether completion or parameter help
 * opens. It also builds the hover tip and fills the problems list from the tab's diagnostic
 * markers. It starts a DebugSession whose stops set the tab's Stop, Frame and stopped line, and
 * RefreshDebugPanel shows those for the current tab. Most methods act on a QueryTab and touch the
 * shared panes only when that tab is Current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Rendering;
using QPad.Debugging;

namespace QPad.App;

// The editor's events, the hover tip, the problems list and the debugger's view of a stopped run.
public partial class MainWindow
{
    private void EditorTextChanged(object? sender, EventArgs e)
    {
        // Several tabs share this handler, so the sender tells which tab's editor changed; a
        // sender found in no tab is ignored.
        if (AllTabs.FirstOrDefault(t => t.Editor == sender) is not { } tab) return;
        tab.Dirty = true;
        Refresh(tab);
        // Stop followed by Start restarts the timer, so analysis runs only once typing has paused
        // for the timer's whole interval.
        analysisTimer.Stop();
        analysisTimer.Start();
        ScheduleMarginUpdate();
    }

    private void UpdateCaretPosition()
    {
        if (Current is not { } tab) return;
        var caret = tab.Editor.TextArea.Caret;
        CaretPosition.Text = $"Ln {caret.Line}, Col {caret.Column}";
        ScheduleMarginUpdate();
    }

    /// <summary>A character that cannot be part of a name takes the selected completion first.</summary>
    private void TextEntering(object sender, TextCompositionEventArgs e)
    {
        // With the list open, typing '.' or ';' inserts the selected entry before that character,
        // while letters, digits and '_' keep filtering the list.
        if (e.Text.Length > 0 && completionWindow != null && !char.IsLetterOrDigit(e.Text[0]) && e.Text[0] != '_')
            completionWindow.CompletionList.RequestInsertion(e);
    }

    /// <summary>A '.' or the first letter of a name asks for completion; '(' and ',' for the parameters.</summary>
    private void TextEntered(object sender, TextCompositionEventArgs e)
    {
        // Only single characters count; pasted or composed text of any other length opens nothing.
        if (Current is not { } tab || e.Text.Length != 1) return;
        // A letter opens completion only when it starts a name: 'W' typed after a space gives a
        // name start of caret - 1, but 'h' after 'W' gives caret - 2. completionPending keeps a
        // second request from starting while one is under way.
        var typed = e.Text[0];
        if (typed is '(' or ',')
            _ = ShowParameterInfoAsync(tab, false);
        else if (completionWindow == null && !completionPending && (typed == '.' || (char.IsLetter(typed) && NameStartAtCaret(tab) == tab.Editor.CaretOffset - 1)))
            _ = ShowCompletionAsync(tab, typed, false);
    }

    /// <summary>Where the name that ends at the caret starts, on the caret's line.</summary>
    private static int NameStartAtCaret(QueryTab tab)
    {
        var document = tab.Editor.Document;
        var start = tab.Editor.CaretOffset;
        var lineStart = document.GetLineByOffset(start).Offset;
        // Walks left over letters, digits and '_', never past the line start: with the caret after
        // 'foo.ba' it stops at 'b', two characters back.
        while (start > lineStart && (char.IsLetterOrDigit(document.GetCharAt(start - 1)) || document.GetCharAt(start - 1) == '_'))
            start--;
        return start;
    }

    /// <summary>Help that comes by itself waits while the tab runs, since both compete for the same cores; asked for, it always comes.</summary>
    private bool HelpAllowed(bool explicitRequest) => explicitRequest || Current is { Cts: null };

    private static void Size(CompletionWindowBase window, double width, double height)
    {
        // The limits cap the window, while SizeToContent lets it shrink to fit its entries.
        window.MaxWidth = width;
        window.MaxHeight = height;
        window.SizeToContent = SizeToContent.WidthAndHeight;
    }

    private void AllowEditorFileDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // The copy effect is offered only for file drops; other data is left to the editor's own
        // handling.
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>Dropped assemblies become the tab's references; dropped queries open.</summary>
    private void OnEditorDrop(QueryTab tab, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        e.Handled = true;
        foreach (var file in files)
        {
            if (file.EndsWith(QueryFileExtension, StringComparison.OrdinalIgnoreCase))
                OpenFile(file);
            else if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !tab.Assemblies.Contains(file))
            {
                // The list is replaced with Add's result rather than changed in place; the check
                // above skips a path that is already referenced.
                tab.Assemblies = tab.Assemblies.Add(file);
                tab.Dirty = true;
                Refresh(tab);
                SchedulePackages();
            }
        }
    }

    private void ActivateDocument(QueryTab tab)
    {
        if (!ReferenceEquals(tab, Current)) EditorTabs.SelectedItem = tab.Item;
        UpdateCaretPosition();
    }

    private void HideQuickInfo()
    {
        if (hoverTip != null) hoverTip.IsOpen = false;
    }

    private void ShowHoverContent(QueryTab tab, UIElement content)
    {
        hoverTip ??= new ToolTip();
        // Placement is set only when the tip opens, so new content on an open tip does not move it
        // to the mouse.
        if (!hoverTip.IsOpen)
        {
            hoverTip.PlacementTarget = tab.Editor;
            hoverTip.Placement = PlacementMode.Mouse;
        }
        hoverTip.Content = content;
        hoverTip.IsOpen = true;
    }

    /// <summary>Moves the hover tip under the text at an offset.</summary>
    private void ShowHoverAt(QueryTab tab, int offset)
    {
        if (hoverTip == null) return;
        var view = tab.Editor.TextArea.TextView;
        // The bottom of the offset's line in document coordinates, minus the scroll offset, gives
        // a point relative to the visible view.
        var point = view.GetVisualPosition(new TextViewPosition(tab.Editor.Document.GetLocation(offset)), VisualYPosition.LineBottom) - view.ScrollOffset;
        hoverTip.PlacementTarget = view;
        hoverTip.Placement = PlacementMode.Relative;
        hoverTip.HorizontalOffset = point.X;
        hoverTip.VerticalOffset = point.Y;
    }

    private static UIElement MakeHoverContent(IReadOnlyList<CompileDiagnostic> diagnostics, QuickInfo? info)
    {
        var panel = new StackPanel { MaxWidth = 700 };
        // Errors use the error brush and warnings the normal foreground, each listed before any
        // quick info.
        foreach (var diagnostic in diagnostics)
            panel.Children.Add(new TextBlock { Text = diagnostic.Id + ": " + diagnostic.Message, Foreground = diagnostic.IsError ? ErrorBrush : ForegroundBrush, TextWrapping = TextWrapping.Wrap });
        if (info != null)
        {
            panel.Children.Add(new TextBlock { Text = info.Description, FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap });
            if (info.Documentation.Length > 0)
                panel.Children.Add(new TextBlock { Text = info.Documentation, TextWrapping = TextWrapping.Wrap });
        }
        return panel;
    }

    /// <summary>Lists the current tab's errors and warnings; a double-click goes to one.</summary>
    private void ListProblems() =>
        ProblemsList.ItemsSource = Current?.Markers.Diagnostics.Select(d => new ListBoxItem
        {
            Content = $"{(d.IsError ? "error" : "warning")} {d.Id}  line {d.Line}, col {d.Column}:  {d.Message}",
            Tag = d,
        }).ToList();

    private void ProblemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Current is { } tab && (ProblemsList.SelectedItem as ListBoxItem)?.Tag is CompileDiagnostic diagnostic)
            GoTo(tab, diagnostic.Line, diagnostic.Column);
    }

    /// <summary>A session only when the tab has breakpoints and a debug adapter is set; otherwise the note says why there is none.</summary>
    private DebugSession? StartDebugSession(QueryTab tab, out string? note)
    {
        note = null;
        var lines = tab.Breakpoints.Lines;
        // SQL scripts never get a session, even with breakpoints, and leave no note.
        if (lines.Count == 0 || tab.Kind == ScriptKind.Sql) return null;
        // A null or empty adapter path counts as not set.
        if (Settings.Current.DebugAdapterPath is not { Length: > 0 } adapter)
        {
            note = "breakpoints ignored: no debug adapter is set";
            return null;
        }
        var session = new DebugSession(adapter, lines);
        // The handlers capture this tab and this session, so a stop or finish can be matched
        // against the session the tab holds later.
        session.Stopped += stop => OnDebugStop(tab, session, stop);
        session.Finished += () => OnDebugSessionFinished(tab, session);
        return session;
    }

    private void ShowDebugStop(QueryTab tab, DebugSession session, DebugStop stop)
    {
        // A stop from a session that is no longer the tab's Debug is dropped.
        if (!ReferenceEquals(tab.Debug, session)) return;
        tab.Stop = stop;
        tab.Frame = stop.Current;
        // A stop without a current frame sets the line to null, so the Redraw below clears the
        // highlight instead of moving it.
        tab.DebugLines.StoppedLine = stop.Current?.Line;
        tab.Editor.TextArea.TextView.Redraw();
        if (stop.Current?.Line is { } line) GoTo(tab, line, 1);
        SetStatus(tab, $"Stopped ({stop.Reason}{(stop.Exception is { } exception ? ": " + exception : "")}). F5 continues.");
        if (ReferenceEquals(tab, Current))
        {
            // An open debug pane is refreshed here; a closed one is opened by checking the toggle.
            if (DebugToggle.IsChecked == true) RefreshDebugPanel();
            else DebugToggle.IsChecked = true;
        }
        // Makes WPF re-evaluate every command's CanExecute now that the tab is stopped.
        CommandManager.InvalidateRequerySuggested();
    }

    private void EndDebugView(QueryTab tab)
    {
        // Clears the same state that ShowDebugStop sets and repaints, so the highlight and the
        // pane empty together.
        tab.Stop = null;
        tab.Frame = null;
        tab.DebugLines.StoppedLine = null;
        tab.Editor.TextArea.TextView.Redraw();
        if (ReferenceEquals(tab, Current)) RefreshDebugPanel();
    }

    private void RefreshDebugPanel()
    {
        var tab = Current;
        // With no tab or no stop, the frames list and the locals both empty out.
        FramesList.ItemsSource = tab?.Stop?.Frames;
        FramesList.SelectedItem = tab?.Frame;
        if (tab?.Frame is { } frame) _ = LoadLocalsAsync(tab, frame);
        else LocalsTree.ItemsSource = null;
    }

    private void FramesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a pick of a different frame while stopped loads locals; RefreshDebugPanel selects
        // tab.Frame itself, which matches and so loads nothing twice.
        if (Current is { Stop: not null } tab && FramesList.SelectedItem is DebugFrame frame && frame != tab.Frame)
        {
            tab.Frame = frame;
            _ = LoadLocalsAsync(tab, frame);
        }
    }
}
