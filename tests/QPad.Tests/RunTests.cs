/*
 * Runs ScriptRunner end to end for each script kind and collects every ResultMessage it reports
 * through the callback. The tests check completion, compile errors mapped to the user's lines,
 * runtime exceptions, cancellation, and SQL batches run against a temporary SQLite file. They also
 * cover the Dumper's table JSON, ResultLog export indexes, CSV, tab text and XLSX export, GO-line
 * splitting, and conversion into a program with a Main method.
 */
using ClosedXML.Excel;
using QPad.Data;
using QPad.Export;
using Xunit;

namespace QPad.Tests;

public class RunTests
{
    /// <summary>
    /// Messages are joined as Kind:Text separated by bars. The statements and program cases both
    /// expect the console line first, then the dumped record as a one-row HTML table with a header
    /// and a value cell.
    /// </summary>
    [Theory]
    [InlineData(ScriptKind.Expression, "Enumerable.Range(40, 3).Max()", "Html:<pre>42</pre>")]
    [InlineData(ScriptKind.CSharpStatements, "using System.Text;\nConsole.WriteLine(new StringBuilder(\"hi\"));\nawait Task.Yield();\nnew Item(42).Dump();\nrecord Item(int N);",
        "Print:hi|Html:<table><tr><th>N</th><td>42</td></tr></table>")]
    [InlineData(ScriptKind.CSharpProgram, "using System.Text;\nvoid Main()\n{\n    Console.WriteLine(new StringBuilder(\"hi\"));\n    new Item(42).Dump();\n}\nrecord Item(int N);",
        "Print:hi|Html:<table><tr><th>N</th><td>42</td></tr></table>")]
    public async Task EachCSharpKindRunsWithItsDumpsAndOutput(ScriptKind kind, string code, string expected)
    {
        var (result, messages) = await RunAsync(code, kind);

        Assert.True(result.Completed);
        Assert.Equal(expected, string.Join("|", messages.Select(m => m.Kind + ":" + m.Text)));
    }

    [Fact]
    public async Task ACompileErrorComesBackAtItsLineInTheUsersTextWithoutARun()
    {
        var (result, messages) = await RunAsync("using System.Globalization;\nvar x = 1;\n  int y = \"text\";", ScriptKind.CSharpStatements);

        // Column 11 is where the string literal starts after two leading spaces, so the reported
        // positions refer to the user's text and not to wrapped code. An empty message list shows
        // that nothing ran.
        var error = Assert.Single(result.Compile.Diagnostics, d => d.IsError);
        Assert.Equal(("CS0029", 3, 11), (error.Id, error.Line, error.Column));
        Assert.Equal("CS0029 (line 3, column 11)", RunError.FromDiagnostics(result.Compile.Diagnostics)[0].Heading);
        Assert.Empty(messages);
    }

    [Fact]
    public async Task ARuntimeExceptionComesBackAsAnExceptionMessage()
    {
        var (result, messages) = await RunAsync("Console.WriteLine(1);\nthrow new InvalidOperationException(\"boom\");", ScriptKind.CSharpStatements);

        Assert.False(result.Completed);
        var error = RunError.FromMessage(messages.Single(m => m.Kind == ResultKind.Exception));
        Assert.Equal(("System.InvalidOperationException", "boom"), (error.Heading, error.Message));
    }

    [Fact]
    public async Task CancellingALoopingScriptEndsItsRun()
    {
        using var cancel = new CancellationTokenSource();
        var messages = new List<ResultMessage>();
        // The callback cancels on the first message, so the endless loop can end only through
        // cancellation. WaitAsync makes a run that ignores the token fail after 30 seconds instead
        // of hanging.
        var result = await new ScriptRunner().RunAsync("Console.WriteLine(\"started\");\nwhile (true) { }", ScriptKind.CSharpStatements,
            message => { messages.Add(message); cancel.Cancel(); }, cancel.Token, [], null, null).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.False(result.Completed);
        Assert.Equal("started", messages[0].Text);
    }

    [Fact]
    public async Task ASqlScriptRunsItsBatchesAndFailsOnTheLineOfTheFailingOne()
    {
        string file = SchemaTests.CreateDatabase("CREATE TABLE People (Name TEXT); INSERT INTO People VALUES ('Ann'), ('Bob');");
        string script = "SELECT 1 AS One;\nGO\nSELECT Name FROM People ORDER BY Name;\ngo\n\n\nSELECT * FROM Missing;\n";

        var (result, messages) = await RunAsync(script, ScriptKind.Sql,
            new ScriptDatabase("Data Source=" + file, DatabaseProvider.Sqlite, null, null));

        // GO lines in either case split the script into three batches. The first two give tables,
        // and the three Sql messages match the three batches. The error line, 7, is the failing
        // SELECT's line in the whole script, not its line within the batch.
        Assert.False(result.Completed);
        var tables = messages.Where(m => m.Kind == ResultKind.Table).Select(m => ExportTable.FromJson(m.Text)!).ToList();
        Assert.Equal(["1", "Ann|Bob"], tables.Select(t => string.Join("|", t.Rows.Select(r => r[0].Text))));
        Assert.Equal(3, messages.Count(m => m.Kind == ResultKind.Sql));
        var error = messages.Single(m => m.Kind == ResultKind.Error);
        Assert.Equal(7, error.Line);
        Assert.Contains("Missing", error.Text);
    }

    [Fact]
    public void ADumpedTableShowsWithItsExportIndexAndExportsToCsvAndXlsx()
    {
        string? json = null;
        // TableOutput is a static hook, so it is reset to null after the two dumps to keep later
        // dumps out of this variable.
        Dumper.TableOutput = text => json = text;
        // A row of another type than the first has empty cells for the first row's columns.
        new object[] { new { A = 1 }, new { B = 2 } }.Dump();
        Assert.Equal(["1", ""], ExportTable.FromJson(json!)!.Rows.Select(row => row[0].Text));
        new[] { new { Name = "a, \"b\"", Price = 1.5m, Note = (string?)null } }.Dump();
        Dumper.TableOutput = null;
        var table = ExportTable.FromJson(json!)!;
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "table.xlsx");

        var log = new ResultLog();
        log.AddTable(table);
        // Clearing and then adding again shows that indexes restart at zero: the text between the
        // first pair of quotes in each block is 0 and then 1.
        log.Clear();
        log.AddTable(table);
        log.AddTable(table);
        table.SaveXlsx(path);

        Assert.Equal(["0", "1"], log.Blocks.Select(b => b.Split('"')[1]));
        Assert.Contains("<td><i class=\"null\">null</i></td></tr></table>", log.Blocks[0]);
        // The CSV quotes the field holding a comma and doubles its inner quotes, writes 1.5 for
        // the decimal and an empty field for null. The tab text leaves every value unquoted.
        Assert.Equal("Name,Price,Note\r\n\"a, \"\"b\"\"\",1.5,\r\n", table.ToCsv());
        Assert.Equal("Name\tPrice\tNote\r\na, \"b\"\t1.5\t\r\n", table.ToText());
        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet(1);
        Assert.Equal(("Name", "a, \"b\"", 1.5, true), (sheet.Cell(1, 1).GetText(), sheet.Cell(2, 1).GetText(), sheet.Cell(2, 2).GetDouble(), sheet.Cell(2, 3).IsEmpty()));
    }

    [Fact]
    public void BatchesSplitAtGoLinesWithTheirStartLineAndCount()
    {
        var batches = SqlBatcher.Split("\nSELECT 1\n  go  \n\n\nGO\nSELECT 2;\nSELECT 3\nGO 3\nSELECT 'GO'\nGOTO x");

        Assert.Equal(
            [new SqlBatch("SELECT 1", 2), new SqlBatch("SELECT 2;\nSELECT 3", 7, 3), new SqlBatch("SELECT 'GO'\nGOTO x", 10)],
            batches);
    }

    [Fact]
    public void ToProgramTurnsStatementsAndExpressionsIntoPrograms()
    {
        // Statements that contain an await become async Task Main. Usings stay above Main and the
        // record moves below it. An expression is trimmed and wrapped in a Dump call inside void
        // Main, and SQL gives null.
        Assert.Equal("using System.Text;\n\nasync Task Main()\n{\n    await Task.Yield();\n    Console.WriteLine(new StringBuilder(\"hi\"));\n}\n\nrecord R;\n",
            ScriptConverter.ToProgram("using System.Text;\nawait Task.Yield();\nConsole.WriteLine(new StringBuilder(\"hi\"));\nrecord R;", ScriptKind.CSharpStatements));
        Assert.Equal("void Main()\n{\n    (1 + 1).Dump();\n}\n", ScriptConverter.ToProgram(" 1 + 1\n", ScriptKind.Expression));
        Assert.Null(ScriptConverter.ToProgram("SELECT 1", ScriptKind.Sql));
    }

    static async Task<(RunResult, List<ResultMessage>)> RunAsync(string code, ScriptKind kind, ScriptDatabase? database = null)
    {
        var messages = new List<ResultMessage>();
        var result = await new ScriptRunner().RunAsync(code, kind, messages.Add, CancellationToken.None, [], database, null);
        return (result, messages);
    }
}
