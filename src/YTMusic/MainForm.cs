/*
 * The main window: hosts YouTube Music in a WebView2 with page.js injected. Each state message the
 * script posts ({title, artist, art, playing, pos, dur}) updates the tray text, the taskbar
 * buttons and progress, the Discord status and the mini player, which also gets the track's
 * lyrics and the art's accent colour. Commands from the taskbar buttons and the mini player run
 * in the page through window.ytmCommand. Closing hides the window to the tray; the tray's Quit
 * ends the app. A self-test run has no tray, mini player, Discord or saved settings and exits on
 * the first state message (0) or after 30 s (1); a probe run also writes that message to a file.
 */
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace YTMusic;

internal sealed class MainForm : Form
{
    private const string DiscordAppId = "1325720384462614560";
    private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YTMusic");
    private static readonly string SettingsPath = Path.Combine(DataDir, "settings.json");
    private static readonly HttpClient Http = new();

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(18, 18, 20) };
    private readonly bool _selfTest;
    private readonly string? _probePath;
    private readonly DiscordRpc? _discord;
    private readonly NotifyIcon? _tray;
    private MiniForm? _mini;
    private Taskbar? _taskbar;
    private bool _quitting;
    /// <summary>
    /// The last state as the page sent it, pushed again with lyrics once they arrive.
    /// </summary>
    private Dictionary<string, JsonElement> _state = new();
    private string _track = "", _art = "";
    private JsonElement? _lyrics;

    public MainForm(bool selfTest, string? probePath)
    {
        _selfTest = selfTest;
        _probePath = probePath;
        Text = "YouTube Music";
        Size = new Size(1200, 800);
        BackColor = Color.FromArgb(18, 18, 20);
        Controls.Add(_web);
        Load += async (_, _) => await InitAsync();
        if (selfTest)
        {
            var timeout = new System.Windows.Forms.Timer { Interval = 30000 };
            timeout.Tick += (_, _) => Finish(null);
            timeout.Start();
            return;
        }
        _discord = new DiscordRpc(DiscordAppId);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Show", null, (_, _) => ShowFromTray());
        menu.Items.Add("Mini player", null, (_, _) => { if (_mini is { Visible: true }) _mini.Hide(); else _mini?.Show(); });
        menu.Items.Add("Quit", null, (_, _) => Quit());
        _tray = new NotifyIcon { Icon = Icon, Text = Text, ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    public static string Resource(string name)
    {
        using var reader = new StreamReader(typeof(MainForm).Assembly.GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }

    private async Task InitAsync()
    {
        var env = await CoreWebView2Environment.CreateAsync(userDataFolder: DataDir);
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        core.WebMessageReceived += (_, e) => OnState(e.TryGetWebMessageAsString());
        await core.AddScriptToExecuteOnDocumentCreatedAsync(Resource("page.js"));
        core.Navigate("https://music.youtube.com");
        if (_selfTest) return;
        _mini = new MiniForm(env, LoadLocation());
        _mini.Command += OnMiniCommand;
        _mini.Move += (_, _) => SaveLocation();
        _mini.VisibleChanged += (_, _) => { if (!_mini.Visible) SaveLocation(); };
    }

    private void OnState(string json)
    {
        if (_selfTest) { Finish(json); return; }
        try
        {
            _state = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;
            string title = _state["title"].GetString() ?? "", artist = _state["artist"].GetString() ?? "", art = _state["art"].GetString() ?? "";
            bool playing = _state["playing"].GetBoolean();
            double pos = _state["pos"].GetDouble(), dur = _state["dur"].GetDouble();
            string tip = title.Length > 0 ? title + " - " + artist : Text;
            _tray!.Text = tip.Length > 63 ? tip[..63] : tip;
            _taskbar?.Update(title != "", playing, pos, dur);
            _ = _discord!.UpdateAsync(title, artist, art, playing, pos, dur);
            if (title + "|" + artist != _track)
            {
                _track = title + "|" + artist;
                _lyrics = null;
                if (title.Length > 0) _ = FindLyricsAsync(_track, title, artist, dur);
            }
            if (art != _art)
            {
                _art = art;
                if (art.Length > 0) _ = AccentAsync(art);
            }
            PushState();
        }
        catch { }
    }

    private void PushState()
    {
        if (_lyrics is { } lyrics) _state["lyrics"] = lyrics;
        _mini?.Push(JsonSerializer.Serialize(_state));
    }

    private async Task FindLyricsAsync(string track, string title, string artist, double dur)
    {
        var json = await Lyrics.FindAsync(title, artist, dur);
        if (track != _track) return;   // the track changed while the lookup ran
        using var doc = JsonDocument.Parse(json);
        _lyrics = doc.RootElement.Clone();
        PushState();
    }

    private async Task AccentAsync(string art)
    {
        try
        {
            var hex = AccentColor.From(await Http.GetByteArrayAsync(art));
            if (hex is not null && art == _art) _mini?.PushAccent(hex);
        }
        catch { }
    }

    private void OnMiniCommand(string cmd, JsonElement msg)
    {
        if (cmd == "show") ShowFromTray();
        else if (cmd == "close") _mini!.Hide();
        else if (cmd is "prev" or "toggle" or "next" or "seek")
            RunInPage(cmd, msg.TryGetProperty("t", out var t) ? t.GetDouble() : 0);
    }

    /// <summary>
    /// Calls page.js's window.ytmCommand({cmd, t}); t is the seek target in seconds.
    /// </summary>
    private void RunInPage(string cmd, double t = 0)
    {
        try { _ = _web.CoreWebView2.ExecuteScriptAsync("window.ytmCommand(" + JsonSerializer.Serialize(new { cmd, t }) + ")"); } catch { }
    }

    private void Finish(string? json)
    {
        if (_probePath is not null) File.WriteAllText(_probePath, json ?? "no state message within 30 s");
        Environment.Exit(json is null ? 1 : 0);
    }

    private static Point? LoadLocation()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            return new Point(doc.RootElement.GetProperty("x").GetInt32(), doc.RootElement.GetProperty("y").GetInt32());
        }
        catch { return null; }
    }

    private void SaveLocation()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new { x = _mini!.Left, y = _mini.Top }));
        }
        catch { }
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void Quit()
    {
        _quitting = true;
        _discord?.Dispose();
        _tray?.Dispose();
        Application.Exit();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close box hides the window to the tray; Quit, self-test and Windows shutting down
        // really close it.
        if (!_quitting && !_selfTest && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
        base.OnFormClosing(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _taskbar = new Taskbar(Handle);
    }

    protected override void WndProc(ref Message m)
    {
        int id = _taskbar?.Handle(ref m) ?? 0;
        if (id != 0) RunInPage(id == Taskbar.IdPrev ? "prev" : id == Taskbar.IdToggle ? "toggle" : "next");
        base.WndProc(ref m);
    }
}
