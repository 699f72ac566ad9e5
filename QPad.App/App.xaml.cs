/*
 * Builds the application's services once at startup from shared paths and a licence environment,
 * loads the saved themes, then hands every service to the main window and shows it. Exceptions
 * left unhandled on the UI thread go to an error report and a message box instead of ending the
 * process.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using QPad.Context;
using QPad.Data;
using QPad.Diagnostics;
using QPad.EfCore;
using QPad.Licensing.Client;
using QPad.Schema;
using QPad.Settings;
using QPad.Themes;
using QPad.Updates;

namespace QPad.App;

/// <summary>The start: the services QPad runs on, the saved themes, then the window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var paths = AppPaths.Default;
        var environment = LicenseEnvironment.Default;
        var settings = new SettingsService(paths);
        // Runs before any window is created, so the main window below is built only after the
        // saved themes are loaded.
        ThemeManager.Load(settings);
        // The same reader array goes to the schema service and to the main window, which passes
        // readers on to dialogs that pick one by provider.
        ISchemaReader[] readers = [new SqlServerSchemaReader(), new SqliteSchemaReader()];
        var schemas = new SchemaService(readers, settings, paths);
        // The consent flag is read through a lambda at each report, so a later change in settings
        // counts without rebuilding the reporter.
        var errors = new ErrorReporter(paths.ReportsDirectory, environment, () => settings.Current.SendErrorReports);
        var license = new LicenseService(paths, environment);
        var logging = LoggerFactory.Create(builder => builder.AddDebug());
        DispatcherUnhandledException += (_, args) =>
        {
            var ex = args.Exception;
            var report = errors.Report("app", ex.GetType().FullName, ex.Message, ex.ToString(), []);
            // A null report path means none was saved, and the message then leaves out where it
            // is.
            MessageBox.Show(MainWindow, "QPad ran into an error: " + ex.Message + (report == null ? "" : "\n\nThe report is saved in " + report),
                "QPad", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // closes.
            args.Handled = true;
        };
        MainWindow = new MainWindow(settings, schemas, new ContextAssemblyProvider(schemas, paths), new NuGetSearchService(), errors,
            readers, logging.CreateLogger<MainWindow>(), license, new UpdateChecker(environment), new FeatureRequestClient(license, environment),
            new EfConnectionService(), new ScriptRunner());
        MainWindow.Show();
    }
}
