using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using NuGet.Protocol.Core.Types;
using QPad.App.Debugging;
using QPad.Context;
using QPad.Data;
using QPad.Debugging;
using QPad.EfCore;
using QPad.Schema;
using QPad.Settings;

namespace QPad.App;

public partial class MainWindow : Window
{
    /// <summary>Collects the code fixes, missing names and known package suggestions at a position in a tab's script.</summary>
    private async Task<QuickFixSet> GetQuickFixesAsync(string text, int position, QueryTab tab)
    {
        ScriptKind kind = tab.Kind;
        // SQL scripts get no code fixes, so an empty set is returned without resolving references.
        if (kind == ScriptKind.Sql)
            return new QuickFixSet(text, position, Array.Empty<CodeFix>(), Array.Empty<MissingName>(), Array.Empty<PackageSuggestion>());

        var packages = tab.Packages;
        var (references, database) = await ResolveReferencesAsync(tab);
        // Analysis runs on the thread pool so the UI thread stays responsive while fixes are
        // computed.
        CodeFixResult result = await Task.Run(() => ScriptCodeFixes.AnalyzeAsync(text, position, kind, references, database));
        return new QuickFixSet(text, position, result.Fixes, result.MissingNames, PackageFinder.Known(result.MissingNames, packages));
    }

    /// <summary>Runs a debugger command on the tab's session, if any; protocol and I/O failures are only logged.</summary>
    private async Task RunDebuggerAsync(QueryTab tab, Func<DebugSession, Task> action)
    {
        if (tab.Debug is not { } session) return;
        try
        {
            await action(session);
        }
        catch (Exception ex) when (ex is DapException or IOException or InvalidOperationException)
        {
            logger.LogInformation("Debugger step failed: {Message}", ex.Message);
        }
    }

    /// <summary>The assemblies a tab's script references, plus the cached database context of its connection.</summary>
    private async Task<(List<string> References, ScriptDatabase? Database)> ResolveReferencesAsync(QueryTab tab)
    {
        // Assembly paths whose files no longer exist are skipped.
        var references = tab.Assemblies.Where(File.Exists).ToList();
        references.AddRange(await ResolvePackagesAsync(tab.Packages, CancellationToken.None));

        ScriptDatabase? database = null;
        ConnectionSettings? connection = ResolveConnection(tab);
        if (connection is not null)
        {
            if (connection.EfCore is not null)
            {
                EfScriptContext? efContext = efContexts.TryGetCached(connection.Id);
                // Quick fixes use only an EF Core context that is already cached and pass an empty
                // connection string; nothing is loaded here, and with no cached context the script
                // is analyzed with no database.
                if (efContext is not null) database = ScriptDatabase.ForEfCore("", efContext);
            }
            else if (contexts.TryGetCached(connection.Id) is { } context)
            {
                database = new ScriptDatabase(connection.BuildConnectionString(), connection.Provider, context, null);
            }
        }
        return (references, database);
    }

    /// <summary>Formats a C# tab's document; SQL is left untouched.</summary>
    private async Task FormatDocumentAsync(QueryTab tab)
    {
        string text = tab.Editor.Text;
        ScriptKind kind = tab.Kind;
        if (kind == ScriptKind.Sql)
        {
            SetStatus(tab, "Format Document is for C#; SQL is left as you wrote it.");
            return;
        }

        IReadOnlyList<CodeEdit> edits;
        try
        {
            edits = await Task.Run(() => ScriptCodeFixes.Format(text, kind));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogWarning(ex, "Formatting failed");
            SetStatus(tab, "Formatting failed: " + ex.Message);
            return;
        }

        // The formatter runs off the UI thread on a snapshot of the text; if the user typed
        // meanwhile, the edit offsets no longer match the document, so the result is dropped
        // rather than applied.
        if (edits.Count == 0 || tab.Editor.Text != text) return;
        ApplyEdits(tab, edits);
    }

    /// <summary>Loads the database a script runs against: an EF Core context or a generated context assembly.</summary>
    private async Task<ScriptDatabase> LoadDatabaseAsync(ConnectionSettings connection, CancellationToken cancellation)
    {
        if (connection.EfCore is not null)
        {
            EfScriptContext efContext = await Task.Run(() => efContexts.Load(connection), cancellation);
            return ScriptDatabase.ForEfCore(connection.BuildScriptConnectionString(), efContext);
        }

        ContextAssembly context = await contexts.GetAsync(connection.Id, cancellation);
        return new ScriptDatabase(connection.BuildConnectionString(), connection.Provider, context, null);
    }

    /// <summary>Installs a suggested NuGet package into a tab and adds its namespace import.</summary>
    private async Task InstallPackageAsync(QueryTab tab, PackageSuggestion suggestion)
    {
        SetStatus(tab, "Installing " + suggestion.PackageId + "…");
        try
        {
            string? sourceUrl = suggestion.SourceUrl;
            NuGetResolver resolver = sourceUrl is not null
                ? new NuGetResolver(Settings.NuGetSources.OrderBy(s => s.Url == sourceUrl ? 0 : 1).ToList(), null)
                : this.resolver;
            // An explicit version wins; otherwise the latest version is looked up with false
            // passed for the second argument, and a package found in no source becomes an
            // InvalidOperationException, so it is reported by the catch below like any other
            // install failure.
            string version = suggestion.Version
                ?? await resolver.GetLatestVersionAsync(suggestion.PackageId, false)
                ?? throw new InvalidOperationException(suggestion.PackageId + " was not found in the enabled NuGet sources.");
            var reference = new PackageRef(suggestion.PackageId, version);
            // The package is resolved before the tab is changed, so a failed download leaves the
            // tab's package list and saved session untouched.
            await resolver.ResolveAsync([reference]);

            // Any existing reference with the same id, compared case-insensitively, is replaced,
            // so a tab never holds two versions of one package and the new reference always ends
            // up last.
            tab.Packages = [.. tab.Packages.Where(p => !string.Equals(p.Id, suggestion.PackageId, StringComparison.OrdinalIgnoreCase)), reference];
            tab.Dirty = true;
            Refresh(tab);
            SaveSettings();

            if (suggestion.Namespace is { } ns)
            {
                CodeEdit? edit = ScriptCodeFixes.AddUsing(tab.Editor.Text, tab.Kind, ns);
                if (edit is not null) ApplyEdits(tab, [edit]);
            }

            // The package panel and the analysis follow the current tab, so they are scheduled only
            // when the installed tab is the one on screen.
            if (ReferenceEquals(tab, Current)) SchedulePackages();
            SetStatus(tab, $"Added NuGet package {suggestion.PackageId} {version}.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or FatalProtocolException)
        {
            SetStatus(tab, "Could not install " + suggestion.PackageId + ": " + ex.Message);
        }
    }

    /// <summary>Shows the locals of a debug frame, unless the tab has moved on to another frame meanwhile.</summary>
    private async Task LoadLocalsAsync(QueryTab tab, DebugFrame frame)
    {
        DebugSession? session = tab.Debug;
        if (session is null) return;
        try
        {
            IReadOnlyList<DebugVariable> locals = await session.GetLocalsAsync(frame.Id);
            // The locals request can finish after the user selected another frame; showing them
            // then would put stale variables under the new frame.
            if (tab.Frame != frame) return;
            LocalsTree.ItemsSource = locals.Select(v => CreateVariableNode(session, v)).ToList();
        }
        catch (Exception ex) when (ex is DapException or IOException or InvalidOperationException)
        {
            // On a debugger failure the locals view is cleared instead of showing values from an
            // earlier frame, unless the tab has moved on to another frame whose locals stand there.
            if (tab.Frame == frame) LocalsTree.ItemsSource = null;
        }
    }

    /// <summary>Loads (or refreshes) the schema snapshot of a connection node in the schema tree.</summary>
    private async Task LoadSchemaAsync(SchemaTree.ConnectionNode node, bool refresh)
    {
        try
        {
            SchemaSnapshot snapshot = refresh
                ? await schemas.RefreshAsync(node.Id)
                : await schemas.GetAsync(node.Id);
            node.SetSnapshot(snapshot);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogInformation("Schema for {ConnectionId} not available: {Message}", node.Id, ex.Message);
        }
    }
}
