namespace QPad.Licensing;

/// <summary>
/// Normalization of the e-mail address a license is registered to.
/// </summary>
public static class LicenseEmail
{
	/// <summary>
	/// Trims surrounding whitespace and lower-cases the address so it is treated
	/// as one identity no matter how it is typed. Returns <c>null</c> for an empty input.
	/// </summary>
	public static string? Normalize(string? email)
	{
		// Null, empty and whitespace-only input all return null, which callers must treat as no
		// address.
		var trimmed = email?.Trim();
		// Invariant lower-casing keeps the same address equal on machines with different cultures.
		return string.IsNullOrEmpty(trimmed) ? null : trimmed.ToLowerInvariant();
	}
}
