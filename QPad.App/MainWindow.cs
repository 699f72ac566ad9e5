using System.Collections.Immutable;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using QPad.Assistant;
using QPad.Settings;
using ScriptKind = QPad.ScriptKind;

namespace QPad.App;

public partial class MainWindow : Window
{
    // A query tab's own state: the script kind, packages and assemblies, the result log and SQL text,
    // the status line, the code last run and the assistant conversation.
    private sealed partial class QueryTab
    {
        /// <summary>
        /// A new tab starts as C# with no packages or assemblies and an empty log, and shows Ready.
        /// </summary>
        private ScriptKind kind = ScriptKind.CSharpStatements;
        private ImmutableArray<PackageRef> packages = ImmutableArray<PackageRef>.Empty;
        private ImmutableArray<string> assemblies = ImmutableArray<string>.Empty;
        private readonly ResultLog output = new ResultLog();
        private readonly StringBuilder sql = new StringBuilder();
        private string statusText = "Ready";
        private string runCode = "";
        private readonly List<AssistantTurn> assistantTurns = new List<AssistantTurn>();
        private readonly StackPanel assistantPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
    }

    // The open tab for a file, if any.
    private QueryTab? TabFor(string path) => AllTabs.FirstOrDefault(t =>
        string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));

    // Start up, then look for updates.
    private async Task StartAsync()
    {
        BeginStartup();
        // The session is restored before the update check, so that check never holds up the tabs
        // coming back.
        await CheckForUpdateAsync();
    }

    /// <summary>
    /// async void so it can be called as a fire-and-forget handler; an exception from
    /// CheckForUpdateAsync surfaces on the dispatcher rather than to a caller.
    /// </summary>
    private async void CheckForUpdates()
    {
        await CheckForUpdateAsync();
    }

    // The result view: WebView2 with its own data folder, a page that renders the results it is sent
    // and puts export buttons above each table; a click posts the table and format back to the app.
    private async void InitializeResultView()
    {
        // CreationProperties only take effect before the core is created, so this has to come
        // before EnsureCoreWebView2Async; the separate data folder keeps the view's browser
        // profile under the app's own paths.
        ResultsView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = AppPaths.Default.WebView2Directory };
        await ResultsView.EnsureCoreWebView2Async();
        // Handlers are attached only after the core exists, since CoreWebView2 is null until
        // EnsureCoreWebView2Async completes.
        ResultsView.CoreWebView2.WebMessageReceived += ResultView_WebMessageReceived;
        ResultsView.CoreWebView2.NavigationCompleted += ResultView_NavigationCompleted;
        ApplyResultsTheme();
        // The page is inline so it needs no files. A message with reset clears the body before any
        // html in the same message is appended, so one message can replace the view. Export bars
        // are added only to tables carrying data-table, and each table is marked data-bar so later
        // appends don't add a second bar.
        ResultsView.NavigateToString("<!doctype html><meta charset=\"utf-8\"><style>:root{color-scheme:light dark;--fg:#1e1e1e;--bg:#fff;--bd:#c8c8c8;--hd:#e8eef7;--mut:#888;--err:#b00020;--warn:#8a6d00;--null:#999;--title:#333}\r\n@media (prefers-color-scheme:dark){:root{--fg:#d4d4d4;--bg:#1e1e1e;--bd:#454545;--hd:#2d3340;--mut:#858585;--err:#f48771;--warn:#e2c08d;--null:#888;--title:#ccc}}\r\nbody{font:13px 'Segoe UI',sans-serif;margin:8px;color:var(--fg);background:var(--bg)}\r\ntable{border-collapse:collapse;margin:2px 0}\r\nth,td{border:1px solid var(--bd);padding:2px 8px;text-align:left;vertical-align:top}\r\ntr.h th,th{background:var(--hd);font-weight:600}\r\ntd.n{color:var(--mut);text-align:right}\r\ni.null{color:var(--null)}\r\npre{margin:0;white-space:pre-wrap}\r\npre.ex{color:var(--err)}\r\n.title{font-weight:600;margin:10px 0 2px;color:var(--title)}\r\n.out{font-family:Consolas,monospace;white-space:pre-wrap;margin:0}\r\n.note{color:var(--warn);margin:2px 0 8px;font-style:italic}\r\n.export{display:flex;gap:4px;margin:4px 0 2px}\r\n.export button{font:12px 'Segoe UI',sans-serif;padding:1px 8px;border:1px solid var(--bd);border-radius:3px;background:transparent;color:var(--mut);cursor:pointer}\r\n.export button:hover{color:var(--fg);border-color:var(--fg)}</style><body></body><script>chrome.webview.addEventListener('message', e => {\r\n  const m = e.data;\r\n  if (m.reset) { document.body.innerHTML = ''; window.scrollTo(0, 0); }\r\n  if (m.html) { document.body.insertAdjacentHTML('beforeend', m.html); addExportBars(); }\r\n});\r\n// Copy, CSV, Excel and Open in Excel above each table that has data behind it (data-table); the app exports.\r\nfunction addExportBars() {\r\n  for (const table of document.querySelectorAll('table[data-table]:not([data-bar])')) {\r\n    table.setAttribute('data-bar', '');\r\n    const bar = document.createElement('div');\r\n    bar.className = 'export';\r\n    for (const [format, label, tip] of [['copy', 'Copy', 'Copy the table, to paste into Excel, Word or a mail'],\r\n        ['csv', 'CSV…', 'Save as CSV'], ['xlsx', 'Excel…', 'Save as an Excel workbook'], ['open', 'Open in Excel', 'Open the table in Excel']]) {\r\n      const button = document.createElement('button');\r\n      button.type = 'button';\r\n      button.textContent = label;\r\n      button.title = tip;\r\n      button.dataset.format = format;\r\n      button.dataset.table = table.dataset.table;\r\n      bar.appendChild(button);\r\n    }\r\n    table.parentNode.insertBefore(bar, table);\r\n  }\r\n}\r\ndocument.addEventListener('click', e => {\r\n  const button = e.target.closest('button[data-format]');\r\n  if (button) chrome.webview.postMessage({ export: Number(button.dataset.table), format: button.dataset.format });\r\n});</script>");
        // Queued at ApplicationIdle so results produced before the view existed are shown once the
        // page and its handlers are in place, after the pending layout and input work.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<Task>(ShowPendingResultsAsync));
    }
}
