// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core and .WinForms), compiled in where
// the Edge WebView2 runtime is missing (every machine that is not Windows). It shows no web page:
// it stands for the page. The control shows the address it was sent to, sends the JSON typed into
// its text box as a web message ("Senden"), and lists what came back (replies, navigations,
// cleared data); each such line is also written to standard output. Only the members that
// MainForm uses are here.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2BrowsingDataKinds { Cookies, PasswordAutosave }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2Profile
    {
        private readonly Action<string> _log;
        internal CoreWebView2Profile(Action<string> log) => _log = log;

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds)
        {
            _log("cleared: " + kinds);
            return Task.CompletedTask;
        }
    }

    public sealed class CoreWebView2
    {
        private readonly Action<string> _navigate;
        private readonly Action<string> _log;
        private int _scripts;

        internal CoreWebView2(Action<string> navigate, Action<string> log)
        {
            _navigate = navigate;
            _log = log;
            Profile = new CoreWebView2Profile(log);
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
            => Task.FromResult((++_scripts).ToString());

        public void Navigate(string uri) => _navigate(uri);

        public void PostWebMessageAsJson(string webMessageAsJson) => _log("reply: " + webMessageAsJson);

        internal void Receive(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public sealed class CoreWebView2CreationProperties
    {
        public string? ProfileName { get; set; }
        public string? UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        private readonly TextBox _address = new() { Dock = DockStyle.Top, ReadOnly = true };
        private readonly ListBox _log = new() { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly TextBox _input = new() { Dock = DockStyle.Fill };
        private readonly Button _send = new() { Dock = DockStyle.Right, Width = 100, Text = "Senden" };

        public WebView2()
        {
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            bar.Controls.Add(_input);
            bar.Controls.Add(_send);
            Controls.Add(_log);
            Controls.Add(_address);
            Controls.Add(bar);
            _send.Click += (_, _) => CoreWebView2?.Receive(_input.Text);
        }

        public CoreWebView2CreationProperties? CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2(Navigate, Log);
            return Task.CompletedTask;
        }

        private void Navigate(string uri)
        {
            _address.Text = uri;
            Log("navigate: " + uri);
        }

        private void Log(string line)
        {
            Console.WriteLine(line);
            _log.Items.Add(line);
            _log.TopIndex = _log.Items.Count - 1;
        }
    }
}
