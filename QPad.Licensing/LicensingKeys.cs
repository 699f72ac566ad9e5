using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace QPad.Licensing;

/// <summary>
/// The public keys of the licensing PKI. The private keys never live in the repository.
/// </summary>
public static class LicensingKeys
{
	/// <summary>
	/// The keys the app accepts tokens signed with, as base64 SubjectPublicKeyInfo
	/// (ECDSA P-256). Only the production key; its private key lives only on the
	/// production licensing server.
	/// </summary>
	public static IReadOnlyList<string> Trusted { get; } =
	[
		ProductionPublicKey,
	];

	/// <summary>
	/// The production server's key. Public and thus harmless in the repository:
	/// it lets everyone verify, never issue.
	/// </summary>
	public const string ProductionPublicKey =
		"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8pnmDs0XR2fgbiVS6DvaVwqtewyhMy2HnuwZeFHZmRDf34/PuzNQ9AghYW5yolytEpKk8DEbLfAemDnY4MBN0Q==";

	/// <summary>
	/// The test server's key. It is not among <see cref="Trusted"/>.
	/// </summary>
	public const string TestPublicKey =
		"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtDQQeCHTp53Mzz2x0ZA6EaSTkmIEKDi4j63kFRXWt9d3g9524gR+XlL96rvYpGOaNHhULd8jgnnrGwifZl9OeQ==";

	/// <summary>
	/// Imports a base64 SubjectPublicKeyInfo public key into an <see cref="ECDsa"/>.
	/// </summary>
	public static ECDsa ImportPublicKey(string subjectPublicKeyInfo)
	{
		// The caller owns the returned ECDsa and should dispose it.
		var key = ECDsa.Create();
		// Throws FormatException on bad base64 and CryptographicException on bytes that are not a
		// valid public key; the trailing byte count is ignored.
		key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(subjectPublicKeyInfo), out _);
		return key;
	}

	/// <summary>
	/// Base64 SubjectPublicKeyInfo form of a public key, as <see cref="Trusted"/> holds it,
	/// without the private half leaving the process.
	/// </summary>
	public static string PublicKeyOf(ECDsa key) =>
		Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
}
