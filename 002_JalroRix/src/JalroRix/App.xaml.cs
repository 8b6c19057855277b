/*
 * Startup prepares the local database and clears old statistics files before checking the license,
 * and no window opens until that check passes. A missing license settings file shows a warning and
 * ends the app with exit code 1; otherwise the main window is shown.
 */
using System.IO;
using System.Windows;
using JalroRix.Engine;
using Sgme.Licensing.Net10;

namespace JalroRix;

public partial class App
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        FirstRunDatabaseSetup.Ensure(AppContext.BaseDirectory);
        QuestionStatsTracker.PurgeLegacyQuestionStatsExports();
        QuestionStatsTracker.PurgeCompletedLocalAnalytics();
        // Keep the app open while the license is checked.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            SgmeLicenseGate.CheckOrExit("sgme-online.xml");
        }
        catch (FileNotFoundException)
        {
            MessageBox.Show(
                $"This copy of The Mystery Files Player has not been licensed yet.{Environment.NewLine}{Environment.NewLine}" +
                "Its license settings file (sgme-online.xml) is missing from the program folder. Please download the player again from download-portal.example.",
                "The Mystery Files",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Returning here skips creating MainWindow, so the process ends without ever showing
            // the game.
            Shutdown(exitCode: 1);
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
        // Restored only after Show, so that closing the main window now ends the app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
    }
}
