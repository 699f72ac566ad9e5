/*
 * Fills the left panel's two trees and keeps them in step with the disk and the settings. The
 * queries tree is rebuilt from the folder on each refresh, and expanded folders are carried over
 * by path. A FileSystemWatcher reports created, deleted and renamed entries, and a restartable
 * timer batches reloads. Renaming and moving act on the file system first, then update any tab
 * that had the file open. The connections tree is rebuilt from the saved settings after each edit
 * or removal, and a connection's schema is loaded when its node is expanded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QPad.App.SchemaTree;
using QPad.Data;
using QPad.Schema;

namespace QPad.App;

// The left panel: the saved connections with their schema, and the queries folder with the samples.
public partial class MainWindow
{
    /// <summary>
    /// Top-level nodes only: the queries folder, when it exists, and Samples.
    /// </summary>
    private IEnumerable<TreeNode> QueryRoots => QueryTree.Items.OfType<TreeNode>();

    private static IEnumerable<TreeNode> Descendants(IEnumerable<TreeNode> nodes) =>
        nodes.SelectMany(node => Descendants(node.Children).Prepend(node));

    /// <summary>
    /// Only file and folder nodes have a path; other nodes give null.
    /// </summary>
    private static string? PathOf(TreeNode node) => node switch
    {
        QueryFileNode file => file.Path,
        QueryFolderNode folder => folder.Path,
        _ => null,
    };

    private static TreeNode? NodeFromElement(DependencyObject? element)
    {
        // Climbs from the clicked element to the nearest enclosing TreeNode; content elements such
        // as a Run are not Visuals and have only a logical parent. Null when no node encloses it.
        while (element != null && element is not TreeNode)
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as TreeNode;
    }

    private static bool IsInside(string path, string dir) =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Watches the queries folder (it may have changed) and shows it afresh.</summary>
    private void ResetQueryTree()
    {
        // The old watcher is disposed so a previous folder stops raising events.
        queriesWatcher?.Dispose();
        // FileSystemWatcher needs an existing folder, so it is created first.
        Directory.CreateDirectory(QueriesFolder);
        queriesWatcher = new FileSystemWatcher(QueriesFolder) { IncludeSubdirectories = true };
        // Only creates, deletes and renames are watched; edits to a file's content leave the tree
        // as it is.
        queriesWatcher.Created += QueriesWatcher_Changed;
        queriesWatcher.Deleted += QueriesWatcher_Changed;
        queriesWatcher.Renamed += QueriesWatcher_Renamed;
        queriesWatcher.EnableRaisingEvents = true;
        RefreshQueryTree();
    }

    private void ScheduleQueriesReload()
    {
        // Restarting the 300 ms timer turns a burst of calls into one reload after the last of
        // them.
        queriesReloadTimer.Stop();
        queriesReloadTimer.Start();
    }

    /// <summary>Rebuilds the queries tree from the folder; expanded folders stay expanded.</summary>
    private void RefreshQueryTree()
    {
        // Remembered by path, or by text for nodes without one such as Samples, because the
        // rebuild creates new nodes.
        var expanded = Descendants(QueryRoots).Where(node => node.IsExpanded).Select(node => PathOf(node) ?? node.Text).ToHashSet();
        QueryTree.Items.Clear();
        if (Directory.Exists(QueriesFolder))
            QueryTree.Items.Add(FolderNode(QueriesFolder, true, expanded));
        var samples = new TreeNode("Samples") { IsExpanded = expanded.Contains("Samples") };
        foreach (var sample in QuerySample.All)
            samples.Items.Add(new SampleNode(sample));
        QueryTree.Items.Add(samples);
    }

    private static QueryFolderNode FolderNode(string path, bool isRoot, HashSet<string> expanded)
    {
        var node = new QueryFolderNode(path, isRoot) { IsExpanded = isRoot || expanded.Contains(path) };
        // Subfolders come before files, each sorted ignoring case; only files with the query
        // extension are listed.
        foreach (var folder in Directory.GetDirectories(path).Order(StringComparer.OrdinalIgnoreCase))
            node.Items.Add(FolderNode(folder, false, expanded));
        foreach (var file in Directory.GetFiles(path, "*" + QueryFileExtension).Order(StringComparer.OrdinalIgnoreCase))
            node.Items.Add(new QueryFileNode(file));
        return node;
    }

    private void RevealQueryFile(string path, bool rename, bool select)
    {
        RefreshQueryTree();
        // The tree is rebuilt first so a just-created or moved entry is present; a path that isn't
        // found leaves the rebuilt tree and does nothing more.
        var node = Descendants(QueryRoots).FirstOrDefault(n => string.Equals(PathOf(n), path, StringComparison.OrdinalIgnoreCase));
        if (node == null) return;
        // Every ancestor is expanded so the node can be seen.
        for (var parent = node.Parent as TreeNode; parent != null; parent = parent.Parent as TreeNode)
            parent.IsExpanded = true;
        if (select)
        {
            node.IsSelected = true;
            node.BringIntoView();
        }
        if (rename) BeginRename(node);
    }

    /// <summary>Moves a query file; a tab that has it open follows it. Null when it could not be moved.</summary>
    private string? RelocateQueryFile(Func<string> target, string file)
    {
        // The target is evaluated once, before the move.
        var path = target();
        try
        {
            // File.Move does not overwrite, so an existing file at the target fails here and is
            // reported.
            File.Move(file, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Could not move '{Path.GetFileName(file)}':\n{ex.Message}", "QPad", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        // Looked up by the old path, which the tab still holds.
        if (TabFor(file) is { } tab)
        {
            tab.FilePath = path;
            Refresh(tab);
        }
        return path;
    }

    private void BeginRename(TreeNode node) => node.BeginEdit(name =>
    {
        var path = PathOf(node)!;
        // The new name stays in the same folder, and a file gets the query extension back, so
        // typing report gives report.cs.
        var target = Path.Combine(Path.GetDirectoryName(path)!, name + (node is QueryFileNode ? QueryFileExtension : ""));
        if (node is QueryFileNode)
        {
            if (RelocateQueryFile(() => target, path) is { } moved) RevealQueryFile(moved, false, true);
            return;
        }
        try
        {
            Directory.Move(path, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Could not rename '{node.Text}':\n{ex.Message}", "QPad", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Tabs whose files lie anywhere below the renamed folder keep their relative path under
        // the new one: C:\Q\Old\a\b.cs becomes C:\Q\New\a\b.cs.
        foreach (var tab in AllTabs.Where(t => t.FilePath != null && IsInside(t.FilePath, path)))
        {
            tab.FilePath = Path.Combine(target, Path.GetRelativePath(path, tab.FilePath!));
            Refresh(tab);
        }
        RevealQueryFile(target, false, true);
    });

    private void CreateFolder(QueryFolderNode folder)
    {
        var path = Path.Combine(folder.Path, "New folder");
        // Tries New folder, then New folder (2), (3) and so on until a name is free.
        for (var i = 2; Directory.Exists(path); i++)
            path = Path.Combine(folder.Path, $"New folder ({i})");
        Directory.CreateDirectory(path);
        // The new folder opens straight into rename.
        RevealQueryFile(path, true, true);
    }

    private void QueryTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Acts only when the double click lands inside the selected node itself; clicks on empty
        // space or on another node are left alone.
        if (QueryTree.SelectedItem is { } item && NodeFromElement(e.OriginalSource as DependencyObject) == item)
            e.Handled = OpenNode(item);
    }

    private void QueryTree_KeyDown(object sender, KeyEventArgs e)
    {
        // While a node's label is being edited, keys belong to the edit box.
        if (FindEditingNode(QueryRoots) != null) return;
        switch (e.Key, QueryTree.SelectedItem)
        {
            case (Key.Enter, { } item):
                e.Handled = OpenNode(item);
                break;
            // The root folder can't be renamed; files and other folders can.
            case (Key.F2, QueryFileNode or QueryFolderNode { IsRoot: false }):
                BeginRename((TreeNode)QueryTree.SelectedItem);
                e.Handled = true;
                break;
            case (Key.Delete, QueryFileNode file):
                DeleteQueryFile(file.Path);
                e.Handled = true;
                break;
        }
    }

    private void LoadConnections()
    {
        ConnectionTree.Items.Clear();
        foreach (var connection in Settings.Current.Connections)
        {
            var node = new ConnectionNode(connection);
            // Expanded bubbles up from child nodes; the source check loads the schema only when
            // this connection node itself opens.
            node.Expanded += (_, e) =>
            {
                if (e.OriginalSource == node) _ = LoadSchemaAsync(node, false);
            };
            ConnectionTree.Items.Add(node);
        }
    }

    private void ConnectionTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var menu = ConnectionTree.ContextMenu;
        menu.Items.Clear();
        // The right-clicked node is selected first, so the items below act on it.
        if (NodeFromElement(e.OriginalSource as DependencyObject) is { } clicked) clicked.IsSelected = true;
        if (ConnectionTree.SelectedItem is ConnectionNode node)
        {
            // Its last argument is whether a tab is open.
            AddMenuItem(menu, "Use in active tab", () => UseConnectionInCurrentTab(node), Current != null);
            AddMenuItem(menu, "Refresh schema", () => RefreshConnectionNode(node));
            AddMenuItem(menu, "Edit…", () => EditConnectionNode(node));
            AddMenuItem(menu, "Remove…", () => RemoveConnectionNode(node));
            menu.Items.Add(new Separator());
        }
        if (Current is { ConnectionId: not null } tab)
            AddMenuItem(menu, "No connection in active tab", () => SetDocumentConnection(tab, null));
        // A new connection starts from a fresh id, the name "New connection", SQL Server and
        // localhost.
        AddMenuItem(menu, "Add connection…", () => EditConnection(new ConnectionSettings(Guid.NewGuid(), "New connection", DatabaseProvider.SqlServer, "localhost", "")));
    }

    /// <summary>
    /// Null when there is no tab or the tab has no connection id.
    /// </summary>
    private ConnectionSettings? ResolveConnection(QueryTab? tab) => tab?.ConnectionId is { } id ? Settings.GetConnection(id) : null;

    private ConnectionNode? FindConnectionNode(Guid id) => ConnectionTree.Items.OfType<ConnectionNode>().FirstOrDefault(node => IsConnectionNode(node, id));

    private void ApplySchemaSnapshot(SchemaSnapshot snapshot) => FindConnectionNode(snapshot.ConnectionId)?.SetSnapshot(snapshot);

    private void SelectConnection(ConnectionSettings connection)
    {
        if (FindConnectionNode(connection.Id) is { } node) node.IsSelected = true;
    }

    /// <summary>Shows the current tab's connection in the toolbar.</summary>
    private void UpdateConnection()
    {
        var connection = ResolveConnection(Current);
        ConnectionText.Text = connection?.Name ?? "No connection";
        ConnectionText.Foreground = connection == null ? DisconnectedBrush : ConnectedBrush;
    }

    private void SetDocumentConnection(QueryTab tab, Guid? id)
    {
        tab.ConnectionId = id;
        // The connection id is saved with the query, so the tab becomes dirty.
        tab.Dirty = true;
        Refresh(tab);
        UpdateConnection();
        // Prepared in the background only when the id resolves to a saved connection.
        if (ResolveConnection(tab) is { } connection) _ = PrepareScriptContextAsync(connection);
    }

    private void RefreshCurrentContext()
    {
        if (Current is { } tab) _ = AnalyzeAsync(tab);
    }

    private void EditConnection(ConnectionSettings settings)
    {
        var dialog = new ConnectionDialog(settings, schemaReaders) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var edited = dialog.Settings;
        Settings.Update(s => s with
        {
            Connections = s.Connections.Any(c => c.Id == edited.Id) ? [.. s.Connections.Select(c => c.Id == edited.Id ? edited : c)] : [.. s.Connections, edited],
        });
        // The rebuild creates new nodes, so the edited one is looked up again before its schema is
        // reloaded.
        LoadConnections();
        if (FindConnectionNode(edited.Id) is { } node) _ = LoadSchemaAsync(node, true);
        UpdateConnection();
    }

    private void RemoveConnection(ConnectionSettings settings)
    {
        if (MessageBox.Show(this, $"Remove the connection '{settings.Name}'?", "QPad", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        Settings.Update(s => s with { Connections = [.. s.Connections.Where(c => c.Id != settings.Id)] });
        // Each tab that used the removed connection loses it and becomes dirty.
        foreach (var tab in AllTabs.Where(t => UsesConnection(t, settings)))
            SetDocumentConnection(tab, null);
        LoadConnections();
    }
}
