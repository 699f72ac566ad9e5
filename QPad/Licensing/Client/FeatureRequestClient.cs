using System.Net.Http.Json;

namespace QPad.Licensing.Client;

/// <summary>Sends feature requests to the vendor, with the e-mail of the licence.</summary>
public sealed class FeatureRequestClient(LicenseService license, LicenseEnvironment environment)
{
    /// <summary>Sends the request, which the dialog lets through only once <see cref="FeatureRequestLimits"/> takes it.</summary>
    public async Task<FeatureRequestOutcome> SubmitAsync(string text, CancellationToken ct)
    {
        var normalized = FeatureRequestLimits.Normalize(text)!;
        try
        {
            using var response = await VendorHttp.Client.PostAsJsonAsync(new Uri(environment.VendorAddress, "api/feature-requests"),
                new { email = license.Current?.Email, text = normalized, environment.AppVersion }, ct);
            return response.IsSuccessStatusCode
                ? new(true, "Thank you! Your request was sent.")
                : new(false, await VendorHttp.MessageAsync(response, ct));
        }
        catch (Exception ex) when (VendorHttp.Unreachable(ex, ct))
        {
            return new(false, "The request could not be sent: " + ex.Message);
        }
    }
}
