using System.Net.Http.Json;
using System.Security.Cryptography;

namespace QPad.Licensing.Client;

/// <summary>
/// This install's licence: activation against the licence server, the signed token stored in
/// <see cref="AppPaths.LicenseFile"/>, and what it grants now.
/// </summary>
public sealed class LicenseService
{
    // Only the production key: no token signed with any other passes.
    private static readonly IReadOnlyList<ECDsa> TrustedKeys = [.. LicensingKeys.Trusted.Select(LicensingKeys.ImportPublicKey)];

    private readonly AppPaths paths;
    private readonly LicenseEnvironment environment;

    public LicenseService(AppPaths paths, LicenseEnvironment environment)
    {
        this.paths = paths;
        this.environment = environment;
        Current = File.Exists(paths.LicenseFile) ? Verify(File.ReadAllText(paths.LicenseFile)) : null;
    }

    /// <summary>The verified certificate of this install, or null.</summary>
    public ActivationCertificate? Current { get; private set; }

    public bool HasPremium => Current is { } certificate && LicenseRules.HasPremium(certificate, DateTime.UtcNow);

    public event EventHandler? Changed;

    /// <summary>Activates this install; null when it worked, else the message to show.</summary>
    public async Task<string?> ActivateAsync(string email, string key, CancellationToken ct)
    {
        var normalizedEmail = LicenseEmail.Normalize(email);
        var normalizedKey = LicenseKey.Normalize(key);
        if (normalizedEmail is null || normalizedKey is null)
            return "Enter the e-mail address and the key (XXXX-XXXX) of your license.";
        try
        {
            return await RequestTokenAsync("api/activate",
                new { email = normalizedEmail, key = normalizedKey, environment.AppVersion, environment.MachineId }, ct);
        }
        catch (Exception ex) when (VendorHttp.Unreachable(ex, ct))
        {
            return "The license server could not be reached: " + ex.Message;
        }
    }

    /// <summary>
    /// Asks the server for a fresh token when the rules say one is due. A refusal leaves the
    /// token as it is: without a fresh one, Premium lapses when the offline grace ends.
    /// </summary>
    public async Task RefreshIfDueAsync(CancellationToken ct = default)
    {
        if (Current is not { } certificate || !LicenseRules.NeedsRefresh(certificate, DateTime.UtcNow))
            return;
        var token = await File.ReadAllTextAsync(paths.LicenseFile, ct);
        await RequestTokenAsync("api/refresh", new { token, environment.AppVersion, environment.MachineId }, ct);
    }

    private async Task<string?> RequestTokenAsync(string path, object request, CancellationToken ct)
    {
        using var response = await VendorHttp.Client.PostAsJsonAsync(new Uri(environment.VendorAddress, path), request, ct);
        if (!response.IsSuccessStatusCode)
            return await VendorHttp.MessageAsync(response, ct);
        var token = (await response.Content.ReadFromJsonAsync<TokenAnswer>(ct))?.Token;
        if (token is null || Verify(token) is not { } certificate)
            return "The license server's answer could not be verified.";
        Directory.CreateDirectory(Path.GetDirectoryName(paths.LicenseFile)!);
        await File.WriteAllTextAsync(paths.LicenseFile, token, ct);
        Current = certificate;
        Changed?.Invoke(this, EventArgs.Empty);
        return null;
    }

    /// <summary>A token signed with a trusted key and issued for this machine, or null.</summary>
    private ActivationCertificate? Verify(string token) =>
        ActivationCertificate.Verify(token, TrustedKeys) is { } certificate && certificate.MachineId == environment.MachineId
            ? certificate
            : null;

    private sealed record TokenAnswer(string? Token);
}
