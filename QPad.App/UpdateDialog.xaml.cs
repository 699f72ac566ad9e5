using System.Diagnostics;
using System.Windows;
using QPad.Updates;

namespace QPad.App;

/// <summary>Offers a newer version: open its download page, skip it, or ask again later.</summary>
public partial class UpdateDialog : Window
{
    readonly AvailableUpdate update;

    public UpdateDialog(AvailableUpdate update, string currentVersion)
    {
        InitializeComponent();
        this.update = update;
        HeadingText.Text = $"QPad {update.Version} is available. You have {currentVersion}.";
        NotesBox.Text = update.Notes;
    }

    /// <summary>
    /// Closing the window any other way leaves Later.
    /// </summary>
    public UpdateChoice Choice { get; private set; } = UpdateChoice.Later;

    void Download_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpdateChoice.Download;
        // With UseShellExecute the address opens in the default browser instead of being started
        // as a program.
        Process.Start(new ProcessStartInfo(update.DownloadPage.AbsoluteUri) { UseShellExecute = true });
        Close();
    }

    void Skip_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpdateChoice.Skip;
        Close();
    }
}
