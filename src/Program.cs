namespace Pelravia;

/// <summary>The entry point and the log every part of the app writes to.</summary>
static class Program
{
    static readonly object logLock = new();

    /// <summary>
    /// --demo runs on made-up texts with its own settings folder; --setup opens the setup wizard;
    /// --hidden starts in the tray (the run command Start with Windows leaves).
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        bool demo = args.Contains("--demo");
        // Must run before anything logs, or early lines go to the real settings folder.
        if (demo) AppData.UseDemoFolder();
        Application.ThreadException += (_, e) => Log("Unhandled: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("Unhandled: " + e.ExceptionObject);
        // Must precede creating any form; UI-thread exceptions then reach ThreadException and are
        // logged instead of ending the app.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Log(demo ? "Started in demo mode" : "Started");
        Application.Run(new MainForm(demo, args.Contains("--setup"), args.Contains("--hidden")));
    }

    /// <summary>Adds a timestamped line to log.txt in the settings folder.</summary>
    public static void Log(string line)
    {
        try
        {
            // Serializes appends, since unhandled-exception handlers can log from other threads.
            lock (logLock)
            {
                Directory.CreateDirectory(AppData.Dir);
                File.AppendAllText(Path.Combine(AppData.Dir, "log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* the log isn't worth stopping work for */ }
    }
}
