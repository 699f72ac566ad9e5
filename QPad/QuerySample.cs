/*
 * Offers a fixed list of sample queries, each a QueryDocument with only code and a script kind (no
 * packages, assemblies or connection), plus a flag for whether it needs a connection.
 */
namespace QPad;

/// <summary>A query the query tree offers as a sample.</summary>
public sealed record QuerySample(string Name, QueryDocument Document, bool NeedsConnection)
{
    /// <summary>
    /// Built once when the type is first used; the samples appear in this order, and two of the
    /// five need a connection.
    /// </summary>
    public static IReadOnlyList<QuerySample> All { get; } =
    [
        Sample("An expression", ScriptKind.Expression, "DateTime.Now"),
        Sample("Statements and a table", ScriptKind.CSharpStatements,
            "var squares = Enumerable.Range(1, 10).Select(x => new { x, Square = x * x });\nsquares.Dump(\"Squares\");\n"),
        Sample("A program", ScriptKind.CSharpProgram,
            "void Main()\n{\n    Greet(\"world\");\n}\n\nvoid Greet(string name) => $\"Hello, {name}!\".Dump();\n"),
        Sample("SQL on a connection", ScriptKind.Sql, "SELECT 1 AS answer;\n", needsConnection: true),
        Sample("Tables of a connection", ScriptKind.CSharpStatements,
            "// Each table of the connection is a property of the query, each row an object:\n// Customers.Where(c => c.Name.StartsWith(\"A\")).Dump();\n// this.Insert(new Customer { Name = \"Ann\" });\nDataProvider.Name.Dump(\"Provider\");\n",
            needsConnection: true),
    ];

    /// <summary>
    /// Wraps the code in a document with empty package and assembly lists and no connection id, so
    /// a connection is never preselected.
    /// </summary>
    private static QuerySample Sample(string name, ScriptKind kind, string code, bool needsConnection = false) =>
        new(name, new QueryDocument(code, kind, [], [], null), needsConnection);
}
