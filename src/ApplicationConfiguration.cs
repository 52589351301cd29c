/*
 * Sets process-wide Windows Forms defaults: visual styles, GDI text rendering and per-monitor DPI
 * awareness. It must run before any form exists.
 */
using System.Runtime.InteropServices;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { SetProcessDpiAwarenessContext(-4); } catch { }   // -4: DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
    }

    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(nint value);
}
