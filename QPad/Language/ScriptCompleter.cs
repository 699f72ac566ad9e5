using Microsoft.CodeAnalysis.Completion;

namespace QPad;

/// <summary>Completion for a tab's C# code, from Roslyn; SQL has SqlCompleter.</summary>
public static class ScriptCompleter
{
    /// <summary>
    /// The completions at offset in the user's text, or null where there are none. trigger is the character just
    /// typed (null for an explicit request); a character that does not start completion there gives null.
    /// </summary>
    public static async Task<CompletionResult?> GetAsync(string text, ScriptKind kind, int offset, List<string> references, ScriptDatabase? database, char? trigger, CancellationToken ct)
    {
        var script = ScriptWorkspace.Open(text, kind, references, database);
        var document = script.Document;
        var service = CompletionService.GetService(document)!;
        int position = script.Source.ToSource(offset);
        var completionTrigger = trigger is { } c ? CompletionTrigger.CreateInsertionTrigger(c) : CompletionTrigger.Invoke;
        if (trigger.HasValue && !service.ShouldTriggerCompletion(await document.GetTextAsync(ct), position, completionTrigger)) return null;
        var list = await service.GetCompletionsAsync(document, position, completionTrigger, cancellationToken: ct);
        if (list.ItemsList.Count == 0 || script.Source.ToUser(list.Span.Start) is not { } start) return null;
        var items = list.ItemsList.Select(item => new CompletionEntry(
            item.DisplayTextPrefix + item.DisplayText + item.DisplayTextSuffix,
            item.Properties.TryGetValue("InsertionText", out var insertion) ? insertion : item.DisplayText,
            async () => (await service.GetDescriptionAsync(document, item))?.Text ?? "")).ToList();
        return new CompletionResult(start, items, list.SuggestionModeItem is not null);
    }
}
