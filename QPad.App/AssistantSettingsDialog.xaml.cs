/*
 * Lets the user pick an assistant provider, a model and an API key, optionally try them with one
 * live request, and hands the result back through Config. The kind field remembers the previous
 * provider so a switch can replace a model name that was only a suggestion, while keeping one
 * typed by hand. One cancellation source is shared: a new test cancels the older one, and closing
 * the dialog cancels a test in flight. Removing closes with DialogResult true but Config null, so
 * callers must check Config, not just the result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media;
using QPad.Assistant;

namespace QPad.App;

public partial class AssistantSettingsDialog : Window
{
    private static readonly Uri AnthropicKeysUri = new("https://console.anthropic.com/settings/keys");
    private static readonly Uri OpenAiKeysUri = new("https://platform.openai.com/api-keys");

    /// <summary>
    /// Source of the test now running, or null; Test_Click compares it by reference so a superseded
    /// test neither reports a timeout nor re-enables the button.
    /// </summary>
    private CancellationTokenSource? cts; 
    /// <summary>
    /// Provider selected before the latest change, needed by ProviderChanged to tell whether the
    /// model text was one of that provider's suggestions.
    /// </summary>
    private AssistantProvider          kind; 

    public AssistantSettingsDialog (AssistantConfig? config)
    {
        InitializeComponent();
        this.kind             = config?.Provider ?? AssistantProvider.Anthropic;
        // The combo index is the enum's numeric value, so the items must be listed in enum order.
        this.ProviderBox.SelectedIndex = (int) this.kind;
        this.PopulateModels (this.kind);
        this.Model.Text       = config?.Model ?? AssistantConfig.DefaultModel (this.kind);
        this.ApiKey.Password  = config?.ApiKey ?? "";
        this.RemoveButton.IsEnabled = config is not null;
        this.RefreshCreateKeyHint();
        this.Closed += (_, _) => this.cts?.Cancel();
        // Focus goes to the model box when a key is already filled in, otherwise to the key box.
        this.Loaded += (_, _) => (this.ApiKey.Password.Length > 0 ? this.Model : (UIElement) this.ApiKey).Focus();
    }

    /// <summary>
    /// The entered settings, or null when the assistant was removed.
    /// </summary>
    public AssistantConfig? Config { get; private set; }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected; Math.Max turns that into the provider with
    /// value 0.
    /// </summary>
    private AssistantProvider Provider => (AssistantProvider) Math.Max (0, this.ProviderBox.SelectedIndex);
    private AssistantConfig   Entered  => new (this.Provider, this.Model.Text.Trim(), this.ApiKey.Password.Trim());

    //----------------------------------------------------------------------
    private void ProviderChanged (object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The handler can run before Model is assigned; this skips that call.
        if (this.Model == null) { return; }

        var from = this.kind; this.kind = this.Provider;
        this.PopulateModels (this.Provider);

        var text = this.Model.Text.Trim();
        // An empty box or a name from the old provider's list becomes the new provider's default;
        // a name typed by hand that is not in that list is kept.
        if (text.Length == 0 || AssistantConfig.SuggestedModels (from).Contains (text))
        {
            this.Model.Text = AssistantConfig.DefaultModel (this.Provider);
        }
        this.RefreshCreateKeyHint();
    }

    private void PopulateModels (AssistantProvider provider)
    {
        var typed         = this.Model.Text;
        this.Model.ItemsSource = AssistantConfig.SuggestedModels (provider);
        this.Model.Text        = typed; // setting ItemsSource blanks the editable part
    }

    private void RefreshCreateKeyHint()
    {
        var openai    = this.Provider == AssistantProvider.OpenAi;
        this.CreateKeyLink.NavigateUri = openai ? OpenAiKeysUri : AnthropicKeysUri;
        this.CreateKeyText.Text        = openai ? "Create an API key at platform.openai.com"
                                                : "Create an API key at console.anthropic.com";
    }

    private void OpenKeysPage (object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the address in the default browser.
        try   { Process.Start (new ProcessStartInfo (e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Win32Exception) { MessageBox.Show (this, "Could not open the browser. Go to " + e.Uri.AbsoluteUri, this.Title); }
        e.Handled = true;
    }

    //----------------------------------------------------------------------
    // One real question, so the key (and the model) are known to work before
    // the dialog closes.
    private async void Test_Click (object sender, RoutedEventArgs e)
    {
        var config = this.Entered;
        if (!config.IsComplete) { this.ShowStatus (false, "Fill in the model and the API key first."); return; }

        this.cts?.Cancel();
        // After 60 seconds the token cancels, which surfaces as OperationCanceledException below.
        var cts = this.cts = new CancellationTokenSource (TimeSpan.FromSeconds(60));
        this.TestButton.IsEnabled = false;
        this.Status.Foreground    = Brushes.Gray;
        this.Status.Text          = "Asking…";

        try
        {
            // Streamed pieces are ignored; only the finished reply is shown.
            var reply = await AssistantClients.Create(config).StreamAsync("Answer with one short sentence.", [new AssistantTurn (true, "Say hello to a QPad user.")], _ => {}, cts.Token);
            this.ShowStatus (true, "Works" + (string.IsNullOrWhiteSpace (reply.Text) ? "." : ": " + reply.Text.Trim()));
        }
        catch (OperationCanceledException) { if (ReferenceEquals (this.cts, cts)) { this.ShowStatus (false, "No answer within a minute."); } }
        catch (AssistantException ex)      { this.ShowStatus (false, ex.Message); }
        finally                            { if (ReferenceEquals (this.cts, cts)) { this.cts = null; this.TestButton.IsEnabled = true; } cts.Dispose(); }
    }

    private void ShowStatus (bool works, string message)
    {
        this.Status.Text       = (works ? "✔ " : "✖ ") + message;
        // Green for success, red for failure.
        this.Status.Foreground = new SolidColorBrush (works ? Color.FromRgb (0x2E, 0x7D, 0x32) : Color.FromRgb (0xC4, 0x2B, 0x1C));
    }

    /// <summary>
    /// Closes as accepted with Config null, which the caller reads as removing the assistant.
    /// </summary>
    private void RemoveAssistant_Click (object sender, RoutedEventArgs e)
    { this.Config = null; this.DialogResult = true; }

    private void Ok_Click (object sender, RoutedEventArgs e)
    {
        var config = this.Entered;
        // Incomplete input keeps the dialog open with an error instead of closing.
        if (!config.IsComplete) { this.ShowStatus (false, "The assistant needs a model and an API key."); return; }
        this.Config = config; this.DialogResult = true;
    }
}
