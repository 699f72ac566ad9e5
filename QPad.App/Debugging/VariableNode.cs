using System.IO;
using System.Windows;
using System.Windows.Controls;
using QPad.Debugging;

namespace QPad.App.Debugging;

/// <summary>A local variable in the debug pane: "name = value (type)"; its members are fetched when it is first expanded.</summary>
public sealed class VariableNode : TreeViewItem
{
    readonly DebugVariable variable;
    readonly Func<int, Task<IReadOnlyList<DebugVariable>>> children;
    bool loaded;

    public VariableNode(DebugVariable variable, Func<int, Task<IReadOnlyList<DebugVariable>>> children)
    {
        this.variable = variable;
        this.children = children;
        Header = variable.Name + " = " + variable.Value + (string.IsNullOrEmpty(variable.Type) ? "" : "  (" + variable.Type + ")");
        // A variable with a reference has members; the placeholder gives it an expander until they are loaded.
        if (variable.Reference > 0) Items.Add("…");
        Expanded += OnExpanded;
    }

    async void OnExpanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles up from the members' own nodes.
        if (e.OriginalSource != this || loaded) return;
        loaded = true;
        try
        {
            var members = await children(variable.Reference);
            Items.Clear();
            foreach (var member in members) Items.Add(new VariableNode(member, children));
        }
        catch (Exception ex) when (ex is DapException or IOException or InvalidOperationException)
        {
            Items.Clear();
            Items.Add(ex.Message);
        }
    }
}
