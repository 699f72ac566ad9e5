using QPad.Licensing;
using Xunit;

namespace QPad.Tests;

public class LicensingTests
{
    [Fact]
    public void EmailIsTrimmedAndLowerCased()
    {
        Assert.Equal("ann@example.com", LicenseEmail.Normalize("  Ann@Example.COM "));
        Assert.Null(LicenseEmail.Normalize("   "));
    }
}
