namespace QPad.Schema;

/// <summary>
/// Minimal column description as read from the database.
/// This type is deliberately independent of LINQ2DB so that
/// host- and UI-level code can be tested without relying on
/// LINQ2DB's metadata engine.
/// </summary>
public sealed record RawColumn(
    string Name,
    string DataType,        // type name without size, e.g. "int", "nvarchar"
    string SqlType,         // declared type, e.g. "int", "nvarchar(50)"
    bool IsNullable,
    int PrimaryKeyOrder,    // 0 if not part of PK
    bool IsIdentity,
    bool IsComputed,
    int Ordinal)            // DB order
{
    /// <summary>
    /// PrimaryKeyOrder is 1-based, so 0 means not in the key; a negative value also reads as not in
    /// the key.
    /// </summary>
    public bool IsPrimaryKey => PrimaryKeyOrder > 0;
}
