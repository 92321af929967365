using System;
using System.Windows;
using System.Windows.Threading;

namespace BrabeDor;

/// <summary>
/// The starting point of the application. It shows the first window and sees
/// anything that goes wrong.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Marking it handled keeps the app open after the message instead of letting the exception end
    /// the process.
    /// </summary>
    public App()
    {
        // A failure must never look like a clean result. If the app itself
        // breaks, it says so rather than doing nothing.
        DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, "Seldelio SiteSentry",
                MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
    }

    // Commands given on the command line run without a window, so the program
    // first asks whether it was given commands at all.
    protected override void OnStartup(StartupEventArgs e)
    {
        if (Cli.IsCommandLine(e.Args))
        {
            // The command's result becomes the process exit code, and base.OnStartup never runs,
            // so no window opens.
            Environment.Exit(Cli.Run(e.Args));
            return;
        }
        base.OnStartup(e);
    }
}
