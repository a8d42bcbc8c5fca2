/*
 * Hosts an embedded web page in WebView2 and handles its exports on the desktop side. Main sets up
 * logging hooks and runs MainForm. MainForm's async load creates a browser environment with its
 * data folder beside the exe, serves the embedded page (gunzipped if it is compressed) from an
 * intercepted made-up host, and injects two page functions that post 'save' and 'pickDir'
 * messages. OnWebMessage handles those messages: TargetDirectory picks and caches the export
 * folder, and Save writes the file inside that folder without overwriting anything. Results go
 * back to the page as script calls whose arguments are quoted by Escape, and the folder held in
 * _saveDir is the state that TargetDirectory, PickDirectory and PushDir all share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace SpringLab
{
    // 调试 host：设环境变量 SPRINGLAB_DEBUG_PORT=9222 可开 DevTools 远程调试,
    // 日志写到 exe 同目录 SpringLab.log
    static class Program
    {
        internal static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpringLab.log");
        internal static void Log(string message)
        {
            // Logging stays off unless SPRINGLAB_DEBUG_PORT is non-empty, the same switch that
            // opens the DevTools port in OnLoad.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPRINGLAB_DEBUG_PORT"))) return;
            // Any write error is swallowed so logging can never take the program down; each line
            // gets a time-of-day prefix and is written as UTF-8 without a BOM.
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine, new UTF8Encoding(false)); }
            catch { }
        }

        /// <summary>
        /// WebView2 and FolderBrowserDialog both need an STA UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Log("start, runtime dir = " + typeof(Program).Assembly.Location);
            // These handlers are hooked up before the form is built, so failures during
            // construction and loading are logged too; they only log and do not stop the crash.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("UNHANDLED " + e.ExceptionObject);
            Application.ThreadException += (s, e) => Log("THREAD " + e.Exception);
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the main form closes.
                Application.Run(new MainForm());
                Log("exit normally");
            }
            catch (Exception ex) { Log("FATAL " + ex); throw; }
        }
    }

    sealed class MainForm : Form
    {
        private readonly WebView2 _web = new WebView2();
        /// <summary>
        /// Stays null until OnLoad finishes, which is why every handler and push method checks it
        /// first.
        /// </summary>
        private CoreWebView2 _core;
        /// <summary>
        /// Decoded page bytes, returned for every page request.
        /// </summary>
        private byte[] _pageBytes;
        /// <summary>
        /// After it is set, the value is reused for the rest of the session, so the writability
        /// probe in TargetDirectory runs only once.
        /// </summary>
        private string _saveDir;      // 导出目录：未设时由 TargetDirectory 决定

        public MainForm()
        {
            Text = "SpringLab · 弹簧参数化生成器";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1240, 820);
            MinimumSize = new Size(720, 560);
            BackColor = Color.FromArgb(11, 16, 23);

            _web.Dock = DockStyle.Fill;
            Controls.Add(_web);
            Load += OnLoad;
        }

        /// <summary>
        /// Because this is async void, everything after an await runs inside this try, so
        /// initialization errors end up in the catch below.
        /// </summary>
        private async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                // 运行时数据夹放在程序目录下(不污染 %LocalAppData%)
                var userDataFolder = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "WebView2Data");
                Directory.CreateDirectory(userDataFolder);
                Program.Log("udf = " + userDataFolder);

                var options = new CoreWebView2EnvironmentOptions();
                var debugPort = Environment.GetEnvironmentVariable("SPRINGLAB_DEBUG_PORT");
                if (!string.IsNullOrEmpty(debugPort))
                    options.AdditionalBrowserArguments = "--remote-debugging-port=" + debugPort;

                // A null browser folder means the installed WebView2 runtime is used.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                Program.Log("environment created");
                await _web.EnsureCoreWebView2Async(env);
                _core = _web.CoreWebView2;
                Program.Log("core ready");

                _core.Settings.AreDefaultContextMenusEnabled = true;
                _core.Settings.IsStatusBarEnabled = false;

                // 页面从嵌入资源读取(单文件 exe,无 file:// 跨域限制),挂到一个假域名
                _pageBytes = ReadEmbeddedPage();
                // Only requests for this host reach OnResourceRequested; the filter and handler
                // have to be in place before Navigate below.
                _core.AddWebResourceRequestedFilter("https://springlab.local/*", CoreWebView2WebResourceContext.All);
                _core.WebResourceRequested += OnResourceRequested;

                // 导出走宿主原生保存,不依赖页面侧任何浏览器 API
                await _core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.__hostSave = function(name, mime, text){" +
                    "  chrome.webview.postMessage({cmd:'save', name:name, mime:mime, text:text});" +
                    "  return true;" +
                    "};" +
                    "window.__hostPickDir = function(){" +
                    "  chrome.webview.postMessage({cmd:'pickDir'});" +
                    "  return true;" +
                    "};");

                // NavigationCompleted calls PushDir after every load, including reloads, so the
                // page always learns the current folder.
                _core.WebMessageReceived += OnWebMessage;
                _core.NavigationCompleted += (s, args) => PushDir();
                TargetDirectory();                     // 先把默认目录定下来,别让两处各搞一个
                // Navigation comes last, so the injected __hostSave and __hostPickDir already
                // exist when the page's own scripts run.
                _core.Navigate("https://springlab.local/");
            }
            catch (Exception ex)
            {
                // On failure the form stays open with an empty browser area and a message box.
                Program.Log("LOAD FAILED " + ex);
                MessageBox.Show("初始化 WebView2 失败：\n" + ex.Message,
                                "SpringLab", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ----- 页面资源(单文件内嵌) -----
        private static byte[] ReadEmbeddedPage()
        {
            var asm = typeof(MainForm).Assembly;
            string resName = null;
            // The last resource name ending in .bin wins, so if there are several, the enumeration
            // order decides which one is used.
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)) resName = n;
            if (resName == null) throw new InvalidOperationException("嵌入的页面资源缺失");

            byte[] raw;
            using (var src = asm.GetManifestResourceStream(resName))
            using (var ms = new MemoryStream())
            {
                src.CopyTo(ms);
                raw = ms.ToArray();
            }
            // 识别 gzip 魔数、解开;不是压缩流就按原样用
            return IsGzip(raw) ? GunZip(raw) : raw;
        }

        private static bool IsGzip(byte[] b)
        {
            // Checks for the gzip magic bytes 1F 8B; anything else is served unchanged.
            return b.Length > 2 && b[0] == 0x1f && b[1] == 0x8b;
        }

        private static byte[] GunZip(byte[] src)
        {
            using (var inMs = new MemoryStream(src))
            using (var gz = new System.IO.Compression.GZipStream(inMs, System.IO.Compression.CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                gz.CopyTo(outMs);
                return outMs.ToArray();
            }
        }

        private void OnResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Requests that arrive before the page bytes are loaded get no response set here.
            if (_pageBytes == null || _core == null) return;
            var uri = (e.Request.Uri ?? "").ToLowerInvariant();
            bool isPage = uri.EndsWith("springlab.local/") || uri.EndsWith("/index.html");
            if (!isPage)
            {
                e.Response = _core.Environment.CreateWebResourceResponse(
                    new MemoryStream(new byte[0]), 404, "Not Found", "Content-Length: 0");
                return;
            }
            // A new MemoryStream per request, so each response reads the bytes from the start.
            e.Response = _core.Environment.CreateWebResourceResponse(
                new MemoryStream(_pageBytes), 200, "OK",
                "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            try { json = e.WebMessageAsJson; }
            catch (Exception ex) { Program.Log("WebMessageAsJson failed: " + ex.Message); return; }
            Program.Log("msg received, chars = " + (json == null ? -1 : json.Length));

            // Defaults used when a save message leaves out name or text.
            string name = "export.txt", text = "";
            try
            {
                // The limit is raised because the serializer's default cap would reject large STEP
                // or HTML exports.
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var msg = ser.Deserialize<Dictionary<string, object>>(json);
                if (msg == null || !msg.ContainsKey("cmd")) return;
                var cmd = Convert.ToString(msg["cmd"]);

                // pickDir returns before any save fields are read; any other unknown cmd is
                // silently ignored.
                if (cmd == "pickDir") { PickDirectory(); return; }
                if (cmd != "save") return;

                if (msg.ContainsKey("name")) name = Convert.ToString(msg["name"]);
                if (msg.ContainsKey("text")) text = Convert.ToString(msg["text"]);
            }
            catch (Exception ex) { Complain("读取导出数据失败：" + ex.Message); return; }

            // On the first call this may create folders and write a probe file.
            var dir = TargetDirectory();
            Program.Log("save to dir = " + dir + " name = " + name + " chars = " + (text == null ? -1 : text.Length));
            try
            {
                var written = Save(dir, name, text);
                Program.Log("saved " + written);
                // The saved path, which may carry a numbered suffix, is shown as a toast in the
                // page.
                Notify("已保存：" + written);
            }
            catch (Exception ex) { Program.Log("SAVE FAILED " + ex); Complain("保存失败：" + ex.Message); }
        }

        private string TargetDirectory()
        {
            if (_saveDir != null) return _saveDir;
            var runtimeDir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
            // 最理想:写到运行目录下的 out\;否则直接写程序所在目录
            var outDir = Path.Combine(runtimeDir, "out");
            // Order of preference: out under the exe folder, then the exe folder itself, then the
            // user's Downloads folder; CanWrite creates out while testing it.
            if (CanWrite(outDir)) { _saveDir = outDir; return _saveDir; }
            if (CanWrite(runtimeDir)) { _saveDir = runtimeDir; return _saveDir; }
            // 罕见:程序所在目录只读(比如装在 Program Files)——退回用户文件夹
            var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // If Downloads cannot be written either, the exe folder is used without another check.
            _saveDir = CanWrite(fallback) ? fallback : runtimeDir;
            return _saveDir;
        }

        private void PickDirectory()
        {
            // The dialog has to open on the UI thread, so a call from any other thread is posted
            // back to it.
            if (InvokeRequired) { BeginInvoke(new Action(PickDirectory)); return; }
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择导出目录（STEP / CSV / HTML 都会保存到这里）";
                dlg.ShowNewFolderButton = true;
                dlg.SelectedPath = TargetDirectory();
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // A folder is accepted only after a probe write succeeds, so later saves do not
                // fail on it.
                if (!CanWrite(dlg.SelectedPath))
                {
                    Complain("这个目录写不进去，换一个试试：\n" + dlg.SelectedPath);
                    return;
                }
                _saveDir = dlg.SelectedPath;
                Program.Log("dir changed to " + _saveDir);
                PushDir();
                Notify("导出目录已改为：" + _saveDir);
            }
        }

        private void PushDir()
        {
            if (_core == null) return;
            // The call does nothing unless the page defines __springlabDir; Escape turns the path
            // into a JavaScript string literal with doubled backslashes.
            _core.ExecuteScriptAsync("window.__springlabDir && window.__springlabDir(" + Escape(TargetDirectory()) + ");");
        }

        private static bool CanWrite(string dir)
        {
            try
            {
                // Creating the folder is a side effect of testing, so a candidate folder may be
                // left behind even when it is rejected.
                Directory.CreateDirectory(dir);
                var probe = Path.Combine(dir, ".springlab_write_probe");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        private static string Save(string dir, string name, string text)
        {
            Directory.CreateDirectory(dir);
            // GetFullPath resolves ".." segments, so a name like "..\x.csv" resolves outside dir
            // and IsUnder rejects it.
            var path = Path.GetFullPath(Path.Combine(dir, name));
            if (!IsUnder(dir, path))
                throw new InvalidOperationException("文件名无效：" + name);
            // 重名不覆盖:撞了就顺序编号
            if (File.Exists(path))
            {
                var stem = Path.GetFileNameWithoutExtension(name);
                var ext = Path.GetExtension(name);
                // Example: if "coil.step" exists, "coil (2).step" is tried, then "coil (3).step",
                // until a free name is found.
                for (var i = 2; File.Exists(path); i++)
                    path = Path.Combine(dir, stem + " (" + i + ")" + ext);
            }
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        private static bool IsUnder(string dir, string fullPath)
        {
            var root = Path.GetFullPath(dir);
            // The trailing separator stops a folder "out" from matching a sibling such as
            // "outside"; the length check rejects a path equal to the folder itself, as an empty
            // name would give.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return fullPath.Length > root.Length
                && fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void Notify(string message)
        {
            if (_core == null) return;
            // Shows nothing unless the page defines __springlabToast.
            _core.ExecuteScriptAsync("window.__springlabToast && window.__springlabToast(" + Escape(message) + ");");
        }

        private void Complain(string message)
        {
            // Modal, so it blocks the UI thread until the user dismisses it.
            MessageBox.Show(message, "SpringLab", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static string Escape(string s)
        {
            // Builds a double-quoted JavaScript literal: quotes and backslashes are escaped,
            // newline becomes \n, and other control characters such as \r or tab become spaces;
            // for example, the text a"b becomes "a\"b".
            var sb = new StringBuilder("\"");
            foreach (var ch in s)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch == '\n') sb.Append("\\n");
                else if (ch < 32) sb.Append(' ');
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }
    }
}
