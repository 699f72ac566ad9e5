/*
 * Fills the form from a ConnectionSettings record, and builds a new record from the form with a
 * with-expression, so the Id and any field the form does not show carry over. The provider combo's
 * index doubles as the DatabaseProvider value and picks the matching schema reader, which tests
 * the connection and lists the databases. OK stores the edited record in Settings and closes the
 * dialog with a true result.
 */
using System.Windows;
using Microsoft.Win32;
using QPad.Data;

namespace QPad.App;

/// <summary>Edits a connection: SQL Server (server, database, login) or SQLite (a file), and optionally the user's own EF Core context.</summary>
public partial class ConnectionDialog : Window
{
    readonly IReadOnlyList<ISchemaReader> schemaReaders;

    public ConnectionDialog(ConnectionSettings settings, IReadOnlyList<ISchemaReader> schemaReaders)
    {
        InitializeComponent();
        Settings = settings;
        this.schemaReaders = schemaReaders;
        NameBox.Text = settings.Name;
        ServerBox.Text = settings.Server;
        // Both boxes get the name because Edited reads SQLite's file from DatabaseBox and SQL
        // Server's database from the DatabaseList combo.
        DatabaseBox.Text = DatabaseList.Text = settings.Database;
        WindowsAuthBox.IsChecked = settings.WindowsAuthentication;
        UserBox.Text = settings.UserName ?? "";
        PasswordBox.Password = settings.Password ?? "";
        AssemblyBox.Text = settings.EfCore?.AssemblyPath ?? "";
        ContextTypeBox.Text = settings.EfCore?.ContextType ?? "";
        // The combo index is cast to and from EfContextCreation, so the XAML item order must match
        // the enum; Options is the choice shown when the connection has no EF settings.
        CreationBox.SelectedIndex = (int)(settings.EfCore?.Creation ?? EfContextCreation.Options);
        EfCoreExpander.IsExpanded = settings.EfCore != null;
        ProviderBox.SelectedIndex = (int)settings.Provider;
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>The connection as edited, with the same Id; read it after OK.</summary>
    public ConnectionSettings Settings { get; private set; }

    bool IsSqlite => ProviderBox.SelectedIndex == (int)DatabaseProvider.Sqlite;

    /// <summary>
    /// First throws when no reader matches the selected provider; Test_Click and
    /// DatabaseList_Opened catch that along with connection errors.
    /// </summary>
    ISchemaReader Reader => schemaReaders.First(r => r.Provider == (DatabaseProvider)ProviderBox.SelectedIndex);

    void Provider_Changed(object sender, RoutedEventArgs e)
    {
        // SelectionChanged fires while InitializeComponent is still building the window.
        if (ServerPanel == null) return;
        ServerPanel.Visibility = IsSqlite ? Visibility.Collapsed : Visibility.Visible;
        LoginPanel.Visibility = WindowsAuthBox.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        DatabaseLabel.Text = IsSqlite ? "Database file" : "Database";
        DatabaseBrowse.Visibility = IsSqlite ? Visibility.Visible : Visibility.Collapsed;
    }

    void BrowseDatabase_Click(object sender, RoutedEventArgs e) =>
        Browse(DatabaseBox, "SQLite databases|*.db;*.sqlite;*.sqlite3|All files|*.*");

    void BrowseAssembly_Click(object sender, RoutedEventArgs e) => Browse(AssemblyBox, "Assemblies|*.dll");

    void Browse(System.Windows.Controls.TextBox target, string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter, FileName = target.Text };
        // Only an accepted dialog changes the box; Cancel leaves its text as it was.
        if (dialog.ShowDialog(this) == true) target.Text = dialog.FileName;
    }

    async void Test_Click(object sender, RoutedEventArgs e)
    {
        // Tests the form as it stands now, not the saved settings, and any failure's message goes
        // to the status line.
        try { StatusText.Text = await Reader.TestConnectionAsync(Edited().BuildConnectionString()); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    // Listed for the server and login alone, so a database name half typed doesn't fail the login.
    async void DatabaseList_Opened(object sender, EventArgs e)
    {
        try { DatabaseList.ItemsSource = await Reader.ListDatabasesAsync((Edited() with { Database = "" }).BuildConnectionString()); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Settings is replaced only here, so closing without OK leaves the caller's record
        // untouched.
        Settings = Edited();
        DialogResult = true;
    }

    ConnectionSettings Edited()
    {
        // SQLite takes the path typed in DatabaseBox, SQL Server the name in the editable list.
        var database = (IsSqlite ? DatabaseBox.Text : DatabaseList.Text).Trim();
        var windowsAuthentication = WindowsAuthBox.IsChecked == true;
        // Without an assembly the connection uses QPad's generated context.
        var efCore = AssemblyBox.Text.Trim().Length == 0
            ? null
            : new EfCoreSettings(AssemblyBox.Text.Trim(), ContextTypeBox.Text.Trim(), (EfContextCreation)CreationBox.SelectedIndex);
        // An empty name falls back to the database: with the name left blank and database Sales,
        // Name becomes Sales. With Windows authentication the login is set to null, so no stale
        // user or password stays in the record.
        return Settings with
        {
            Name = NameBox.Text.Trim().Length > 0 ? NameBox.Text.Trim() : database,
            Provider = (DatabaseProvider)ProviderBox.SelectedIndex,
            Server = ServerBox.Text.Trim(),
            Database = database,
            WindowsAuthentication = windowsAuthentication,
            UserName = windowsAuthentication ? null : UserBox.Text.Trim(),
            Password = windowsAuthentication ? null : PasswordBox.Password,
            EfCore = efCore,
        };
    }
}
