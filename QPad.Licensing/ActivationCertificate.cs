using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QPad.Licensing;

/// <summary>
/// The activation answer the licensing server signs with its private key. The application only
/// ever holds the public key, so a forged acknowledgment cannot pass off as one from the server.
///
/// Token layout (URL-safe base64, no padding):
///   payload = Prefix + "|" + Email + "|" + Key + "|" + AppVersion + "|" + MachineId + "|" + ActivatedAt:ISO-8601
///   token   = Base64Url(payload) + "." + Base64Url(signature)
///
/// The signed payload deliberately repeats the activation data: a token is just a signed
/// statement, so the recipient can verify it in isolation and knows which install it was issued
/// for. The payload is tiny and free of separators other than '|'.
///
/// Equality is structural, like the record's synthesized one: two certificates carrying the same
/// token are equal.
/// </summary>
public sealed record ActivationCertificate(
	string Email,
	string Key,
	string AppVersion,
	string MachineId,
	DateTime ActivatedAt)
{
	/// <summary>Marks a payload as QPad's, so only tokens meant for this piece are accepted.</summary>
	public const string Prefix = "QPAD1";

	/// <summary>Marks the payload of a certificate carrying an explicit edition: see
	/// Edition and PremiumUntil.</summary>
	public const string Prefix2 = "QPAD2";

	/// <summary>
	/// The payload is split on this character when verifying, so no signed field may contain it or
	/// the field count shifts and the token is rejected.
	/// </summary>
	private const char separator = '|';

	// Culture-invariant wire format. Truncation to seconds is intentional: finer detail than
	// seconds is meaningless for an offline grace period measured in days.
	private const string timestampFormat = "yyyy-MM-ddTHH:mm:ss";

	/// <summary>
	/// The edition granted by this certificate. Legacy (the default) is what existing tokens,
	/// issued before the edition was signed, verify as.
	/// </summary>
	public LicenseEdition Edition { get; init; } = LicenseEdition.Legacy;

	/// <summary>
	/// When the edition's rights end: Free's trial ends here, Educational's reach. Legacy
	/// ignores it; without it, Premium lasts as long as the offline grace holds.
	/// </summary>
	public DateTime? PremiumUntil { get; init; }

	/// <summary>The exact text that gets signed. Exposed so the token can be rebuilt for the client.</summary>
	public string Payload => Edition == LicenseEdition.Legacy
		? string.Join(separator,
			Prefix,
			Email,
			Key,
			AppVersion,
			MachineId,
			ActivatedAt.ToString(timestampFormat, CultureInfo.InvariantCulture))
		: string.Join(separator,
			Prefix2,
			Email,
			Key,
			Edition.ToString(),
			AppVersion,
			MachineId,
			ActivatedAt.ToString(timestampFormat, CultureInfo.InvariantCulture),
			PremiumUntil?.ToString(timestampFormat, CultureInfo.InvariantCulture) ?? "");

	/// <summary>
	/// Produces the token the server returns, signed with its private key. The application only
	/// ever holds the public key, so a forged acknowledgment cannot pass off as one from the server.
	/// </summary>
	public string Sign(ECDsa privateKey)
	{
		// Checked before signing because a separator inside a field would make the signed payload
		// parse into the wrong number of fields, producing a token that never verifies.
		if (new[] { Email, Key, AppVersion, MachineId }.Any(f => string.IsNullOrEmpty(f) || f.Contains(separator)))
			throw new ArgumentException($"Every field must be non-empty and free of '{separator}'.");
		// Verification compares stored values literally, so only canonical forms are signed; a key
		// typed as "abcd efgh" must first become "ABCD-EFGH".
		if (LicenseEmail.Normalize(Email) != Email || LicenseKey.Normalize(Key) != Key)
			throw new ArgumentException("The e-mail and key must be normalized.");

		var data = Encoding.UTF8.GetBytes(Payload);
		var signature = privateKey.SignData(data, HashAlgorithmName.SHA256);

		// Both halves are unpadded URL-safe base64, and '.' is not in that alphabet, so the single
		// dot split in Verify is unambiguous.
		return Base64Url.EncodeToString(data) + "." + Base64Url.EncodeToString(signature);
	}

	/// <summary>
	/// Verifies a token against the trusted public key(s) and returns the certificate, or null.
	/// A null return means "do not trust this" — a tampered token, one forged with another key,
	/// or anything that is not a token at all. Fails closed: when in doubt, no acknowledgment.
	/// </summary>
	public static ActivationCertificate? Verify(string token, IEnumerable<ECDsa> trustedKeys)
	{
		// Empty, null or blank input is not a token; rejecting it early keeps the fail-closed
		// contract without touching the keys.
		if (string.IsNullOrWhiteSpace(token))
			return null;

		// Exactly one dot is required; a missing or extra segment means the text is not in the
		// Sign format.
		var parts = token.Trim().Split('.');
		if (parts.Length != 2)
			return null;

		byte[] data, signature;
		try
		{
			// Malformed base64 throws FormatException rather than returning a value, so decoding
			// is wrapped to turn it into a null result.
			data = Base64Url.DecodeFromChars(parts[0].AsSpan());
			signature = Base64Url.DecodeFromChars(parts[1].AsSpan());
		}
		catch (FormatException)
		{
			return null;
		}

		// The signature is checked before any field is parsed, so nothing from an unsigned payload
		// is ever interpreted. An empty key list rejects every token.
		if (!trustedKeys.Any(key => key.VerifyData(data, signature, HashAlgorithmName.SHA256)))
			return null;

		var fields = Encoding.UTF8.GetString(data).Split(separator);

		// Six fields with the first prefix is the older layout; it carries no edition, so the
		// record keeps its Legacy default and PremiumUntil stays null.
		if (fields is [Prefix, var email, var key, var version, var machine, var timestamp])
			return TryParseTimestamp(timestamp, out var activatedAt)
				? new ActivationCertificate(email, key, version, machine, activatedAt)
				: null;

		// Eight fields with the second prefix; the last field may be empty when no premium date
		// was signed.
		if (fields is [Prefix2, var email2, var key2, var edition, var version2, var machine2, var timestamp2, var premiumUntil])
		{
			// Enum.TryParse also accepts numeric text such as "7", hence IsDefined; Legacy is
			// refused because a signed edition can never be Legacy.
			if (!Enum.TryParse<LicenseEdition>(edition, out var parsedEdition) ||
				parsedEdition == LicenseEdition.Legacy ||
				!Enum.IsDefined(parsedEdition) ||
				!TryParseTimestamp(timestamp2, out var activatedAt2))
			{
				return null;
			}

			// An empty field means no premium date; anything non-empty must parse, or the
			// token is invalid.
			DateTime? parsedPremiumUntil = null;
			if (premiumUntil.Length > 0)
			{
				if (!TryParseTimestamp(premiumUntil, out var date))
					return null;
				parsedPremiumUntil = date;
			}

			return new ActivationCertificate(email2, key2, version2, machine2, activatedAt2)
			{
				Edition = parsedEdition,
				PremiumUntil = parsedPremiumUntil,
			};
		}

		return null;
	}

	// ── Timestamp helpers ─────────────────────────────────────────────────────

	private static string Timestamp(DateTime value) => value.ToString(timestampFormat, CultureInfo.InvariantCulture);

	/// <summary>
	/// Exact parsing with the same format Sign writes; DateTimeStyles.None leaves the Kind
	/// unspecified, so comparisons against now assume one shared clock.
	/// </summary>
	private static bool TryParseTimestamp(string s, out DateTime value) =>
		DateTime.TryParseExact(s, timestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
}
