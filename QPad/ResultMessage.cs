using System.Text.Json;

namespace QPad;

/// <summary>What a runner message is: "out", "dump", "table", "sql", "error" and "exception" in the runner's words.</summary>
public enum ResultKind
{
    Print,
    Html,
    Table,
    Sql,
    Error,
    Exception,
}

/// <summary>One JSON line of the runner: Title is a dump's title or an exception's type, Line a SQL error's line.</summary>
public sealed record ResultMessage(ResultKind Kind, string? Title, string Text, string? Detail, int? Line)
{
    sealed record Wire(string Type, string? Title, string? Text, string? Detail, int? Line);

    internal static ResultMessage Parse(string line)
    {
        var wire = JsonSerializer.Deserialize<Wire>(line, Export.ExportTable.Json)!;
        var kind = wire.Type switch
        {
            "dump" => ResultKind.Html,
            "table" => ResultKind.Table,
            "sql" => ResultKind.Sql,
            "error" => ResultKind.Error,
            "exception" => ResultKind.Exception,
            _ => ResultKind.Print,
        };
        return new ResultMessage(kind, wire.Title, wire.Text ?? "", wire.Detail, wire.Line);
    }
}
