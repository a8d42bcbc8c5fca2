using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace SpringLab.Tests
{
    // MainForm as the program runs it, shown under Xvfb, with the WebView2 stand-in from stubs/.
    public class FormTests
    {
        /// <summary>
        /// Reads a private instance field by name. It throws if the field is renamed, so these
        /// tests depend on those names.
        /// </summary>
        static object Field(MainForm form, string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static MainForm Start()
        {
            var form = new MainForm();
            form.Show();
            return form;
        }

        static WebView2 Web(MainForm form) { return (WebView2)Field(form, "_web"); }

        static string Shown(MainForm form) { return Web(form).Controls[0].Text; }

        [Fact]
        public void StartServesThePageAndPushesTheExportFolder()
        {
            using (var form = Start())
            {
                var outDir = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "out");
                // The display starts with the navigated URI followed by the status line. This
                // shows that the form navigates on its own at startup and that its handler answers
                // 200.
                Assert.StartsWith("https://springlab.local/  200 OK", Shown(form));
                Assert.Contains("window.__springlabDir(\"" + outDir + "\");", Shown(form));

                var core = Web(form).CoreWebView2;
                var responses = new List<CoreWebView2WebResourceResponse>();
                // This handler is added after the form's own handler, so it runs second and sees
                // the response the form has already set.
                core.WebResourceRequested += (s, e) => responses.Add(e.Response);
                core.Navigate("https://springlab.local/");
                core.Navigate("https://springlab.local/coil.css");

                var page = new MemoryStream();
                typeof(MainForm).Assembly.GetManifestResourceStream("SpringLab.page.bin").CopyTo(page);
                Assert.Equal(200, responses[0].StatusCode);
                // The root is served as the exact bytes of the embedded page.bin resource.
                Assert.Equal(page.ToArray(), ((MemoryStream)responses[0].Content).ToArray());
                // An address the form does not know gets a 404 response rather than no response.
                Assert.Equal(404, responses[1].StatusCode);
            }
        }

        [Fact]
        public void SaveMessagesWriteNumberedFilesAndToastTheirPaths()
        {
            using (var form = Start())
            {
                var dir = (string)Field(form, "_saveDir");
                // Clears leftovers from earlier runs so the first save gets the plain name.
                foreach (var old in Directory.GetFiles(dir, "coil*.step")) File.Delete(old);

                var message = "{\"cmd\":\"save\",\"name\":\"coil.step\",\"mime\":\"text/plain\",\"text\":\"弹簧\\n\"}";
                Web(form).CoreWebView2.PostMessageFromPage(message);
                // The same name a second time must not overwrite the first file. It becomes "coil
                // (2).step", and both files hold the same text.
                Web(form).CoreWebView2.PostMessageFromPage(message);

                foreach (var name in new[] { "coil.step", "coil (2).step" })
                {
                    var path = Path.Combine(dir, name);
                    Assert.Equal("弹簧\n", File.ReadAllText(path));
                    Assert.Contains("window.__springlabToast(\"已保存：" + path + "\");", Shown(form));
                }
            }
        }
    }
}
