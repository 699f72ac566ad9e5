namespace QPad.Assistant;

/// <summary>The providers, in the order the settings dialog lists them.</summary>
public enum AssistantProvider
{
    Anthropic,
    OpenAi,
}

/// <summary>The assistant's provider, model and the user's API key.</summary>
public sealed record AssistantConfig(AssistantProvider Provider, string Model, string ApiKey)
{
    private static readonly string[] AnthropicModels = ["claude-sonnet-4-5", "claude-opus-4-1", "claude-haiku-4-5"];
    private static readonly string[] OpenAiModels = ["gpt-5", "gpt-5-mini", "gpt-4.1"];

    public bool IsComplete => !string.IsNullOrWhiteSpace(Model) && !string.IsNullOrWhiteSpace(ApiKey);

    public static string DefaultModel(AssistantProvider provider) => SuggestedModels(provider)[0];

    public static IReadOnlyList<string> SuggestedModels(AssistantProvider provider) =>
        provider == AssistantProvider.OpenAi ? OpenAiModels : AnthropicModels;
}

/// <summary>One message of a conversation: the user's or the assistant's.</summary>
public sealed record AssistantTurn(bool IsUser, string Text);

/// <summary>A whole answer: <see cref="Refused"/> when the provider declined, <see cref="Truncated"/> when it reached the length limit.</summary>
public sealed record AssistantReply(string Text, bool Refused, bool Truncated);

/// <summary>The provider could not answer; the message says why, for the user.</summary>
public sealed class AssistantException(string message) : Exception(message);

public static class AssistantPrompt
{
    /// <summary>The turns to send: the history, then the question with the connection's schema.</summary>
    public static IReadOnlyList<AssistantTurn> Conversation(List<AssistantTurn> history, string? schema, string question) =>
    [
        .. history,
        new AssistantTurn(true, schema is null
            ? "The tab has no database connection.\n\n" + question
            : $"The schema of the tab's database:\n\n{schema}\n\n{question}"),
    ];
}
