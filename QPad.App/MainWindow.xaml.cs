/*
 * Handles the main window's query tree, dialogs, quick fixes, results panes and run commands. In
 * the query tree, files can be dragged between folders, deleted to the Recycle Bin, renamed or
 * opened from a context menu that is rebuilt for the clicked node. Quick fixes are shown in a bulb
 * menu and applied to the editor only while its text still matches what the fixes were computed
 * for. The results view reads the active tab's SQL text and output blocks, and fields such as
 * sqlShownTab/sqlShownLength and postedTab/postedBlocks record what has already been shown so
 * later calls append only new content. Run output reaches the tab through HandleMessage, and
 * failures are recorded as error reports with per-tab diagnostics.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using QPad.App.SchemaTree;
using QPad.Diagnostics;
using QPad.Export;
using QPad.Schema;
using QPad.Themes;

namespace QPad.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Finds the folder a drag is over. A folder node is used directly. For a file node, the folder
    /// whose path equals the file's directory is searched for among the given nodes. Any other
    /// element gives null.
    /// </summary>
    private static QueryFolderNode? FindDropFolder(DragEventArgs e, IEnumerable<TreeNode> nodes) =>
        NodeFromElement(e.OriginalSource as DependencyObject) switch
        {
            QueryFolderNode folder => folder,
            QueryFileNode file => FindFolder(nodes, Path.GetDirectoryName(file.Path)),
            _ => null
        };

    /// <summary>
    /// Searches depth-first and returns the first folder, in tree order, whose path matches
    /// case-insensitively, so "C:\Q" matches "c:\q".
    /// </summary>
    private static QueryFolderNode? FindFolder(IEnumerable<TreeNode> nodes, string? path)
    {
        foreach (var folder in nodes.OfType<QueryFolderNode>())
        {
            if (string.Equals(folder.Path, path, StringComparison.OrdinalIgnoreCase))
                return folder;
            var found = FindFolder(folder.Children, path);
            if (found != null)
                return found;
        }
        return null;
    }

    private void QueryTree_DragOver(object sender, DragEventArgs e)
    {
        // Marking the event handled keeps the tree's default drag handling from overriding the
        // Effects set below.
        e.Handled = true;
        // A move is offered only for a "QPad.QueryFile" string payload over a different folder.
        // For example, dragging C:\q\a.sql over the folder C:\q gives None.
        if (e.Data.GetData("QPad.QueryFile") is string file
            && FindDropFolder(e, QueryRoots) is { } folder
            && !string.Equals(Path.GetDirectoryName(file), folder.Path, StringComparison.OrdinalIgnoreCase))
        {
            e.Effects = DragDropEffects.Move;
            // Selecting the target folder highlights it as the drop destination while dragging.
            folder.IsSelected = true;
            return;
        }
        e.Effects = DragDropEffects.None;
    }

    private void QueryTree_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // The drop repeats the payload and folder checks but not the same-folder check made in
        // DragOver.
        if (e.Data.GetData("QPad.QueryFile") is not string file || FindDropFolder(e, QueryRoots) is not { } folder)
            return;
        // The destination is the target folder plus the file's name. Only a non-null result is
        // revealed in the tree.
        var moved = RelocateQueryFile(() => Path.Combine(folder.Path, Path.GetFileName(file)), file);
        if (moved != null)
            RevealQueryFile(moved, false, true);
    }

    private void DeleteQueryFile(string path)
    {
        var name = Path.GetFileName(path);
        // Looks up an open tab for the file by case-insensitive path, so the prompt can warn about
        // it and the tab can be detached afterwards.
        var tab = AllTabs.FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));
        var question = $"Move '{name}' to the Recycle Bin?"
            + (tab == null ? "" : "\n\nIt is open in a tab; the tab keeps its content as an unsaved query.");
        // The default button is No, so pressing Enter does not delete the file.
        if (MessageBox.Show(this, question, "Delete qPad", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            // Sends the file to the Recycle Bin, showing only error dialogs. The catch also covers
            // OperationCanceledException, so a cancelled operation simply ends the method.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            MessageBox.Show(this, $"Could not delete '{name}':\n{ex.Message}", "QPad", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The tab is detached only after the delete succeeded. It loses its path, keeps a title
        // taken from the file name unless it already had a custom one, and is marked dirty so its
        // content counts as unsaved.
        if (tab != null)
        {
            tab.FilePath = null;
            tab.CustomTitle ??= Path.GetFileNameWithoutExtension(path);
            tab.Dirty = true;
            Refresh(tab);
        }
        RefreshQueryTree();
    }

    /// <summary>
    /// Returns true only for file and sample nodes, which are opened. For any other node it returns
    /// false and opens nothing.
    /// </summary>
    private bool OpenNode(object item)
    {
        switch (item)
        {
            case QueryFileNode file:
                OpenFile(file.Path);
                return true;
            case SampleNode sample:
                OpenSample(sample.Sample);
                return true;
            default:
                return false;
        }
    }

    private void OpenSample(QuerySample sample)
    {
        // The sample opens in a new tab with no file path and the sample's name as title.
        var tab = AddTab(sample.Document.Code, sample.Document.Kind, null, false, sample.Document.Packages, default, null, sample.Name);
        // Clearing Dirty keeps an unmodified sample from being treated as unsaved work.
        tab.Dirty = false;
        Refresh(tab);
        // The hint appears only when the sample needs a connection and the new tab did not get
        // one.
        if (sample.NeedsConnection && tab.ConnectionId == null)
            SetStatus(tab, "This sample needs a connection: right-click a connection and choose \"Use in active tab\".");
    }

    private void QueryTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var menu = QueryTree.ContextMenu;
        // The menu is rebuilt from scratch on every opening, based on the selected node.
        menu.Items.Clear();
        // A right-click does not select a tree item by itself; the menu acts on the item clicked.
        if (NodeFromElement(e.OriginalSource as DependencyObject) is { } clicked) clicked.IsSelected = true;

        // Each entry runs its action on click. The gesture text is only displayed and binds no
        // key.
        void Add(string header, Action action, string? gesture)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        switch (QueryTree.SelectedItem)
        {
            case QueryFileNode file:
                Add("Open", () => OpenFile(file.Path), null);
                Add("Rename", () => BeginRename(file), "F2");
                Add("Show in Explorer", () => OpenInExplorer(file.Path, select: true), null);
                menu.Items.Add(new Separator());
                Add("Delete…", () => DeleteQueryFile(file.Path), null);
                break;
            case SampleNode sample:
                Add("Open", () => OpenSample(sample.Sample), null);
                break;
            case QueryFolderNode folder:
                Add("New folder…", () => CreateFolder(folder), null);
                // The root folder cannot be renamed. Instead it offers "Change folder…", which
                // opens the settings dialog.
                if (!folder.IsRoot)
                    Add("Rename", () => BeginRename(folder), "F2");
                menu.Items.Add(new Separator());
                Add("Open in Explorer", () => OpenInExplorer(folder.Path, select: false), null);
                Add("Refresh", RefreshQueryTree, null);
                if (folder.IsRoot)
                {
                    menu.Items.Add(new Separator());
                    Add("Change folder…", OpenSettings, null);
                }
                break;
            default:
                // For other nodes, or when nothing is selected, the event is handled so no empty
                // menu appears.
                e.Handled = true;
                break;
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void About_Click(object sender, RoutedEventArgs e) =>
        Dispatcher.BeginInvoke(new Func<bool?>(ShowAboutDialog));

    private void EditorTheme_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new EditorThemeDialog(ThemeManager.EditorTheme) { Owner = this };
        if (dialog.ShowDialog() == true)
            ThemeManager.SetEditorTheme(dialog.Selected);
    }

    private void ShowErrorReportNotice()
    {
        // The notice is shown at most once. The flag is saved whatever the answer, and the default
        // button is Yes.
        if (Settings.Current.ErrorReportNoticeShown) return;
        var answer = MessageBox.Show(this,
            "When QPad itself runs into an error, it sends a report to crashreports.example so the error can be fixed.\n\n" +
            "The report contains the error, the QPad and Windows versions and the query you ran. It never contains passwords, connection strings, server, database or file names. Errors in your own code are not sent.\n\n" +
            "You can change this at any time under Edit → Settings.\n\n" +
            "Send error reports?",
            "QPad – error reports", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes);
        // The answer sets SendErrorReports: Yes enables reports, No disables them.
        Settings.Update(s => s with { ErrorReportNoticeShown = true, SendErrorReports = answer == MessageBoxResult.Yes });
    }

    private void OpenSettings()
    {
        // Nothing is changed unless the dialog returns true.
        var dialog = new SettingsDialog(ThemeManager.Setting, QueriesFolder, Settings.Current.SendErrorReports) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        ThemeManager.Set(dialog.Theme);
        // The report setting is written only when it differs from the current value.
        if (dialog.SendErrorReports != Settings.Current.SendErrorReports)
            Settings.Update(s => s with { SendErrorReports = dialog.SendErrorReports });
        // Both folders are compared as full paths, case-insensitively, so a relative entry that
        // resolves to the current folder does not reset the tree. Only a real change is saved,
        // followed by ResetQueryTree.
        var folder = Path.GetFullPath(dialog.QueriesFolder);
        if (string.Equals(folder, Path.GetFullPath(QueriesFolder), StringComparison.OrdinalIgnoreCase)) return;
        Settings.Update(s => s with { QueriesFolder = folder });
        ResetQueryTree();
    }

    private static void OpenInExplorer(string path, bool select)
    {
        // In select mode the path must be an existing file and Explorer highlights it with
        // /select. Otherwise the path must be an existing directory, which Explorer opens. A
        // missing path does nothing.
        if (!(select ? File.Exists(path) : Directory.Exists(path))) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", select ? "/select,\"" + path + "\"" : "\"" + path + "\"")
        {
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Quick fixes are available only when a tab is active. Executed starts the lookup and does not
    /// await it.
    /// </summary>
    private void QuickFix_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = Current != null;

    private void QuickFix_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var tab = Current;
        if (tab != null) _ = ShowCodeActionsAsync(tab);
    }

    private void ScheduleMarginUpdate()
    {
        // The timer is created once, at Background priority.
        if (marginTimer == null)
        {
            marginTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
            marginTimer.Tick += MarginTimer_Tick;
        }
        // Stopping and restarting debounces updates: a burst of calls produces one tick 250 ms
        // after the last call.
        marginTimer.Stop();
        marginTimer.Start();
    }

    private void InvalidateFixes(QueryTab tab)
    {
        // Bumping _quickFixVersion only for the active tab marks any quick-fix lookup already in progress for it
        // as stale.
        if (ReferenceEquals(tab, Current)) _quickFixVersion++;
        // Cleared for any tab, so stale fixes and the margin bulb disappear even when the tab is
        // not active.
        tab.BulbFixes = null;
        tab.FixMargin.Hide();
    }

    private void ShowBulbMenu(QueryTab tab, QuickFixSet fixes, IReadOnlyList<PackageSuggestion> packages, UIElement target, Point offset)
    {
        // Closes a menu that is already open and hides quick info so only one popup is showing.
        if (_quickFixMenu != null) _quickFixMenu.IsOpen = false;
        HideQuickInfo();
        var menu = new ContextMenu { FontFamily = FontFamily, FontSize = FontSize };
        foreach (var fix in fixes.Fixes)
            menu.Items.Add(CreateFixItem(fix.Title, DescribeFix(fix), () => ApplyFix(tab, fixes.Code, fix)));
        // The separator is added only when both fixes and package suggestions are present.
        if (fixes.Fixes.Count > 0 && packages.Count > 0)
            menu.Items.Add(new Separator());
        foreach (var package in packages)
        {
            // For example, package X with version 1.2 and namespace N gives "Install NuGet package
            // X 1.2 and add using N;". Expression tabs leave out the using part.
            var header = "Install NuGet package " + package.PackageId
                + (package.Version is { } version ? " " + version : "")
                + (package.Namespace is { } ns && tab.Kind != ScriptKind.Expression ? " and add using " + ns + ";" : "");
            menu.Items.Add(CreateFixItem(header, "Downloads the package and adds it to this query's references.",
                () => _ = InstallPackageAsync(tab, package)));
        }
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Relative;
        menu.HorizontalOffset = offset.X;
        menu.VerticalOffset = offset.Y;
        menu.Opened += (_, _) =>
        {
            // Focuses the first item so the menu can be used from the keyboard right away.
            if (menu.Items.Count > 0 && menu.Items[0] is MenuItem first) first.Focus();
        };
        menu.Closed += (_, _) =>
        {
            // The field is cleared only if it still holds this menu, so a newer menu opened
            // meanwhile stays tracked.
            if (ReferenceEquals(_quickFixMenu, menu)) _quickFixMenu = null;
        };
        _quickFixMenu = menu;
        menu.IsOpen = true;
    }

    private static MenuItem CreateFixItem(string header, string? toolTip, Action action)
    {
        var item = new MenuItem
        {
            Header = new TextBlock { Text = header },
            ToolTip = toolTip
        };
        item.Click += (_, _) => action();
        return item;
    }

    private static string? DescribeFix(CodeFix fix)
    {
        // The tooltip joins the non-blank replacement texts. It is null when there are none or
        // when the text equals the title. A 450-character text is cut to its first 300 characters
        // plus "…".
        var text = string.Join("\n", fix.Edits.Select(edit => edit.NewText).Where(t => !string.IsNullOrWhiteSpace(t)));
        if (text.Length == 0 || text == fix.Title) return null;
        if (text.Length <= 300) return text;
        return text.Substring(0, 300) + "…";
    }

    private void ApplyFix(QueryTab tab, string code, CodeFix fix)
    {
        // Fix offsets refer to the code they were computed for. If the editor text has changed
        // since, the fix is refused rather than applied at shifted positions.
        if (tab.Editor.Text != code)
        {
            SetStatus(tab, "The code changed. Press Ctrl+. again.");
            return;
        }
        ApplyEdits(tab, fix.Edits);
    }

    private static void ApplyEdits(QueryTab tab, IReadOnlyList<CodeEdit> edits)
    {
        var doc = tab.Editor.Document;
        // Groups the replacements into one document update. The finally block ends the update even
        // if a replacement throws.
        doc.BeginUpdate();
        try
        {
            // Edits are applied from last to first, so the offsets of earlier edits remain valid
            // when they are listed in ascending order.
            for (var i = edits.Count - 1; i >= 0; i--)
                doc.Replace(edits[i].Start, edits[i].Length, edits[i].NewText);
        }
        finally
        {
            doc.EndUpdate();
        }
    }

    private void ResultsView_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run before every named pane exists, so it returns until all of them are
        // created.
        if (HtmlPane == null || SqlPane == null || TreePane == null || ListPane == null || DebugPane == null) return;
        var sql = SqlToggle.IsChecked == true;
        var tree = TreeToggle.IsChecked == true;
        var list = ListToggle.IsChecked == true;
        var debug = DebugToggle.IsChecked == true;
        // The HTML pane shows only when none of the other four toggles is checked.
        HtmlPane.Visibility = sql || tree || list || debug ? Visibility.Collapsed : Visibility.Visible;
        DebugPane.Visibility = debug ? Visibility.Visible : Visibility.Collapsed;
        if (debug) RefreshDebugPanel();
        SqlPane.Visibility = sql ? Visibility.Visible : Visibility.Collapsed;
        TreePane.Visibility = tree ? Visibility.Visible : Visibility.Collapsed;
        ListPane.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
        // Forces a full repaint of the SQL pane and a full resend of the results.
        UpdateResultsView(true);
    }

    private static void GoTo(QueryTab tab, int line, int column)
    {
        var doc = tab.Editor.Document;
        var target = doc.GetLineByNumber(Math.Clamp(line, 1, doc.LineCount));
        tab.Editor.CaretOffset = target.Offset + Math.Clamp(column - 1, 0, target.Length);
        tab.Editor.ScrollToLine(target.LineNumber);
        tab.Editor.Focus();
    }

    private void UpdateResultsView(bool force = false)
    {
        var tab = Current;
        if (SqlPane.Visibility == Visibility.Visible)
        {
            var sql = tab?.Sql;
            // The SQL pane is rebuilt when the tab changed or the text got shorter than what is
            // shown. When it only grew, just the new tail is appended. For example, with sqlShownLength = 100
            // and a length of 130, only the last 30 characters are added.
            if (force || !ReferenceEquals(tab, sqlShownTab) || sql == null || sql.Length < sqlShownLength)
            {
                SqlPane.Text = sql?.ToString() ?? "";
                SqlPane.ScrollToEnd();
                sqlShownTab = tab;
                sqlShownLength = sql?.Length ?? 0;
            }
            else if (sql.Length > sqlShownLength)
            {
                SqlPane.AppendText(sql.ToString(sqlShownLength, sql.Length - sqlShownLength));
                SqlPane.ScrollToEnd();
                sqlShownLength = sql.Length;
            }
        }

        // Grid output is posted only after the results page is ready and WebView2 has its core.
        if (!resultsPageReady || ResultsView.CoreWebView2 is not { } webView) return;

        var blocks = tab?.Output.Blocks;
        // A full resend is needed when the tab changed, when forced, or when the block list shrank
        // below the count already posted. Otherwise only blocks from index postedBlocks onward are sent.
        var reset = force || !ReferenceEquals(tab, postedTab) || blocks == null || blocks.Count < postedBlocks;
        if (reset)
        {
            postedTab = tab;
            postedBlocks = 0;
        }
        // With nothing new, a reset still posts an empty grid so the previous tab's output is
        // cleared.
        if (blocks == null || blocks.Count == postedBlocks)
        {
            if (reset) PostGrid(webView, true, null);
            return;
        }

        var chunk = new StringBuilder();
        while (postedBlocks < blocks.Count)
        {
            // Blocks are batched into posts of at most 524,288 characters. A block larger than
            // that is still sent alone, because the size check applies only to a non-empty chunk.
            // For example, blocks of 300K and 300K characters go out as two posts.
            if (chunk.Length > 0 && chunk.Length + blocks[postedBlocks].Length > 512 * 1024)
            {
                PostGrid(webView, reset, chunk.ToString());
                // Only the first post after a reset carries the reset flag. Later chunks append to
                // it.
                reset = false;
                chunk.Clear();
            }
            chunk.Append(blocks[postedBlocks]);
            postedBlocks++;
        }
        PostGrid(webView, reset, chunk.ToString());
    }

    private void Run_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var tab = Current;
        // Run is enabled when no run is in progress, or when the debugger is stopped, in which
        // case Run continues execution.
        e.CanExecute = tab != null && (tab.Cts == null || tab.Debug is { IsStopped: true });
    }

    private void Stop_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var tab = Current;
        e.CanExecute = tab != null && tab.Cts != null;
    }

    private void Stop_Executed(object sender, ExecutedRoutedEventArgs e) => Current?.Cts?.Cancel();

    private void Run_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // A tab stopped in the debugger is resumed instead of starting a new run.
        if (Current is { Debug: { IsStopped: true } } stopped)
        {
            EndDebugView(stopped);
            SetStatus(stopped, "Running with the debugger…");
            _ = RunDebuggerAsync(stopped, session => session.ContinueAsync());
            return;
        }
        var tab = Current;
        // Keeps the task on the tab so the run can be tracked after this handler returns.
        if (tab != null) tab.RunTask = RunTabAsync(tab);
    }

    private static string GetRunCode(QueryTab tab)
    {
        var editor = tab.Editor;
        // Only SQL tabs run just the selection. All other tabs, and SQL tabs with an empty or
        // blank selection, run the whole text.
        if (tab.Kind != ScriptKind.Sql || editor.SelectionLength == 0 || string.IsNullOrWhiteSpace(editor.SelectedText))
            return editor.Text;

        var line = editor.Document.GetLineByOffset(editor.SelectionStart).LineNumber;
        return new string('\n', line - 1) + editor.SelectedText;
    }

    private void HandleMessage(QueryTab tab, ResultMessage message)
    {
        switch (message.Kind)
        {
            case ResultKind.Html:
                // The title is HTML-encoded, but the message text is inserted as markup as is.
                tab.Output.Add(
                    (message.Title == null ? "" : $"<div class=\"title\">{WebUtility.HtmlEncode(message.Title)}</div>") +
                    $"<div>{message.Text}</div>");
                break;
            case ResultKind.Print:
                tab.Output.Add($"<pre class=\"out\">{WebUtility.HtmlEncode(message.Text)}</pre>");
                break;
            case ResultKind.Sql:
                // SQL text goes to the tab's SQL buffer followed by a blank line, which
                // UpdateResultsView shows in the SQL pane.
                tab.Sql.AppendLine(message.Text).AppendLine();
                break;
            case ResultKind.Table:
                // A table whose JSON cannot be read into an ExportTable is dropped.
                if (ExportTable.FromJson(message.Text) is { } et)
                    tab.Output.AddTable(et);
                break;
            default:
                // Any other message kind is treated as a failure of the user's code.
                Fail(tab, RunError.FromMessage(message), message.Title, message.Detail);
                break;
        }
    }

    private void SetStatus(QueryTab tab, string text)
    {
        // The status is always stored on the tab, but the status bar shows it only when the tab is
        // active.
        tab.Status = text;
        if (ReferenceEquals(tab, Current)) StatusText.Text = text;
    }

    /// <summary>Shows the failure in the tab's error box with a link to the saved report.</summary>
    private void Fail(QueryTab tab, RunError error, string? exceptionType, string? details)
    {
        // The report is filed with the user-code origin and this tab's diagnostics. Its returned
        // path is attached to the error so the error box can link to it.
        var report = errors.Report(
            origin: ErrorReporter.UserCodeOrigin, exceptionType, error.Message, details,
            Diagnostics(tab));
        // The new error is appended to the errors already shown, not swapped in for them.
        tab.ErrorBox.Show([.. tab.ErrorBox.Errors, error with { ReportPath = report }]);
    }

    /// <summary>Context for an error report.</summary>
    private Dictionary<string, string?> Diagnostics(QueryTab tab)
    {
        var connection = ResolveConnection(tab);
        var assembly = tab.ConnectionId is { } id ? contexts.TryGetCached(id) : null;
        string? error = null;
        // The schema state is looked up only when the tab has a connection. Otherwise it is Empty
        // and the error stays null.
        var state = tab.ConnectionId is { } key
            ? schemas.GetState(key, out error)
            : SchemaLoadState.Empty;

        // Entries may be null. Authentication records only the mode, Integrated or Password.
        return new()
        {
            ["Tab"] = tab.BaseTitle,
            ["File"] = tab.FilePath,
            ["Kind"] = tab.Kind.ToString(),
            ["Code"] = tab.RunCode,
            ["Packages"] = string.Join(", ", tab.Packages.Select(p => p.ToDirective())),
            ["Assemblies"] = string.Join(", ", tab.Assemblies),
            ["Connection"] = connection?.Name,
            ["Provider"] = connection?.Provider.ToString(),
            ["Server"] = connection?.Server,
            ["Database"] = connection?.Database,
            ["Authentication"] = connection == null ? null : connection.WindowsAuthentication ? "Integrated" : "Password",
            ["EfCoreAssembly"] = connection?.EfCore?.AssemblyPath,
            ["EfCoreContext"] = connection?.EfCore?.ContextType,
            ["EfCoreCreation"] = connection?.EfCore?.Creation.ToString(),
            ["SchemaState"] = state.ToString(),
            ["SchemaError"] = error,
            ["SchemaHash"] = assembly?.SchemaHash,
            ["ContextAssembly"] = assembly?.Path,
            ["Runner"] = ScriptRunner.DefaultRunnerPath
        };
    }

    /// <summary>Shows a saved error report in Explorer.</summary>
    private void OpenReport(string? path)
    {
        // Missing paths are ignored.
        if (path == null || !File.Exists(path)) return;
        var fullPath = Path.GetFullPath(path);
        // Only files that lie inside the error report directory, once the path is made absolute,
        // are shown in Explorer. Any other path is ignored.
        if (IsInside(fullPath, errors.Directory))
            OpenInExplorer(fullPath, select: true);
    }
}
