using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace QPad.Assistant;

public static class AssistantClients
{
    /// <summary>Points both providers' API at another server (a stand-in); unset, each provider's own address is used.</summary>
    public const string AddressVariable = "QPAD_ASSISTANT_URL";

    /// <summary>
    /// One client is shared by every AssistantClient unless the caller passes its own.
    /// </summary>
    private static readonly HttpClient Shared = new();

    /// <summary>A client for the configured provider.</summary>
    public static AssistantClient Create(AssistantConfig config, HttpClient? http = null) =>
        new(config, http ?? Shared, new Uri(Environment.GetEnvironmentVariable(AddressVariable) ??
            (config.Provider == AssistantProvider.OpenAi ? "https://api.openai.com/" : "https://api.anthropic.com/")));
}

/// <summary>Streams answers from the Anthropic Messages API or the OpenAI Chat Completions API.</summary>
public sealed class AssistantClient(AssistantConfig config, HttpClient http, Uri address)
{
    /// <summary>The longest answer asked for, in tokens.</summary>
    public const int MaxTokens = 4096;

    private bool Anthropic => config.Provider == AssistantProvider.Anthropic;

    private string ProviderName => Anthropic ? "Anthropic" : "OpenAI";

    /// <summary>Sends the conversation and hands each piece of the answer to <paramref name="onChunk"/> as it arrives.</summary>
    public async Task<AssistantReply> StreamAsync(string instructions, IReadOnlyList<AssistantTurn> turns, Action<string> onChunk, CancellationToken ct)
    {
        using var request = CreateRequest(instructions, turns);
        HttpResponseMessage response;
        try
        {
            // Returns once the headers are in, so the body can be read while it still streams.
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex)
        {
            // Only network failures are turned into AssistantException; cancellation passes
            // through unchanged.
            throw new AssistantException($"{ProviderName} could not be reached: {ex.Message}");
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new AssistantException(await FailureAsync(response, ct));

            var text = new StringBuilder();
            bool refused = false, truncated = false;
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
            // Server-sent events: only the data lines matter, each one JSON object.
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (!line.StartsWith("data:", StringComparison.Ordinal))
                    continue;
                // "data:" is 5 characters long; Trim drops the optional space after it.
                var data = line[5..].Trim();
                // OpenAI ends its stream with [DONE]; otherwise the loop ends at the end of the
                // stream.
                if (data == "[DONE]")
                    break;
                // A data line that is not JSON throws JsonException out of this method.
                using var json = JsonDocument.Parse(data);
                var root = json.RootElement;
                // An error can still arrive inside a stream that started with a success status.
                if (ErrorMessage(root) is { } error)
                    throw new AssistantException($"{ProviderName}: {error}");
                var (chunk, stop) = Anthropic ? ReadAnthropic(root) : ReadOpenAi(root, ref refused);
                // Anthropic's and OpenAI's stop reasons mean the same here: a refusal, or being
                // cut off at MaxTokens.
                refused |= stop is "refusal" or "content_filter";
                truncated |= stop is "max_tokens" or "length";
                // onChunk never gets null or empty text.
                if (!string.IsNullOrEmpty(chunk))
                {
                    text.Append(chunk);
                    onChunk(chunk);
                }
            }
            return new AssistantReply(text.ToString(), refused, truncated);
        }
    }

    private HttpRequestMessage CreateRequest(string instructions, IReadOnlyList<AssistantTurn> turns)
    {
        var messages = turns.Select(turn => new { role = turn.IsUser ? "user" : "assistant", content = turn.Text });
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(address, Anthropic ? "v1/messages" : "v1/chat/completions"));
        if (Anthropic)
        {
            // The key is sent exactly as configured, without header validation.
            request.Headers.TryAddWithoutValidation("x-api-key", config.ApiKey);
            request.Headers.Add("anthropic-version", "2023-06-01");
            // Anthropic takes the instructions as a top-level system field; OpenAI gets them as a
            // first system message.
            request.Content = JsonContent.Create(new { model = config.Model, max_tokens = MaxTokens, system = instructions, messages, stream = true });
        }
        else
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);
            request.Content = JsonContent.Create(new
            {
                model = config.Model,
                max_completion_tokens = MaxTokens,
                messages = messages.Prepend(new { role = "system", content = instructions }),
                stream = true,
            });
        }
        return request;
    }

    /// <summary>A text delta and the stop reason of a Messages API event.</summary>
    private static (string? Chunk, string? Stop) ReadAnthropic(JsonElement root) =>
        root.GetProperty("type").GetString() switch
        {
            "content_block_delta" when root.GetProperty("delta").TryGetProperty("text", out var text) => (text.GetString(), null),
            "message_delta" => (null, root.GetProperty("delta").GetProperty("stop_reason").GetString()),
            _ => (null, null),
        };

    /// <summary>The content (or refusal) delta and the finish reason of a Chat Completions chunk.</summary>
    private static (string? Chunk, string? Stop) ReadOpenAi(JsonElement root, ref bool refused)
    {
        // Chunks without choices, such as usage-only chunks, carry nothing to show.
        if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            return (null, null);
        var choice = choices[0];
        string? chunk = null;
        if (choice.TryGetProperty("delta", out var delta))
        {
            // A refusal's text is shown as the answer, and the reply is marked refused.
            if (delta.TryGetProperty("refusal", out var refusal) && refusal.ValueKind == JsonValueKind.String)
            {
                refused = true;
                chunk = refusal.GetString();
            }
            else if (delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
            {
                chunk = content.GetString();
            }
        }
        // finish_reason is null in every chunk but the last.
        var stop = choice.TryGetProperty("finish_reason", out var finish) && finish.ValueKind == JsonValueKind.String ? finish.GetString() : null;
        return (chunk, stop);
    }

    /// <summary>Both APIs put an error's text in error.message, in a failed response and in the stream.</summary>
    private static string? ErrorMessage(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) &&
        error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message)
            ? message.GetString()
            : null;

    private async Task<string> FailureAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string? message = null;
        try
        {
            // The body may not be JSON at all; then the status line is shown instead, for example
            // "502 Bad Gateway".
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            message = ErrorMessage(json.RootElement);
        }
        catch (JsonException)
        {
        }
        message ??= $"{(int)response.StatusCode} {response.ReasonPhrase}";
        // 401 and 403 are reported as a problem with the API key.
        return (int)response.StatusCode is 401 or 403
            ? $"{ProviderName} refused the API key: {message}"
            : $"{ProviderName} could not answer: {message}";
    }
}
