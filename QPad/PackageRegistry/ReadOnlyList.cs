namespace PackageRegistry;

/// <summary>A list that callers can read but not change.</summary>
internal sealed class ReadOnlyList<T>(IList<T> items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items);
