using System.Text.Json.Serialization;
using QPad.Data;

namespace QPad.Schema;

public enum DbObjectKind
{
    Table,
    View,
}

/// <summary>A foreign key as read: the dependent's columns and the principal's, paired by position.</summary>
public sealed record RawForeignKey(string Name, string Schema, string Table, IReadOnlyList<string> Columns,
    string TargetSchema, string TargetTable, IReadOnlyList<string> TargetColumns);

/// <summary>A mapped column; ClrType is the C# type TypeMapper gave it.</summary>
public sealed record DbColumn(string Name, string SqlType, string ClrType, string PropertyName, bool IsNullable,
    bool IsPrimaryKey, bool IsIdentity, bool IsComputed, bool IsForeignKey, int Ordinal)
{
    public int PrimaryKeyOrder { get; init; }
}

/// <summary>A navigation: to the principal (Inverse false) or to the dependents (Inverse true).</summary>
public sealed record DbRelation(string Property, string TargetSchema, string TargetTable, IReadOnlyList<string> Columns,
    IReadOnlyList<string> TargetColumns)
{
    [JsonConstructor]
    public DbRelation(string property, string targetSchema, string targetTable, IReadOnlyList<string> columns,
        IReadOnlyList<string> targetColumns, bool inverse)
        : this(property, targetSchema, targetTable, columns, targetColumns) => Inverse = inverse;

    public bool Inverse { get; init; }

    public bool CanBeNull { get; init; }
}

public sealed record DbObject(string Schema, string Name, DbObjectKind Kind, string ClassName, string ContextPropertyName,
    IReadOnlyList<DbColumn> Columns, IReadOnlyList<DbRelation> Relations);

/// <summary>One connection's schema, named and hashed.</summary>
public sealed record SchemaSnapshot(Guid ConnectionId, string Hash, DateTimeOffset BuiltAt, IReadOnlyList<DbObject> Objects)
{
    public string ContextClassName { get; init; } = "";

    public DatabaseProvider Provider { get; init; }
}
