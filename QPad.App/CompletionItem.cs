using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace QPad.App;

/// <summary>One entry of a completion list as the editor's completion window shows and inserts it.</summary>
public sealed class CompletionItem(CompletionEntry entry, CompletionResult result) : ICompletionData
{
    public ImageSource? Image => null;

    public string Text => entry.DisplayText;

    public object Content => entry.DisplayText;

    /// <summary>Filled in when the window asks for it, since the description takes a lookup of its own.</summary>
    public object Description
    {
        get
        {
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 500 };
            _ = ShowDescriptionAsync(block);
            return block;
        }
    }

    public double Priority => 0;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        // In suggestion mode a typed character (a space, a bracket) only closes the list; the entry is
        // inserted only when chosen with Enter, Tab or the mouse.
        if (result.IsSuggestionMode && insertionRequestEventArgs is TextCompositionEventArgs) return;
        textArea.Document.Replace(completionSegment, entry.InsertText);
    }

    async Task ShowDescriptionAsync(TextBlock block) => block.Text = await entry.Description();
}
