namespace QPad.Schema;

/// <summary>
/// Backend-produced schema. Carries the raw metadata (objects and
/// foreign keys) read from a database backend.
/// </summary>
public sealed record RawSchema(
    IReadOnlyList<RawObject> Objects,
    IReadOnlyList<RawForeignKey> ForeignKeys);

/// <summary>
/// One backend table or view, prior to naming.
/// </summary>
public sealed record RawObject(
    string Schema,
    string Name,
    DbObjectKind Kind,
    IReadOnlyList<RawColumn> Columns);
