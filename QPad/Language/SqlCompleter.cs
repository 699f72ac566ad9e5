/*
 * Gives SQL completions at the caret from a schema snapshot. Get walks back from the caret over
 * word characters to find the text being replaced, and uses a regex to find the tables named after
 * FROM, JOIN, INTO or UPDATE. After a dot it offers the columns of a table or alias, or the tables
 * of a schema. Elsewhere it offers keywords, schemas, tables and the columns of the tables found.
 * Names are inserted through Quote, so names that are not plain identifiers, or that are keywords,
 * get the provider's quoting.
 */
using System.Text.RegularExpressions;
using QPad.Data;
using QPad.Schema;

namespace QPad;

/// <summary>Completion for SQL from a schema: keywords, schemas, tables and the columns of the tables the script names.</summary>
public static class SqlCompleter
{
    private static readonly string[] CommonKeywords =
    [
        "SELECT", "FROM", "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON", "AND", "OR", "NOT",
        "NULL", "IS", "IN", "LIKE", "BETWEEN", "EXISTS", "AS", "DISTINCT", "GROUP", "BY", "ORDER", "HAVING", "ASC", "DESC",
        "UNION", "ALL", "INSERT", "INTO", "VALUES", "UPDATE", "SET", "DELETE", "CREATE", "ALTER", "DROP", "TABLE", "VIEW",
        "INDEX", "PRIMARY", "KEY", "FOREIGN", "REFERENCES", "CASE", "WHEN", "THEN", "ELSE", "END", "WITH", "OFFSET",
        "COUNT", "SUM", "AVG", "MIN", "MAX", "CAST", "COALESCE",
    ];

    private static readonly string[] SqlServerKeywords = ["TOP", "GO", "FETCH", "NEXT", "ROWS", "ONLY", "NOLOCK", "IDENTITY"];

    private static readonly string[] OtherKeywords = ["LIMIT", "RETURNING"];

    /// <summary>After these words only schemas and tables are offered.</summary>
    private static readonly string[] TableKeywords = ["FROM", "JOIN", "INTO", "UPDATE", "TABLE"];

    /// <summary>
    /// Group 1 is the table name without any schema prefix or quote characters, and group 2 is the
    /// next word after an optional AS, taken as the alias; for example, "FROM [dbo].[Orders] o"
    /// gives Orders and o.
    /// </summary>
    private static readonly Regex TableReference = new(
        @"\b(?:FROM|JOIN|INTO|UPDATE)\s+(?:[\w\[\]""`]+\.)?[\[""`]?(\w+)[\]""`]?(?=\s+(?:AS\s+)?(\w+))?",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The completions at caret, or null where there are none: after <c>name.</c> the columns of the table or alias
    /// (or the tables of the schema) so named, elsewhere the keywords, schemas, tables and the columns of the tables
    /// that the script reads. trigger is the character just typed; only a letter, '_' or '.' starts completion.
    /// </summary>
    public static CompletionResult? Get(string code, int caret, SchemaSnapshot? schema, DatabaseProvider provider, char? trigger)
    {
        var objects = schema?.Objects ?? [];
        // A null trigger is an explicit request and always goes on, whatever character is at the
        // caret.
        if (trigger is { } c && c != '.' && c != '_' && !char.IsLetter(c)) return null;
        // start becomes the Start of the result; in "SELECT na" with the caret at 9, start is 7,
        // so the entry replaces "na".
        int start = caret;
        while (start > 0 && IsWordChar(code[start - 1])) start--;
        var keywords = CommonKeywords.Concat(provider == DatabaseProvider.SqlServer ? SqlServerKeywords : OtherKeywords).ToList();
        // A name that matches no schema object is dropped, so every kept reference has a Table.
        var references = TableReference.Matches(code)
            .Select(m => (Table: objects.FirstOrDefault(o => Same(o.Name, m.Groups[1].Value)), Alias: m.Groups[2].Value))
            .Where(r => r.Table is not null).ToList();
        var entries = new List<CompletionEntry>();
        if (start > 0 && code[start - 1] == '.')
        {
            // The walk back also passes over [ ] " and ` so that a quoted qualifier such as [Order
            // Lines]. is read whole before the quotes are trimmed.
            int qualifierStart = start - 1;
            while (qualifierStart > 0 && (IsWordChar(code[qualifierStart - 1]) || code[qualifierStart - 1] is '[' or ']' or '"' or '`')) qualifierStart--;
            string qualifier = code[qualifierStart..(start - 1)].Trim('[', ']', '"', '`');
            // A table of that name comes before an alias of the same name.
            var table = objects.FirstOrDefault(o => Same(o.Name, qualifier))
                ?? references.FirstOrDefault(r => Same(r.Alias, qualifier)).Table;
            if (table is not null)
                entries.AddRange(table.Columns.Select(column => Column(column, table, keywords, provider)));
            else
                entries.AddRange(objects.Where(o => Same(o.Schema, qualifier)).Select(o => Table(o, keywords, provider)));
        }
        else
        {
            // This is the word before the partial one; in "FROM Or" it is FROM, which leaves out
            // keywords and columns.
            string previous = Regex.Match(code[..start], @"(\w+)\s*$").Groups[1].Value;
            bool tablesOnly = TableKeywords.Any(k => Same(k, previous));
            if (!tablesOnly) entries.AddRange(keywords.Select(k => Entry(k, k, "keyword")));
            entries.AddRange(objects.Select(o => o.Schema).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(s => Entry(s, Quote(s, keywords, provider), "schema")));
            entries.AddRange(objects.Select(o => Table(o, keywords, provider)));
            // Entries are made distinct by display text, so a column name shared by two tables
            // appears once, described with the first table's name.
            if (!tablesOnly)
                entries.AddRange(references.Select(r => r.Table!).Distinct()
                    .SelectMany(table => table.Columns.Select(column => Column(column, table, keywords, provider))).DistinctBy(e => e.DisplayText));
        }
        return entries.Count == 0 ? null : new CompletionResult(start, entries, false);
    }

    /// <summary>
    /// The description reads, for example, "table sales.Orders", or just "view Orders" when the
    /// schema is empty.
    /// </summary>
    private static CompletionEntry Table(DbObject table, List<string> keywords, DatabaseProvider provider) =>
        Entry(table.Name, Quote(table.Name, keywords, provider),
            (table.Kind == DbObjectKind.View ? "view " : "table ") + (table.Schema.Length > 0 ? table.Schema + "." : "") + table.Name);

    /// <summary>
    /// The description reads, for example, "int NOT NULL, primary key (Orders)".
    /// </summary>
    private static CompletionEntry Column(DbColumn column, DbObject table, List<string> keywords, DatabaseProvider provider) =>
        Entry(column.Name, Quote(column.Name, keywords, provider),
            $"{column.SqlType}{(column.IsNullable ? " NULL" : " NOT NULL")}{(column.IsPrimaryKey ? ", primary key" : "")} ({table.Name})");

    private static CompletionEntry Entry(string display, string insert, string description) =>
        new(display, insert, () => Task.FromResult(description));

    /// <summary>A name as the provider quotes it where it is not a plain identifier or is a keyword.</summary>
    private static string Quote(string name, List<string> keywords, DatabaseProvider provider) =>
        Regex.IsMatch(name, @"^[A-Za-z_]\w*$") && !keywords.Any(k => Same(k, name)) ? name
        : provider == DatabaseProvider.SqlServer ? "[" + name + "]" : "\"" + name + "\"";

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
