using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using QPad.Licensing;
using Xunit;

namespace QPad.Tests;

public class LicensingTests
{
    private static readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly DateTime activated = new(2026, 3, 1, 12, 30, 15);
    private static readonly ActivationCertificate legacy = new("a@b.c", "ABCD-EFGH", "1.2", "m1", activated);

    private static string SignPayload(string payload)
    {
        var data = Encoding.UTF8.GetBytes(payload);
        return Base64Url.EncodeToString(data) + "." + Base64Url.EncodeToString(key.SignData(data, HashAlgorithmName.SHA256));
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
        Assert.Equal(legacy, ActivationCertificate.Verify(legacy.Sign(key), [key]));
        var pro = legacy with { Edition = LicenseEdition.Pro };
        Assert.Equal(pro, ActivationCertificate.Verify(pro.Sign(key), [key]));
        var free = legacy with { Edition = LicenseEdition.Free, PremiumUntil = activated.AddDays(14) };
        Assert.Equal(free, ActivationCertificate.Verify(free.Sign(key), [key]));
    }

    [Fact]
    public void VerifyRejectsWhatIsNotAToken()
    {
        var token = legacy.Sign(key);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Null(ActivationCertificate.Verify(" ", [key]));
        Assert.Null(ActivationCertificate.Verify(token + ".x", [key]));
        Assert.Null(ActivationCertificate.Verify("!!." + token.Split('.')[1], [key]));
        Assert.Null(ActivationCertificate.Verify(token, [other]));
        Assert.Null(ActivationCertificate.Verify(token, []));
        var tampered = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(legacy.Payload.Replace("a@", "b@")));
        Assert.Null(ActivationCertificate.Verify(tampered + "." + token.Split('.')[1], [key]));
    }

    [Theory]
    [InlineData("QPAD1|a@b.c|ABCD-EFGH|1.2|m1|1 March 2026")]
    [InlineData("QPAD2|a@b.c|ABCD-EFGH|Legacy|1.2|m1|2026-03-01T12:30:15|")]
    [InlineData("QPAD2|a@b.c|ABCD-EFGH|7|1.2|m1|2026-03-01T12:30:15|")]
    [InlineData("QPAD2|a@b.c|ABCD-EFGH|Pro|1.2|m1|2026-03-01T12:30:15|soon")]
    [InlineData("QPAD3|a@b.c|ABCD-EFGH|1.2|m1|2026-03-01T12:30:15")]
    public void VerifyRejectsSignedPayloadsOfNoLayout(string payload) =>
        Assert.Null(ActivationCertificate.Verify(SignPayload(payload), [key]));

    [Fact]
    public void SignRefusesFieldsThatWouldNotVerify()
    {
        Assert.Throws<ArgumentException>(() => (legacy with { MachineId = "a|b" }).Sign(key));
        Assert.Throws<ArgumentException>(() => (legacy with { Email = "A@b.c" }).Sign(key));
    }

    [Fact]
    public void KeysAreGeneratedAndNormalized()
    {
        var generated = LicenseKey.Generate();
        Assert.Equal(generated, LicenseKey.Normalize(generated.ToLowerInvariant()));
        Assert.Equal("1100-ABCD", LicenseKey.Normalize(" il-oO ab\tcd "));
        Assert.Null(LicenseKey.Normalize("ABCD-EFGU"));
        Assert.Null(LicenseKey.Normalize("ABCD-EFGH-J"));
        Assert.Null(LicenseKey.Normalize("ABCD-EFG"));
    }

    [Fact]
    public void PremiumFollowsTheEdition()
    {
        Assert.True(LicenseRules.HasPremium(legacy, LicenseRules.LegacyCutoff.AddDays(-1)));
        Assert.False(LicenseRules.HasPremium(legacy, LicenseRules.LegacyCutoff));
        Assert.False(LicenseRules.NeedsRefresh(legacy, activated.AddYears(1)));

        var pro = legacy with { Edition = LicenseEdition.Pro };
        Assert.True(LicenseRules.HasPremium(pro, activated + LicenseRules.OfflineGrace));
        Assert.False(LicenseRules.HasPremium(pro, activated + LicenseRules.OfflineGrace + TimeSpan.FromSeconds(1)));
        Assert.True(LicenseRules.NeedsRefresh(pro, activated + LicenseRules.RefreshInterval));
        Assert.Null(LicenseRules.TrialDaysLeft(pro, activated));

        var free = legacy with { Edition = LicenseEdition.Free, PremiumUntil = activated + LicenseRules.TrialLength };
        Assert.False(LicenseRules.HasPremium(free, activated.AddDays(14)));
        Assert.Equal(2, LicenseRules.TrialDaysLeft(free, activated.AddDays(12.5)));
        Assert.Equal(0, LicenseRules.TrialDaysLeft(free, activated.AddDays(20)));
    }

    [Fact]
    public void FeatureRequestsMustFitTheLimits()
    {
        Assert.Equal("Dark mode\n\tplease", FeatureRequestLimits.Normalize("  Dark mode\r\n\tplease \n"));
        Assert.Null(FeatureRequestLimits.Normalize("   too short   "));
        Assert.Null(FeatureRequestLimits.Normalize(new string('x', 4001)));
        Assert.Null(FeatureRequestLimits.Normalize("Dark mode\u0007 please"));
    }

    [Fact]
    public void ImportedPublicKeysVerifyAndOnlyProductionIsTrusted()
    {
        using var imported = LicensingKeys.ImportPublicKey(LicensingKeys.PublicKeyOf(key));
        Assert.Equal(legacy, ActivationCertificate.Verify(legacy.Sign(key), [imported]));

        Assert.Equal(LicensingKeys.ProductionPublicKey, Assert.Single(LicensingKeys.Trusted));
        Assert.Throws<FormatException>(() => LicensingKeys.ImportPublicKey("not base64!"));
    }
}
