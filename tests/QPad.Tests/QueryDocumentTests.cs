/*
 * Saves query documents to file text and parses them back, and checks how plain text with no
 * header and a header holding broken JSON are parsed.
 */
using System.Text.Json;
using Xunit;

namespace QPad.Tests;

public class QueryDocumentTests
{
    [Fact]
    public void AQueryFileIsWrittenAndParsedBack()
    {
        var connection = Guid.NewGuid();
        var written = new QueryDocument("SELECT 1;\r\n// qpad: not a header\n", ScriptKind.Sql, [new PackageRef("Dapper", "2.1.35")], ["/lib/a.dll"], connection);
        var text = written.ToFileText();
        // Adding a carriage return before the first newline tests that a CRLF line end still
        // parses, and the code's own line that starts like the marker must come back as code.
        var read = QueryDocument.Parse(text.Insert(text.IndexOf('\n'), "\r")); // as saved with Windows line ends

        Assert.Equal((written.Code, ScriptKind.Sql, connection), (read.Code, read.Kind, read.ConnectionId));
        Assert.Equal<PackageRef>(written.Packages, read.Packages);
        Assert.Equal<string>(written.Assemblies, read.Assemblies);
    }

    [Fact]
    public void PlainTextIsStatementsAndABrokenHeaderThrows()
    {
        var plain = QueryDocument.Parse("var x = 1;");
        Assert.Equal(("var x = 1;", ScriptKind.CSharpStatements, null), (plain.Code, plain.Kind, plain.ConnectionId));
        Assert.Empty(plain.Packages);
        Assert.ThrowsAny<JsonException>(() => QueryDocument.Parse("// qpad: {\"kind\":\n"));
    }
}
