/*
 * Checks the assistant clients for both providers against the VendorServer endpoints. Streamed
 * chunks arrive in order and join into the reply text, a reply cut at the token limit is marked
 * truncated, and a 401 becomes an AssistantException. AssistantPrompt.Conversation appends the
 * question turn. The constructor puts the fixture's address into the address variable before any
 * client is created, so every test reaches the same server.
 */
using QPad.Assistant;
using Xunit;

namespace QPad.Tests;

public sealed class AssistantTests : IClassFixture<VendorServerFixture>
{
    public AssistantTests(VendorServerFixture vendor) => Environment.SetEnvironmentVariable(AssistantClients.AddressVariable, vendor.Address.ToString());

    /// <summary>
    /// Sends one user turn and collects each streamed chunk through chunks.Add. The default key is
    /// one the server accepts, while "bad" takes its 401 branch.
    /// </summary>
    private static Task<AssistantReply> AskAsync(AssistantProvider provider, string question, List<string> chunks, string apiKey = "key") =>
        AssistantClients.Create(new AssistantConfig(provider, AssistantConfig.DefaultModel(provider), apiKey))
            .StreamAsync("Answer briefly.", [new AssistantTurn(true, question)], chunks.Add, default);

    [Theory]
    [InlineData(AssistantProvider.Anthropic)]
    [InlineData(AssistantProvider.OpenAi)]
    public async Task AnswerStreamsInChunksInOrder(AssistantProvider provider)
    {
        var chunks = new List<string>();

        var reply = await AskAsync(provider, "How do I group orders by month?", chunks);

        // AnswerAsync splits "You asked: " plus the question on spaces and sends every word after
        // the first with a leading space, so nine words give these nine chunks.
        Assert.Equal(["You", " asked:", " How", " do", " I", " group", " orders", " by", " month?"], chunks);
        Assert.Equal("You asked: How do I group orders by month?", reply.Text);
        Assert.False(reply.Truncated);
        Assert.False(reply.Refused);
    }

    [Theory]
    [InlineData(AssistantProvider.Anthropic)]
    [InlineData(AssistantProvider.OpenAi)]
    public async Task AnswerCutAtTheLengthLimitIsTruncated(AssistantProvider provider)
    {
        var chunks = new List<string>();

        // The answer is "You asked: " followed by MaxTokens words, which makes MaxTokens + 2
        // words. Only MaxTokens of them arrive as chunks, and the server ends with the max_tokens
        // or length reason.
        var reply = await AskAsync(provider, string.Join(' ', Enumerable.Repeat("word", AssistantClient.MaxTokens)), chunks);

        Assert.True(reply.Truncated);
        Assert.Equal(AssistantClient.MaxTokens, chunks.Count);
    }

    [Theory]
    [InlineData(AssistantProvider.Anthropic, "invalid x-api-key")]
    [InlineData(AssistantProvider.OpenAi, "Incorrect API key provided")]
    public async Task ProviderErrorIsRaisedAsAssistantException(AssistantProvider provider, string providerMessage)
    {
        var chunks = new List<string>();

        var error = await Assert.ThrowsAsync<AssistantException>(() => AskAsync(provider, "Hello?", chunks, apiKey: "bad"));

        // The server writes the 401 body and returns before sending any event, so no chunk reaches
        // the callback.
        Assert.Contains("refused the API key", error.Message);
        Assert.Contains(providerMessage, error.Message);
        Assert.Empty(chunks);
    }

    [Fact]
    public void ConversationEndsWithTheQuestionAndTheSchemaWhenThereIsOne()
    {
        List<AssistantTurn> history = [new(true, "First?"), new(false, "First answer.")];

        var withSchema = AssistantPrompt.Conversation(history, "Orders(Id int, Placed datetime)", "Orders per month?");
        var without = AssistantPrompt.Conversation(history, null, "Orders per month?");

        // The history comes through unchanged at the front, and the caller's list still holds two
        // turns afterwards, so Conversation leaves its input alone.
        Assert.Equal(history, withSchema.Take(2));
        var question = withSchema[2];
        Assert.True(question.IsUser);
        Assert.Contains("Orders(Id int, Placed datetime)", question.Text);
        Assert.EndsWith("Orders per month?", question.Text);
        Assert.Equal(3, without.Count);
        Assert.DoesNotContain("Orders(Id", without[2].Text);
        Assert.EndsWith("Orders per month?", without[2].Text);
        Assert.Equal(2, history.Count);
    }
}
