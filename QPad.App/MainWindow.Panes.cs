/*
 * Handles the export messages from the results web view and runs the per-tab assistant pane. Each
 * tab keeps its own transcript panel and cancellation source, and ShowTabOutput moves the
 * transcript, assistant buttons, problems and debug pane over to the tab brought forward. An
 * answer arrives as text that ShowAssistantAnswer splits on triple backticks into prose and code
 * blocks, each code block with buttons that change the tab's document.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QPad.Export;

namespace QPad.App;

// The results pane's exports and the assistant pane.
public partial class MainWindow
{
    /// <summary>What the results pane shows of a tab when it comes to the front.</summary>
    private void ShowTabOutput(QueryTab tab)
    {
        // The transcript is a panel the tab owns, so switching tabs puts it in the host without
        // rebuilding any message.
        AssistantHost.Content = tab.AssistantTranscript;
        UpdateAssistantState(tab);
        ListProblems();
        RefreshDebugPanel();
    }

    private Task ShowPendingResultsAsync()
    {
        UpdateResultsView(true);
        return Task.CompletedTask;
    }

    /// <summary>An export button above a table: copy it, save it as CSV or Excel, or open it in Excel.</summary>
    private void ResultView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The page posts a JSON object with the table index in "export" and the action in
        // "format": {"export":1,"format":"csv"} saves the second table.
        using var message = JsonDocument.Parse(e.WebMessageAsJson);
        var index = message.RootElement.GetProperty("export").GetInt32();
        // With no output tables on the current tab, the message is ignored.
        if (Current?.Output.Tables is not { } tables) return;
        var table = tables[index];
        try
        {
            switch (message.RootElement.GetProperty("format").GetString())
            {
                case "copy":
                    Clipboard.SetText(table.ToText());
                    StatusText.Text = "Copied the table.";
                    break;
                case "csv":
                    // A cancelled save dialog returns null, and nothing is written.
                    if (AskExportPath(table, "CSV (*.csv)|*.csv") is { } csv) File.WriteAllText(csv, table.ToCsv(), Encoding.UTF8);
                    break;
                case "xlsx":
                    if (AskExportPath(table, "Excel workbook (*.xlsx)|*.xlsx") is { } xlsx) table.SaveXlsx(xlsx);
                    break;
                case "open":
                    // The table is written to a temp file named by the current time, and the shell
                    // opens it with the program registered for .xlsx.
                    var path = Path.Combine(Path.GetTempPath(), $"QPad {DateTime.Now:yyyy-MM-dd HHmmss}.xlsx");
                    table.SaveXlsx(path);
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Only file and process-start failures are reported in the status line; any other
            // exception propagates.
            StatusText.Text = "Export failed: " + ex.Message;
        }
    }

    private string? AskExportPath(ExportTable table, string filter)
    {
        // The suggested file name is the table's title, or "Results" when it has none.
        var dialog = new SaveFileDialog { Filter = filter, FileName = table.Title ?? "Results" };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private void Ask_Click(object sender, RoutedEventArgs e)
    {
        var question = AssistantQuestion.Text.Trim();
        // Asking needs a current tab with no answer in progress (AssistantCts null) and a question
        // that is not blank.
        if (Current is not { AssistantCts: null } tab || question.Length == 0) return;
        AssistantQuestion.Clear();
        _ = GetAssistantAnswerAsync(tab, question);
    }

    private void StopAssistant_Click(object sender, RoutedEventArgs e) => Current?.AssistantCts?.Cancel();

    private void AssistantSettings_Click(object sender, RoutedEventArgs e) => ShowAssistantSettings();

    private bool ShowAssistantSettings()
    {
        var dialog = new AssistantSettingsDialog(Settings.Assistant) { Owner = this };
        if (dialog.ShowDialog() != true) return false;
        // A null Config is the dialog's Remove.
        Settings.Update(s => s with { Assistant = dialog.Config });
        // True only when the dialog was accepted with a configuration; false on cancel or remove.
        return dialog.Config != null;
    }

    private void UpdateAssistantState(QueryTab tab)
    {
        // The buttons belong to the shared pane, so a background tab's change leaves them alone
        // until ShowTabOutput brings that tab forward.
        if (!ReferenceEquals(tab, Current)) return;
        AskButton.IsEnabled = tab.AssistantCts == null;
        StopAssistantButton.IsEnabled = tab.AssistantCts != null;
    }

    private StackPanel AssistantMessage(QueryTab tab, string text, Brush foreground) =>
        AssistantMessage(tab, "", new TextBlock { Text = text, Foreground = foreground, TextWrapping = TextWrapping.Wrap });

    private StackPanel AssistantMessage(QueryTab tab, string speaker, UIElement content)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        // An empty speaker leaves out the heading, which is what the text-only overload uses.
        if (speaker.Length > 0) panel.Children.Add(new TextBlock { Text = speaker, FontWeight = FontWeights.SemiBold, Foreground = AccentBrush });
        panel.Children.Add(content);
        tab.AssistantTranscript.Children.Add(panel);
        // Scrolls only when the message belongs to the transcript on screen.
        if (ReferenceEquals(tab, Current)) assistantScroll.ScrollToEnd();
        return panel;
    }

    private static TextBox CreateMessageText(string text) => new()
    {
        Text = text,
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
    };

    /// <summary>The tables and columns of the tab's connection, when its schema is loaded.</summary>
    private string? GetAssistantSchema(QueryTab tab) =>
        tab.ConnectionId is { } id && schemas.TryGetCached(id) is { } snapshot
            ? string.Join("\n", snapshot.Objects.Select(o => $"{o.ContextPropertyName} ({(o.Schema.Length == 0 ? "" : o.Schema + ".")}{o.Name}): "
                + string.Join(", ", o.Columns.Select(c => c.PropertyName + " " + c.ClrType))))
            : null;

    /// <summary>Puts the finished answer in place of its box: prose as text, each code block with Replace, Insert and Copy.</summary>
    private void ShowAssistantAnswer(QueryTab tab, StackPanel panel, TextBox answerBox, string text)
    {
        panel.Children.Remove(answerBox);
        // Splitting on ``` alternates prose and code, with even indexes outside the fences and odd
        // ones inside: "a ```sql\nselect 1``` b" gives "a ", "sql\nselect 1" and " b".
        var parts = text.Split("```");
        for (var i = 0; i < parts.Length; i++)
        {
            if (i % 2 == 0)
            {
                if (parts[i].Trim() is { Length: > 0 } prose) panel.Children.Add(CreateMessageText(prose));
                continue;
            }
            // The fence's first line names the language.
            var code = parts[i][(parts[i].IndexOf('\n') + 1)..].TrimEnd();
            var box = CreateMessageText(code);
            box.FontFamily = new FontFamily("Consolas");
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var (label, action) in new (string, Action)[]
            {
                ("Replace query", () => ReplaceWithAssistantCode(tab, code)),
                ("Insert at cursor", () => InsertAssistantCode(tab, code)),
                ("Copy", () => CopyAssistantCode(code)),
            })
            {
                var button = new Button { Content = label, Margin = new Thickness(0, 2, 6, 6), Padding = new Thickness(6, 0, 6, 0) };
                // Each action captures this block's own code and the tab that received the answer.
                button.Click += ToRoutedHandler(action);
                buttons.Children.Add(button);
            }
            panel.Children.Add(box);
            panel.Children.Add(buttons);
        }
    }

    private void UseAssistantCode(QueryTab tab, string code, bool insert)
    {
        // Insert puts the code at the caret; otherwise it replaces the whole document.
        if (insert) tab.Editor.Document.Insert(tab.Editor.CaretOffset, code);
        else tab.Editor.Document.Replace(0, tab.Editor.Document.TextLength, code);
        // Selects the answer's tab and focuses its editor, so typing continues in the changed
        // query.
        EditorTabs.SelectedItem = tab.Item;
        tab.Editor.Focus();
    }
}
