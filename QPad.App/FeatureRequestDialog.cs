/*
 * Collects a free-text feature request and submits it through FeatureRequestClient. Each text
 * change refreshes the length counter, and Send is enabled only when
 * FeatureRequestLimits.Normalize accepts the text and no send is in flight. Every send gets its
 * own cancellation source, which closing the window cancels. After a successful send the text
 * becomes read-only and Cancel becomes Close.
 */
using System.Windows;
using QPad.Licensing;
using QPad.Licensing.Client;

namespace QPad.App;

public partial class FeatureRequestDialog : System.Windows.Window
{
    readonly FeatureRequestClient _client;
    /// <summary>
    /// Replaced on every send; the Closed handler cancels whichever source is current.
    /// </summary>
    CancellationTokenSource? _cts;
    bool _sending;

    public FeatureRequestDialog(FeatureRequestClient client, string email)
    {
        InitializeComponent();
        _client = client;
        PromptText.Text =
            $"Missing something in QPad? Describe it here. The request is sent to vendor.example together with your license ({email}), so we can get back to you if something is unclear.";
        // Capping input at the limit keeps the counter within its maximum.
        MessageBox.MaxLength = FeatureRequestLimits.MaxLength;
        UpdateCounter();
        Closed += (_, _) => _cts?.Cancel();
        Loaded += (_, _) => MessageBox.Focus();
    }

    void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateCounter();

    void UpdateCounter()
    {
        // Nothing is wired up while the window is still being constructed.
        if (CounterText is null) return;
        // The counter uses the trimmed length. For example, "  hello  " counts 5 and shows the
        // minimum-length hint.
        int length = MessageBox.Text.Trim().Length;
        CounterText.Text = length < FeatureRequestLimits.MinLength
            ? "At least 10 characters"
            : $"{length} / {FeatureRequestLimits.MaxLength}";
        // Enablement depends on Normalize, not on the counter's length.
        SendButton.IsEnabled = !_sending && FeatureRequestLimits.Normalize(MessageBox.Text) is not null;
    }

    async void OnSend(object sender, RoutedEventArgs e)
    {
        // Cancels any earlier send before starting a new one.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        SetBusy(true, "Sending…");
        try
        {
            var outcome = await _client.SubmitAsync(MessageBox.Text, cts.Token);
            // Once the window has closed, returning here keeps the reply from being applied to it.
            if (cts.IsCancellationRequested) return;          // closed while the request was out
            SetBusy(false, outcome.Message);
            if (outcome.Success)
            {
                MessageBox.IsReadOnly = true;
                SendButton.Visibility = Visibility.Collapsed;
                CancelButton.Content = "Close";
                CancelButton.Focus();
            }
        }
        catch (OperationCanceledException) { /* window closed while the request was outbound */ }
    }

    /// <summary>
    /// SetBusy(false, …) re-enables the text box and reruns UpdateCounter, so Send comes back after
    /// a failed attempt if the text is still valid.
    /// </summary>
    void SetBusy(bool busy, string status)
    {
        _sending = busy;
        MessageBox.IsEnabled = !busy;
        StatusText.Text = status;
        StatusText.Visibility = Visibility.Visible;
        UpdateCounter();
    }
}
