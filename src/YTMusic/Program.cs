/*
 * Starts the app as a single instance, or runs an offline accent check and exits. A named mutex
 * marks the first instance. A later launch signals a named auto-reset event and quits, and a
 * background thread in the first instance waits on that event and asks the main form to show
 * itself. Self-test and probe runs skip both the hand-off and the listener.
 */
namespace YTMusic;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Offline aid for the accent function: writes the extracted hex
        // to %TEMP%\ytm-accent.txt (valid hex or null).
        if (args.Length == 2 && args[0] == "--accent-test")
        {
            var bytes = new System.Net.Http.HttpClient().GetByteArrayAsync(args[1]).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "ytm-accent.txt"), AccentColor.From(bytes) ?? "null");
            return;
        }

        using var mutex = new Mutex(true, "FenroRel.YTMusic.Instance", out bool firstInstance);
        const string eventName = "FenroRel.YTMusic.Show";
        // Takes the argument after --probe: "--probe out.txt" gives out.txt, and a trailing
        // --probe gives null.
        var probePath = args.SkipWhile(a => a != "--probe").Skip(1).FirstOrDefault();
        bool selfTest = args.Contains("--selftest") || probePath != null;
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
        if (!firstInstance && !selfTest)
        {
            show.Set();                                // hand off to the running instance
            return;
        }

        ApplicationConfiguration.Initialize();
        var form = new MainForm(selfTest, probePath);
        if (!selfTest)
        {
            _ = form.Handle;                           // BeginInvoke needs the handle before the first signal
            new Thread(() =>
            {
                while (show.WaitOne())
                    form.BeginInvoke(form.ShowFromTray);
            }) { IsBackground = true }.Start();
        }

        Application.Run(form);
    }
}
