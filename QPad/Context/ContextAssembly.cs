namespace QPad.Context;

/// <summary>The compiled data context of one connection's schema.</summary>
public sealed record ContextAssembly(Guid ConnectionId, string SchemaHash, string Path, string ContextClassName);
