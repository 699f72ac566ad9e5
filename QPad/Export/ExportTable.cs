/*
 * Holds a table of columns and rows of ExportCell and turns it into JSON, tab-separated text, CSV
 * or an xlsx workbook. Text and CSV both go through Join, which writes a header line from Columns
 * and then one line per row from each cell's Text, with a separator and escape chosen by the
 * format. The workbook instead uses each cell's Value and Type, so typed cells keep their type in
 * the sheet.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

namespace QPad.Export;

/// <summary>A table the runner sent (its "table" message) that the result page shows and exports.</summary>
public sealed record ExportTable(string? Title, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<ExportCell>> Rows)
{
    /// <summary>
    /// Web defaults give camelCase names when writing and case-insensitive property matching when
    /// reading, so FromJson and ToJson agree on the same shape.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Every type named here is written to the sheet as a double.
    /// </summary>
    static readonly HashSet<string> Numbers =
        ["Byte", "SByte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Single", "Double", "Decimal"];

    /// <summary>The table in a "table" message.</summary>
    public static ExportTable? FromJson(string json) => JsonSerializer.Deserialize<ExportTable>(json, Json);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Tab-separated lines with a header, as spreadsheets and mail paste them.</summary>
    public string ToText() => Join('\t', cell => cell.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));

    /// <summary>
    /// A cell is quoted only when it holds a comma, quote, CR or LF, and inner quotes are doubled;
    /// for example a"b,c becomes "a""b,c".
    /// </summary>
    public string ToCsv() => Join(',', cell => cell.IndexOfAny([',', '"', '\r', '\n']) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\"");

    /// <summary>Writes a workbook with one sheet; numbers, booleans and dates stay typed.</summary>
    public void SaveXlsx(string path)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Table");
        for (int c = 0; c < Columns.Count; c++)
            sheet.Cell(1, c + 1).Value = Columns[c];
        sheet.Row(1).Style.Font.Bold = true;
        // Data starts at sheet row 2 because row 1 is the header; a row shorter than Columns
        // leaves its trailing cells empty.
        for (int r = 0; r < Rows.Count; r++)
            for (int c = 0; c < Rows[r].Count; c++)
                sheet.Cell(r + 2, c + 1).Value = CellValue(Rows[r][c]);
        book.SaveAs(path);
    }

    /// <summary>
    /// Type is matched case-sensitively against the runtime type names. Parsing uses the invariant
    /// culture, so "1.5" reads the same on any locale. A value that does not parse throws and stops
    /// SaveXlsx before anything is saved. A null Value gives a blank cell, and an unknown type
    /// stays text.
    /// </summary>
    static XLCellValue CellValue(ExportCell cell) => cell switch
    {
        { Value: null } => Blank.Value,
        { Type: { } type } when Numbers.Contains(type) => double.Parse(cell.Value, CultureInfo.InvariantCulture),
        { Type: "Boolean" } => bool.Parse(cell.Value),
        { Type: "DateTime" } => DateTime.Parse(cell.Value, CultureInfo.InvariantCulture),
        _ => cell.Value,
    };

    string Join(char separator, Func<string, string> escape)
    {
        var text = new StringBuilder();
        // The header goes through the same escape as the cells, and every line, the last included,
        // ends with CRLF.
        text.AppendJoin(separator, Columns.Select(escape)).Append("\r\n");
        foreach (var row in Rows)
            text.AppendJoin(separator, row.Select(cell => escape(cell.Text))).Append("\r\n");
        return text.ToString();
    }
}
