namespace FastShare;

/// <summary>
/// The program itself: finishes a restart after an update, writes crashes to the log, sets the
/// theme and opens the main window.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Updater.Apply starts the new build with "--updated <pid>". The old process has to be
        // gone before the files it held can be deleted.
        int at = Array.IndexOf(args, "--updated");
        if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out int previous))
        {
            Updater.WaitForPrevious(previous);
            Updater.CleanStaleFiles();
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Diagnostics.Log("crash", "unhandled exception", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Diagnostics.Log("crash", "unobserved task exception", e.Exception);

        var app = new App();
        app.DispatcherUnhandledException += (_, e) =>
            Diagnostics.Log("crash", "unhandled exception on the UI thread", e.Exception);
        // Before the first window: the dialogs look its brushes up as resources.
        Theme.Apply(false);
        // Made once Run is pumping, so what its constructor starts (sharing) comes back to the UI
        // thread. The first window made is Application.MainWindow, which SettingsWindow reaches for.
        app.Startup += (_, _) => new MainWindow().Show();
        app.Run();
    }
}
