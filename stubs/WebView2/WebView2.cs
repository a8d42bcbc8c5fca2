// Stand-in for the WebView2 control, which runs only on Windows. It runs no page: it shows what the
// program serves and sends to the page, and a one-line box at the bottom posts a message as the page would.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly RichTextBox _display = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill };
        private readonly TextBox _post = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(_display);
            Controls.Add(_post);
            // Enter posts the typed text, e.g. {"cmd":"pickDir"}, as the page's chrome.webview.postMessage would.
            _post.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                CoreWebView2.PostMessageFromPage(_post.Text);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(environment, _display);
            return Task.CompletedTask;
        }
    }
}
