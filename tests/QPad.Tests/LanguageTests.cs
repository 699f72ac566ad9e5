/*
 * Exercises the editor services that work on script text wrapped in generated code with a Query
 * class. It covers diagnostics and their positions, classification, C# and SQL completion, quick
 * info, signature help, code fixes and formatting. It also tests the offset map between user text
 * and generated source. Every expected position is in the user's text, so any service that returns
 * offsets in the wrapper fails these checks.
 */
using QPad.Context;
using QPad.Data;
using QPad.Schema;
using Xunit;

namespace QPad.Tests;

public class LanguageTests
{
    [Theory]
    [InlineData(ScriptKind.Expression, "1 +\n\"a\".Foo", "CS1061", 2, 5)]
    [InlineData(ScriptKind.CSharpStatements, "using System.Net;\nint x = 1;\nstring s = x;", "CS0029", 3, 12)]
    [InlineData(ScriptKind.CSharpProgram, "using System.Net;\nvoid Main()\n{\n    Bar();\n}", "CS0103", 4, 5)]
    [InlineData(ScriptKind.CSharpProgram, "void Foo() { }", "CS0103", 1, 1)] // no Main: the error in QPad's code stands at the start
    public void AnalyzeReportsErrorsAtUserPositions(ScriptKind kind, string code, string id, int line, int column)
    {
        var diagnostic = Assert.Single(ScriptCompiler.Analyze(code, kind, [], null, default), d => d.IsError);
        Assert.Equal((id, line, column), (diagnostic.Id, diagnostic.Line, diagnostic.Column));
        // Cross-checks the two position forms: the text at the line and column must equal the text
        // at the 0-based Start, over Length characters.
        Assert.Equal(code.Split('\n')[line - 1].Substring(column - 1, diagnostic.Length), code.Substring(diagnostic.Start, diagnostic.Length));
    }

    [Theory]
    [InlineData(ScriptKind.Expression, "1 + 2")]
    [InlineData(ScriptKind.CSharpStatements, "Console.WriteLine(1);")]
    [InlineData(ScriptKind.CSharpProgram, "void Main() { }")]
    public void AnalyzeLeavesOutTheCodeAroundTheUsersText(ScriptKind kind, string code) =>
        Assert.Empty(ScriptCompiler.Analyze(code, kind, [], null, default));

    [Fact]
    public async Task ClassifyGivesThePaletteKinds()
    {
        const string code = "using System.Net;\n// note\nvoid Main() { var s = \"x\"; int n = 42; Console.WriteLine(s); }";
        var ranges = await ScriptClassifier.ClassifyAsync(code, ScriptKind.CSharpProgram, [], null, default);
        // Finds the range that starts at the token's first index and turns its Kind into its name;
        // Main counts as a method and Console as a type.
        string At(string token, int from = 0) => ranges.Single(r => r.Start == code.IndexOf(token, from)).Kind + "";
        Assert.Equal("Comment,Keyword,Method,String,Number,Type",
            string.Join(",", At("// note"), At("void"), At("Main"), At("\"x\""), At("42"), At("Console")));
    }

    [Fact]
    public async Task CompletionOffersMembersAndTheDatabasesTables()
    {
        const string code = "var list = new List<int>();\nlist.";
        // After "list." the range starts at the end of the text, an empty word. Typing a space
        // after the dot gives no list.
        var members = await ScriptCompleter.GetAsync(code, ScriptKind.CSharpStatements, code.Length, [], null, '.', default);
        Assert.Equal(code.Length, members!.Start);
        var add = Assert.Single(members.Items, i => i.DisplayText == "Add");
        Assert.Contains("List<int>.Add", await add.Description());
        Assert.Null(await ScriptCompleter.GetAsync(code + " ", ScriptKind.CSharpStatements, code.Length + 1, [], null, ' ', default));

        var database = new ScriptDatabase("", DatabaseProvider.Sqlite, ShopContext(), null);
        // Customers comes from the ShopDb context type, and the range for "Custo" starts at offset
        // 0, where the word begins.
        var tables = await ScriptCompleter.GetAsync("Custo", ScriptKind.Expression, 5, [], database, null, default);
        Assert.Equal(0, tables!.Start);
        Assert.Single(tables.Items, i => i.DisplayText == "Customers");
    }

    [Fact]
    public async Task SqlCompletionTakesTablesColumnsAndKeywordsFromTheSchema()
    {
        DbColumn Column(string name) => new(name, "TEXT", "string", name, false, false, false, false, false, 0);
        var schema = new SchemaSnapshot(Guid.NewGuid(), "", DateTimeOffset.Now, [
            new DbObject("dbo", "Customers", DbObjectKind.Table, "Customer", "Customers", [Column("Id"), Column("Name")], []),
            new DbObject("Sales", "Order Lines", DbObjectKind.View, "OrderLine", "OrderLines", [Column("Qty")], [])]);
        string Names(CompletionResult? r) => string.Join(",", r!.Items.Select(i => i.InsertText));

        const string alias = "SELECT c. FROM Customers JOIN Customers c";
        // Offset 9 is just after "c.", and the alias c, declared later in the JOIN, still resolves
        // to Customers and its two columns.
        Assert.Equal("Id,Name", Names(SqlCompleter.Get(alias, 9, schema, DatabaseProvider.SqlServer, '.')));
        // After a schema name only that schema's objects are offered, and SQL Server wraps a name
        // containing a space in brackets.
        Assert.Equal("[Order Lines]", Names(SqlCompleter.Get("SELECT * FROM Sales.", 20, schema, DatabaseProvider.SqlServer, '.')));
        // SQLite lists schemas before tables and quotes the spaced name with double quotes.
        Assert.Equal("dbo,Sales,Customers,\"Order Lines\"", Names(SqlCompleter.Get("SELECT * FROM ", 14, schema, DatabaseProvider.Sqlite, null)));
        // Typing 'a' inside "Na" starts the range at 7, where the word begins. The list mixes
        // keywords such as LIMIT with columns, and each column's description gives its type,
        // nullability and table.
        var all = SqlCompleter.Get("SELECT Na FROM Customers", 9, schema, DatabaseProvider.Sqlite, 'a')!;
        Assert.Equal(7, all.Start);
        Assert.Contains(all.Items, i => i.InsertText == "LIMIT");
        Assert.Equal("TEXT NOT NULL (Customers)", await Assert.Single(all.Items, i => i.DisplayText == "Name").Description());
        // A space after SELECT opens no list.
        Assert.Null(SqlCompleter.Get("SELECT ", 7, schema, DatabaseProvider.Sqlite, ' '));
    }

    [Fact]
    public async Task QuickInfoDescribesTheSymbolAtTheOffset()
    {
        const string code = "using System.Net;\nConsole.WriteLine(1);";
        // The offset falls inside WriteLine, and the description names the overload the call binds
        // to.
        var info = await ScriptInsight.GetQuickInfoAsync(code, ScriptKind.CSharpStatements, code.IndexOf("Line"), [], null, default);
        Assert.Contains("Console.WriteLine(int value)", info!.Description);
    }

    [Fact]
    public async Task SignatureHelpListsTheOverloadsAndTheArgument()
    {
        const string code = "/// <summary>Adds <c>a</c>.</summary>\nint Add(int a, int b) => a + b;\nvoid Main() { Add(1, ";
        var help = await ScriptInsight.GetSignatureHelpAsync(code, ScriptKind.CSharpProgram, code.Length, [], null, default);
        var add = Assert.Single(help!.Signatures);
        // The prefix shows Add as a member of the generated Query class, and the documentation is
        // the summary with its tags removed. The second parameter is active because the caret
        // follows "1, ".
        Assert.Equal(("int Query.Add(", "int a|int b", "Adds a."), (add.Prefix, string.Join("|", add.Parameters), add.Documentation));
        Assert.Equal((0, 1), (help.ActiveSignature, help.ActiveParameter));

        var max = await ScriptInsight.GetSignatureHelpAsync("Math.Max(1L, 2", ScriptKind.Expression, 14, [], null, default);
        // With a long first argument the active overload is the long one; after the closing
        // parenthesis no help is given.
        Assert.Equal("long", max!.Signatures[max.ActiveSignature].Parameters[0].Split(' ')[0]);
        Assert.Null(await ScriptInsight.GetSignatureHelpAsync("Math.Max(1, 2)", ScriptKind.Expression, 14, [], null, default));
    }

    [Fact]
    public async Task CodeFixesAddUsingsAndNameWhatNoReferenceHolds()
    {
        const string code = "var r = new Regex(\"a\");\nvar j = new JObject();\n\"s\".Humanize();\nvar a = new[] { 1 }.ToImmutableArray();";
        Task<CodeFixResult> At(int position) => ScriptCodeFixes.AnalyzeAsync(code, position, ScriptKind.CSharpStatements, [], null);
        // Regex gets one fix, which inserts the using at offset 0 with its own newline because the
        // text has no usings yet.
        var regex = await At(3);
        Assert.Equal(new CodeEdit(0, 0, "using System.Text.RegularExpressions;\n"), Assert.Single(Assert.Single(regex.Fixes).Edits));
        Assert.Empty(regex.MissingNames);
        Assert.Equal("using System.Collections.Immutable;", Assert.Single((await At(code.Length)).Fixes).Title);
        // JObject is in no referenced assembly, so it comes back as a missing identifier with no
        // receiver types instead of a fix.
        var name = Assert.Single((await At(code.IndexOf("JObject"))).MissingNames);
        Assert.Equal(("JObject", MissingNameKind.Identifier, 0), (name.Name, name.Kind, name.ReceiverTypes.Count));
        var member = Assert.Single((await At(code.IndexOf("Humanize"))).MissingNames);
        Assert.Equal(("Humanize", MissingNameKind.Member), (member.Name, member.Kind));
        // The receiver type is reported with the missing member, which is what PackageFinder.Known
        // matches receiver-bound methods against.
        Assert.Contains("System.String", member.ReceiverTypes);

        var qualified = await ScriptCodeFixes.AnalyzeAsync("new Regex(\"a\")", 0, ScriptKind.Expression, [], null);
        // An expression has no place for a using, so the fix replaces "Regex" at offset 4, length
        // 5, with the full type name.
        Assert.Equal(new CodeEdit(4, 5, "System.Text.RegularExpressions.Regex"), Assert.Single(Assert.Single(qualified.Fixes).Edits));
    }

    [Fact]
    public void AddUsingGoesAfterTheUsersUsingsOnce()
    {
        // "using System.Net;" is 17 characters long, so the new using goes right after it, led by
        // a newline; the other three cases expect null.
        Assert.Equal(new CodeEdit(17, 0, "\nusing System.Xml;"), ScriptCodeFixes.AddUsing("using System.Net;\nvoid Main() { }", ScriptKind.CSharpProgram, "System.Xml"));
        Assert.Null(ScriptCodeFixes.AddUsing("using System.Net;\nvar x = 1;", ScriptKind.CSharpStatements, "System.Net"));
        Assert.Null(ScriptCodeFixes.AddUsing("var x = 1;", ScriptKind.CSharpStatements, "System.Linq"));
        Assert.Null(ScriptCodeFixes.AddUsing("1", ScriptKind.Expression, "System.Xml"));
    }

    [Fact]
    public void FormatEditsTheUsersText()
    {
        string code = "if(true){\nint  x=1;}";
        // Edits are applied from the highest Start down, so the offsets of those still waiting
        // stay valid; line endings are normalized before the comparison.
        foreach (var edit in ScriptCodeFixes.Format(code, ScriptKind.CSharpStatements).OrderByDescending(e => e.Start))
            code = code.Remove(edit.Start, edit.Length).Insert(edit.Start, edit.NewText);
        Assert.Equal("if (true)\n{\n    int x = 1;\n}", code.ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData(ScriptKind.Expression, "new List<int> { 1 }\n.Count")]
    [InlineData(ScriptKind.CSharpStatements, "using System.Net;\nusing System.Xml;\nvar x = 1;\nx++;\nrecord R;")]
    [InlineData(ScriptKind.CSharpProgram, "using System.Net;\nvoid Main()\n{\n}")]
    public void SourceMapsEveryUserOffsetBothWays(ScriptKind kind, string code)
    {
        var source = ScriptSource.Build(code, kind, null);
        // Every offset, including the one just past the end, must map to the same character in the
        // generated text and back to itself.
        for (int i = 0; i <= code.Length; i++)
        {
            int at = source.ToSource(i);
            if (i < code.Length) Assert.Equal(code[i], source.Text[at]);
            Assert.Equal(i, source.ToUser(at));
        }
        // Text of the generated class has no user offset.
        Assert.Null(source.ToUser(source.Text.IndexOf("class Query")));
    }

    /// <summary>
    /// Compiles a context type that takes a string in its constructor and has a Customers property.
    /// </summary>
    private static ContextAssembly ShopContext()
    {
        string path = TestAssembly.Compile(Path.Combine(Directory.CreateTempSubdirectory().FullName, "ShopDb.dll"),
            "public class ShopDb { public ShopDb(string c) { } public int[] Customers => null; }");
        return new ContextAssembly(Guid.NewGuid(), "", path, "ShopDb");
    }
}
