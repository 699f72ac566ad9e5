using System.Security.Cryptography;
using System.Text;

namespace QPad.Licensing.Client;

/// <summary>What the vendor's servers are told about this install, and where they are.</summary>
/// <param name="VendorAddress">The licence, feature-request and update server.</param>
/// <param name="ReportsAddress">Where error reports are uploaded.</param>
public sealed record LicenseEnvironment(string AppVersion, string MachineId, Uri VendorAddress, Uri ReportsAddress)
{
    /// <summary>Points every vendor service at another server (a stand-in); unset, the real addresses are used.</summary>
    public const string AddressVariable = "QPAD_VENDOR_URL";

    public static LicenseEnvironment Default { get; } = Create();

    private static LicenseEnvironment Create()
    {
        var address = Environment.GetEnvironmentVariable(AddressVariable);
        // The id is a hash, so the machine's name never leaves it.
        var machineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16];
        return new(
            typeof(LicenseEnvironment).Assembly.GetName().Version!.ToString(3),
            machineId,
            new Uri(address ?? "https://vendor.example/"),
            new Uri(address ?? "https://crashreports.example/"));
    }
}
