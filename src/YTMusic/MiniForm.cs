/*
 * Hosts a small borderless topmost WebView2 window that shows playback state and turns clicks in
 * its page into commands. The owner sends state JSON through Push and an accent through
 * PushAccent. Both are cached and posted only after the page has loaded, and state is posted only
 * while the window is visible. NavigationCompleted and OnVisibleChanged replay the cache. Page
 * messages are JSON with a cmd property: drag moves the window, and every other cmd is raised
 * through Command.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace YTMusic;

internal sealed class MiniForm : Form
{
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(18, 18, 20) };
    private readonly CoreWebView2Environment _env;
    /// <summary>
    /// Holds only the newest state JSON, because each Push overwrites it, so a replay sends just
    /// the current state.
    /// </summary>
    private string? _pending;
    /// <summary>
    /// Set once the page has loaded; until then posts wait in the cache.
    /// </summary>
    private bool _ready;
    private string? _accent;

    /// <summary>
    /// Receives the cmd string and a cloned root element that stays valid after the parsed document
    /// is disposed.
    /// </summary>
    public event Action<string, JsonElement>? Command;

    public MiniForm(CoreWebView2Environment env, Point? location)
    {
        _env = env;
        Text = "YouTube Music mini player";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(18, 18, 20);
        Size = new Size(380, 112);
        StartPosition = FormStartPosition.Manual;
        var wa = Screen.PrimaryScreen!.WorkingArea;
        var def = new Point(wa.Right - Width - 24, wa.Bottom - Height - 24);
        var loc = location ?? def;
        // A saved location is kept only if some screen's working area holds the whole window.
        // Otherwise the window goes to the bottom-right of the primary screen: with a 1920x1040
        // working area that is (1516, 904).
        Location = Screen.AllScreens.Any(s => s.WorkingArea.Contains(new Rectangle(loc, Size))) ? loc : def;
        Controls.Add(_web);
        Load += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        await _web.EnsureCoreWebView2Async(_env);
        var core = _web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
                var cmd = doc.RootElement.GetProperty("cmd").GetString() ?? "";
                if (cmd == "drag")
                {
                    // ReleaseCapture + WM_NCLBUTTONDOWN/HTCAPTION hands the
                    // drag to Windows, which keeps tracking outside this HWND.
                    ReleaseCapture();
                    SendMessage(Handle, 0x00A1, 2, 0);
                    return;
                }
                // Clone is needed because doc is disposed when the handler returns. A message
                // without a cmd property throws and is dropped by the catch.
                Command?.Invoke(cmd, doc.RootElement.Clone());
            }
            catch { }
        };
        core.NavigationCompleted += (_, _) =>
        {
            _ready = true;
            // Replay the last pushed state so a hidden-then-shown mini is current.
            if (_pending is not null) core.PostWebMessageAsJson(_pending);
            if (_accent is not null) core.PostWebMessageAsJson(_accent);
        };
        core.NavigateToString(MainForm.Resource("mini.html"));
    }

    public void Push(string json)
    {
        _pending = json;
        if (!_ready || !Visible) return;   // don't spin up a hidden renderer; OnVisibleChanged replays
        try { _web.CoreWebView2.PostWebMessageAsJson(json); } catch { }
    }

    public void PushAccent(string hex)
    {
        // Stored as {"accent": hex} and, unlike Push, sent even while the window is hidden.
        _accent = JsonSerializer.Serialize(new { accent = hex });
        if (_ready) { try { _web.CoreWebView2.PostWebMessageAsJson(_accent); } catch { } }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Nothing is replayed while hidden or before the page has loaded; NavigationCompleted
        // covers the second case.
        if (!Visible || !_ready) return;
        try
        {
            if (_pending is not null) _web.CoreWebView2.PostWebMessageAsJson(_pending);
            if (_accent is not null) _web.CoreWebView2.PostWebMessageAsJson(_accent);
        }
        catch { }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int round = 2;   // DWMWCP_ROUND
        // Runs on every handle creation, so a recreated handle gets the same styling; 4 is the
        // byte size of the int value.
        DwmSetWindowAttribute(Handle, 33, ref round, 4);
        // Dark mode for the window frame.
        int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4);
        // No border colour around the window (DWMWA_COLOR_NONE).
        int none = -2; DwmSetWindowAttribute(Handle, 34, ref none, 4);
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, int wParam, int lParam);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int val, int size);
}
