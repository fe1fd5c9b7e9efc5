/*
 * One long-lived STA thread takes each window test in turn from a blocking queue. Run enqueues the
 * body, creates and shows the form on that thread, and waits up to four minutes for it to finish.
 * An exception in the body is captured on the UI thread and rethrown on the test thread with its
 * stack, and the form is closed either way. Until and Pump turn the message loop with DoEvents,
 * and the lookup helpers search the form's control tree by type and Name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FL27Installer.Tests
{
    /// <summary>
    /// Runs a MainForm on a UI thread of its own and pumps its messages while the test waits. Modal
    /// boxes are answered by a timer, and a hung test fails by time-out, so no test can block CI.
    /// </summary>
    internal sealed class Ui
    {
        public MainForm Form;
        public string Data;
        /// <summary>
        /// Each modal box the timer finds is closed with Answer. Boxes counts them, so tests can
        /// assert that none appeared.
        /// </summary>
        public DialogResult Answer = DialogResult.OK;
        public int Boxes;

        public static string NewFolder(string name) { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fl27-" + name + "-" + Guid.NewGuid().ToString("N"))).FullName; }

        public static string DataWith(Preferences preferences)
        {
            string data = NewFolder("data");
            // Null leaves the folder empty, so the form starts from its own defaults.
            if (preferences != null) preferences.Save(Path.Combine(data, "settings.json"));
            return data;
        }

        public static void Run(string data, Action<Ui> body, string testUrl = null) { Run(() => new MainForm(false, testUrl, data), data, body); }

        // Mono binds WinForms' synchronization context to the first thread that uses it, so every
        // window test runs on this one UI thread.
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// Started when the type is first used. As a background thread it does not keep the test
        /// process alive.
        /// </summary>
        static readonly Thread thread = StartThread();

        static Thread StartThread()
        {
            Thread ui = new Thread(() =>
            {
                // Set before any work runs, so work the form posts to its synchronization context
                // runs on this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return ui;
        }

        public static void Run(Func<MainForm> create, string data, Action<Ui> body)
        {
            ExceptionDispatchInfo failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            work.Add(() =>
            {
                Ui ui = new Ui { Data = data };
                using (System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    answer.Tick += delegate
                    {
                        // ToArray takes a copy first, because setting DialogResult closes the box
                        // and changes OpenForms.
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !(f is MainForm)).ToArray()) { ui.Boxes++; box.DialogResult = ui.Answer; }
                    };
                    answer.Start();
                    try
                    {
                        ui.Form = create();
                        ui.Form.Show();
                        ui.Until(() => ui.Form.Visible);
                        body(ui);
                    }
                    catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
                    // The form is closed even after a failure, so the next test on the shared
                    // thread starts without this window.
                    if (ui.Form != null && !ui.Form.IsDisposed) { ui.Form.Close(); ui.Form.Dispose(); }
                }
                done.Set();
            });
            Assert.True(done.Wait(TimeSpan.FromMinutes(4)), "the window test did not end");
            if (failure != null) failure.Throw();
        }

        public void Until(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // The time-out message carries the installer log, to show where the run stopped.
                Assert.True(DateTime.UtcNow < end, "timed out; log:\n" + Log);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Pump(int milliseconds) { DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds); Until(() => DateTime.UtcNow >= end); }

        public string Log { get { string path = Path.Combine(Data, "installer.log"); return File.Exists(path) ? File.ReadAllText(path) : ""; } }

        public IEnumerable<T> All<T>(Control root = null) where T : Control
        {
            foreach (Control child in (root ?? Form).Controls)
            {
                // The search is depth-first, parent before children, and it also searches inside
                // matches.
                if (child is T match) yield return match;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }

        public T Named<T>(string name) where T : Control { return All<T>().Single(c => c.Name == name); }

        /// <summary>The visible button that shows the key's text in the current language.</summary>
        public Button Button(string key) { return All<Button>().First(b => b.Text == I18n.T(key) && b.Visible); }

        /// <summary>
        /// A disabled button fails the test rather than being clicked silently. DoEvents lets the
        /// click's handlers run before the next check.
        /// </summary>
        public void Click(Button button) { Assert.True(button.Enabled, button.Text + " is disabled"); button.PerformClick(); Application.DoEvents(); }
    }
}
