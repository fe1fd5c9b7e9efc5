/*
 * Tests MainForm through the Ui harness: wizard navigation and the button texts on each step, live
 * language switching and its persistence, the checks made when leaving the locations step, and the
 * portable data folder. Texts gathers every control text except text boxes, plus the title, grid
 * headers and cell values, so a language switch can be checked for Chinese text left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace FL27Installer.Tests
{
    public class WindowTests
    {
        static string Next(Ui ui) { return ui.Named<Button>("WizardNext").Text; }
        static string Back(Ui ui) { return ui.Named<Button>("WizardBack").Text; }

        [Fact]
        public void WizardMovesAsNavigationSays()
        {
            string downloads = Ui.NewFolder("dl");
            Ui.Run(Ui.DataWith(new Preferences { DownloadDirectory = downloads, InstallDirectory = Path.Combine(Ui.NewFolder("games"), "FL27") }), ui =>
            {
                Assert.Equal(0, ui.Form.WizardStep);
                Assert.Equal(new[] { I18n.T("退出"), I18n.T("开始设置") }, new[] { Back(ui), Next(ui) });
                ui.Click(ui.Named<Button>("WizardNext"));
                Assert.Equal(1, ui.Form.WizardStep);
                Assert.Equal(new[] { I18n.T("返回"), I18n.T("下一步：下载分卷") }, new[] { Back(ui), Next(ui) });
                ui.Click(ui.Named<Button>("WizardNext"));
                Assert.Equal(2, ui.Form.WizardStep);
                Assert.Equal(I18n.T("追踪下载进度"), Next(ui));
                // The step buttons are found by their two-digit prefix. 04 jumps straight to the
                // last step.
                ui.Click(ui.All<Button>().Single(b => b.Text.StartsWith("04")));
                Assert.Equal(3, ui.Form.WizardStep);
                Assert.Equal(I18n.T("前往下载"), Next(ui));
                Assert.Contains(ui.All<Label>(), l => l.Text == I18n.T("第 {0} 步，共 4 步", 4));
                // On the last step the next button leads back to the download step.
                ui.Click(ui.Named<Button>("WizardNext"));
                Assert.Equal(2, ui.Form.WizardStep);
                ui.Click(ui.Named<Button>("WizardBack"));
                ui.Click(ui.Named<Button>("WizardBack"));
                Assert.Equal(0, ui.Form.WizardStep);
                // Maximizing is not kept: the form returns to Normal.
                ui.Form.WindowState = FormWindowState.Maximized;
                Assert.Equal(FormWindowState.Normal, ui.Form.WindowState);
                // On step 0 the back button exits and closes the window.
                ui.Click(ui.Named<Button>("WizardBack"));
                ui.Until(() => !ui.Form.Visible);
            });
        }

        /// <summary>
        /// Matches CJK punctuation, ideographs and full-width forms, which marks untranslated text.
        /// </summary>
        static readonly Regex chinese = new Regex(@"[\u3000-\u9fff\uff00-\uffef]");

        static string[] Texts(Ui ui)
        {
            DataGridView grid = ui.Named<DataGridView>("PartDownloads");
            return ui.All<Control>().Where(c => !(c is TextBox)).Select(c => c.Text).Concat(new[] { ui.Form.Text })
                .Concat(grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText))
                .Concat(grid.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)))).ToArray();
        }

        [Fact]
        public void LanguageSwitchRetranslatesAndIsSaved()
        {
            string data = Ui.DataWith(null);
            Ui.Run(data, ui =>
            {
                ComboBox picker = ui.Named<ComboBox>("LanguagePicker");
                // With no saved language, the picker lists exactly en and zh-CN, in that order.
                Assert.Equal(new[] { "en", "zh-CN" }, picker.Items.Cast<LanguageInfo>().Select(l => l.Code));
                ui.Click(ui.Named<Button>("WizardNext"));
                picker.SelectedItem = picker.Items.Cast<LanguageInfo>().Single(l => l.Code == "zh-CN");
                Assert.Equal("下一步：下载分卷", Next(ui));
                Assert.Contains("分卷文件", Texts(ui));
                Assert.Contains("02    安装位置", Texts(ui));
                picker.SelectedItem = picker.Items.Cast<LanguageInfo>().Single(l => l.Code == "en");
                // After switching to en, no text may keep a CJK character, grid cells included.
                Assert.DoesNotContain(Texts(ui), t => chinese.IsMatch(t));
                picker.SelectedItem = picker.Items.Cast<LanguageInfo>().Single(l => l.Code == "zh-CN");
                Assert.Contains("先选择路径，再点击各分卷的下载入口。", Texts(ui));
                ui.Click(ui.Named<Button>("WindowClose"));
                ui.Until(() => !ui.Form.Visible);
            });
            // The choice is saved by the time the window closes, and a new form reading the same
            // data folder restores it.
            Assert.Equal("zh-CN", Preferences.Read(Path.Combine(data, "settings.json")).Language);
            Ui.Run(data, ui => Assert.Equal("zh-CN", ((LanguageInfo)ui.Named<ComboBox>("LanguagePicker").SelectedItem).Code));
        }

        [Fact]
        public void LocationsStepChecksTargetAndCreatesDownloads()
        {
            string games = Ui.NewFolder("games"), downloads = Path.Combine(Ui.NewFolder("dl"), "SPFL27");
            File.WriteAllText(Path.Combine(games, "save.dat"), "x");
            Ui.Run(Ui.DataWith(new Preferences { DownloadDirectory = downloads, InstallDirectory = games, Automatic = false }), ui =>
            {
                Assert.Contains(ui.All<TextBox>(), b => b.Text == games);
                // Automatic false from the preferences shows as an unchecked box.
                Assert.Contains(ui.All<CheckBox>(), b => !b.Checked);
                ui.Click(ui.Named<Button>("WizardNext"));
                ui.Click(ui.Named<Button>("WizardNext"));
                // The refusal of a non-empty target shows as one modal box, answered by the
                // harness, and in the log. The wizard stays on step 1, and the download folder is
                // not created until the target passes.
                ui.Until(() => ui.Boxes == 1);
                Assert.Equal(1, ui.Form.WizardStep);
                Assert.Contains(I18n.T("原站要求全新安装。请选择空文件夹，避免覆盖已有游戏或存档。"), ui.Log);
                Assert.False(Directory.Exists(downloads));
                File.Delete(Path.Combine(games, "save.dat"));
                // Once the target is empty, the same click moves on and creates the download
                // folder.
                ui.Click(ui.Named<Button>("WizardNext"));
                Assert.Equal(2, ui.Form.WizardStep);
                Assert.True(Directory.Exists(downloads));
            });
        }

        [Fact]
        public void PortableDataLivesBesideTheLaunchFolder()
        {
            string launch = Ui.NewFolder("launch");
            // The form built with true keeps its data in a .data folder under the folder this
            // variable names. The variable is cleared afterwards so that other tests are
            // unaffected.
            Environment.SetEnvironmentVariable("FL27_INSTALLER_LAUNCH_DIRECTORY", launch);
            try { Ui.Run(() => new MainForm(true), Path.Combine(launch, ".data"), ui => Assert.True(File.Exists(Path.Combine(launch, ".data", "installer.log")))); }
            finally { Environment.SetEnvironmentVariable("FL27_INSTALLER_LAUNCH_DIRECTORY", null); }
            Assert.True(File.Exists(Path.Combine(launch, ".data", "settings.json")));
        }
    }
}
