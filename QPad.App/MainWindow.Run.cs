/*
 * Runs a query tab's script and gathers what the run needs. It also looks up quick-fix package
 * suggestions and refreshes the license. RunTabAsync stops at the license check, then restores
 * packages through a cached resolver, loads the connection's database and may start a debugger. It
 * then calls the runner and turns the result into a status. A tab's Cts marks that tab as running:
 * it is set before the first await and cleared in the finally block. The run timer keeps going
 * while any tab still has one. ShowQuickFixesAsync uses a version counter so that only the latest
 * request may open the bulb menu.
 */
using System.Collections.Immutable;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Search;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QPad.Context;
using QPad.Data;
using QPad.Debugging;
using QPad.EfCore;

namespace QPad.App;

public partial class MainWindow : Window
{
    private async Task<IReadOnlyList<PackageSuggestion>> FindPackageSuggestionsAsync(QueryTab tab, QuickFixSet fixes)
    {
        // With no search needed, the known packages come back at once and the status text is left
        // alone.
        if (!PackageFinder.NeedsSearch(fixes.MissingNames)) return fixes.KnownPackages;
        StatusText.Text = "Searching NuGet for a package…";
        using CancellationTokenSource cts = new(PackageSearchTimeout);
        try
        {
            return await PackageFinder.FindAsync(search, Settings.NuGetSources, fixes.MissingNames,
                tab.Packages, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // On timeout the search message stays in StatusText; ShowQuickFixesAsync puts the tab
            // status back only if its request is still current.
            return fixes.KnownPackages;
        }
    }

    private async Task PrepareScriptContextAsync(ConnectionSettings connection)
    {
        try
        {
            if (connection.EfCore != null)
            {
                // GetEfContext is synchronous, so it runs on the thread pool to keep the UI thread
                // free.
                await Task.Run(() => GetEfContext(connection));
            }
            else
            {
                await contexts.GetAsync(connection.Id);
            }
            // RefreshCurrentContext runs only when loading succeeds; a failure is logged at information
            // level and the run itself reports any later problem.
            RefreshCurrentContext();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogInformation("Script context for {ConnectionId} not available: {Message}", connection.Id, ex.Message);
        }
    }

    private async Task RefreshLicenseAsync()
    {
        try
        {
            await license.RefreshIfDueAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogWarning(ex, "The license could not be refreshed");
        }
        // Runs even when the refresh throws, so the UI still shows whatever license state is held.
        UpdateLicenseState();
    }

    private async Task<IReadOnlyList<string>> ResolvePackagesAsync(ImmutableArray<PackageRef> packages, CancellationToken ct)
    {
        // An empty package list returns early and is never cached.
        if (packages.Length == 0) return Array.Empty<string>();
        // The key depends on order, so the same packages in a different order resolve again under
        // a new key.
        string key = string.Join("|", packages.Select(p => p.ToString()));
        if (_packageCache.TryGetValue(key, out IReadOnlyList<string>? cached)) return cached;
        IReadOnlyList<string> resolved = await resolver.ResolveAsync(packages, ct);
        // Only a finished resolve is stored; a cancelled or failed one throws before this and
        // leaves no entry.
        _packageCache[key] = resolved;
        return resolved;
    }

    private async Task RunTabAsync(QueryTab tab)
    {
        // A non-null Cts means this tab is already running, so a second request is ignored.
        if (tab.Cts != null) return;
        if (!license.HasPremium)
        {
            string? blocked;
            if (tab.Kind != ScriptKind.Sql)
            {
                ConnectionSettings? connection = ResolveConnection(tab);
                // Without premium, C# tabs are blocked only when their connection uses an EF Core
                // context; SQL tabs are always blocked.
                blocked = connection?.EfCore != null
                    ? "Queries through your own EF Core DbContext are a Pro feature: Pro, Educational or the Free trial. Click the license link at the top right."
                    : null;
            }
            else
            {
                blocked = "SQL mode is a Pro feature: Pro, Educational or the Free trial. Click the license link at the top right.";
            }
            if (blocked != null)
            {
                tab.ErrorBox.Show([new RunError(RunErrorKind.Runtime, blocked, null, null, null, null, null)]);
                SetStatus(tab, blocked);
                // Returning here happens before Cts is set, so the finally block has nothing to
                // clean up.
                return;
            }
        }

        CancellationTokenSource cts;
        // Set before any await so the re-entry check above holds for the whole run.
        tab.Cts = cts = new CancellationTokenSource();
        string code;
        tab.RunCode = code = GetRunCode(tab);
        tab.Output.Clear();
        tab.Sql.Clear();
        tab.ErrorBox.Clear();
        SetStatus(tab, "Running…");
        RefreshToolbar(false);
        _runTimer.Start();
        CommandManager.InvalidateRequerySuggested();
        try
        {
            try
            {
                // Assembly paths whose files no longer exist are skipped without a message.
                List<string> assemblies = tab.Assemblies.Where(File.Exists).ToList();
                if (tab.Packages.Length > 0)
                {
                    SetStatus(tab, "Restoring packages…");
                    assemblies.AddRange(await ResolvePackagesAsync(tab.Packages, cts.Token));
                }

                ScriptDatabase? database = null;
                if (tab.ConnectionId.HasValue)
                {
                    // This throw reaches the general catch below and ends as an "Error" status.
                    ConnectionSettings connection = ResolveConnection(tab)
                        ?? throw new InvalidOperationException("The connection this query uses no longer exists.");
                    SetStatus(tab, "Preparing the data context of " + connection.Name + "…");
                    database = await LoadDatabaseAsync(connection, cts.Token);
                }

                // StartDebugSession may return null, and any note it gives is added to the final
                // status.
                tab.Debug = StartDebugSession(tab, out string? debugNote);
                SetStatus(tab, tab.Debug == null ? "Running…" : "Running with the debugger…");
                RunResult result = await _runner.RunAsync(code, tab.Kind, message => HandleMessage(tab, message),
                    cts.Token, assemblies, database, tab.Debug);
                if (!result.Compile.Success)
                {
                    tab.ErrorBox.Show(RunError.FromDiagnostics(result.Compile.Diagnostics));
                    SetStatus(tab, "Compilation failed");
                }
                else
                {
                    // Cancellation wins over completion. An elapsed time of 1.236 s becomes
                    // "Completed in 1.24s".
                    string outcome = cts.IsCancellationRequested
                        ? "Cancelled"
                        : result.Completed
                            ? $"Completed in {result.Elapsed.TotalSeconds:0.00}s"
                            : $"Failed after {result.Elapsed.TotalSeconds:0.00}s";
                    SetStatus(tab, outcome + (debugNote == null ? "" : " (" + debugNote + ")"));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown while restoring packages, loading the database or running
                // ends here.
                SetStatus(tab, "Cancelled");
            }
            catch (Exception ex)
            {
                Fail(tab, new RunError(RunErrorKind.Runtime, ex.Message, null, null, null, null, null),
                    ex.GetType().FullName, ex.ToString());
                SetStatus(tab, "Error");
            }
        }
        finally
        {
            DebugSession? debug = tab.Debug;
            if (debug != null)
            {
                // Cleared before the await so nothing sees a session that is being disposed.
                tab.Debug = null;
                EndDebugView(tab);
                await debug.DisposeAsync();
            }
            cts.Dispose();
            // Clearing Cts lets the tab run again and lets the timer check below see it as idle.
            tab.Cts = null;
            RefreshToolbar(false);
            if (!AllTabs.Any(t => t.Cts != null))
            {
                _runTimer.Stop();
            }
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task ShowQuickFixesAsync(QueryTab tab)
    {
        // An open menu blocks a new request.
        if (_quickFixMenu != null && _quickFixMenu.IsOpen) return;
        QuickFixSet? fixes = tab.BulbFixes;
        // Fixes computed for older editor text, or with no bulb on screen, are not shown.
        if (fixes == null || tab.Editor.Text != fixes.Code || !tab.FixMargin.BulbRect.HasValue) return;
        int version = ++_quickFixVersion;
        try
        {
            IReadOnlyList<PackageSuggestion> packages = await FindPackageSuggestionsAsync(tab, fixes);
            // A newer request, a tab switch or an edit during the search makes this result stale,
            // so it is dropped.
            if (version != _quickFixVersion || tab != Current || tab.Editor.Text != fixes.Code) return;
            Rect? bulb = tab.FixMargin.BulbRect;
            if (!bulb.HasValue) return;
            // Puts back the tab's own status after the search message.
            StatusText.Text = tab.Status;
            if (fixes.Fixes.Count == 0 && packages.Count == 0)
            {
                StatusText.Text = "No quick fixes for this line.";
                InvalidateFixes(tab);
                return;
            }
            ShowBulbMenu(tab, fixes, packages, tab.FixMargin, bulb.Value.BottomLeft);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogWarning(ex, "Quick fixes failed");
            // Errors for a background tab are only logged, so another tab's status is left
            // unchanged.
            if (tab == Current)
            {
                StatusText.Text = "Quick fixes unavailable: " + ex.Message;
            }
        }
    }
}
