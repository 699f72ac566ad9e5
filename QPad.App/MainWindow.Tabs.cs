/*
 * Builds and runs the main window's query tabs. The constructor wires services, timers and window
 * events, then restores tabs from saved settings; clean file-backed tabs are re-read from disk,
 * and a sample script is added when no tab survives. AddTab assembles each tab's editor, error
 * panel, margins and header controls into a QueryTab kept in the TabItem's Tag, which Current and
 * AllTabs read back. Tab and window state flow back into settings through SaveSettings, debounced
 * by ScheduleSave, and through SaveWindowSettings. The closingTabs flag stops the trailing new-tab
 * item from spawning tabs while tabs are added or removed. OnClosing cancels running scripts and
 * closes the window again once they settle.
 */
#pragma warning disable VSTHRD100
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using QPad.Context;
using QPad.Debugging;
using QPad.EfCore;
using QPad.Data;
using QPad.Diagnostics;
using QPad.Schema;
using QPad.Settings;
using Microsoft.Extensions.Logging;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Web.WebView2.Core;
using QPad.App.Debugging;
using QPad.App.SchemaTree;
using QPad.Licensing.Client;
using QPad.Themes;
using QPad.Updates;
namespace QPad.App;
public partial class MainWindow : Window
{
public MainWindow(ISettingsService settings, ISchemaService schemas, ContextAssemblyProvider contexts, INuGetSearchService search, IErrorReporter errors, IEnumerable<ISchemaReader> readers, ILogger<MainWindow> logger, LicenseService license, UpdateChecker updates, FeatureRequestClient featureRequests, EfConnectionService efContexts, ScriptRunner runner)
{
this.efContexts = efContexts;
Settings = settings;
this.license = license;
this.featureRequests = featureRequests;
this.updates = updates;
this.errors = errors;
this.search = search;
resolver = new NuGetResolver(settings.NuGetSources, null);
settings.NuGetSourcesChanged += Settings_Changed;
this.schemas = schemas;
this.contexts = contexts;
schemaReaders = [.. readers];
this.logger = logger;
_runner = runner;
InitializeComponent();
InitializePanels();
license.Changed += OnExternalStateChanged;
UpdateLicenseState();
InputBindings.Add(new KeyBinding(ApplicationCommands.Close, Key.W, ModifierKeys.Control));
InputBindings.Add(new KeyBinding(ApplicationCommands.New, Key.T, ModifierKeys.Control));
PreviewKeyDown += TabShortcuts_PreviewKeyDown;
// Adding the new-tab item first selects it, so closingTabs stays set until restoring ends to stop
// the selection handler from creating an empty tab for it.
closingTabs = true;
// NewTabItem is the only item at this point, and AddTab always inserts in front of it, so it stays
// last.
EditorTabs.Items.Add(NewTabItem);
// Three background-priority timers with intervals of 150 ms, 500 ms and 1 s; ScheduleSave restarts
// the save timer.
analysisTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
analysisTimer.Tick += AnalyzeTimer_Tick;
packagesTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
packagesTimer.Tick += PackagesTimer_Tick;
saveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
saveTimer.Tick += AutoSaveTimer_Tick;
ApplyWindowSettings();
LoadConnections();
InitializeResultView();
ThemeManager.Changed += ApplyTheme;
Closed += DetachThemeHandler;
Closed += DisposeQueriesWatcher;
Closing += OnClosing;
RestoreTabs();
// This also runs when saved tabs existed but every one was dropped because its file could not be
// read.
if (!AllTabs.Any()) AddTab("Enumerable.Range(1, 5)\n    .Select(x => new { x, Square = x * x })\n    .Dump(\"Squares\");\n", ScriptKind.CSharpStatements, null, false);
closingTabs = false;
SizeChanged += MainWindow_SizeChanged;
LocationChanged += WindowLocationChanged;
StateChanged += WindowLocationChanged;
Loaded += WindowLoaded;
}
/// <summary>
/// Yields null when nothing is selected or the selected item's Tag is not a QueryTab; AllTabs skips
/// such items and keeps header order.
/// </summary>
private QueryTab? Current => (EditorTabs?.SelectedItem as TabItem)?.Tag as QueryTab;
private IEnumerable<QueryTab> AllTabs => EditorTabs.Items.OfType<TabItem>().Select(t => t.Tag).OfType<QueryTab>();
private void RestoreTabs()
{
foreach (var restored in Settings.Current.Tabs)
{
var code = restored.Code; var kind = restored.Kind;
// Null lists from settings become empty arrays, matching SaveSettings, which writes null for empty
// ones.
var packages = (restored.Packages ?? System.Array.Empty<PackageRef>()).ToImmutableArray();
var assemblies = (restored.Assemblies ?? System.Array.Empty<string>()).ToImmutableArray();
var connectionId = restored.ConnectionId;
// A clean file-backed tab re-reads its file so edits saved while QPad was closed are not lost.
// (Dirty tabs keep their saved session copy.)
if (restored.FilePath is { } path && !restored.Dirty)
{
try
{
var from = QueryDocument.Parse(File.ReadAllText(path));
code = from.Code; kind = from.Kind; packages = from.Packages; assemblies = from.Assemblies; connectionId = from.ConnectionId;
}
catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
{
continue; // the file is gone or unreadable: the tab is dropped
}
}
// A connection deleted since the session was saved is cleared, so the tab opens without one.
if (connectionId is { } id && Settings.GetConnection(id) is null) connectionId = null;
var tab = AddTab(code, kind, restored.FilePath, restored.Dirty, packages, assemblies, connectionId, restored.Title);
if (restored.Breakpoints is { Count: > 0 }) tab.Breakpoints.Set(restored.Breakpoints);
}
var tabs = AllTabs.ToList();
// The saved index is clamped to the tabs that were actually restored, e.g. ActiveTab 5 with three
// tabs selects index 2. If earlier tabs were dropped, the index can land on a different tab.
if (tabs.Count > 0) EditorTabs.SelectedItem = tabs[Math.Clamp(Settings.Current.ActiveTab, 0, tabs.Count - 1)].Item;
}
/// <summary>
/// Restarting the timer debounces saves: a burst of changes produces one save one second after the
/// last change.
/// </summary>
private void ScheduleSave()
{
saveTimer.Stop();
saveTimer.Start();
}
private void SaveSettings()
{
var tabs = AllTabs.ToList();
// Empty package, assembly and breakpoint lists are stored as null and restored as empty.
var tabSettings = tabs.Select(t => new TabSettings(t.Kind, t.Editor.Text, t.FilePath, t.Dirty, t.Packages.Length == 0 ? null : t.Packages.ToArray(), t.Assemblies.Length == 0 ? null : t.Assemblies.ToArray(), t.ConnectionId, t.CustomTitle, t.Breakpoints.Lines.Count == 0 ? null : t.Breakpoints.Lines.ToArray())).ToList();
// IndexOf returns -1 when the current tab is not in the list; Math.Max turns that into 0.
var activeTab = Current is { } active ? Math.Max(0, tabs.IndexOf(active)) : 0;
Settings.Update(current => current with
{
Tabs = tabSettings,
ActiveTab = activeTab,
});
}
private void ApplyWindowSettings()
{
var window = Settings.Current.Window;
// Saved sizes below 400 by 300 are raised to that minimum.
Width = Math.Max(400, window.Width);
Height = Math.Max(300, window.Height);
// The saved position is used only while the window keeps a margin of about 100 px on the virtual
// screen and its top is not above the screen's top. For example, on a screen spanning 0 to 1920, a
// left of 1850 fails the first check, and the window is centred instead.
if (window.Left is { } left && window.Top is { } top
    && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100
    && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100
    && left + Width > SystemParameters.VirtualScreenLeft + 100 && top >= SystemParameters.VirtualScreenTop)
{
WindowStartupLocation = WindowStartupLocation.Manual;
Left = left; Top = top;
}
else WindowStartupLocation = WindowStartupLocation.CenterScreen;
if (window.Maximized) WindowState = WindowState.Maximized;
// A hidden left panel gets a zero-width column, and a negative saved width is treated as 0.
Columns.Width = new GridLength(window.LeftPanelVisible ? Math.Max(0, window.LeftPanelWidth) : 0);
// Ratios are clamped to 0.1–0.9 so neither pane can collapse, e.g. 0.95 becomes 0.9 for
// connections and 0.1 for schema.
var connectionsRatio = Math.Clamp(window.ConnectionsRatio, 0.1, 0.9);
ConnectionsRow.Height = new GridLength(connectionsRatio, GridUnitType.Star);
SchemaRow.Height = new GridLength(1 - connectionsRatio, GridUnitType.Star);
var editorRatio = Math.Clamp(window.EditorRatio, 0.1, 0.9);
QueryRow.Height = new GridLength(editorRatio, GridUnitType.Star);
ResultsRow.Height = new GridLength(1 - editorRatio, GridUnitType.Star);
}
private void SaveWindowSettings()
{
// Before loading, the rows' ActualHeight values are not laid out yet, so saving would store
// meaningless ratios.
if (!IsLoaded) return;
// When the window is maximized or minimized, RestoreBounds gives the normal-state rectangle, so
// restoring the normal state later returns to the right place.
var bounds = WindowState == WindowState.Normal
    ? new Rect(Left, Top, Width, Height)
    : RestoreBounds;
var queryHeight = QueryRow.ActualHeight;
var resultsHeight = ResultsRow.ActualHeight;
var connectionsHeight = ConnectionsRow.ActualHeight;
var schemaHeight = SchemaRow.ActualHeight;
// A ratio is the first row's share of the pair, e.g. query 300 and results 100 give 0.75. When
// both heights are 0, the previous ratio is kept to avoid dividing by zero. The panel width comes
// from the column when it is absolute, otherwise from the panel's rendered width.
Settings.Update(current => current with { Window = new WindowSettings(bounds.Left, bounds.Top, bounds.Width, bounds.Height, WindowState == WindowState.Maximized, ConnectionsPanel.IsVisible, Columns.Width.IsAbsolute ? Columns.Width.Value : ConnectionsPanel.ActualWidth, connectionsHeight + schemaHeight == 0 ? current.Window.ConnectionsRatio : connectionsHeight / (connectionsHeight + schemaHeight), queryHeight + resultsHeight == 0 ? current.Window.EditorRatio : queryHeight / (queryHeight + resultsHeight)) });
}
private void SplitterDragCompleted(object sender, DragCompletedEventArgs e) => SaveWindowSettings();
private async void OnClosing(object? _, CancelEventArgs e)
{
// The second close, issued once every run has settled, skips saving and cancelling.
if (_shuttingDown) return;
SaveWindowSettings();
SaveSettings();
_healthTimer.Stop();
// The window reads Cancel when this handler returns at its first await, so it is set before any.
e.Cancel = AllTabs.Any(tab => tab.Cts != null);
foreach (var tab in AllTabs)
{
if (tab.AssistantCts is { } assistantCts)
{
// The request's own finally may clear tab.AssistantCts during the await, so the local is disposed.
await assistantCts.CancelAsync();
assistantCts.Dispose();
tab.AssistantCts = null;
}
if (tab.Cts is null) continue;
await tab.Cts.CancelAsync();
// RunTask is replaced by a task that finishes when the run ends or after 500 ms, whichever comes
// first, so a run that ignores cancellation delays closing by about half a second at most.
tab.RunTask = Task.WhenAny(tab.RunTask, Task.Delay(500));
// Closing is cancelled while awaits are pending; the window is closed again once every tab's task
// settles, and that second pass is let through by _shuttingDown.
e.Cancel = true;
}
// This waits only when closing was cancelled.
if (e.Cancel && AllTabs.Select(tab => tab.RunTask).ToArray() is { Length: > 0 } tasks)
{
await Task.WhenAll(tasks);
// A second close request during the wait awaits the same tasks; only the first to finish closes the window.
if (_shuttingDown) return;
_shuttingDown = true;
// This re-enters OnClosing, which returns at once because _shuttingDown is set, so the window
// closes.
Close();
return;
}
}
private QueryTab AddTab(string code, ScriptKind kind, string? path, bool dirty, ImmutableArray<PackageRef> packages = default, ImmutableArray<string> assemblies = default, Guid? connectionId = null, string? title = null)
{
var editor = new TextEditor { FontFamily = new FontFamily("Consolas"), FontSize = 14, ShowLineNumbers = true, SyntaxHighlighting = HighlightingFor(kind), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Text = code };
ApplyEditorTheme(editor);
// Installing the search panel gives each editor its own find bar.
ICSharpCode.AvalonEdit.Search.SearchPanel.Install(editor);
var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Double-click to rename" };
var renameBox = new TextBox { MinWidth = 80, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
var closeButton = new Button { Content = "×", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(4, 0, 4, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Focusable = false };
QueryTab? created = null;
// The navigation callback reads created lazily because the QueryTab does not exist yet; it is
// assigned before any error can be shown.
var errorPanel = new ErrorPanel((line, column) => GoTo(created!, line, column), OpenReport);
DockPanel.SetDock(errorPanel, Dock.Top);
var tabItem = new TabItem
{
Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { label, renameBox, closeButton } },
Content = new DockPanel { Children = { errorPanel, editor } },
};
var quickFixMargin = new QuickFixMargin();
editor.TextArea.LeftMargins.Add(quickFixMargin);
var breakpoints = new QPad.App.Debugging.Breakpoints(editor.Document);
var breakpointMargin = new BreakpointMargin(breakpoints);
// Inserting at index 0 puts the breakpoint margin left of the line numbers and the quick-fix
// margin.
editor.TextArea.LeftMargins.Insert(0, breakpointMargin);
var debugLines = new DebugLineRenderer(breakpoints);
editor.TextArea.TextView.BackgroundRenderers.Add(debugLines);
var item = new QueryTab
{
Item = tabItem,
Editor = editor,
Header = label,
Number = tabNumber++,
Kind = kind,
FilePath = path,
Dirty = dirty,
Markers = new DiagnosticMarkers(editor),
FixMargin = quickFixMargin,
Breakpoints = breakpoints,
BreakpointMargin = breakpointMargin,
DebugLines = debugLines,
Colors = new SemanticColorizer(editor),
ErrorBox = errorPanel,
Packages = packages.IsDefault ? ImmutableArray<PackageRef>.Empty : packages,
Assemblies = assemblies.IsDefault ? ImmutableArray<string>.Empty : assemblies,
ConnectionId = connectionId,
CustomTitle = string.IsNullOrWhiteSpace(title) ? null : title,
};
tabItem.Tag = item;
created = item;
// Breakpoint edits are saved with the session, and, while a debug session is attached, the new
// line set is sent to the debugger without waiting.
breakpoints.Changed += (_, _) => { ScheduleSave(); if (item.Debug is { } session) _ = SetBreakpointsOnDebuggerAsync(session, breakpoints.Lines); };
label.MouseLeftButtonDown += (_, e) =>
{
if (e.ClickCount == 2) BeginRename(item, label, renameBox);
};
renameBox.KeyDown += (_, e) =>
{
if (e.Key == Key.Return) EndRename(item, label, renameBox, true);
else if (e.Key == Key.Escape) EndRename(item, label, renameBox, false);
};
renameBox.LostKeyboardFocus += (_, _) => EndRename(item, label, renameBox, true);
tabItem.PreviewMouseUp += (_, e) =>
{
// A middle click closes the tab only when it lands in the header, not in the tab's editor content.
if (e.ChangedButton == MouseButton.Middle && HasAncestor(tabItem, e.OriginalSource as DependencyObject)) CloseTab(item);
};
quickFixMargin.Activated += (_, _) => { item.Editor.Focus(); _ = ShowQuickFixesAsync(item); };
editor.TextArea.Caret.PositionChanged += (_, _) => UpdateCaretPosition();
editor.TextChanged += EditorTextChanged;
editor.TextArea.TextEntering += TextEntering;
editor.TextArea.TextEntered += TextEntered;
var forwarder = new EditorEventForwarder(this, item);
editor.PreviewKeyDown += forwarder.OnKeyDown;
editor.TextArea.PreviewDragEnter += AllowEditorFileDrop;
editor.TextArea.PreviewDragOver += AllowEditorFileDrop;
editor.TextArea.PreviewDrop += forwarder.OnDrop;
editor.MouseHover += forwarder.OnMouseHover;
editor.MouseHoverStopped += forwarder.OnMouseHoverStopped;
editor.GotFocus += forwarder.OnGotFocus;
closeButton.Click += (_, _) => CloseTab(item);
// Sets the header text before the item is shown and queues a save that includes the new tab.
Refresh(item);
// Inserting before NewTabItem keeps the new-tab item at the end of the strip.
EditorTabs.Items.Insert(EditorTabs.Items.IndexOf(NewTabItem), tabItem);
EditorTabs.SelectedItem = tabItem;
// When the tab has a usable connection, its script context starts preparing in the background.
if (ResolveConnection(item) is { } connection) _ = PrepareScriptContextAsync(connection);
return item;
}
private static bool HasAncestor(TabItem root, DependencyObject? source)
{
// The walk climbs visual parents from the click source. It returns false when it passes through
// the tab's Content before reaching the tab. It returns true when it reaches the tab or runs out
// of parents.
for (var current = source; current != null && current != root; current = VisualTreeHelper.GetParent(current)) if (current == root.Content) return false;
return source != null;
}
private static void BeginRename(QueryTab tab, TextBlock label, TextBox box)
{
box.Text = tab.BaseTitle;
label.Visibility = Visibility.Collapsed;
box.Visibility = Visibility.Visible;
box.Focus();
box.SelectAll();
}
private void EndRename(QueryTab tab, TextBlock label, TextBox box, bool commit)
{
// Enter commits and then moves focus to the editor, which fires LostKeyboardFocus. This check
// makes that second call a no-op.
if (box.Visibility != Visibility.Visible) return;
box.Visibility = Visibility.Collapsed;
label.Visibility = Visibility.Visible;
if (commit)
{
var name = box.Text.Trim();
// A blank name clears the custom title, so the tab goes back to its default title.
tab.CustomTitle = name.Length == 0 ? null : name;
Refresh(tab);
}
tab.Editor.Focus();
}
private void TabShortcuts_PreviewKeyDown(object sender, KeyEventArgs e)
{
// File, run and view shortcuts take priority; Ctrl+Tab cycling is reached only if none of them
// handled the key.
if (TryFileShortcut(e) || TryRunShortcut(e) || TryViewShortcut(e)) return;
if (e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
{
var tabs = AllTabs.ToList();
if (tabs.Count < 2 || Current is not { } current) return;
var delta = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
// Adding the count before the modulo keeps the index non-negative, e.g. three tabs at index 0 with
// Shift give (0 - 1 + 3) % 3 = 2, the last tab.
var next = tabs[(tabs.IndexOf(current) + delta + tabs.Count) % tabs.Count];
EditorTabs.SelectedItem = next.Item;
next.Editor.Focus();
e.Handled = true;
}
}
private void Refresh(QueryTab tab)
{
tab.Header.Text = tab.Title;
tab.Header.ToolTip = tab.FilePath;
ScheduleSave();
}
private bool CloseTab(QueryTab tab)
{
// A running query blocks closing, and false tells the caller the tab is still open.
if (tab.Cts is not null) { MessageBox.Show(this, "Stop the running query before closing its tab.", "QPad"); return false; }
if (tab.Dirty)
{
EditorTabs.SelectedItem = tab.Item;
// The trailing space and asterisk are trimmed from the title so the prompt shows the plain name.
var r = MessageBox.Show(this, $"Save changes to {tab.Title.TrimEnd(' ', '*')}?", "QPad", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
// Cancel, or a save that fails after Yes, keeps the tab open.
if (r == MessageBoxResult.Cancel || (r == MessageBoxResult.Yes && !Save(tab, false))) return false;
}
// The tab to the left is chosen next, or the second tab when the first is closed, e.g. closing
// index 0 of three selects tabs[1]. With only one tab, next is null.
var tabs = AllTabs.ToList(); var i = tabs.IndexOf(tab); var next = tabs.Count > 1 ? tabs[i > 0 ? i - 1 : 1] : null;
if (next != null && Current == tab) EditorTabs.SelectedItem = next.Item;
// Removing the item can move the selection to NewTabItem; the flag stops that from creating an
// extra tab.
closingTabs = true;
tab.AssistantCts?.Cancel();
EditorTabs.Items.Remove(tab.Item);
// The hover tip is detached from the removed editor.
if (hoverTip?.PlacementTarget == tab.Editor) hoverTip.PlacementTarget = null;
closingTabs = false;
// Closing the last tab leaves a fresh empty one, so the strip always holds at least one query tab.
if (next == null) AddTab("", ScriptKind.CSharpStatements, null, false);
ScheduleSave();
return true;
}
private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
// SelectionChanged bubbles up from selectors inside tab content, so only events raised by the tab
// control itself are handled.
if (e.OriginalSource != EditorTabs) return;
if (EditorTabs.SelectedItem == NewTabItem)
{
if (closingTabs) return;
AddTab("", ScriptKind.CSharpStatements, null, false);
return;
}
if (Current is not { } tab) return;
// The flag keeps ScriptKind_SelectionChanged from treating this programmatic sync as a user change
// that would mark the tab dirty.
loadingScriptKind = true;
// The cast assumes the combo's item order matches the ScriptKind values;
// ScriptKind_SelectionChanged relies on the same mapping.
ScriptKindBox.SelectedIndex = (int)tab.Kind;
loadingScriptKind = false;
StatusText.Text = tab.Status;
UpdateConnection();
HideQuickInfo();
ShowTabOutput(tab);
var connection = ResolveConnection(tab);
if (connection != null) SelectConnection(connection);
RefreshToolbar(true);
tab.Editor.Focus();
SchedulePackages();
}
private void ScriptKind_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
if (loadingScriptKind || Current is not { } tab || ScriptKindBox.SelectedIndex < 0) return;
var kind = (ScriptKind)ScriptKindBox.SelectedIndex;
if (kind == tab.Kind) return;
// Switching to a full program rewrites the existing code, except when coming from SQL. If the
// converter returns null, the text is left unchanged.
if (kind == ScriptKind.CSharpProgram && tab.Kind != ScriptKind.Sql && ScriptConverter.ToProgram(tab.Editor.Text, tab.Kind) is { } converted) tab.Editor.Document.Replace(0, tab.Editor.Document.TextLength, converted);
tab.Kind = kind;
tab.Editor.SyntaxHighlighting = HighlightingFor(kind);
completionWindow?.Close();
insightWindow?.Close();
tab.Dirty = true;
Refresh(tab);
SchedulePackages();
}
private static IHighlightingDefinition HighlightingFor(ScriptKind kind)
=> HighlightingManager.Instance.GetDefinition(kind == ScriptKind.Sql ? "TSQL" : "C#");
private void References_Click(object sender, RoutedEventArgs e)
{
if (Current is not { } tab) return;
var dialog = new ReferencesWindow(Settings, search, sources => new NuGetResolver(sources, null), tab.Packages, tab.Assemblies) { Owner = this };
if (dialog.ShowDialog() != true) return;
// The tab is marked dirty only when the dialog's references actually differ, in order, from the
// tab's current ones.
if (!dialog.Packages.SequenceEqual(tab.Packages) || !dialog.Assemblies.SequenceEqual(tab.Assemblies))
{
tab.Packages = dialog.Packages;
tab.Assemblies = dialog.Assemblies;
tab.Dirty = true;
Refresh(tab);
SchedulePackages();
}
}
private void ApplyTheme()
{
foreach (var tab in AllTabs)
{
ApplyEditorTheme(tab.Editor);
tab.ErrorBox.ApplyTheme();
}
ApplyResultsTheme();
}
private static void ApplyEditorTheme(TextEditor editor)
{
var palette = ThemeManager.Palette;
editor.Background = ThemeManager.Brush(palette.Background);
editor.Foreground = ThemeManager.Brush(palette.Foreground);
editor.LineNumbersForeground = ThemeManager.Brush(palette.LineNumbers);
editor.TextArea.SelectionBrush = ThemeManager.Brush(palette.Selection);
// Clearing the border and foreground leaves only the theme's selection brush, so the selected text
// keeps its syntax colours.
editor.TextArea.SelectionBorder = null;
editor.TextArea.SelectionForeground = null;
// Reassigning the same definition would not count as a change, so it is cleared and set back to
// make the editor re-apply highlighting with the new colours.
var highlighting = editor.SyntaxHighlighting;
editor.SyntaxHighlighting = null;
editor.SyntaxHighlighting = highlighting;
}
private void ApplyResultsTheme()
{
var dark = ThemeManager.IsDark;
// The default background is used before web content paints, avoiding a white flash in the dark
// theme.
ResultsView.DefaultBackgroundColor = dark ? System.Drawing.Color.FromArgb(30, 30, 30) : System.Drawing.Color.White;
// CoreWebView2 is null until the web view finishes initializing; in that case only the background
// colour is updated.
if (ResultsView.CoreWebView2 is { } core)
{
core.Profile.PreferredColorScheme = dark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
}
}
}
