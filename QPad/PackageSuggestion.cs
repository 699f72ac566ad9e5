/*
 * Immutable record with value equality holding a package ID, optional namespace, version and
 * source URL.
 */
namespace QPad;

public sealed record PackageSuggestion(string PackageId, string? Namespace, string? Version = null, string? SourceUrl = null);
