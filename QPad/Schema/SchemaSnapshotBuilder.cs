/*
 * Turns raw catalog output into a snapshot. Objects are sorted ordinally and their columns are
 * mapped to CLR types; unmappable columns are dropped, and so are objects left with no columns.
 * Names are then resolved for the whole database, and each usable foreign key becomes a pair of
 * navigations, one on each end. Finally, each DbObject is assembled with its FK columns flagged,
 * and a SHA-256 of the JSON for the context class name and objects becomes the snapshot hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using QPad.Data;

namespace QPad.Schema;

/// <summary>
/// Stitches one connection's raw catalog output into an immutable <see cref="SchemaSnapshot"/>:
/// names resolved, columns typed, FKs paired into inverse-aware navigations, and the whole thing
/// hashed for cheap change detection.
/// </summary>
public sealed class SchemaSnapshotBuilder
{
    // Stable serializer defaults are part of the cache contract, not an implementation detail.
    internal static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly NameResolver names;
    private readonly TypeMapper types;
    private readonly TimeProvider time;

    public SchemaSnapshotBuilder(NameResolver names, TypeMapper types, TimeProvider time)
    {
        this.names = names;
        this.types = types;
        this.time = time;
    }

    public SchemaSnapshot Build(Guid connectionId, DatabaseProvider provider, string databaseName, RawSchema raw)
    {
        var contextClass = names.ContextClassName(databaseName);

        // 1. Resolve database-scoped names and map columns first — nothing later can disturb the
        //    uniqueness these substitutions established.
        var typed = raw.Objects
            .OrderBy(o => o.Schema, StringComparer.Ordinal)
            .ThenBy(o => o.Name, StringComparer.Ordinal)
            .Select(o => (Raw: o, Columns: o.Columns.OrderBy(c => c.Ordinal)
                .Select(c => (Col: c, ClrType: types.Map(provider, c)))
                .Where(c => c.ClrType is not null).ToList()))
            .Where(o => o.Columns.Count > 0).ToList();
        var objectNames = names.ResolveObjects(
            contextClass,
            typed.Select(o => (o.Raw.Schema, o.Raw.Name, (IReadOnlyList<string>)o.Columns.Select(c => c.Col.Name).ToList())),
            provider);
        // Lookup used later to read column nullability for FK optionality; ToDictionary throws if
        // two raw objects share the same schema and name.
        var objectsByKey = typed.ToDictionary(o => (o.Raw.Schema, o.Raw.Name));

        // 2. Then column/navigation names, seeded with each entity's mapped property names.
        var naming = objectNames.Values.ToDictionary(v => v.ClassName, v => new UniqueNames(v.ColumnProperties.Values.Append(v.ClassName)));

        // One relation list per kept object; an FK appends to both its dependent and principal
        // lists, so a self-referencing FK adds two entries to the same list.
        var relations = typed.ToDictionary(o => (o.Raw.Schema, o.Raw.Name), _ => new List<DbRelation>());
        // Holds (schema, table, column) for each dependent column of an accepted FK, read later to
        // set each DbColumn's FK flag.
        var keyColumns = new HashSet<(string, string, string)>();

        foreach (var fk in raw.ForeignKeys.OrderBy(f => f.Schema, StringComparer.Ordinal)
                     .ThenBy(f => f.Table, StringComparer.Ordinal)
                     .ThenBy(f => f.Name, StringComparer.Ordinal))
        {
            var dependentKey = (fk.Schema, fk.Table);
            var principalKey = (fk.TargetSchema, fk.TargetTable);

            // Skips FKs whose either end was dropped for having no mappable columns, or whose
            // column lists are empty or differ in length.
            if (!objectNames.TryGetValue(dependentKey, out var dependentNames)
                || !objectNames.TryGetValue(principalKey, out var principalNames)
                || fk.Columns.Count == 0
                || fk.Columns.Count != fk.TargetColumns.Count)
            {
                continue;
            }

            // Also skips FKs that touch a column missing from the resolved property maps, such as
            // one dropped by type mapping.
            if (fk.Columns.Any(c => !dependentNames.ColumnProperties.ContainsKey(c))
                || fk.TargetColumns.Any(c => !principalNames.ColumnProperties.ContainsKey(c)))
            {
                continue;
            }

            var (referenceProp, collectionProp) = names.ResolveRelation(
                dependentNames.ClassName, principalNames.ClassName, fk.Columns, naming);

            // Relationship optionality is a property of the relationship, derived from the
            // dependent columns.
            var optional = fk.Columns.Any(c => objectsByKey[dependentKey].Columns.First(x => x.Col.Name == c).Col.IsNullable);

            // The dependent gets a reference navigation to the principal. It is optional if any FK
            // column is nullable: a composite key of (A NOT NULL, B NULL) gives CanBeNull true.
            relations[dependentKey].Add(new DbRelation(referenceProp, fk.TargetSchema, fk.TargetTable,
                fk.Columns, fk.TargetColumns, inverse: false)
            { CanBeNull = optional });

            // The principal gets the inverse collection, with the column lists swapped so its own
            // columns come first.
            relations[principalKey].Add(new DbRelation(collectionProp, fk.Schema, fk.Table,
                fk.TargetColumns, fk.Columns, inverse: true));

            foreach (var c in fk.Columns)
            {
                keyColumns.Add((fk.Schema, fk.Table, c));
            }
        }

        var objects = typed.Select(o =>
        {
            var key = (o.Raw.Schema, o.Raw.Name);
            var resolved = objectNames[key];

            // Columns keep ordinal order. ClrType is non-null because of the earlier filter.
            var columns = o.Columns.Select(c => new DbColumn(
                c.Col.Name,
                c.Col.SqlType,
                c.ClrType!,
                resolved.ColumnProperties[c.Col.Name],
                c.Col.IsNullable,
                c.Col.IsPrimaryKey,
                c.Col.IsIdentity,
                c.Col.IsComputed,
                keyColumns.Contains((o.Raw.Schema, o.Raw.Name, c.Col.Name)),
                c.Col.Ordinal)
            {
                PrimaryKeyOrder = c.Col.PrimaryKeyOrder,
            }).ToList();

            return new DbObject(o.Raw.Schema, o.Raw.Name, o.Raw.Kind, resolved.ClassName, resolved.ContextPropertyName,
                columns, relations[key]);
        }).ToList();

        // The connection id and timestamp are not hashed, so an unchanged catalog gives the same
        // hash across connections and rebuilds.
        var hash = ComputeHash(contextClass, objects);

        return new SchemaSnapshot(connectionId, hash, time.GetLocalNow(), objects)
        {
            ContextClassName = contextClass,
            Provider = provider,
        };
    }

    /// <summary>
    /// Produces 64 lowercase hex characters. The anonymous member names and SerializerOptions shape
    /// the JSON, so changing either changes every hash.
    /// </summary>
    public static string ComputeHash(string contextClassName, IReadOnlyList<DbObject> objects) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new { contextClassName, objects }, SerializerOptions)));
}
