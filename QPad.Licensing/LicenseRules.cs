using System;

namespace QPad.Licensing;

/// <summary>
/// The licensing rules, kept pure and side-effect-free so the editions (<see cref="LicenseEdition"/>)
/// that shape them can be unit-tested without networks,
/// file systems or a clock.
///
/// Rights are signed time windows on the server's clock. They are tamper evident in that
/// nobody can print their own entitlement. Widen the window later with a new token —
/// ActivatedAt decides which token is newer.
/// </summary>
public static class LicenseRules
{
	/// <summary>The number of devices a license may be active on.</summary>
	public const int DeviceLimit = 3;

	/// <summary>Free's premium preview.</summary>
	public static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

	/// <summary>How long a device may go without proof of activation. Inside this window the
	/// remote call is skipped; past it, the next check is due.</summary>
	public static readonly TimeSpan RefreshInterval = TimeSpan.FromDays(7);

	/// <summary>How long a device may run on a certificate without the next weekly check.
	/// Past this without a fresh certificate, Premium lapses — as does the rights date in
	/// the certificate, whichever comes first.</summary>
	public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

	/// <summary>Educational Premium's window — the school's subscription: a year.</summary>
	public static readonly TimeSpan EducationalLength = TimeSpan.FromDays(365);

	/// <summary>
	/// The date up to which <see cref="LicenseEdition.Legacy"/> certificates grant Premium.
	/// </summary>
	public static readonly DateTime LegacyCutoff = new(2027, 2, 1);

	/// <summary>Whether a signed certificate still grants Premium at <paramref name="now"/>.
	/// Legacy's rights end at the built-in cutoff.</summary>
	public static bool HasPremium(ActivationCertificate certificate, DateTime now) =>
		certificate.Edition == LicenseEdition.Legacy
			? now < LegacyCutoff
			: now - certificate.ActivatedAt <= OfflineGrace &&
			  (certificate.PremiumUntil is not { } until || now < until);

	/// <summary>Whether a premium certificate is due for the next remote check.</summary>
	public static bool NeedsRefresh(ActivationCertificate certificate, DateTime now) =>
		certificate.Edition != LicenseEdition.Legacy &&
		now - certificate.ActivatedAt >= RefreshInterval;

	/// <summary>
	/// Days of a Free activation's premium preview left, rounded up so the last day
	/// reads as one full day rather than zero. Null when <paramref name="certificate"/>
	/// is not Free or carries no trial date.
	/// </summary>
	public static int? TrialDaysLeft(ActivationCertificate certificate, DateTime now) =>
		certificate.Edition == LicenseEdition.Free && certificate.PremiumUntil is { } until
			? Math.Max(0, (int)Math.Ceiling((until - now).TotalDays))
			: null;
}
