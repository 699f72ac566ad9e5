// Stand-in for the vendor's servers, which can't be reached from here: the licence server, the
// feature-request and update endpoints (vendor.example), the error-report upload
// (crashreports.example) and the AI providers' streaming APIs (Anthropic Messages, OpenAI Chat
// Completions). It refuses every activation and refresh, keeps feature requests and reports in
// its data folder, serves the latest version from latest.json and answers an AI question by
// streaming it back; the API key "bad" gets the provider's 401 error.
//   dotnet run --project stubs/VendorServer -- --urls http://127.0.0.1:5080 [--data DIR]
// then set QPAD_VENDOR_URL and QPAD_ASSISTANT_URL to http://127.0.0.1:5080/.
using System.Text.Json;
using System.Text.Json.Nodes;
using QPad.Licensing;

namespace QPad.Stubs;

public static class VendorServer
{
    public static void Main(string[] args) => Start(args).WaitForShutdown();

    /// <summary>Starts listening on --urls; --data is the folder for requests and reports.</summary>
    public static WebApplication Start(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = Directory.CreateDirectory(app.Configuration["data"] ?? "VendorData").FullName;
        var refusal = Results.Json(new { message = "This license key is not valid." }, statusCode: 403);

        app.MapPost("/api/activate", () => refusal);
        app.MapPost("/api/refresh", () => refusal);
        app.MapPost("/api/feature-requests", async (JsonObject request) =>
        {
            if (FeatureRequestLimits.Normalize((string?)request["text"]) is not { } text)
                return Results.Json(new { message = "The request does not meet the limits." }, statusCode: 400);
            var line = JsonSerializer.Serialize(new { email = (string?)request["email"], text });
            await File.AppendAllTextAsync(Path.Combine(data, "feature-requests.jsonl"), line + "\n");
            return Results.Ok();
        });
        app.MapGet("/api/updates/latest", () =>
            Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "latest.json")), "application/json"));
        app.MapPost("/api/reports", async (HttpRequest request) =>
        {
            var folder = Directory.CreateDirectory(Path.Combine(data, "reports")).FullName;
            await using var file = File.Create(Path.Combine(folder, $"{Guid.NewGuid():N}.json"));
            await request.Body.CopyToAsync(file);
            return Results.Ok();
        });
        app.MapPost("/v1/messages", (HttpContext context, JsonObject request) => AnswerAsync(context, request, anthropic: true));
        app.MapPost("/v1/chat/completions", (HttpContext context, JsonObject request) => AnswerAsync(context, request, anthropic: false));
        app.Start();
        return app;
    }

    /// <summary>Streams "You asked: …" word by word in the provider's format, cut at the request's token limit (a word a token).</summary>
    private static async Task AnswerAsync(HttpContext context, JsonObject request, bool anthropic)
    {
        var response = context.Response;
        var key = anthropic ? context.Request.Headers["x-api-key"].ToString() : context.Request.Headers.Authorization.ToString()["Bearer ".Length..];
        if (key == "bad")
        {
            response.StatusCode = 401;
            await response.WriteAsJsonAsync(new { error = new { message = anthropic ? "invalid x-api-key" : "Incorrect API key provided: bad." } });
            return;
        }
        var question = (string?)request["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"];
        var words = ("You asked: " + question).Split(' ');
        var limit = (int?)request[anthropic ? "max_tokens" : "max_completion_tokens"] ?? int.MaxValue;
        var cut = words.Length > limit;
        response.ContentType = "text/event-stream";

        async Task Send(object payload)
        {
            await response.WriteAsync($"data: {JsonSerializer.Serialize(payload)}\n\n");
            await response.Body.FlushAsync();
        }

        for (var i = 0; i < Math.Min(words.Length, limit); i++)
        {
            var text = i == 0 ? words[i] : " " + words[i];
            await Send(anthropic
                ? new { type = "content_block_delta", delta = new { text } }
                : new { choices = new[] { new { delta = new { content = text } } } });
        }
        await Send(anthropic
            ? new { type = "message_delta", delta = new { stop_reason = cut ? "max_tokens" : "end_turn" } }
            : new { choices = new[] { new { finish_reason = cut ? "length" : "stop" } } });
        if (!anthropic) await response.WriteAsync("data: [DONE]\n\n");
    }
}
