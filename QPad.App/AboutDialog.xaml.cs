/*
 * Shows the about window, with the version its caller passes in.
 */
using System.Windows;

namespace QPad.App;

public partial class AboutDialog : Window
{
    public AboutDialog(string appVersion)
    {
        InitializeComponent();
        VersionText.Text = "Version " + appVersion;
    }
}
