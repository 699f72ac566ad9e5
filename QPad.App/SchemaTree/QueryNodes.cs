using System.Windows;
using System.Windows.Input;

namespace QPad.App.SchemaTree;

/// <summary>A folder of saved queries; the root is the queries folder itself.</summary>
public sealed class QueryFolderNode(string path, bool isRoot) : TreeNode(System.IO.Path.GetFileName(path.TrimEnd('\\', '/')))
{
    public string Path { get; } = path;

    public bool IsRoot { get; } = isRoot;
}

/// <summary>A saved query file; dragging it onto a folder moves it there.</summary>
public sealed class QueryFileNode(string path) : TreeNode(System.IO.Path.GetFileNameWithoutExtension(path))
{
    public string Path { get; } = path;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.LeftButton == MouseButtonState.Pressed && IsSelected && !IsEditing)
            DragDrop.DoDragDrop(this, new DataObject("QPad.QueryFile", Path), DragDropEffects.Move);
    }
}

/// <summary>One of the samples QPad ships.</summary>
public sealed class SampleNode(QuerySample sample) : TreeNode(sample.Name)
{
    public QuerySample Sample { get; } = sample;
}
