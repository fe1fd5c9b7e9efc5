/*
 * Drives full installs through the wizard, and calls InstallEngine.Prepare directly, on volumes
 * that RarVolumes.Write builds in each test's own download folder. Install seeds the preferences
 * with that folder and a target, clicks past the first two steps and hands the Ui to the test
 * body. AssertInstalled then waits for the completion log line or a box, and compares the
 * extracted files with the seeded random bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FL27Installer.Tests
{
    /// <summary>
    /// Installs from eight RAR volumes of the test's own that hold the setup stand-in, a launcher and
    /// data files, through MainForm and InstallEngine as the program joins them.
    /// </summary>
    public class InstallTests
    {
        static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// These are instance fields, so every test method writes into new temporary folders.
        /// </summary>
        readonly string downloads = Ui.NewFolder("dl"), target = Path.Combine(Ui.NewFolder("games"), "FL27");

        // Mono finds explorer.exe in the current folder, as the README's start command has it.
        static InstallTests() { Environment.CurrentDirectory = bin; }

        /// <summary>
        /// This method hides System.IO.File inside the class, which is why file calls below spell
        /// out the full name.
        /// </summary>
        static KeyValuePair<string, byte[]> File(string name, byte[] data) { return new KeyValuePair<string, byte[]>(name, data); }

        /// <summary>
        /// A fixed seed gives the same bytes on each call, so Data(50000, 7) can be regenerated to
        /// check the extracted fl27-5.cpk.
        /// </summary>
        static byte[] Data(int size, int seed) { byte[] data = new byte[size]; new Random(seed).NextBytes(data); return data; }

        /// <summary>
        /// Packs eight entries: the setup exe from the test folder under firstName, a 3000-byte
        /// launcher, and fl27-0 to fl27-5 seeded 2 to 7. link is handed to RarVolumes.Write (the
        /// link test passes the launcher's name), and the result is the list of volume paths.
        /// </summary>
        string[] Parts(int dataSize = 50000, string firstName = "SPFL27_setup.exe", string link = null)
        {
            var files = new List<KeyValuePair<string, byte[]>> { File(firstName, System.IO.File.ReadAllBytes(Path.Combine(bin, "SPFL27_setup.exe"))), File("FL 2027 start.exe", Data(3000, 1)) };
            for (int i = 0; i < 6; i++) files.Add(File("data/fl27-" + i + ".cpk", Data(dataSize, i + 2)));
            return RarVolumes.Write(downloads, link, files.ToArray());
        }

        void Install(bool automatic, Action<Ui> body)
        {
            Ui.Run(Ui.DataWith(new Preferences { DownloadDirectory = downloads, InstallDirectory = target, Automatic = automatic }), ui =>
            {
                ui.Click(ui.Named<Button>("WizardNext"));
                ui.Click(ui.Named<Button>("WizardNext"));
                body(ui);
            });
        }

        static string Caption(Ui ui) { return ui.Named<Label>("StageProgressCaption").Text; }

        void AssertInstalled(Ui ui)
        {
            // Waiting on a box as well ends the wait early when the install fails with a message.
            // The failure then shows at the next assertion instead of as a time-out.
            ui.Until(() => ui.Log.Contains(I18n.T("安装完成，可以从安装目录启动 Football Life 2027。")) || ui.Boxes > 0);
            Assert.Equal(0, ui.Boxes);
            Assert.True(System.IO.File.Exists(Path.Combine(target, "FL 2027 start.exe")));
            Assert.Equal(Data(50000, 7), System.IO.File.ReadAllBytes(Path.Combine(target, "data", "fl27-5.cpk")));
            Assert.Equal(I18n.T("第 {0}/4 步：{1} · {2}", 4, I18n.T("安装"), "100%"), Caption(ui));
            Assert.Equal(I18n.T("已通过校验"), ui.Named<DataGridView>("PartDownloads").Rows[7].Cells[1].Value);
            ui.Click(ui.Button("打开游戏目录"));
            ui.Pump(1000);
            Assert.Equal(0, ui.Boxes);
        }

        [Fact]
        public void TrackingStartsTheInstallationByItself()
        {
            Install(true, ui =>
            {
                Assert.Equal(I18n.T("追踪下载进度"), ui.Named<Button>("WizardNext").Text);
                Parts();
                ui.Click(ui.Named<Button>("WizardNext"));
                // With all volumes present, one click on the tracking button moves to step 3 and
                // starts checking by itself.
                ui.Until(() => ui.Log.Contains(I18n.T("正在校验全部 8 个分卷，请稍候…")));
                Assert.Equal(3, ui.Form.WizardStep);
                AssertInstalled(ui);
                Assert.Contains(I18n.T("正在自动解压，完成后将接续原版安装…"), ui.Log);
            });
        }

        [Fact]
        public void RescanSkipsPartialDownloads()
        {
            Install(false, ui =>
            {
                Parts();
                // A partial-download file for part 3 puts that row back to waiting, although the
                // finished volume is there. The other seven stay found.
                System.IO.File.WriteAllText(Path.Combine(downloads, "SPFL27.part03.rar.crdownload"), "");
                ui.Click(ui.Button("重新扫描"));
                var rows = ui.Named<DataGridView>("PartDownloads").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value).ToArray();
                Assert.Equal(I18n.T("等待下载"), rows[2]);
                Assert.Equal(7, rows.Count(s => (string)s == I18n.T("已找到 · 待校验")));
            });
        }

        [Fact]
        public void StopProcessingThenRetry()
        {
            // 4 << 20 makes each data file 4 MiB, so a percentage appears before the cancel click.
            Parts(4 << 20);
            Install(false, ui =>
            {
                Assert.Equal(I18n.T("校验并安装"), ui.Named<Button>("WizardNext").Text);
                ui.Click(ui.Named<Button>("WizardNext"));
                ui.Until(() => Caption(ui).Contains("%"));
                ui.Click(ui.Named<Button>("CancelProcessing"));
                ui.Until(() => ui.Log.Contains(I18n.T("已停止处理，原始分卷和临时文件已保留。")));
                Assert.Equal(8, Directory.GetFiles(downloads, "*.rar").Length);
                Assert.False(Directory.Exists(target));
                Assert.Equal(I18n.T("重试安装"), ui.Named<Button>("WizardNext").Text);
                ui.Click(ui.Named<Button>("WizardNext"));
                ui.Until(() => ui.Log.Contains(I18n.T("安装完成，可以从安装目录启动 Football Life 2027。")) || ui.Boxes > 0);
                Assert.Equal(0, ui.Boxes);
            });
        }

        string Prepare(string[] parts)
        {
            // The progress delegate is empty and the Task result is read synchronously, so a
            // refusal surfaces as the thrown exception.
            return new InstallEngine(Path.Combine(bin, "7z.exe")).Prepare(parts, downloads, target, delegate { }, CancellationToken.None).GetAwaiter().GetResult();
        }

        string Refusal(string[] parts) { return Assert.ThrowsAny<Exception>(() => Prepare(parts)).Message; }

        [Fact]
        public void PrepareRefusesBadParts()
        {
            string[] parts = Parts();
            Assert.EndsWith("SPFL27_setup.exe", Prepare(parts));
            byte[] damaged = System.IO.File.ReadAllBytes(parts[4]);
            // Flipping a byte near the end of part05 leaves its header intact. The integrity
            // check, not the RAR test, therefore refuses it, and the file is left unchanged.
            damaged[damaged.Length - 100] ^= 0xFF;
            System.IO.File.WriteAllBytes(parts[4], damaged);
            Assert.StartsWith(I18n.T("分卷完整性校验失败，未开始安装。\n"), Refusal(parts));
            Assert.Equal(damaged, System.IO.File.ReadAllBytes(parts[4]));
            System.IO.File.WriteAllText(parts[6], "not a RAR volume");
            Assert.Equal(I18n.T("分卷不是完整的 RAR 文件：") + "SPFL27.part07.rar", Refusal(parts));
            Assert.StartsWith(I18n.T("压缩包含有不安全路径：") + "..", Refusal(Parts(firstName: "..\\evil.exe")));
            Assert.StartsWith(I18n.T("压缩包含有链接，已停止解压。"), Refusal(Parts(link: "FL 2027 start.exe")));
            // The same eight paths in reverse order are refused.
            Assert.Equal(I18n.T("需要完整的 8 个 SPFL27 分卷。"), Refusal(Enumerable.Reverse(parts).ToArray()));
            Directory.CreateDirectory(target);
            System.IO.File.WriteAllText(Path.Combine(target, "save.dat"), "x");
            Assert.Equal(I18n.T("原站要求全新安装。请选择空文件夹，避免覆盖已有游戏或存档。"), Refusal(Parts()));
        }
    }
}
