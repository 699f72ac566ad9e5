using System.Net;
using System.Text;
using QPad.Export;

namespace QPad;

/// <summary>A tab's results as HTML blocks for the result page; each table keeps its data for export.</summary>
public sealed class ResultLog
{
    readonly List<string> blocks = [];
    readonly List<ExportTable> tables = [];

    public IReadOnlyList<string> Blocks => blocks;

    /// <summary>The tables by the data-table index the page's export bar posts back.</summary>
    public IReadOnlyList<ExportTable> Tables => tables;

    public void Add(string html) => blocks.Add(html);

    public void AddTable(ExportTable table)
    {
        var html = new StringBuilder();
        if (table.Title is { } title)
            html.Append("<div class=\"title\">").Append(WebUtility.HtmlEncode(title)).Append("</div>");
        html.Append("<table data-table=\"").Append(tables.Count).Append("\"><tr class=\"h\">");
        foreach (var column in table.Columns)
            html.Append("<th>").Append(WebUtility.HtmlEncode(column)).Append("</th>");
        html.Append("</tr>");
        foreach (var row in table.Rows)
        {
            html.Append("<tr>");
            foreach (var cell in row)
                html.Append("<td>").Append(cell.Value is null ? Dumper.NullHtml : WebUtility.HtmlEncode(cell.Value)).Append("</td>");
            html.Append("</tr>");
        }
        blocks.Add(html.Append("</table>").ToString());
        tables.Add(table);
    }

    public void Clear()
    {
        blocks.Clear();
        tables.Clear();
    }
}
