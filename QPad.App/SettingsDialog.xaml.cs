using System.Windows;
using Microsoft.Win32;
using QPad.Settings;

namespace QPad.App;

/// <summary>The theme, the queries folder and whether error reports are sent.</summary>
public partial class SettingsDialog : Window
{
    public SettingsDialog(ThemeSetting theme, string queriesFolder, bool sendErrorReports)
    {
        InitializeComponent();
        ThemeBox.SelectedIndex = (int)theme;
        FolderBox.Text = queriesFolder;
        ReportsBox.IsChecked = sendErrorReports;
    }

    public ThemeSetting Theme => (ThemeSetting)ThemeBox.SelectedIndex;

    public string QueriesFolder => FolderBox.Text.Trim();

    public bool SendErrorReports => ReportsBox.IsChecked == true;

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = QueriesFolder };
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    // The caller resolves the folder's full path, which an empty text has none of.
    void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (QueriesFolder.Length > 0) DialogResult = true;
    }
}
