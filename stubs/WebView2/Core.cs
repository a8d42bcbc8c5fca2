// Stand-in for the WebView2 runtime, which runs only on Windows. There is no browser and no JavaScript
// engine: Navigate asks the program's request handlers for the page and shows their answer as text,
// and each script is shown as a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores all three arguments and completes at once, unlike WebView2, which starts a
        /// browser process with the given folders and options.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly RichTextBox _display;
        private readonly List<Regex> _filters = new List<Regex>();
        private readonly List<string> _documentScripts = new List<string>();

        internal CoreWebView2(CoreWebView2Environment environment, RichTextBox display)
        {
            Environment = environment;
            _display = display;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler NavigationCompleted;

        /// <summary>
        /// Ignores the context. Only '*' is a wildcard, matching any run of characters, and the
        /// whole URI must match.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
        }

        /// <summary>
        /// Returns null, where WebView2 returns an id for the added script.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _documentScripts.Add(javaScript);
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Runs synchronously and raises NavigationCompleted with empty args. WebView2 navigates
        /// asynchronously and passes NavigationCompleted event args.
        /// </summary>
        public void Navigate(string uri)
        {
            var page = new StringBuilder(uri);
            if (_filters.Exists(f => f.IsMatch(uri)))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested?.Invoke(this, args);
                var response = args.Response;
                if (response != null)
                    page.Append("  ").Append(response.StatusCode).Append(' ').Append(response.ReasonPhrase).AppendLine()
                        .Append(new StreamReader(response.Content, Encoding.UTF8).ReadToEnd());
            }
            _display.Text = "";
            Show(page.ToString());
            _documentScripts.ForEach(s => Show(s));
            NavigationCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns null, where WebView2 returns the script's result as a JSON string.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Show(javaScript);
            return Task.FromResult<string>(null);
        }

        /// <summary>Raises WebMessageReceived as the page's chrome.webview.postMessage(json) would.</summary>
        public void PostMessageFromPage(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });
        }

        private void Show(string line)
        {
            _display.AppendText(line + "\n");
        }
    }
}
