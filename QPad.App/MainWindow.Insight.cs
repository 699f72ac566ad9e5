/*
 * Drives the editor helpers for a query tab: completion popups, hover tooltips, the quick-fix
 * menu, parameter info and the fix bulb in the margin. Each async method bumps its own version
 * counter before awaiting and compares it afterwards, so only the newest request for that helper
 * may touch the UI. Most of them also check that the tab is still Current. Non-SQL requests
 * resolve references first and then run the language call on Task.Run against a snapshot of the
 * text. Failures other than OutOfMemoryException go to the status bar or the log.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Search;
using QPad.Data;
using QPad.Debugging;
using QPad.Schema;

namespace QPad.App;

public partial class MainWindow : Window
{
    async Task ShowCompletionAsync(QueryTab doc, char? trigger, bool auto)
    {
        // HelpAllowed is told this is an explicit request only when there is neither a trigger
        // character nor an automatic invocation.
        if (!HelpAllowed(!trigger.HasValue && !auto)) return;
        // Incrementing the counter makes any earlier request stale, because the checks in the
        // result test and in finally compare against it.
        int version = ++completionVersion;
        completionPending = true;
        // The caret and text are snapshotted before any await, so later steps can measure what the
        // user typed while the request ran.
        int caretBeforeRequest = doc.Editor.CaretOffset;
        string code = doc.Editor.Text;
        ScriptKind scriptKind = doc.Kind;
        try
        {
            CompletionResult? result;
            if (scriptKind == ScriptKind.Sql)
            {
                var connection = ResolveConnection(doc);
                // Without a connection or a cached schema the completer gets a null schema, and
                // the provider falls back to SqlServer.
                var schema = connection is null ? null : schemas.TryGetCached(connection.Id);
                result = SqlCompleter.Get(code, caretBeforeRequest, schema,
                    connection?.Provider ?? DatabaseProvider.SqlServer, trigger);
            }
            else
            {
                var (references, database) = await ResolveReferencesAsync(doc);
                result = await Task.Run(() => RequestCompletionAsync(code, scriptKind, caretBeforeRequest, references, database, trigger));
            }
            TextEditor editor = doc.Editor;
            // A result is shown only if it is still the newest request for the current, focused
            // tab and the caret has not moved before result.Start. Suggestion-mode results also
            // need a manual request with no trigger or a '.' trigger.
            if (result is not null && version == completionVersion && ReferenceEquals(doc, Current)
                && editor.CaretOffset >= result.Start && editor.IsKeyboardFocusWithin
                && (!result.IsSuggestionMode || (!auto && (!trigger.HasValue || trigger.Value == '.'))))
            {
                // This is the text between the completion start and the caret; with Start 10 and
                // caret 13 it is three characters, used to preselect an item.
                string typed = editor.Document.GetText(result.Start, editor.CaretOffset - result.Start);
                // A line break inside that span means the caret has left the line, so no popup is
                // opened.
                if (!typed.Any(static c => c is '\r' or '\n'))
                {
                    // Replace any open completion popup with this one.
                    completionWindow?.Close();

                    var window = new CompletionWindow(editor.TextArea);
                    window.StartOffset = result.Start;
                    Size(window, 520, 420);
                    foreach (var entry in result.Items)
                        window.CompletionList.CompletionData.Add(new CompletionItem(entry, result));
                    // The handler captures this window so the close callback knows which popup
                    // ended, even after a newer one replaced it.
                    window.Closed += (_, _) => OnCompletionWindowClosed(window);
                    completionWindow = window;
                    activeCompletionResult = result;
                    window.Show();
                    if (typed.Length > 0) window.CompletionList.SelectItem(typed);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (ReferenceEquals(doc, Current))
                StatusText.Text = "Code completion unavailable: " + ex.Message;
        }
        finally
        {
            // Only the newest request clears the pending flag and may start a follow-up.
            if (version == completionVersion)
            {
                completionPending = false;
                int start = NameStartAtCaret(doc);
                // Completion re-runs automatically when no popup opened and the text changed
                // during the request while the caret sits inside a name. That name must start at
                // or after the old caret, or one character earlier for a letter trigger: with
                // caretBeforeRequest 6 and trigger 'a', a start of 5 still qualifies.
                if (completionWindow is null && ReferenceEquals(doc, Current)
                    && doc.Editor.CaretOffset > start
                    && start >= caretBeforeRequest - (trigger.HasValue && char.IsLetter(trigger.Value) ? 1 : 0)
                    && doc.Editor.Text != code)
                    _ = ShowCompletionAsync(doc, null, true);
            }
        }
    }

    /// <summary>
    /// Returns true whenever a debug session is stopped with a current frame, so the caller skips
    /// normal help, even if no value gets shown. The hover version is read here without being
    /// incremented, so the caller's version is the one compared.
    /// </summary>
    async Task<bool> IsStoppedOnAsync(QueryTab? doc, int offset)
    {
        int version = hoverVersion;
        var debug = doc?.Debug;
        if (debug is null || !debug.IsStopped) return false;
        var frame = doc!.Frame;
        if (frame is null) return false;
        string? expr = DebugSession.ExpressionAt(doc.Editor.Document.Text, offset);
        // With no expression under the pointer, true is still returned, so the hover stays empty
        // instead of showing language help.
        if (expr is null) return true;
        var dv = await debug.EvaluateAsync(expr, frame.Id);
        // The session, tab or hover may have changed during evaluation; a stale value is not shown.
        if (dv is not null && hoverVersion == version && ReferenceEquals(doc, Current) && ReferenceEquals(doc.Debug, debug))
        {
            // The display reads, for example, "x = 5   (int)"; the type suffix is left out when
            // the debugger gives none.
            string display = expr + " = " + dv.Value + (dv.Type is null ? "" : "   (" + dv.Type + ")");
            ShowHoverContent(doc, new TextBlock
            {
                Text = display,
                FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 700
            });
        }
        return true;
    }

    async Task ShowHoverAsync(QueryTab doc, MouseEventArgs e)
    {
        // Each mouse hover starts a new version, so an older quick-info reply that arrives late is
        // dropped.
        int version = ++hoverVersion;
        TextViewPosition? position = doc.Editor.GetPositionFromPoint(e.GetPosition(doc.Editor));
        if (position is null) return;
        int offset = doc.Editor.Document.GetOffset(position.Value.Location);
        e.Handled = true;

        // Stopped inside a debugger: hovering shows the identifier's live value instead of help.
        if (await IsStoppedOnAsync(doc, offset)) return;

        // Diagnostics are shown at once, anchored at the first marker's start, before the slower
        // quick-info request runs.
        var diagnostics = doc.Markers.At(offset).ToList();
        if (diagnostics.Count > 0)
        {
            ShowHoverContent(doc, MakeHoverContent(diagnostics, null));
            ShowHoverAt(doc, diagnostics[0].Start);
        }

        if (!HelpAllowed(false)) return;
        if (doc.Kind == ScriptKind.Sql) return;   // no language help / schema for a SQL editor

        try
        {
            string code = doc.Editor.Text;
            var (references, database) = await ResolveReferencesAsync(doc);
            QuickInfo? q = await Task.Run(() => RequestQuickInfoAsync(code, doc.Kind, offset, references, database));
            if (hoverVersion != version || !ReferenceEquals(doc, Current)) return;
            // When quick info is null but diagnostics exist, the content is rebuilt from the
            // diagnostics alone.
            if (q is null && diagnostics.Count == 0) return;

            ShowHoverContent(doc, MakeHoverContent(diagnostics, q));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    async Task ShowCodeActionsAsync(QueryTab doc)
    {
        if (!HelpAllowed(true)) return;

        // A separate counter guards the bulb menu, so repeated requests show only the latest
        // result.
        int version = ++_quickFixVersion;
        string code = doc.Editor.Text;
        StatusText.Text = "Looking for fixes…";
        try
        {
            QuickFixSet set = await GetQuickFixesAsync(code, doc.Editor.CaretOffset, doc);
            if (version != _quickFixVersion) return;

            var suggestions = await FindPackageSuggestionsAsync(doc, set);
            // Package suggestions are checked against the same version, and the menu is dropped if
            // the tab changed or the text was edited meanwhile.
            if (version != _quickFixVersion || !ReferenceEquals(doc, Current) || doc.Editor.Text != code) return;
            if (set.Fixes.Count == 0 && suggestions.Count == 0)
            {
                StatusText.Text = "No quick fixes for the code at the cursor.";
                return;
            }
            // The "Looking for fixes…" status is put back to the tab's own status text.
            StatusText.Text = doc.Status;
            TextView v = doc.Editor.TextArea.TextView;
            // Subtracting the scroll offset turns the caret's line-bottom position from document
            // coordinates into coordinates inside the visible text view.
            Point p = v.GetVisualPosition(doc.Editor.TextArea.Caret.Position, VisualYPosition.LineBottom) - v.ScrollOffset;
            ShowBulbMenu(doc, set, suggestions, v, p);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogWarning(ex, "Quick fixes failed");
            if (ReferenceEquals(doc, Current)) StatusText.Text = "Quick fixes unavailable: " + ex.Message;
        }
    }

    async Task ShowParameterInfoAsync(QueryTab doc, bool explicitRequest)
    {
        // SQL tabs get no parameter info.
        if (doc.Kind == ScriptKind.Sql || !HelpAllowed(explicitRequest)) return;

        int version = ++parameterInfoVersion;
        string code = doc.Editor.Text;
        int caret = doc.Editor.CaretOffset;
        try
        {
            var (references, database) = await ResolveReferencesAsync(doc);
            SignatureHelp? help = await Task.Run(() => RequestSignatureHelpAsync(code, doc.Kind, caret, references, database));
            if (version != parameterInfoVersion || !ReferenceEquals(doc, Current)) return;
            // A null reply closes any open parameter window, so it disappears once the caret
            // leaves an argument list.
            if (help is null)
            {
                insightWindow?.Close();
                return;
            }
            // An open window is reused and only its provider is swapped, so the popup stays in
            // place while the user types.
            if (insightWindow is null)
            {
                var window = new OverloadInsightWindow(doc.Editor.TextArea);
                Size(window, 720, 320);
                window.Closed += (_, _) => OnInsightWindowClosed(window);
                insightWindow = window;
                window.Provider = new OverloadProvider(help);
                window.Show();
            }
            else insightWindow.Provider = new OverloadProvider(help);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (ReferenceEquals(doc, Current))
                StatusText.Text = "Parameter info unavailable: " + ex.Message;
        }
    }

    async Task UpdateFixBulbAsync(QueryTab doc, int offset)
    {
        int version = ++bulbVersion;
        var editorText = doc.Editor.Document;
        // Without premium, or when the offset lies past the end of the text, any shown fixes are
        // cleared.
        if (!license.HasPremium || offset > editorText.TextLength)
        {
            InvalidateFixes(doc);
            return;
        }

        // Only pay for the diagnostic pipeline when this line is already marked -- this runs
        // on every caret move.
        DocumentLine line = editorText.GetLineByOffset(offset);
        if (!doc.Markers.Any(line.Offset, line.TotalLength))
        {
            InvalidateFixes(doc);
            return;
        }

        // A cached set for the same offset and identical text is still valid, so no new request is
        // made.
        if (doc.BulbFixes is { } cached && cached.Position == offset && cached.Code == doc.Editor.Text) return;

        string code = doc.Editor.Text;
        try
        {
            QuickFixSet set = await GetQuickFixesAsync(code, offset, doc);
            // Unlike the other helpers, this one does not check Current; it relies on the bulb
            // version and on the text being unchanged.
            if (bulbVersion != version || doc.Editor.Text != code) return;

            // An empty set clears the bulb instead of caching it.
            if (set.IsEmpty) { InvalidateFixes(doc); return; }
            doc.BulbFixes = set;
            doc.FixMargin.Show(line.LineNumber);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogDebug(ex, "Quick fix bulb failed");
        }
    }
}
