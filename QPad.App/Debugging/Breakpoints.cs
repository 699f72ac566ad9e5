using ICSharpCode.AvalonEdit.Document;

namespace QPad.App.Debugging;

/// <summary>A tab's breakpoint lines; each is anchored in the text, so it moves with the line when text is edited above it.</summary>
public sealed class Breakpoints(TextDocument document)
{
    readonly List<TextAnchor> anchors = [];

    public event EventHandler? Changed;

    /// <summary>The 1-based lines, in order; a line whose text was deleted loses its breakpoint.</summary>
    public IReadOnlyList<int> Lines => anchors.Where(a => !a.IsDeleted).Select(a => a.Line).Distinct().Order().ToList();

    public void Set(IReadOnlyList<int> lines)
    {
        anchors.Clear();
        foreach (var line in lines.Where(l => l >= 1 && l <= document.LineCount))
            anchors.Add(document.CreateAnchor(document.GetLineByNumber(line).Offset));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sets a breakpoint on the line, or removes the one there.</summary>
    public void Toggle(int line)
    {
        var lines = Lines;
        Set(lines.Contains(line) ? lines.Where(l => l != line).ToList() : [.. lines, line]);
    }
}
