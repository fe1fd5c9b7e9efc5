// Stands in for the Microsoft Edge WebView2 runtime on systems without it: pages are fetched over HTTP and shown as lists of links.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        // Shared by every view of the environment, so cookies carry over between tabs.
        internal readonly CookieContainer Cookies = new CookieContainer();
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            GetAvailableBrowserVersionString(browserExecutableFolder);
            // Only the folder is created. Cookies live in memory and are lost when the process
            // exits, whereas the runtime keeps its profile, cookies included, in this folder.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            // Like the runtime, a browser folder named by the caller or by
            // WEBVIEW2_BROWSER_EXECUTABLE_FOLDER must exist, or no runtime is found.
            string folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) throw new FileNotFoundException("No WebView2 runtime was found in " + folder);
            // This returns the stub assembly's version rather than an installed Edge runtime
            // version. The runtime reports a missing runtime with
            // WebView2RuntimeNotFoundException, not FileNotFoundException.
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }

    public sealed class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }
        /// <summary>
        /// Nothing reads this setting, so changing it has no effect here, unlike the runtime, where
        /// it shows or hides the status bubble.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    /// <summary>
    /// Only four of the runtime's members exist here, and their numbers differ from the runtime's
    /// (there OperationCanceled is not 3), so compare them by name only.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, OperationCanceled }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs() { }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs() { }
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs() { }
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2Deferral
    {
        private Action done;
        internal CoreWebView2Deferral(Action done) { this.done = done; }
        public void Complete() { Interlocked.Exchange(ref done, null)?.Invoke(); }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }
        internal Action Finish;
        internal bool Deferred;
        public string Uri { get; internal set; }
        public CoreWebView2 NewWindow { get; set; }
        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            Deferred = true;
            return new CoreWebView2Deferral(Finish);
        }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadOperation
    {
        private readonly object sync = new object();
        private readonly HttpWebResponse response;
        private readonly Action<Action> post;
        private TaskCompletionSource<bool> paused; // Not null while paused.
        private bool canceled;
        private long received;

        internal CoreWebView2DownloadOperation(HttpWebResponse response, Action<Action> post)
        {
            this.response = response;
            this.post = post;
            if (response.ContentLength >= 0) TotalBytesToReceive = (ulong)response.ContentLength;
        }

        public long BytesReceived => Interlocked.Read(ref received);
        public ulong? TotalBytesToReceive { get; }
        public CoreWebView2DownloadState State { get; private set; }
        public bool CanResume { get; private set; }
        public event EventHandler<object> StateChanged;

        public void Pause()
        {
            lock (sync)
            {
                if (State != CoreWebView2DownloadState.InProgress) return;
                paused = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                SetState(CoreWebView2DownloadState.Interrupted, true);
            }
        }

        public void Resume()
        {
            lock (sync)
            {
                if (!CanResume) return;
                SetState(CoreWebView2DownloadState.InProgress, false);
            }
        }

        public void Cancel()
        {
            lock (sync)
            {
                if (State == CoreWebView2DownloadState.Completed || (State == CoreWebView2DownloadState.Interrupted && !CanResume)) return;
                canceled = true;
                SetState(CoreWebView2DownloadState.Interrupted, false);
            }
            // Closing the response ends a read that is waiting for the network.
            response.Close();
        }

        // Called under the lock; releases a paused copy unless the download stays paused.
        private void SetState(CoreWebView2DownloadState state, bool canResume)
        {
            State = state;
            CanResume = canResume;
            if (!canResume) Interlocked.Exchange(ref paused, null)?.TrySetResult(true);
            post(() => StateChanged?.Invoke(this, null));
        }

        internal void Start(string path) { Task.Run(() => CopyAsync(path)); }

        // Like the runtime, the body goes to a .crdownload file that gets the final name only once it is complete.
        private async Task CopyAsync(string path)
        {
            string partial = path + ".crdownload";
            bool created = false, ok = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (Stream body = response.GetResponseStream())
                using (FileStream file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.Read, 81920, true))
                {
                    created = true;
                    byte[] buffer = new byte[81920];
                    int read;
                    while (true)
                    {
                        Task gate = Volatile.Read(ref paused)?.Task;
                        if (gate != null) await gate.ConfigureAwait(false);
                        if (canceled || (read = await body.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) == 0) break;
                        await file.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        Interlocked.Add(ref received, read);
                    }
                    // A body that ends short of its Content-Length means a broken connection.
                    ok = TotalBytesToReceive == null || TotalBytesToReceive == (ulong)BytesReceived;
                }
            }
            catch (Exception)
            {
                // Any failure leaves ok false.
            }
            response.Close();
            lock (sync)
            {
                ok &= !canceled;
                if (ok) try { File.Move(partial, path); } catch (Exception) { ok = false; }
                // Cancel() has already announced its own state.
                if (!canceled) SetState(ok ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted, false);
            }
            // A file that can never be finished is removed.
            if (!ok && created) try { File.Delete(partial); } catch (Exception) { }
        }
    }

    internal sealed class CoreWebView2Link
    {
        public string Url, Text;
        public bool NewWindow;
    }

    public sealed class CoreWebView2
    {
        private enum Step { New, Back, Reload }

        private const RegexOptions Loose = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly CoreWebView2Environment environment;
        private readonly Action<Action> post;
        private readonly Action<string, IList<CoreWebView2Link>> show;
        private readonly List<string> history = new List<string>();
        private int historyIndex = -1, navigationId;

        internal CoreWebView2(CoreWebView2Environment environment, Action<Action> post, Action<string, IList<CoreWebView2Link>> show)
        {
            this.environment = environment;
            this.post = post;
            this.show = show;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => historyIndex > 0;

        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        /// <summary>
        /// Handlers are discarded and never run, whereas the runtime raises this event when a page
        /// calls window.close().
        /// </summary>
        public event EventHandler<object> WindowCloseRequested { add { } remove { } }

        public void Navigate(string uri) { Go(uri, Step.New); }
        public void GoBack() { if (CanGoBack) Go(history[historyIndex - 1], Step.Back); }
        public void Reload() { Go(Source, Step.Reload); }

        // Called by the WinForms control when a shown link is clicked.
        internal void FollowLink(CoreWebView2Link link)
        {
            if (!link.NewWindow)
            {
                Navigate(link.Url);
                return;
            }
            CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs { Uri = link.Url };
            // When the handler sets neither NewWindow nor Handled, the link opens in this same
            // view, whereas the runtime opens it in a separate pop-up window.
            Action finish = () =>
            {
                if (args.NewWindow != null) args.NewWindow.Navigate(args.Uri);
                else if (!args.Handled) Navigate(args.Uri);
            };
            args.Finish = () => post(finish);
            NewWindowRequested?.Invoke(this, args);
            if (!args.Deferred) finish();
        }

        private void Go(string uri, Step step)
        {
            CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            // A newer navigation supersedes any still in flight; that one then ends as canceled.
            int id = Interlocked.Increment(ref navigationId);
            Task.Run(() => LoadAsync(uri, id, step));
        }

        private bool Superseded(int id) => id != Volatile.Read(ref navigationId);

        private async Task LoadAsync(string uri, int id, Step step)
        {
            HttpWebResponse response = null;
            try
            {
                if (uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
                {
                    post(() => ShowPage(id, step, uri, "", true));
                    return;
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.CookieContainer = environment.Cookies;
                // Every request carries this fixed user agent rather than the Edge one the runtime
                // sends, so sites see a different browser.
                request.UserAgent = "Mozilla/5.0 (compatible; WebView2 stand-in)";
                // The framework allows only two connections per host by default; downloads run side by side.
                request.ServicePoint.ConnectionLimit = Math.Max(request.ServicePoint.ConnectionLimit, 16);
                try
                {
                    response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                }
                catch (WebException error) when (error.Response is HttpWebResponse errorPage)
                {
                    response = errorPage; // An HTTP error status still delivers a page, but the navigation fails.
                }
                string disposition = response.Headers["Content-Disposition"] ?? "", type = response.ContentType ?? "";
                // Any response that is not HTML becomes a download here, such as an image, plain
                // text or a PDF, while the runtime shows such content inside the view.
                if (Regex.IsMatch(type, @"^\s*text/html", Loose) && !Regex.IsMatch(disposition, @"^\s*attachment", Loose))
                {
                    Match charset = Regex.Match(type, @"charset\s*=\s*""?([\w.:-]+)", Loose);
                    Encoding encoding = Encoding.UTF8;
                    try { if (charset.Success) encoding = Encoding.GetEncoding(charset.Groups[1].Value); } catch (ArgumentException) { }
                    string html, source = response.ResponseUri.AbsoluteUri;
                    bool success = (int)response.StatusCode < 400;
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                        html = await reader.ReadToEndAsync().ConfigureAwait(false);
                    post(() => ShowPage(id, step, source, html, success));
                }
                else
                {
                    HttpWebResponse download = response;
                    response = null;
                    post(() => StartDownload(id, download, disposition));
                }
            }
            catch (Exception error)
            {
                WebExceptionStatus web = (error as WebException)?.Status ?? WebExceptionStatus.UnknownError;
                CoreWebView2WebErrorStatus status =
                    Superseded(id) || web == WebExceptionStatus.RequestCanceled ? CoreWebView2WebErrorStatus.OperationCanceled :
                    web == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved :
                    web == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown;
                post(() => Completed(status));
            }
            finally
            {
                response?.Close();
            }
        }

        // Unknown stands for success here, as it does in the runtime.
        private void Completed(CoreWebView2WebErrorStatus status, bool success = false)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });
        }

        private void ShowPage(int id, Step step, string source, string html, bool success)
        {
            if (Superseded(id))
            {
                Completed(CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
            if (step == Step.Back) historyIndex--;
            else if (step == Step.New || historyIndex < 0)
            {
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                history.Add(source);
                historyIndex++;
            }
            history[historyIndex] = source;

            Match titleMatch = Regex.Match(html, @"<title[^>]*>(.*?)</title\s*>", Loose);
            string title = titleMatch.Success ? PlainText(titleMatch.Groups[1].Value) : "";
            if (title.Length == 0) title = source;
            List<CoreWebView2Link> links = new List<CoreWebView2Link>();
            foreach (Match anchor in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a\s*>", Loose))
            {
                string href = Attribute(anchor.Groups[1].Value, "href")?.Trim(), text = PlainText(anchor.Groups[2].Value);
                Uri target;
                if (string.IsNullOrEmpty(href) || !Uri.TryCreate(new Uri(source), href, out target)) continue;
                bool blank = string.Equals(Attribute(anchor.Groups[1].Value, "target"), "_blank", StringComparison.OrdinalIgnoreCase);
                links.Add(new CoreWebView2Link { Url = target.AbsoluteUri, Text = text.Length > 0 ? text : href, NewWindow = blank });
            }

            bool sourceChanged = source != Source, titleChanged = title != DocumentTitle;
            Source = source;
            DocumentTitle = title;
            show(title, links);
            if (sourceChanged) SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            if (titleChanged) DocumentTitleChanged?.Invoke(this, null);
            Completed(CoreWebView2WebErrorStatus.Unknown, success);
        }

        private static string Attribute(string attributes, string name)
        {
            Match match = Regex.Match(attributes, @"\b" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))", Loose);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value) : null;
        }

        private static string PlainText(string html)
        {
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ").Trim();
        }

        private void StartDownload(int id, HttpWebResponse response, string disposition)
        {
            if (Superseded(id))
            {
                response.Close();
                Completed(CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
            // The file name comes from Content-Disposition, else from the last segment of the address.
            Match star = Regex.Match(disposition, @"filename\*\s*=\s*[\w-]*'[^']*'([^;\s]+)", Loose);
            Match plain = Regex.Match(disposition, @"filename\s*=\s*""?([^"";]+)", Loose);
            string name = (star.Success ? Uri.UnescapeDataString(star.Groups[1].Value) : plain.Success ? plain.Groups[1].Value : Uri.UnescapeDataString(response.ResponseUri.AbsolutePath)).Trim();
            name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            foreach (char bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
            if (name.Trim('.', ' ').Length == 0) name = "download";

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            CoreWebView2DownloadOperation operation = new CoreWebView2DownloadOperation(response, post);
            CoreWebView2DownloadStartingEventArgs args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = Path.Combine(folder, name) };
            try
            {
                DownloadStarting?.Invoke(this, args);
            }
            finally
            {
                if (args.Cancel) response.Close();
                else operation.Start(args.ResultFilePath);
            }
            // The page stays as it was, so the navigation itself ends without success.
            Completed(CoreWebView2WebErrorStatus.OperationCanceled);
        }
    }
}
