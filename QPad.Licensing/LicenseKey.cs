using System;
using System.Security.Cryptography;

namespace QPad.Licensing;

/// <summary>
/// License keys have the shape XXXX-XXXX. The alphabet leaves out I, L, O and U, the
/// characters that are easy to misread when a customer reads a key aloud; when typed anyway,
/// I and L are read as 1 and O as 0, so capitalization and lookalikes do not matter.
/// </summary>
public static class LicenseKey
{
	/// <summary>
	/// 32 characters, so each key position carries 5 bits and an 8-character key has 40 bits.
	/// </summary>
	private const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

	public const int Length = 8;

	/// <summary>A fresh key out of the cryptographically secure generator.</summary>
	public static string Generate()
	{
		// Length is fixed at 8, so the stack allocation stays small.
		Span<char> key = stackalloc char[Length];
		for (var i = 0; i < Length; i++)
			key[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];

		return Format(key);
	}

	/// <summary>
	/// Normalizes a user-supplied key: trims, upper-cases and maps the lookalikes
	/// (I/L→1, O→0) to their canonical alphabet characters. Returns <c>null</c> unless
	/// the result has the XXXX-XXXX shape.
	/// </summary>
	public static string? Normalize(string? input)
	{
		if (string.IsNullOrWhiteSpace(input))
			return null;

		Span<char> key = stackalloc char[Length];
		var count = 0;

		foreach (var raw in input)
		{
			// Dashes and whitespace are skipped anywhere, so "abcd efgh" and "AB-CD-EF-GH" both
			// normalize to "ABCD-EFGH".
			if (raw is '-' or ' ' or '\t')
				continue;

			var c = char.ToUpperInvariant(raw) switch
			{
				'I' or 'L' => '1',
				'O' => '0',
				var other => other,
			};

			// Rejects a ninth character before it would overflow the 8-slot buffer, and any
			// character outside the alphabet such as 'U'.
			if (alphabet.IndexOf(c) < 0 || count == Length)
				return null;

			key[count++] = c;
		}

		// Fewer than 8 valid characters leaves the key incomplete and yields null.
		return count == Length ? Format(key) : null;
	}

	private static string Format(ReadOnlySpan<char> key) => $"{key[..4]}-{key[4..]}";
}
