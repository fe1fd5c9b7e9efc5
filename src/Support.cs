using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace FL27Installer
{
    public static class InstallerVersion
    {
        public static void PrintVersion()
        {
            Console.WriteLine(I18n.T("FL27 安装助手") + " " + typeof(InstallerVersion).Assembly.GetName().Version.ToString(2));
        }
        public static void PrintHelp()
        {
            PrintVersion();
            Console.WriteLine(I18n.T("用法：FL27Installer.exe [选项]\n  --portable          设置与日志保存在启动目录旁的 .data 文件夹\n  --test-url=地址     在内置浏览器中打开本机 HTTP 测试页面\n  --test-data=目录    设置与日志保存在指定目录\n  --version, -V       显示版本后退出\n  --help, -h, -?, /?  显示本帮助后退出"));
        }
    }

    public static class WebView2Boot
    {
        /// <summary>
        /// A fixed-version runtime ships as a Microsoft.WebView2.FixedVersionRuntime.* folder beside
        /// the exe. The environment variable makes CoreWebView2Environment.CreateAsync(null, ...) use it.
        /// </summary>
        public static bool SelfContainedRuntime()
        {
            foreach (string folder in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.WebView2.FixedVersionRuntime*"))
            {
                if (!File.Exists(Path.Combine(folder, "msedgewebview2.exe"))) continue;
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", folder);
                return true;
            }
            return false;
        }
        public static bool Probe()
        {
            // A missing runtime, loader DLL or SDK assembly all surface as exceptions from the
            // first call, which is kept in its own method so that its types load inside this try.
            try { return !string.IsNullOrEmpty(AvailableBrowserVersion()); }
            catch (Exception) { return false; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string AvailableBrowserVersion() { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
    }

    /// <summary>
    /// The order matters: MainForm indexes its stage arrays with these values.
    /// </summary>
    public enum InstallStage { Download, Verify, Extract, Install }

    public sealed class StageProgress
    {
        public InstallStage Stage { get; private set; }
        public int? Percent { get; private set; }
        public bool Finished { get; private set; }
        public void Reset() { Stage = InstallStage.Download; Percent = null; Finished = false; }
        public void Update(InstallStage stage, int? percent) { Stage = stage; Percent = percent; }
        public void Complete() { Stage = InstallStage.Install; Percent = 100; Finished = true; }
    }

    public sealed class DownloadItem
    {
        public int Part;
        public string Path;
        public bool Local;
        public bool Complete;
        public bool Verified;
        public CoreWebView2DownloadOperation Operation;
        public double Speed;
        public long PreviousBytes;
    }

    /// <summary>
    /// Follows the setup log while the installer writes it. Each Read opens the log anew, so
    /// nothing stays open between reads.
    /// </summary>
    public sealed class InstallerLogReader : IDisposable
    {
        readonly string path;
        public InstallerLogReader(string path) { this.path = path; }
        public InstallerProgress Read() { return InstallEngine.ReadInstallerProgress(path); }
        public void Dispose() { }
    }

    public static class PartLinks
    {
        // Parts 1 and 2 pass an advertised step first; parts 3 to 8 go straight to the file host.
        public static bool HasSponsoredStep(int part) { return part <= 2; }
        public static string GetUrl(int part) { return PackageRules.LinksUrl + "#" + PackageRules.PartName(part); }
    }

    /// <summary>
    /// Reads 7-Zip's -bsp1 output, which redraws "NN%" with backspaces, and reports each new whole
    /// percentage once. Digits are carried between chunks, so a split number is still read whole.
    /// </summary>
    public sealed class SevenZipProgressParser
    {
        int number = -1;
        int last = -1;
        public void Feed(char[] buffer, int count, Action<int> report)
        {
            for (int i = 0; i < count; i++)
            {
                char c = buffer[i];
                if (c >= '0' && c <= '9') { number = Math.Min(1000, Math.Max(0, number) * 10 + (c - '0')); continue; }
                if (c == '%' && number >= 0 && number <= 100 && number != last) { last = number; report(number); }
                number = -1;
            }
        }
    }

    static class NativeFiles
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);
    }
}
