/*
 * Event handlers and small helpers for the main window, plus the per-tab state record. Timers
 * debounce work: analysis, the quick-fix bulb and settings autosave each stop themselves on their
 * first tick and then act on whatever tab or state is current at that moment. File-watcher events
 * only post a reload request to the UI dispatcher, and the reload timer refreshes the query tree
 * once no node is being edited. The results grid lives in a WebView2 page that is fed JSON
 * messages, and a finished navigation forces a full render with a reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using Microsoft.Web.WebView2.Core;
using QPad.App.Debugging;
using QPad.Assistant;
using QPad.Debugging;
using QPad.Themes;

namespace QPad.App;

public partial class MainWindow : Window
{
    /// <summary>Disconnected gray.</summary>
    private static readonly Brush DisconnectedBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A)));
    /// <summary>Connected red.</summary>
    private static readonly Brush ConnectedBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)));
    private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0x4F, 0xE0));
    private static readonly TimeSpan AutoSaveDelay = TimeSpan.FromSeconds(4);

    private bool? ShowLicenseDialog() => new LicenseDialog(license) { Owner = this }.ShowDialog();

    private void ShowFeatureRequest()
    {
        var certificate = license.Current;
        // The dialog needs the certificate's email, so it is shown only while a license
        // certificate is loaded; otherwise nothing happens.
        if (certificate is not null)
        {
            new FeatureRequestDialog(featureRequests, certificate.Email) { Owner = this }.ShowDialog();
        }
    }

    private void QueriesReloadTimer_Tick(object? sender, EventArgs e)
    {
        // While a node is being edited, the timer is left running, so the refresh is retried on
        // the next tick instead of replacing the tree under the edit.
        if (FindEditingNode(QueryRoots) != null) return;
        queriesReloadTimer.Stop();
        RefreshQueryTree();
    }

    private void DisposeQueriesWatcher(object? sender, EventArgs e) => queriesWatcher?.Dispose();

    /// <summary>
    /// FileSystemWatcher raises its events off the UI thread, so scheduling is posted to the
    /// dispatcher rather than touching timers directly.
    /// </summary>
    private void QueriesWatcher_Changed(object? sender, FileSystemEventArgs e) => Dispatcher.InvokeAsync(ScheduleQueriesReload);

    private void QueriesWatcher_Renamed(object? sender, RenamedEventArgs e) => Dispatcher.InvokeAsync(ScheduleQueriesReload);

    /// <summary>The first node (depth-first) that is being edited, or <c>null</c>.</summary>
    internal static SchemaTree.TreeNode? FindEditingNode(IEnumerable<SchemaTree.TreeNode> nodes)
    {
        foreach (var node in nodes)
        {
            // A node is checked before its children, and its whole subtree before its next
            // sibling, so the shallowest match on the earliest branch wins.
            if (node.IsEditing)
            {
                return node;
            }

            var editing = FindEditingNode(node.Children);
            if (editing is not null)
            {
                return editing;
            }
        }

        return null;
    }

    private bool? ShowAboutDialog() => new AboutDialog(QPad.Licensing.Client.LicenseEnvironment.Default.AppVersion) { Owner = this }.ShowDialog();

    /// <summary>
    /// One-shot debounce: the quick-fix bulb is updated only for the tab current when the timer
    /// fires, at its present caret.
    /// </summary>
    private void MarginTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each tick a single update; another burst of edits must restart the
        // timer to trigger the next one.
        marginTimer.Stop();
        var tab = Current;
        if (tab != null)
        {
            // The returned task is discarded, so the window does not wait for the bulb update, and
            // the caret offset is read at tick time.
            _ = UpdateFixBulbAsync(tab, tab.Editor.CaretOffset);
        }
    }

    /// <summary>
    /// The grid page receives one JSON object with a boolean reset flag and the html; with reset
    /// true the page clears what it shows before appending the html.
    /// </summary>
    internal static void PostGrid(CoreWebView2 web, bool reset, string? html)
        => web.PostWebMessageAsJson(JsonSerializer.Serialize(new { reset, html }));

    /// <summary>
    /// Package sources may have changed, so a new resolver is built from the current settings and
    /// the cached entries in _packageCache are dropped.
    /// </summary>
    private void Settings_Changed(object? sender, EventArgs e)
    {
        resolver = new NuGetResolver(Settings.NuGetSources, null);
        _packageCache.Clear();
    }

    /// <summary>
    /// Invoke blocks the raising thread until UpdateLicenseState has run on the UI thread.
    /// </summary>
    private void OnExternalStateChanged(object? sender, EventArgs e) => Dispatcher.Invoke(UpdateLicenseState);

    /// <summary>
    /// Passing false asks for a refresh without a reset, so the page keeps what it already shows
    /// while a run is in progress.
    /// </summary>
    private void RunTimer_Tick(object? sender, EventArgs e) => UpdateResultsView(false);

    private void AnalyzeTimer_Tick(object? sender, EventArgs e)
    {
        // Analysis targets the tab current when the timer fires, not the tab that started the
        // timer.
        analysisTimer.Stop();
        var tab = Current;
        if (tab != null)
        {
            _ = AnalyzeAsync(tab);
        }
    }

    private void AutoSaveTimer_Tick(object? sender, EventArgs e)
    {
        saveTimer.Stop();
        SaveSettings();
    }

    /// <summary>
    /// ThemeManager.Changed is a static event, so without this unsubscription it would keep a
    /// reference to this window alive.
    /// </summary>
    private void DetachThemeHandler(object? sender, EventArgs e) => ThemeManager.Changed -= ApplyTheme;

    private void MainWindow_SizeChanged(object? sender, SizeChangedEventArgs e) => UpdateTabTextMeasurement();

    /// <summary>
    /// Showing or hiding the assistant changes the width left for tab headers, so their text is
    /// measured again.
    /// </summary>
    private void Assistant_Checked(object? sender, EventArgs e) => UpdateTabTextMeasurement();

    private void Assistant_Unchecked(object? sender, EventArgs e) => UpdateTabTextMeasurement();

    /// <summary>
    /// A navigation marks the grid page fresh, so the success flag is kept and a render is forced
    /// with a reset once the page can accept messages.
    /// </summary>
    private void ResultView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A failed navigation leaves the flag false, so the page is not treated as able to receive
        // messages.
        resultsPageReady = e.IsSuccess;
        UpdateResultsView(true);
    }

    private sealed partial class QueryTab
    {
        public required TabItem Item { get; init; }
        public required TextEditor Editor { get; init; }
        public required TextBlock Header { get; init; }
        public int Number { get; init; }
        public ScriptKind Kind { get => kind; set => kind = value; }
        public string? FilePath { get; set; }
        public string? CustomTitle { get; set; }
        public ImmutableArray<PackageRef> Packages { get => packages; set => packages = value; }
        public ImmutableArray<string> Assemblies { get => assemblies; set => assemblies = value; }
        public System.Guid? ConnectionId { get; set; }
        public bool Dirty { get; set; }
        public ResultLog Output => output;
        public StringBuilder Sql => sql;
        public string? Status { get => statusText; set => statusText = value; }
        /// <summary>
        /// Running, analysis and the assistant each have their own cancellation source, so
        /// cancelling one does not stop the others.
        /// </summary>
        public CancellationTokenSource? Cts { get; set; }
        public string? RunCode { get => runCode; set => runCode = value; }
        public required DiagnosticMarkers Markers { get; init; }
        public required SemanticColorizer Colors { get; init; }
        public required ErrorPanel ErrorBox { get; init; }
        public CancellationTokenSource? AnalyzeCts { get; set; }
        public required QuickFixMargin FixMargin { get; init; }
        public QuickFixSet? BulbFixes { get; set; }
        public required Breakpoints Breakpoints { get; init; }
        public required BreakpointMargin BreakpointMargin { get; init; }
        public required DebugLineRenderer DebugLines { get; init; }
        public DebugSession? Debug { get; set; }
        public DebugStop? Stop { get; set; }
        public DebugFrame? Frame { get; set; }
        public List<AssistantTurn> AssistantHistory => assistantTurns;
        public StackPanel AssistantTranscript => assistantPanel;
        public CancellationTokenSource? AssistantCts { get; set; }
        /// <summary>
        /// It starts as an already completed task, so code that awaits the previous run before the
        /// first run continues at once.
        /// </summary>
        public Task RunTask { get; set; } = Task.CompletedTask;
        /// <summary>The tab's title before the dirty marker.</summary>
        public string BaseTitle => CustomTitle ?? (FilePath is { } path ? Path.GetFileNameWithoutExtension(path) : $"Query {Number}");
        /// <summary>
        /// With FilePath "Report.csx", no custom title and Dirty true, this gives "Report *"; with
        /// no path, no custom title and Number 3, it gives "Query 3".
        /// </summary>
        public string Title => BaseTitle + (Dirty ? " *" : "");
    }
}
