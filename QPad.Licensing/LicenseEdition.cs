namespace QPad.Licensing;

/// <summary>
/// QPad's editions. They differ in how long their rights last and what happens
/// afterwards — see <see cref="LicenseRules"/> for the rules:
/// <list type="bullet">
/// <item><term><see cref="Legacy"/></term><description>Found on every activation token issued before the edition was signed:
/// Premium up to the built-in cutoff.</description></item>
/// <item><term><see cref="Free"/></term><description>Everything but Premium, plus a premium preview with a fixed end
/// date signed into the token.</description></item>
/// <item><term><see cref="Pro"/></term><description>A paid license: Premium without an end date, as long as the
/// grace window (<see cref="LicenseRules.OfflineGrace"/>) holds.</description></item>
/// <item><term><see cref="Educational"/></term><description>The school license: Premium for a year after activation.</description></item>
/// </list>
/// </summary>
public enum LicenseEdition
{
	/// <summary>A token issued before the edition was signed: Premium up to
	/// <see cref="LicenseRules.LegacyCutoff"/>. Such a token never needs a refresh.</summary>
	Legacy,

	/// <summary>Everything but Premium, plus a <em>premium preview</em> with a fixed,
	/// <em>signed</em> end date.</summary>
	Free,

	/// <summary>A paid license: Premium without an end date; the grace window ends
	/// Premium.</summary>
	Pro,

	/// <summary>A time-limited license for schools; the rights are signed until
	/// activation plus <see cref="LicenseRules.EducationalLength"/>.</summary>
	Educational,
}
