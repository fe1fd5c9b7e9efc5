/*
 * Runs an HttpListener on a free loopback port. It serves one HTML page for any .html path and
 * zero-filled binary bodies for every other path. Each test starts the installer UI through
 * Browse, which waits for the built-in browser tab to show that page and its link buttons. The
 * test then clicks links and polls the log, the tabs and the PartDownloads grid. The slow event
 * gates the /slow/ bodies: while it is reset, the server holds a download in mid-transfer, so a
 * test can close the form while a part is still arriving.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FL27Installer.Tests
{
    /// <summary>
    /// Drives the built-in browser against a loopback site of the test's own: a page that links to
    /// parts, another file, a non-web address, a pop-up and a closed port.
    /// </summary>
    public class BrowserTests : IDisposable
    {
        readonly HttpListener site = new HttpListener();
        readonly string url, downloads = Ui.NewFolder("dl");
        readonly ManualResetEventSlim slow = new ManualResetEventSlim(true);

        public BrowserTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 makes the system pick a free loopback port, and the probe is stopped at once
            // so that HttpListener can bind that same port.
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            url = "http://127.0.0.1:" + port + "/";
            site.Prefixes.Add(url);
            site.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Setting slow before closing frees any handler still waiting inside Answer, so no pool
        /// thread stays blocked after the test.
        /// </summary>
        public void Dispose() { slow.Set(); site.Close(); }

        void Serve()
        {
            while (site.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and that ends this
                // background thread.
                try { context = site.GetContext(); } catch (Exception) { return; }
                // Each request runs on the thread pool, so a held /slow/ body does not stall other
                // requests. Errors, such as a client dropping the connection, are ignored.
                ThreadPool.QueueUserWorkItem(delegate { try { Answer(context); } catch (Exception) { } });
            }
        }

        void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            using (HttpListenerResponse response = context.Response)
            {
                if (path.EndsWith(".html"))
                {
                    byte[] page = Encoding.UTF8.GetBytes("<html><head><title>FL27 test page</title></head><body>"
                        + "<a href=\"files/SPFL27.part01.rar\">part 1</a><a href=\"slow/SPFL27.part02.rar\">part 2</a><a href=\"files/readme.zip\">readme</a>"
                        + "<a href=\"steam://run/1\">steam</a><a href=\"/page.html\" target=\"_blank\">pop-up</a><a href=\"http://127.0.0.1:1/\">closed</a><a href=\"/missing.html\">missing</a></body></html>");
                    // Every .html path gets the same body, and only /missing.html carries a 404
                    // status, so that navigation must fail even though a page arrives.
                    response.StatusCode = path == "/missing.html" ? 404 : 200;
                    response.ContentType = "text/html; charset=utf-8";
                    response.OutputStream.Write(page, 0, page.Length);
                    return;
                }
                byte[] block = new byte[64 * 1024];
                // Fast paths send 4 × 64 KiB = 256 KiB, the size the part test checks. /slow/
                // paths send 64 blocks, 4 MiB, with 40 ms before each block, about 2.6 s in all,
                // which leaves time to pause mid-transfer.
                int blocks = path.StartsWith("/slow/") ? 64 : 4;
                response.ContentType = "application/octet-stream";
                // The length is declared up front, so the client knows the total and can tell a
                // cut-off body from a complete one.
                response.ContentLength64 = blocks * block.Length;
                for (int i = 0; i < blocks; i++)
                {
                    if (path.StartsWith("/slow/")) { slow.Wait(); Thread.Sleep(40); }
                    response.OutputStream.Write(block, 0, block.Length);
                }
            }
        }

        void Browse(Action<Ui> body)
        {
            Ui.Run(Ui.DataWith(new Preferences { DownloadDirectory = downloads, InstallDirectory = Path.Combine(Ui.NewFolder("games"), "FL27") }), ui =>
            {
                ui.Until(() => ui.Log.Contains(I18n.T("内置浏览器已就绪，原站广告与下载流程由用户操作。")));
                ui.Click(ui.Button("原站浏览器"));
                // The wait ends only when a tab carries the page's title and a link button is
                // visible, so no body clicks before the page has loaded.
                ui.Until(() => ui.All<TabPage>().Any(t => t.Text == "FL27 test page") && Links(ui).Any());
                body(ui);
            }, url + "page.html");
        }

        static Button[] Links(Ui ui) { return ui.All<Button>().Where(b => b.Name == "WebLink" && b.Visible).ToArray(); }
        static void Follow(Ui ui, string text) { ui.Click(Links(ui).First(b => b.Text == text)); }
        /// <summary>
        /// The row index is the part number minus one, and cell 1 holds the status text; part 2,
        /// for example, reads Rows[1].
        /// </summary>
        static string Status(Ui ui, int part) { return Convert.ToString(ui.Named<DataGridView>("PartDownloads").Rows[part - 1].Cells[1].Value); }

        [Fact]
        public void TestPageOpensAndNavigationIsGuarded()
        {
            Browse(ui =>
            {
                Assert.Equal(2, ui.Form.WizardStep);
                Assert.Contains(ui.All<TextBox>(), b => b.Text == url + "page.html");
                Follow(ui, "steam");
                ui.Until(() => ui.Log.Contains(I18n.T("网页请求打开非网页地址，已留在安装助手内。")));
                Follow(ui, "closed");
                ui.Until(() => ui.Log.Contains(I18n.T("网页加载失败：")));
                Follow(ui, "missing");
                // The 404 page is expected to log the failure message followed by Unknown, while
                // the closed port is checked only for the message itself.
                ui.Until(() => ui.Log.Contains(I18n.T("网页加载失败：") + "Unknown"));
                Follow(ui, "pop-up");
                // The pop-up link opens the same page in a second tab, so two tabs carry the title
                // until one is closed.
                ui.Until(() => ui.All<TabPage>().Count(t => t.Text == "FL27 test page") == 2);
                ui.Click(ui.Button("关闭当前页"));
                Assert.Single(ui.All<TabPage>(), t => t.Text == "FL27 test page");
            });
        }

        [Fact]
        public void PartDownloadsFillTheGridAndOtherFilesAreRefused()
        {
            Browse(ui =>
            {
                Follow(ui, "part 1");
                ui.Until(() => Status(ui, 1) == I18n.T("下载完成"));
                Assert.Equal(256 * 1024, new FileInfo(Path.Combine(downloads, "SPFL27.part01.rar")).Length);
                Assert.StartsWith(PackageRules.FormatBytes(256 * 1024) + " / ", Convert.ToString(ui.Named<DataGridView>("PartDownloads").Rows[0].Cells[2].Value));
                Follow(ui, "part 1");
                // Following part 1 again must leave the first copy in place and produce a second
                // file with a (2) suffix.
                ui.Until(() => File.Exists(Path.Combine(downloads, "SPFL27.part01 (2).rar")) && Status(ui, 1) == I18n.T("下载完成"));
                Follow(ui, "readme");
                ui.Until(() => ui.Log.Contains(I18n.T("当前助手只接收 SPFL27.part01.rar—part08.rar。其他下载请通过外部浏览器获取。")));
                Assert.False(File.Exists(Path.Combine(downloads, "readme.zip")));
            });
        }

        [Fact]
        public void PauseResumeAndClosingAskBeforeCancelling()
        {
            Browse(ui =>
            {
                Follow(ui, "part 2");
                // A status that ends in % shows that the slow part is under way before it gets
                // paused.
                ui.Until(() => Status(ui, 2).EndsWith("%"));
                ui.Click(ui.Button("分卷下载"));
                ui.Named<DataGridView>("PartDownloads").Rows[1].Selected = true;
                ui.Click(ui.Button("暂停所选"));
                ui.Until(() => Status(ui, 2) == I18n.T("已暂停 / 可继续"));
                ui.Click(ui.Button("继续所选"));
                ui.Until(() => Status(ui, 2).EndsWith("%"));
                // Resetting holds the server in mid-body, so part 2 is still downloading when the
                // form is closed below.
                slow.Reset();
                ui.Answer = DialogResult.No;
                ui.Form.Close();
                // Answering No to the single confirmation box must keep the form open; answering
                // Yes then lets it close.
                ui.Until(() => ui.Boxes == 1);
                Assert.True(ui.Form.Visible);
                ui.Answer = DialogResult.Yes;
                ui.Form.Close();
                ui.Until(() => !ui.Form.Visible);
                // The cut-off part never stands under its final name.
                Assert.False(File.Exists(Path.Combine(downloads, "SPFL27.part02.rar")));
                // Releasing the server lets the handler still writing part 2 finish its loop.
                slow.Set();
            });
        }
    }
}
