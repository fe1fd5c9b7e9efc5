/*
 * Runs the built installer exe as a child process and checks its command-line behaviour: version
 * and help output, refusal of a test URL that is not loopback, and whether the missing-runtime
 * notice comes before the window. The test treats installer.log in the data folder as the sign
 * that the window has opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace FL27Installer.Tests
{
    public class CommandLineTests
    {
        static Process Start(string arguments, string runtimeFolder = null)
        {
            // The exe is looked up beside the test assembly. UseShellExecute must be false for
            // both the output redirection and the environment override to apply.
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FL27Installer.exe"), arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            if (runtimeFolder != null) start.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = runtimeFolder;
            return Process.Start(start);
        }

        static string Run(string arguments, int exitCode)
        {
            using (Process process = Start(arguments))
            {
                // Output is read to the end before waiting, so a child that fills the pipe cannot
                // deadlock against WaitForExit.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), arguments + " did not end");
                Assert.Equal(exitCode, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void VersionAndHelpPrintAndExit()
        {
            Assert.StartsWith("FL27 Installer 1.0", Run("--version", 0));
            // An unknown option ahead of -V still prints the version and exits with 0.
            Assert.StartsWith("FL27 Installer 1.0", Run("--unknown -V", 0));
            foreach (string help in new[] { "--help", "-h", "-?", "/?" })
                Assert.Contains("--test-data=", Run(help, 0));
        }

        [Fact]
        public void NonLoopbackTestUrlFailsTheStart()
        {
            string data = Path.Combine(Path.GetTempPath(), "fl27-" + Guid.NewGuid().ToString("N"));
            Run("--test-url=http://example.com/ --test-data=" + data, 1);
            // The refusal comes before the data folder is created.
            Assert.False(Directory.Exists(data));
        }

        [Fact]
        public void MissingRuntimeGivesANoticeThenTheWindow()
        {
            string data = Ui.NewFolder("data"), log = Path.Combine(data, "installer.log");
            using (Process process = Start("--test-data=" + data, Path.Combine(data, "no-runtime")))
            {
                try
                {
                    // While the notice is up, the process must neither exit nor write
                    // installer.log. Four seconds gives the notice time to appear.
                    Thread.Sleep(4000);
                    Assert.False(process.HasExited || File.Exists(log), "the window opened before the notice closed");
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(log), 60000), "the window did not open after the notice");
                    Assert.False(process.HasExited);
                }
                finally { process.Kill(); }
            }
            // A fixed-version runtime beside the exe skips the check, so the window opens at once.
            string runtime = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.WebView2.FixedVersionRuntime.test")).FullName;
            // An empty msedgewebview2.exe is enough. The folder is deleted in finally, so later
            // runs find no runtime there.
            File.WriteAllText(Path.Combine(runtime, "msedgewebview2.exe"), "");
            File.Delete(log);
            using (Process process = Start("--test-data=" + data, Path.Combine(data, "no-runtime")))
            {
                try { Assert.True(SpinWait.SpinUntil(() => File.Exists(log), 7000), "the runtime beside the exe was not used"); }
                finally { process.Kill(); Directory.Delete(runtime, true); }
            }
        }
    }
}
