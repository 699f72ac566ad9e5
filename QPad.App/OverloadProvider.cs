/*
 * Serves the editor's parameter-info window one overload at a time from a SignatureHelp.
 * SelectedIndex picks the overload, and each change raises notifications for the index text,
 * header and content, which the window then reads again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ICSharpCode.AvalonEdit.CodeCompletion;

namespace QPad.App;

/// <summary>The overloads of a call for the editor's parameter-info window, with the argument at the caret in bold.</summary>
public sealed class OverloadProvider(SignatureHelp help) : IOverloadProvider
{
    /// <summary>
    /// Starts at the overload the help marks active.
    /// </summary>
    int selectedIndex = help.ActiveSignature;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            selectedIndex = value;
            // The window redraws each of these when told that it changed.
            foreach (var name in new[] { nameof(SelectedIndex), nameof(CurrentIndexText), nameof(CurrentHeader), nameof(CurrentContent) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public int Count => help.Signatures.Count;

    /// <summary>
    /// One-based for display: index 1 of 3 shows "2 of 3".
    /// </summary>
    public string CurrentIndexText => $"{SelectedIndex + 1} of {Count}";

    public object CurrentHeader
    {
        get
        {
            var signature = help.Signatures[SelectedIndex];
            var header = new TextBlock { TextWrapping = TextWrapping.Wrap };
            header.Inlines.Add(signature.Prefix);
            for (var i = 0; i < signature.Parameters.Count; i++)
            {
                if (i > 0) header.Inlines.Add(", ");
                // The same active parameter index is bolded in whichever overload is shown.
                header.Inlines.Add(new Run(signature.Parameters[i]) { FontWeight = i == help.ActiveParameter ? FontWeights.Bold : FontWeights.Normal });
            }
            header.Inlines.Add(")");
            return header;
        }
    }

    public object CurrentContent => help.Signatures[SelectedIndex].Documentation;
}
