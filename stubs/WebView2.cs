/*
 * Stand-in for the Microsoft.Web.WebView2 package (the Edge browser control), compiled instead of
 * the package when not building for Windows. It renders nothing. Views are numbered in creation
 * order (0 main, 1 mini); each navigation, script and posted message prints one line on stdout
 * prefixed with the view's number, and each navigation raises NavigationCompleted. A line
 * "N {json}" on standard input raises WebMessageReceived on view N, on the UI thread, with that
 * JSON as the message string: that is how a run feeds it what the page would send.
 */
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;
        public string TryGetWebMessageAsString() => _message;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public sealed class CoreWebView2
    {
        private static readonly List<CoreWebView2> Views = new();
        private readonly int _id;
        private readonly SynchronizationContext _ui;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        internal CoreWebView2()
        {
            _ui = SynchronizationContext.Current!;
            lock (Views)
            {
                _id = Views.Count;
                Views.Add(this);
                if (_id == 0) new Thread(ReadInput) { IsBackground = true }.Start();
            }
        }

        private static void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                if (space < 0 || !int.TryParse(line.Substring(0, space), out int n)) continue;
                CoreWebView2 view;
                lock (Views) { if (n < 0 || n >= Views.Count) continue; view = Views[n]; }
                var args = new CoreWebView2WebMessageReceivedEventArgs(line.Substring(space + 1));
                view._ui.Post(_ => view.WebMessageReceived?.Invoke(view, args), null);
            }
        }

        private void Log(string call, string text) => Console.WriteLine($"{_id} {call} {text.Replace('\n', ' ')}");

        private void Navigated() => _ui.Post(_ => NavigationCompleted?.Invoke(this, new()), null);

        public void Navigate(string uri) { Log("Navigate", uri); Navigated(); }

        public void NavigateToString(string html) { Log("NavigateToString", $"({html.Length} chars)"); Navigated(); }

        public void PostWebMessageAsJson(string json) => Log("PostWebMessageAsJson", json);

        public Task<string> ExecuteScriptAsync(string script) { Log("ExecuteScriptAsync", script); return Task.FromResult("null"); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            Log("AddScriptToExecuteOnDocumentCreatedAsync", $"({script.Length} chars)");
            return Task.FromResult(_id.ToString());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
