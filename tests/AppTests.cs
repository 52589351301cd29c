// The main window and mini player run in this process, as Program joins them, against the
// WebView2 stand-in (fed through Console.In, read through Console.Out) and the Discord and lyrics
// stand-ins from stubs/.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using YTMusic;

namespace YTMusic.Tests;

/// <summary>
/// WinForms controls need a single-threaded apartment, and NonParallelizable keeps tests apart
/// because they share one form, Console.In and Console.Out.
/// </summary>
[TestFixture, Apartment(ApartmentState.STA), NonParallelizable]
public class AppTests
{
    /// <summary>
    /// The word ART is replaced with the served image's URL before sending; playing is the only
    /// true in the string, so replacing true with false pauses the track.
    /// </summary>
    const string State = "{\"title\":\"Song\",\"artist\":\"Band\",\"art\":\"ART\",\"playing\":true,\"pos\":30,\"dur\":200}";
    static readonly string Stubs = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs"));
    /// <summary>
    /// The feed becomes Console.In, so each line added here is read by the WebView2 reader thread
    /// as "N {json}" for view N.
    /// </summary>
    readonly Feed _input = new();
    readonly StringWriter _output = new();
    readonly ConcurrentQueue<string> _activities = new();
    Process _discord = null!, _lyrics = null!;
    MainForm _form = null!;
    MiniForm? _mini;
    string _art = "";

    [OneTimeSetUp]
    public void Start()
    {
        // On non-Windows systems LocalApplicationData resolves under XDG_DATA_HOME, so
        // settings.json is written below the temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "data"));
        _lyrics = Stub("lyrics.py");
        // The lyrics stub's first output line carries its port as the second space-separated word.
        Environment.SetEnvironmentVariable("YTMUSIC_LYRICS_URL", $"http://127.0.0.1:{_lyrics.StandardOutput.ReadLine()!.Split(' ')[1]}/api/search");
        _discord = Stub("discord.py");
        // Each line the Discord stub prints is queued, and tests dequeue until they see the
        // activity they expect.
        _discord.OutputDataReceived += (_, e) => _activities.Enqueue(e.Data);
        _discord.BeginOutputReadLine();
        _art = Serve(Png(Color.FromArgb(200, 50, 50)));
        Console.SetIn(_input);
        // Called once before the form exists so the UI synchronization context is set when
        // CoreWebView2 captures SynchronizationContext.Current; with no mini player yet it stops
        // after setting the context and output.
        ShowMiniPlayer();
        _form = new MainForm(false, null);
        _form.Show();
        // InitAsync runs on Load and creates the mini player only after its awaits, so messages
        // are pumped until the field is set.
        Until(() => Field<MiniForm?>(_form, "_mini") != null);
        _mini = Field<MiniForm>(_form, "_mini");
        ShowMiniPlayer();
    }

    [OneTimeTearDown]
    public void Stop()
    {
        _form.Dispose();
        _mini!.Dispose();
        _discord.Kill();
        _lyrics.Kill();
    }

    /// <summary>
    /// Gives each test the UI thread's context and output, as Application.Run would, and the mini
    /// player shown.
    /// </summary>
    [SetUp]
    public void ShowMiniPlayer()
    {
        // Messages the stub posts to this context run during Application.DoEvents, which Until
        // calls.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Console.SetOut(TextWriter.Synchronized(_output));
        if (_mini is null || _mini.Visible) return;
        TrayItem("Mini player").PerformClick();
        // Showing the mini player is complete once view 1 has logged its NavigateToString.
        Until(() => Out.Contains("1 NavigateToString"));
    }

    /// <summary>
    /// The log is never cleared, so Contains matches anything written since the fixture started.
    /// </summary>
    string Out => _output.ToString();

    [Test]
    public void MainWindowLoadsThePageWithItsScript()
    {
        StringAssert.Contains("0 AddScriptToExecuteOnDocumentCreatedAsync", Out);
        StringAssert.Contains("0 Navigate https://music.youtube.com", Out);
    }

    [Test]
    public void StateReachesDiscordAndTheMiniPlayerWithLyricsAndAccent()
    {
        _input.Add("0 " + State.Replace("ART", _art));
        // Dequeued lines that lack the title are discarded until a matching activity arrives or
        // Until times out.
        Until(() => _activities.TryDequeue(out var activity) && activity.Contains("\"details\": \"Song\""));
        Until(() => Out.Contains("\"lyrics\":{\"synced\":[[10,\"First line\"]"));
        StringAssert.Contains("1 PostWebMessageAsJson {\"title\":\"Song\"", Out);
        // The accent comes in its own message after the art is downloaded, separate from the
        // state.
        Until(() => Out.Contains("1 PostWebMessageAsJson {\"accent\":\"#d45454\"}"));
        // Pausing clears the Discord status.
        _input.Add("0 " + State.Replace("ART", _art).Replace("true", "false"));
        // With playing false the Discord stub is expected to print null.
        Until(() => _activities.TryDequeue(out var activity) && activity == "null");
    }

    [Test]
    public void MiniPlayerCommandsRunInThePageAndItsLocationSurvivesARestart()
    {
        // Lines for view 1 stand for messages posted by the mini player's page; next carries no t,
        // so 0 is sent.
        _input.Add("1 {\"cmd\":\"next\"}");
        _input.Add("1 {\"cmd\":\"seek\",\"t\":42}");
        // Both messages are handled in order on the UI thread, so once seek is logged, next has
        // been logged too.
        Until(() => Out.Contains("0 ExecuteScriptAsync window.ytmCommand({\"cmd\":\"seek\",\"t\":42})"));
        StringAssert.Contains("0 ExecuteScriptAsync window.ytmCommand({\"cmd\":\"next\",\"t\":0})", Out);

        // Moving raises Move, which saves the location to settings.json.
        _mini!.Location = new Point(100, 200);
        _input.Add("1 {\"cmd\":\"close\"}");
        Until(() => !_mini.Visible);
        // A second window reads settings.json in LoadLocation and places its new mini player
        // there.
        using var restarted = new MainForm(false, null);
        restarted.Show();
        Until(() => Field<MiniForm?>(restarted, "_mini") != null);
        Assert.That(Field<MiniForm>(restarted, "_mini").Location, Is.EqualTo(new Point(100, 200)));
        // The tray icon is a separate NotifyIcon that disposing the form does not remove, so it is
        // disposed here.
        Field<NotifyIcon>(restarted, "_tray").Dispose();
    }

    [Test]
    public void TaskbarButtonsRunInThePage()
    {
        // Message 0x0111 is WM_COMMAND; its wParam holds the button id in the low word and a
        // notification code in the high word, which Taskbar.Handle turns back into IdPrev.
        var click = Message.Create(_form.Handle, 0x0111, (IntPtr)(0x1800 << 16 | Taskbar.IdPrev), IntPtr.Zero);
        // WndProc is protected, so it is invoked through reflection; RunInPage logs synchronously,
        // so no waiting is needed.
        typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_form, new object[] { click });
        StringAssert.Contains("0 ExecuteScriptAsync window.ytmCommand({\"cmd\":\"prev\",\"t\":0})", Out);
    }

    [Test]
    public void ClosingHidesToTheTrayAndShowFromTrayBringsTheWindowBack()
    {
        // Form.Close reports CloseReason.UserClosing, so OnFormClosing cancels and hides instead
        // of disposing.
        _form.Close();
        Application.DoEvents();
        Assert.That(_form.Visible || _form.IsDisposed, Is.False);
        _form.ShowFromTray();
        Assert.That(_form.Visible, Is.True);
    }

    [Test]
    public void LyricsCleanTheQueryAndFallBackToPlainThenNone()
    {
        StringAssert.StartsWith("{\"plain\":\"Only plain words", Wait(Lyrics.FindAsync("Quiet Tune (Official Video)", "Solo Artist & Friend", 180)));
        Assert.That(Wait(Lyrics.FindAsync("Unknown", "Nobody", 100)), Is.EqualTo("{\"none\":true}"));
        var url = Environment.GetEnvironmentVariable("YTMUSIC_LYRICS_URL");
        // With this address the lookup is expected to fail, which yields the error form of the
        // no-lyrics answer.
        Environment.SetEnvironmentVariable("YTMUSIC_LYRICS_URL", "http://127.0.0.1:9/api/search");
        Assert.That(Wait(Lyrics.FindAsync("Refused", "Nobody", 100)), Is.EqualTo("{\"none\":true,\"error\":true}"));
        Environment.SetEnvironmentVariable("YTMUSIC_LYRICS_URL", url);
    }

    [Test]
    public void AccentIsNullForGreyArt() => Assert.That(AccentColor.From(Png(Color.Gray)), Is.Null);

    ToolStripItem TrayItem(string text) => Field<NotifyIcon>(_form, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);

    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>Runs the UI thread's messages until done holds, for at most 10 s.</summary>
    internal static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(10);
        while (!done())
        {
            if (DateTime.Now > end) Assert.Fail("timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Messages are pumped while waiting so continuations posted to the UI context can finish
    /// before Result is read.
    /// </summary>
    static string Wait(Task<string> task) { Until(() => task.IsCompleted); return task.Result; }

    static Process Stub(string script) => Process.Start(new ProcessStartInfo("python3", Path.Combine(Stubs, script) + " 0")
        { UseShellExecute = false, RedirectStandardOutput = true })!;

    internal static byte[] Png(Color color)
    {
        using var bmp = new Bitmap(64, 64);
        using (var g = Graphics.FromImage(bmp)) g.Clear(color);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>Serves body at a new URL on 127.0.0.1.</summary>
    internal static string Serve(byte[] body)
    {
        // Binding port 0 makes the system choose a free port, which is released and then used for
        // the HttpListener.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        new Thread(() =>
        {
            while (true)
            {
                // Every request gets the same body whatever its path.
                var c = http.GetContext();
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return $"http://127.0.0.1:{port}/art.png";
    }

    sealed class Feed : TextReader
    {
        readonly BlockingCollection<string> _lines = new();
        public void Add(string line) => _lines.Add(line);
        /// <summary>
        /// Take blocks until a line is added and never returns null, so the stub's reader loop
        /// waits instead of ending.
        /// </summary>
        public override string ReadLine() => _lines.Take();
    }
}
