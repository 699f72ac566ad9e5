/*
 * Shows a themed, collapsible list of run errors, one row per entry, under a heading built by
 * RunError.Summary. Show rebuilds every row from the given list, and Clear is Show with an empty
 * list, which collapses the panel. Each row keeps its glyph and kind in Tag, so ApplyTheme can
 * recolour existing rows after a theme switch. Clicking a row that has a line calls the goTo
 * callback. Context menus copy error text, or pass a saved report path to the reveal callback.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QPad.Themes;

namespace QPad.App;

/// <summary>
/// Error panel listing one row per error: clicking a located row jumps to its line, "×" closes,
/// and right-click copies the error text - for the clicked entry, or all of them - or opens the
/// saved error report.
/// </summary>
public sealed class ErrorPanel : Border
{
    readonly TextBlock _heading = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel _rows = new();
    /// <summary>
    /// Receives the one-based line and the column, with 1 used when the error has no column.
    /// </summary>
    readonly Action<int, int> _goTo;
    readonly Action<string?> _reveal;
    /// <summary>
    /// Starts as an empty array, so Errors and the panel-level "Copy all errors" item never see
    /// null.
    /// </summary>
    IReadOnlyList<RunError> _errors = Array.Empty<RunError>();

    public ErrorPanel(Action<int, int> goTo, Action<string?> reveal)
    {
        _goTo = goTo;
        _reveal = reveal;
        // Stays hidden until Show is given a non-empty list.
        Visibility = Visibility.Collapsed;
        BorderThickness = new Thickness(0, 0, 0, 1);
        Padding = new Thickness(10, 6, 6, 8);

        var close = new Button
        {
            Content = "×", FontSize = 14, Padding = new Thickness(6, 0, 6, 1),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Focusable = false, ToolTip = "Close", VerticalAlignment = VerticalAlignment.Center,
        };
        close.Click += (_, _) => Clear();
        DockPanel.SetDock(close, Dock.Right);

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // The close button is added before the heading, so the heading, as the DockPanel's last
        // child, fills the remaining width.
        top.Children.Add(close);
        top.Children.Add(_heading);
        DockPanel.SetDock(top, Dock.Top);
        Child = new DockPanel { Children = { top, new ScrollViewer
        {
            Content = _rows, MaxHeight = 170,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        } } };
        // Built with null, so the panel-level menu offers only "Copy all errors"; each row sets
        // its own menu.
        ContextMenu = BuildMenu(null);
        ApplyTheme();
    }

    /// <summary>The errors currently shown.</summary>
    public IReadOnlyList<RunError> Errors => _errors;

    /// <summary>Shows the panel with one row per error, replacing the previous display.</summary>
    public void Show(IReadOnlyList<RunError> errors)
    {
        // Must be assigned before the rows are built, because BuildMenu reads _errors.Count to
        // decide whether a row gets "Copy all errors".
        _errors = errors;
        // Clearing first makes repeated calls replace the rows instead of appending to them.
        _rows.Children.Clear();
        foreach (var error in errors) _rows.Children.Add(BuildRow(error));
        _heading.Text = RunError.Summary(errors);
        // An empty list collapses the panel, which is how Clear and the close button hide it.
        Visibility = errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // BuildRow leaves glyphs uncoloured, so this call colours the new rows.
        ApplyTheme();
    }

    public void Clear() => Show(Array.Empty<RunError>());

    public void ApplyTheme()
    {
        // The palette is chosen on every call, so calling this again after a theme change updates
        // rows that already exist.
        var p = ThemeManager.IsDark ? Dark : Light;
        Background = ThemeManager.Brush(p.Background);
        BorderBrush = ThemeManager.Brush(p.Border);
        TextElement.SetForeground(this, ThemeManager.Brush(p.Text));
        // glyphs follow the severity, so a mixed set reads at a glance
        foreach (var (glyph, kind) in _rows.Children.OfType<FrameworkElement>().Select(r => r.Tag)
                                              .OfType<(TextBlock Glyph, RunErrorKind Kind)>())
            glyph.Foreground = ThemeManager.Brush(kind == RunErrorKind.Warning ? p.Warning : p.Error);
    }

    UIElement BuildRow(RunError error)
    {
        // Warnings get "⚠", and every other kind gets "✖".
        var glyph = new TextBlock { Text = error.Kind == RunErrorKind.Warning ? "⚠" : "✖", Margin = new Thickness(0, 0, 6, 0) };
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Inlines.Add(new Run(error.Heading) { FontWeight = FontWeights.SemiBold });
        text.Inlines.Add(new Run(": " + error.Message));

        DockPanel.SetDock(glyph, Dock.Left);
        var line = new DockPanel { Children = { glyph, text } };
        // Tag holds the (glyph, kind) tuple that ApplyTheme matches on. The transparent background
        // makes the whole row respond to clicks, not only its text.
        var row = new StackPanel { Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent,
                                   Tag = (glyph, error.Kind), ContextMenu = BuildMenu(error) };
        row.Children.Add(line);
        // Screen readers announce the same text that "Copy error" puts on the clipboard.
        AutomationProperties.SetName(row, error.CopyText);
        if (error.Line is { } oneBased)
        {
            row.Cursor = Cursors.Hand;
            row.ToolTip = $"Click to go to line {oneBased}";
            row.MouseLeftButtonUp += (_, _) => _goTo(oneBased, error.Column ?? 1);
        }
        // A stack trace expander appears only for non-empty details, with trailing whitespace
        // trimmed.
        if (error.Details is { Length: > 0 } details)
        {
            row.Children.Add(new Expander
            {
                Header = "Stack trace", Margin = new Thickness(16, 2, 0, 0),
                Content = new TextBlock
                {
                    Text = details.TrimEnd(), TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily("Consolas"), FontSize = 12,
                },
            });
        }
        return row;
    }

    ContextMenu BuildMenu(RunError? error)
    {
        var menu = new ContextMenu();
        if (error is not null) menu.Items.Add(Item("Copy error", () => Clipboard.SetText(error.CopyText)));
        // A row menu adds "Copy all errors" only when more than one error is shown, because with a
        // single error it would copy the same text as "Copy error".
        if (error is null || _errors.Count > 1)
            menu.Items.Add(Item("Copy all errors", () => Clipboard.SetText(RunError.CopyAll(_errors))));
        if (error?.ReportPath is { } path)
            menu.Items.Add(Item("Show saved error report", () => _reveal(path)));
        return menu;
    }

    private static MenuItem Item(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>
    /// Colours are hex strings that ThemeManager.Brush turns into brushes.
    /// </summary>
    record Palette(string Background, string Border, string Text, string Error, string Warning);
    static readonly Palette Light = new("#FFF4CE", "#E6C65C", "#1F1F1F", "#C42B1C", "#9D5D00");
    static readonly Palette Dark = new("#433519", "#7A6224", "#F0F0F0", "#FF99A4", "#FCE100");
}
