/*
 * Shows the licence state from LicenseService.Current and sends an activation through the service,
 * using a token that is cancelled when the window closes. The state text is rebuilt after each
 * activation attempt, so a new licence shows at once.
 */
using System.Windows;
using QPad.Licensing.Client;

namespace QPad.App;

/// <summary>Shows the licence this install holds and activates one with an e-mail address and a key.</summary>
public partial class LicenseDialog : Window
{
    readonly LicenseService license;
    readonly CancellationTokenSource cts = new();

    public LicenseDialog(LicenseService license)
    {
        InitializeComponent();
        this.license = license;
        EmailBox.Text = license.Current?.Email ?? "";
        ShowState();
        // Closing abandons an activation still waiting for the server.
        Closed += (_, _) => cts.Cancel();
    }

    void ShowState()
    {
        var certificate = license.Current;
        // Pro features can be listed with an end date and still be inactive; HasPremium alone
        // decides the closing sentence.
        StateText.Text = certificate is null
            ? "This copy of QPad is not activated."
            : $"Licensed to {certificate.Email} ({certificate.Edition})"
              + (certificate.PremiumUntil is { } until ? $", Pro features until {until:d}" : "")
              + (license.HasPremium ? "." : ". The Pro features are not active.");
    }

    async void Activate_Click(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        MessageText.Text = "Activating…";
        try
        {
            var error = await license.ActivateAsync(EmailBox.Text, KeyBox.Text, cts.Token);
            // A null result means success; otherwise the service's error text is shown.
            MessageText.Text = error ?? "Activated. Thank you!";
            ShowState();
        }
        catch (OperationCanceledException)
        {
            // The window has closed, so nothing is left to update and the button stays disabled.
            return;
        }
        ActivateButton.IsEnabled = true;
    }
}
