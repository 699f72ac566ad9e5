// Compile stand-in for AvalonEdit (the WPF editor control QPad uses), which NuGet does not serve here.
// It holds only the types and members the app calls, so that QPad.App builds off Windows; on Windows
// the app references the real AvalonEdit package instead. Nothing here edits or draws text.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : Control
    {
    }
}
