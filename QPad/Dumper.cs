using System.Collections;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using QPad.Export;

namespace QPad;

/// <summary>
/// Shows a script's values: a sequence of rows goes to TableOutput as a table (ExportTable's JSON), anything else
/// to Output as HTML. The runner sets both outputs.
/// </summary>
public static class Dumper
{
    internal const string NullHtml = "<i class=\"null\">null</i>";

    /// <summary>Takes the title (or null) and the HTML of a dumped value.</summary>
    public static Action<string?, string>? Output { get; set; }

    /// <summary>Takes a table as JSON.</summary>
    public static Action<string>? TableOutput { get; set; }

    /// <summary>Shows the value and returns it, so a dump can stand inside an expression.</summary>
    public static T Dump<T>(this T value, string? title = null)
    {
        if (value is IEnumerable rows and not string)
            Table(TableOf(title, rows.Cast<object?>().ToList()));
        else
            Output?.Invoke(title, Html(value));
        return value;
    }

    internal static void Table(ExportTable table) => TableOutput?.Invoke(table.ToJson());

    internal static ExportCell Cell(object? value) =>
        value is null or DBNull ? ExportCell.Empty : new ExportCell(value.GetType().Name, Text(value));

    static ExportTable TableOf(string? title, List<object?> rows)
    {
        // The columns are the properties of the first row's type, empty in rows of other types; rows of plain values get one column.
        var first = rows.FirstOrDefault(row => row is not null);
        if (first is null || IsScalar(first))
            return new ExportTable(title, ["Value"], rows.Select(row => (IReadOnlyList<ExportCell>)[Cell(row)]).ToList());
        var properties = Properties(first);
        return new ExportTable(title, properties.Select(p => p.Name).ToList(),
            rows.Select(row => (IReadOnlyList<ExportCell>)properties.Select(p => Cell(p.DeclaringType!.IsInstanceOfType(row) ? p.GetValue(row) : null)).ToList()).ToList());
    }

    static string Html(object? value)
    {
        if (value is null) return NullHtml;
        if (IsScalar(value)) return "<pre>" + WebUtility.HtmlEncode(Text(value)) + "</pre>";
        var html = new StringBuilder("<table>");
        foreach (var property in Properties(value))
            html.Append("<tr><th>").Append(WebUtility.HtmlEncode(property.Name)).Append("</th><td>")
                .Append(property.GetValue(value) is { } cell ? WebUtility.HtmlEncode(Text(cell)) : NullHtml).Append("</td></tr>");
        return html.Append("</table>").ToString();
    }

    static PropertyInfo[] Properties(object value) =>
        value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0).ToArray();

    static bool IsScalar(object value) => value is string or bool or char or IFormattable;

    static string Text(object value) => value switch
    {
        DateTime time => time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };
}
