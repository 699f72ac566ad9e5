using System.Windows.Controls;
using System.Windows.Input;

namespace QPad.App.SchemaTree;

/// <summary>A node of the query or connection tree: a tree item showing one line of text.</summary>
public class TreeNode : TreeViewItem
{
    readonly TextBlock label = new();

    public TreeNode(string text)
    {
        label.Text = text;
        Header = label;
    }

    public string Text { get => label.Text; set => label.Text = value; }

    /// <summary>True while the name is being edited in place.</summary>
    public bool IsEditing { get; private set; }

    public IEnumerable<TreeNode> Children => Items.OfType<TreeNode>();

    /// <summary>Shows a box over the name: Enter or leaving the box hands a changed name to commit, Escape keeps the old one.</summary>
    public void BeginEdit(Action<string> commit)
    {
        var box = new TextBox { Text = Text, MinWidth = 80 };
        void End(bool keep)
        {
            if (!IsEditing) return;
            IsEditing = false;
            Header = label;
            var name = box.Text.Trim();
            if (keep && name.Length > 0 && name != Text) commit(name);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Escape)) return;
            e.Handled = true;
            End(e.Key == Key.Enter);
        };
        box.LostKeyboardFocus += (_, _) => End(true);
        box.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        IsEditing = true;
        Header = box;
    }
}
