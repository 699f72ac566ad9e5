using System.Net.Http.Json;
using System.Text.Json;

namespace QPad.Licensing.Client;

/// <summary>The one HTTP client for the vendor's servers.</summary>
internal static class VendorHttp
{
    public static HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Why the server refused: its own message when it sends one.</summary>
    public static async Task<string> MessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            if ((await response.Content.ReadFromJsonAsync<Refusal>(ct))?.Message is { } message)
                return message;
        }
        catch (JsonException)
        {
        }
        return $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.";
    }

    /// <summary>A timeout surfaces as a cancellation the caller did not ask for.</summary>
    public static bool Unreachable(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested;

    private sealed record Refusal(string? Message);
}
