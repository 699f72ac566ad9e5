/*
 * Sets up the main window's shared services, timers and state, and routes its commands and keys.
 * InitializePanels wires the timer ticks and service events. It posts every service event to the
 * dispatcher, so the handlers touch controls on the window's thread. BeginStartup then shows the
 * error report notice, refreshes the licence and starts the hourly licence check. Key handling
 * goes through TryFileShortcut, TryRunShortcut and TryViewShortcut; each returns true and marks
 * the key handled only when it acted. Opening and saving go through QueryDocument, and a file
 * already open in a tab is selected rather than opened again.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using QPad.Context;
using QPad.Data;
using QPad.Diagnostics;
using QPad.EfCore;
using QPad.Licensing.Client;
using QPad.Schema;
using QPad.Settings;
using QPad.Updates;

namespace QPad.App;

// The window's services, state and start: the fields the other parts share, the commands, the timers,
// the licence line and the keyboard shortcuts.
public partial class MainWindow
{
    public static readonly RoutedUICommand RunCommand = new("Run", "Run", typeof(MainWindow));
    public static readonly RoutedUICommand StopCommand = new("Stop", "Stop", typeof(MainWindow));
    public static readonly RoutedUICommand QuickFixCommand = new("Quick fix", "QuickFix", typeof(MainWindow));

    private static readonly Brush ForegroundBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80)));
    private static readonly Brush ErrorBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)));
    private static readonly TimeSpan PackageSearchTimeout = TimeSpan.FromSeconds(15);

    private readonly ISettingsService Settings;
    private readonly LicenseService license;
    private readonly FeatureRequestClient featureRequests;
    private readonly UpdateChecker updates;
    private readonly IErrorReporter errors;
    private readonly INuGetSearchService search;
    private NuGetResolver resolver;
    private readonly ISchemaService schemas;
    private readonly ContextAssemblyProvider contexts;
    private readonly IReadOnlyList<ISchemaReader> schemaReaders;
    private readonly ILogger<MainWindow> logger;
    private readonly EfConnectionService efContexts;
    private readonly ScriptRunner _runner;
    private readonly Dictionary<string, IReadOnlyList<string>> _packageCache = [];

    private readonly DispatcherTimer analysisTimer, packagesTimer, saveTimer;
    private DispatcherTimer? marginTimer;
    private readonly DispatcherTimer _runTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly DispatcherTimer _healthTimer = new() { Interval = TimeSpan.FromHours(1) };
    private readonly DispatcherTimer queriesReloadTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private FileSystemWatcher? queriesWatcher;

    private readonly TabItem NewTabItem = new() { Header = "+", ToolTip = "New query (Ctrl+T)" };
    private int tabNumber = 1;
    private bool closingTabs, loadingScriptKind, _shuttingDown, completionPending, resultsPageReady;
    private QueryTab? postedTab, sqlShownTab;
    private int postedBlocks, sqlShownLength;
    private int completionVersion, hoverVersion, parameterInfoVersion, bulbVersion, _quickFixVersion;
    private ContextMenu? _quickFixMenu;
    private CompletionWindow? completionWindow;
    private OverloadInsightWindow? insightWindow;
    private CompletionResult? activeCompletionResult;
    private ToolTip? hoverTip;

    /// <summary>
    /// Read from the current settings on each use, so a changed folder shows here at once; the tree
    /// and the watcher only follow it after ResetQueryTree runs.
    /// </summary>
    private string QueriesFolder => Settings.Current.QueriesFolder;

    private static Brush Frozen(Brush brush)
    {
        // Freezing makes the shared static brushes read-only, so they can be used from any thread
        // and need no change tracking.
        brush.Freeze();
        return brush;
    }

    private void InitializePanels()
    {
        _runTimer.Tick += RunTimer_Tick;
        // The discard drops the task, so a failing refresh is neither awaited nor reported here.
        _healthTimer.Tick += (_, _) => _ = RefreshLicenseAsync();
        queriesReloadTimer.Tick += QueriesReloadTimer_Tick;
        // Services may raise these events off the UI thread; InvokeAsync queues each handler on
        // the window's dispatcher instead.
        schemas.SchemaChanged += (_, e) => Dispatcher.InvokeAsync(() => ApplySchemaChange(e));
        schemas.StateChanged += (_, e) => Dispatcher.InvokeAsync(() => ApplySchemaState(e));
        contexts.ContextChanged += (_, e) => Dispatcher.InvokeAsync(() => ApplyContextChange(e));
        efContexts.ProjectRebuilt += (_, e) => Dispatcher.InvokeAsync(() => ApplyProjectRebuilt(e));
        // Builds the queries tree and starts watching the folder, so the settings must already be
        // in place when this runs.
        ResetQueryTree();
    }

    /// <summary>
    /// Async void is what the event signature allows; an exception from StartAsync is raised on the
    /// dispatcher, as no caller awaits it.
    /// </summary>
    private async void WindowLoaded(object sender, RoutedEventArgs e) => await StartAsync();

    private void BeginStartup()
    {
        ShowErrorReportNotice();
        _ = RefreshLicenseAsync();
        // From here the licence is refreshed again every hour.
        _healthTimer.Start();
    }

    private void UpdateLicenseState()
    {
        var certificate = license.Current;
        // With a certificate whose premium has lapsed the line ends in " (expired)"; without a
        // certificate it invites activation.
        LicenseText.Text = certificate == null ? "Free edition: activate a license…"
            : $"{certificate.Edition} – {certificate.Email}" + (license.HasPremium ? "" : " (expired)");
    }

    private void WindowLocationChanged(object? sender, EventArgs e) => SaveWindowSettings();

    private void PackagesTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes the timer fire once per scheduling; analysis starts only after the
        // package line is current.
        packagesTimer.Stop();
        RefreshPackagePanel();
        analysisTimer.Start();
    }

    private void SchedulePackages()
    {
        // Stop then Start restarts the interval, so repeated calls within it collapse into one
        // tick after the last call.
        packagesTimer.Stop();
        packagesTimer.Start();
    }

    private void RefreshPackagePanel() =>
        PackagesText.Text = Current is { } tab && tab.Packages.Length + tab.Assemblies.Length > 0
            ? string.Join(", ", tab.Packages.Select(p => p.Id + " " + p.Version).Concat(tab.Assemblies.Select(Path.GetFileName)))
            : "";

    /// <summary>Tab headers share the width of the tab strip, so many tabs shorten their titles.</summary>
    private void UpdateTabTextMeasurement()
    {
        // Copied to a list so the count used below matches the loop.
        var tabs = AllTabs.ToList();
        foreach (var tab in tabs)
        {
            tab.Header.TextTrimming = TextTrimming.CharacterEllipsis;
            // Each header gets one share of the width split into one more part than there are
            // tabs, less 40, but never under 60: 800 pixels and 4 tabs give 800 / 5 − 40 = 120; 20
            // tabs give about −2, so 60.
            tab.Header.MaxWidth = Math.Max(60, EditorTabs.ActualWidth / (tabs.Count + 1) - 40);
        }
    }

    /// <summary>The run state of the current tab: the kind box is locked while it runs; the results are brought up to date.</summary>
    private void RefreshToolbar(bool force)
    {
        // Enabled only when a tab exists and has no cancellation source; with no tab the box is
        // locked too.
        ScriptKindBox.IsEnabled = Current is { Cts: null };
        UpdateResultsView(force);
        // Each table is titled by its own title or its one-based position, plus its row count: an
        // untitled second table of 5 rows reads "Table 2 (5 rows)". Cells are joined by " | " with
        // null cells written "null"; with no tab the source is null and the tree is empty.
        ResultTree.ItemsSource = Current?.Output.Tables.Select((table, i) => new TreeViewItem
        {
            Header = (table.Title ?? "Table " + (i + 1)) + $" ({table.Rows.Count} rows)",
            ItemsSource = table.Rows.Select(row => string.Join(" | ", row.Select(cell => cell.Value ?? "null"))).ToList(),
        }).ToList();
    }

    private bool TryFileShortcut(KeyEventArgs e)
    {
        // Only exactly Ctrl+Shift+S; it always goes through Save As, whether or not the tab has a
        // file.
        if (e.Key != Key.S || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift) || Current is not { } tab) return false;
        Save(tab, true);
        return e.Handled = true;
    }

    private bool TryRunShortcut(KeyEventArgs e)
    {
        // F5 runs and Shift+F5 stops; any other key maps to no command.
        var command = (e.Key, Keyboard.Modifiers) switch
        {
            (Key.F5, ModifierKeys.None) => RunCommand,
            (Key.F5, ModifierKeys.Shift) => StopCommand,
            _ => null,
        };
        // F9 is tested first and toggles a breakpoint on the caret's line. Without a tab F9 finds
        // no command and is left unhandled, as is F5 when its command can't execute now.
        if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.None && Current is { } tab)
            tab.Breakpoints.Toggle(tab.Editor.Document.GetLineByOffset(tab.Editor.CaretOffset).LineNumber);
        else if (command != null && command.CanExecute(null, this))
            command.Execute(null, this);
        else
            return false;
        return e.Handled = true;
    }

    /// <summary>Ctrl+1 … Ctrl+5 show the results, the SQL, the result tree, the problems or the debugger.</summary>
    private bool TryViewShortcut(KeyEventArgs e)
    {
        // Key.D1 to Key.D5 are consecutive enum values, so e.Key - Key.D1 gives 0 to 4: Ctrl+3
        // picks index 2, TreeToggle. Any other modifier combination is ignored.
        if (Keyboard.Modifiers != ModifierKeys.Control || e.Key < Key.D1 || e.Key > Key.D5) return false;
        new[] { HtmlToggle, SqlToggle, TreeToggle, ListToggle, DebugToggle }[e.Key - Key.D1].IsChecked = true;
        return e.Handled = true;
    }

    private void New_Executed(object sender, ExecutedRoutedEventArgs e) => AddTab("", ScriptKind.CSharpStatements, null, false);

    private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (Current is { } tab) CloseTab(tab);
    }

    private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = QueryFileFilter, InitialDirectory = QueriesFolder };
        if (dialog.ShowDialog(this) == true) OpenFile(dialog.FileName);
    }

    private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Save As always shows the dialog; plain Save shows it only for a tab without a file.
        if (Current is { } tab) Save(tab, e.Command == ApplicationCommands.SaveAs);
    }

    /// <summary>Saved queries are C# or SQL text with a first line that QueryDocument reads.</summary>
    private const string QueryFileExtension = ".cs";
    /// <summary>
    /// Gives the dialog filter "QPad queries (*.cs)|*.cs"; FolderNode lists files by the same
    /// extension.
    /// </summary>
    private const string QueryFileFilter = "QPad queries (*" + QueryFileExtension + ")|*" + QueryFileExtension;

    private void OpenFile(string path)
    {
        // A file that is already open is brought to the front instead of getting a second tab.
        if (TabFor(path) is { } open)
        {
            EditorTabs.SelectedItem = open.Item;
            return;
        }
        try
        {
            // Only I/O, access and JSON errors are caught and shown; any other exception
            // propagates to the caller.
            var document = QueryDocument.Parse(File.ReadAllText(path));
            AddTab(document.Code, document.Kind, path, false, document.Packages, document.Assemblies, document.ConnectionId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            MessageBox.Show(this, $"Could not open '{path}':\n{ex.Message}", "QPad", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Writes the tab to its file, asking for one when it has none or for Save As.</summary>
    private bool Save(QueryTab tab, bool saveAs)
    {
        var path = tab.FilePath;
        if (path == null || saveAs)
        {
            // The dialog proposes the tab's base title as the file name.
            var dialog = new SaveFileDialog { Filter = QueryFileFilter, InitialDirectory = QueriesFolder, FileName = tab.BaseTitle };
            // Cancelling writes nothing and reports false.
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            // The code is written together with its kind, packages, assemblies and connection id.
            File.WriteAllText(path, new QueryDocument(tab.Editor.Text, tab.Kind, tab.Packages, tab.Assemblies, tab.ConnectionId).ToFileText());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Could not save '{path}':\n{ex.Message}", "QPad", MessageBoxButton.OK, MessageBoxImage.Error);
            // On failure the tab keeps its old path and stays dirty.
            return false;
        }
        // Path and clean state change only after the write succeeded.
        tab.FilePath = path;
        tab.Dirty = false;
        Refresh(tab);
        return true;
    }

    private void License_Click(object sender, RoutedEventArgs e) => ShowLicenseDialog();

    private void FeatureRequest_Click(object sender, RoutedEventArgs e) => ShowFeatureRequest();

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e) => CheckForUpdates();

    private void FormatDocument_Click(object sender, RoutedEventArgs e)
    {
        // Started without awaiting, so the menu click returns at once.
        if (Current is { } tab) _ = FormatDocumentAsync(tab);
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Returns a copy of the settings with the skipped version set; the record passed in is left
    /// unchanged.
    /// </summary>
    private static UserSettings SkipUpdate(UserSettings settings, AvailableUpdate update) => settings with { SkippedUpdateVersion = update.Version };
}
