using System.Net.Http.Json;
using QPad.Licensing.Client;

namespace QPad.Updates;

/// <summary>A newer version than this one, as the vendor's server offers it.</summary>
public sealed record AvailableUpdate(string Version, string Notes, Uri DownloadPage);

/// <summary>What the user chose in the update dialog.</summary>
public enum UpdateChoice
{
    Later,
    Download,
    Skip,
}

/// <summary>Asks the vendor's server for the latest version.</summary>
public sealed class UpdateChecker(LicenseEnvironment environment)
{
    /// <summary>The latest version when it is newer than this one and not the skipped one; null otherwise, and when the server can't be reached.</summary>
    public async Task<AvailableUpdate?> CheckAsync(string? skippedVersion, CancellationToken ct)
    {
        AvailableUpdate? latest;
        try
        {
            latest = await VendorHttp.Client.GetFromJsonAsync<AvailableUpdate>(new Uri(environment.VendorAddress, "api/updates/latest"), ct);
        }
        catch (Exception ex) when (VendorHttp.Unreachable(ex, ct))
        {
            return null;
        }
        return latest is not null && latest.Version != skippedVersion &&
               Version.Parse(latest.Version) > Version.Parse(environment.AppVersion)
            ? latest
            : null;
    }
}
