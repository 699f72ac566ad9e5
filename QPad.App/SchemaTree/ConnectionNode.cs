using QPad.Data;
using QPad.Schema;

namespace QPad.App.SchemaTree;

/// <summary>A saved connection; once its schema is loaded it shows the tables and views with their columns and relations.</summary>
public sealed class ConnectionNode : TreeNode
{
    public ConnectionNode(ConnectionSettings settings) : base(settings.Name)
    {
        Settings = settings;
        // The placeholder gives the node an expander until the schema is shown.
        Items.Add(new TreeNode("…"));
    }

    public ConnectionSettings Settings { get; }

    public Guid Id => Settings.Id;

    public void SetState(SchemaLoadState state, string? error)
    {
        Text = Settings.Name + (state == SchemaLoadState.Loading ? " (loading…)" : error != null ? " (failed)" : "");
        ToolTip = error;
    }

    public void SetSnapshot(SchemaSnapshot snapshot)
    {
        Items.Clear();
        foreach (var table in snapshot.Objects)
        {
            var node = new TreeNode(table.ContextPropertyName + (table.Kind == DbObjectKind.View ? " (view)" : ""))
            {
                ToolTip = table.Schema.Length == 0 ? table.Name : table.Schema + "." + table.Name,
            };
            foreach (var column in table.Columns)
                node.Items.Add(new TreeNode(column.PropertyName + " : " + column.ClrType + (column.IsPrimaryKey ? "  (key)" : ""))
                {
                    ToolTip = column.SqlType + (column.IsNullable ? " null" : " not null"),
                });
            foreach (var relation in table.Relations)
                node.Items.Add(new TreeNode("→ " + relation.Property) { ToolTip = relation.TargetTable });
            Items.Add(node);
        }
    }
}
