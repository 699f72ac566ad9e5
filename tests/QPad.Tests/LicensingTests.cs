/*
 * Covers the licensing rules: signed activation certificates and what Verify refuses, the
 * normalizing of e-mails, keys and feature requests, premium and refresh rules for each edition,
 * and the trusted public keys. Certificates are signed with a P-256 key generated when the class
 * loads.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using QPad.Licensing;
using Xunit;

namespace QPad.Tests;

public class LicensingTests
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly DateTime Activated = new(2026, 3, 1, 12, 30, 15);
    /// <summary>
    /// Sets no Edition; the with-copies below add one.
    /// </summary>
    private static readonly ActivationCertificate Legacy = new("a@b.c", "ABCD-EFGH", "1.2", "m1", Activated);

    /// <summary>
    /// Signs any payload in the token form of base64url payload, a dot, and base64url signature, so
    /// Verify can be given a valid signature over a payload a test writes itself.
    /// </summary>
    private static string SignPayload(string payload)
    {
        var data = Encoding.UTF8.GetBytes(payload);
        return Base64Url.EncodeToString(data) + "." + Base64Url.EncodeToString(Key.SignData(data, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void EmailIsTrimmedAndLowerCased()
    {
        Assert.Equal("ann@example.com", LicenseEmail.Normalize("  Ann@Example.COM "));
        Assert.Null(LicenseEmail.Normalize("   "));
    }

    [Fact]
    public void CertificatesVerifyInBothLayouts()
    {
        Assert.Equal(Legacy, ActivationCertificate.Verify(Legacy.Sign(Key), [Key]));
        var pro = Legacy with { Edition = LicenseEdition.Pro };
        Assert.Equal(pro, ActivationCertificate.Verify(pro.Sign(Key), [Key]));
        var free = Legacy with { Edition = LicenseEdition.Free, PremiumUntil = Activated.AddDays(14) };
        Assert.Equal(free, ActivationCertificate.Verify(free.Sign(Key), [Key]));
    }

    [Fact]
    public void VerifyRejectsWhatIsNotAToken()
    {
        var token = Legacy.Sign(Key);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Refused in turn: blank text, a third segment, a first segment that isn't base64url, a
        // different key, an empty key list, and a payload changed after signing.
        Assert.Null(ActivationCertificate.Verify(" ", [Key]));
        Assert.Null(ActivationCertificate.Verify(token + ".x", [Key]));
        Assert.Null(ActivationCertificate.Verify("!!." + token.Split('.')[1], [Key]));
        Assert.Null(ActivationCertificate.Verify(token, [other]));
        Assert.Null(ActivationCertificate.Verify(token, []));
        var tampered = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Legacy.Payload.Replace("a@", "b@")));
        Assert.Null(ActivationCertificate.Verify(tampered + "." + token.Split('.')[1], [Key]));
    }

    /// <summary>
    /// Each payload carries a valid signature, so only the layout check can reject it. The first
    /// row has a prose date, the middle three an edition or PremiumUntil value that isn't accepted,
    /// and the last an unknown prefix.
    /// </summary>
    [Theory]
    [InlineData("QPAD1|a@b.c|ABCD-EFGH|1.2|m1|1 March 2026")]
    [InlineData("QPAD2|a@b.c|ABCD-EFGH|Legacy|1.2|m1|2026-03-01T12:30:15|")]
    [InlineData("QPAD2|a@b.c|ABCD-EFGH|7|1.2|m1|2026-03-01T12:30:15|")]
    [InlineData("QPAD2|a@b.c|ABCD-EFGH|Pro|1.2|m1|2026-03-01T12:30:15|soon")]
    [InlineData("QPAD3|a@b.c|ABCD-EFGH|1.2|m1|2026-03-01T12:30:15")]
    public void VerifyRejectsSignedPayloadsOfNoLayout(string payload) =>
        Assert.Null(ActivationCertificate.Verify(SignPayload(payload), [Key]));

    [Fact]
    public void SignRefusesFieldsThatWouldNotVerify()
    {
        // Payload fields are separated by '|', and an upper-case e-mail differs from its
        // normalized form, so Sign throws for both instead of producing a token.
        Assert.Throws<ArgumentException>(() => (Legacy with { MachineId = "a|b" }).Sign(Key));
        Assert.Throws<ArgumentException>(() => (Legacy with { Email = "A@b.c" }).Sign(Key));
    }

    [Fact]
    public void KeysAreGeneratedAndNormalized()
    {
        var generated = LicenseKey.Generate();
        Assert.Equal(generated, LicenseKey.Normalize(generated.ToLowerInvariant()));
        // Whitespace is dropped, letters are upper-cased, and i and l are read as 1 and o as 0. A
        // U, a third group and a short group each give null.
        Assert.Equal("1100-ABCD", LicenseKey.Normalize(" il-oO ab\tcd "));
        Assert.Null(LicenseKey.Normalize("ABCD-EFGU"));
        Assert.Null(LicenseKey.Normalize("ABCD-EFGH-J"));
        Assert.Null(LicenseKey.Normalize("ABCD-EFG"));
    }

    [Fact]
    public void PremiumFollowsTheEdition()
    {
        // Legacy premium ends at LegacyCutoff itself, and a legacy certificate a year old still
        // needs no refresh.
        Assert.True(LicenseRules.HasPremium(Legacy, LicenseRules.LegacyCutoff.AddDays(-1)));
        Assert.False(LicenseRules.HasPremium(Legacy, LicenseRules.LegacyCutoff));
        Assert.False(LicenseRules.NeedsRefresh(Legacy, Activated.AddYears(1)));

        var pro = Legacy with { Edition = LicenseEdition.Pro };
        // Pro premium lasts through exactly OfflineGrace after activation and ends one second
        // later.
        Assert.True(LicenseRules.HasPremium(pro, Activated + LicenseRules.OfflineGrace));
        Assert.False(LicenseRules.HasPremium(pro, Activated + LicenseRules.OfflineGrace + TimeSpan.FromSeconds(1)));
        Assert.True(LicenseRules.NeedsRefresh(pro, Activated + LicenseRules.RefreshInterval));
        Assert.Null(LicenseRules.TrialDaysLeft(pro, Activated));

        var free = Legacy with { Edition = LicenseEdition.Free, PremiumUntil = Activated + LicenseRules.TrialLength };
        Assert.False(LicenseRules.HasPremium(free, Activated.AddDays(14)));
        // At day 12.5 two days are reported, and at day 20 the count is 0, not negative.
        Assert.Equal(2, LicenseRules.TrialDaysLeft(free, Activated.AddDays(12.5)));
        Assert.Equal(0, LicenseRules.TrialDaysLeft(free, Activated.AddDays(20)));
    }

    [Fact]
    public void FeatureRequestsMustFitTheLimits()
    {
        // The text is trimmed and CRLF becomes LF, while the inner tab stays. Text that is too
        // short, 4001 characters, or holding a control character gives null.
        Assert.Equal("Dark mode\n\tplease", FeatureRequestLimits.Normalize("  Dark mode\r\n\tplease \n"));
        Assert.Null(FeatureRequestLimits.Normalize("   too short   "));
        Assert.Null(FeatureRequestLimits.Normalize(new string('x', 4001)));
        Assert.Null(FeatureRequestLimits.Normalize("Dark mode\u0007 please"));
    }

    [Fact]
    public void ImportedPublicKeysVerifyAndOnlyProductionIsTrusted()
    {
        using var imported = LicensingKeys.ImportPublicKey(LicensingKeys.PublicKeyOf(Key));
        Assert.Equal(Legacy, ActivationCertificate.Verify(Legacy.Sign(Key), [imported]));

        // Trusted holds only the production key; text that isn't base64 fails with
        // FormatException.
        Assert.Equal(LicensingKeys.ProductionPublicKey, Assert.Single(LicensingKeys.Trusted));
        Assert.Throws<FormatException>(() => LicensingKeys.ImportPublicKey("not base64!"));
    }
}
