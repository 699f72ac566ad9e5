using System.Linq;

namespace QPad.Licensing;

/// <summary>
/// The shape a feature request must have, in one place for client and server: the client
/// refuses to send what the server would refuse to open, and the server refuses what a modified
/// client may have sent anyway.
/// </summary>
public static class FeatureRequestLimits
{
	/// <summary>Shorter than this says nothing an answer could be built on.</summary>
	public const int MinLength = 10;

	/// <summary>Room for a real description; a wall of text helps nobody read.</summary>
	public const int MaxLength = 4000;

	/// <summary>The text as it is sent and stored, or <c>null</c> when it does not qualify.
	/// Line endings are normalized to LF and the ends trimmed, so the same request reads the
	/// same wherever it was typed.</summary>
	public static string? Normalize(string? text)
	{
		// ReplaceLineEndings runs before Trim, so a CRLF counts as one character in the length
		// limits.
		var normalized = text?.ReplaceLineEndings("\n").Trim();

		// The limits apply to the trimmed text, so whitespace padding cannot lift a short request
		// over MinLength.
		if (normalized is null || normalized.Length < MinLength || normalized.Length > MaxLength)
			return null;

		// Tabs and line feeds stay (a request may carry a stack trace); every other control
		// character does not.
		return normalized.Any(c => char.IsControl(c) && c is not ('\n' or '\t')) ? null : normalized;
	}
}
