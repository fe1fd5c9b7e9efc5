/*
 * Main window of the installer: a borderless, fixed-size form that tracks archive parts downloaded
 * in embedded WebView2 tabs or imported from disk, then verifies, extracts and runs the package's
 * own setup program. downloads maps each part number to a DownloadItem, and the busy, tracking and
 * installed flags decide which actions are allowed. A one-second timer measures speeds, rescans
 * the download folder and may start the installation automatically. Most state changes end in
 * RefreshDownloads, which redraws the grid, updates the download stage and calls
 * UpdateWizardNavigation. StartInstallation sets busy, and its finally block clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FL27Installer;

public sealed partial class MainForm : Form
{
  /// <summary>
  /// Height of the custom caption bar. AddPath also uses it as the gap between a path title and its
  /// field.
  /// </summary>
  private const int CaptionHeight = 36;
  private readonly WindowControlButton minimizeWindow = new WindowControlButton(false);
  private readonly WindowControlButton closeWindow = new WindowControlButton(true);
  private readonly Color ink = Palette.Ink;
  private readonly Color muted = Palette.Muted;
  private readonly Color mint = Palette.Lime;
  private readonly string dataDirectory;
  private readonly string settingsPath;
  private readonly Preferences preferences;
  /// <summary>
  /// Maps part numbers 1 to PackageRules.PartCount to a download or imported file. A missing key
  /// means nothing is known for that part yet. ChooseDownload clears the map when the folder
  /// changes.
  /// </summary>
  private readonly Dictionary<int, DownloadItem> downloads = new Dictionary<int, DownloadItem>();
  /// <summary>
  /// Folder browse buttons. RefreshDownloads disables them while installing or while a browser
  /// download is in progress.
  /// </summary>
  private readonly List<Button> settingsButtons = new List<Button>();
  private readonly TextBox downloadPath = new TextBox();
  private readonly TextBox targetPath = new TextBox();
  private readonly TextBox address = new TextBox();
  private readonly TextBox log = new TextBox();
  private readonly Label phase = new Label();
  private readonly Label summary = new Label();
  private readonly Label counts = new Label();
  private readonly Label help = new Label();
  private readonly CheckBox automatic = new CheckBox();
  private readonly Button track = new ModernButton();
  private readonly Button install = new ModernButton();
  private readonly Button cancel = new ModernButton();
  private readonly ProgressBar overall = new ModernProgressBar();
  private readonly Label progressCaption = new Label();
  /// <summary>
  /// Current install stage and percent shown on the last step. RefreshStageView renders it.
  /// </summary>
  private readonly StageProgress stageProgress = new StageProgress();
  private readonly TabControl pages = new TablessControl();
  private readonly TabControl browserTabs = new TabControl();
  private readonly DataGridView files = new DataGridView();
  private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
  private readonly ComboBox languagePicker = new ComboBox();
  /// <summary>
  /// Maps each control to its source-language text, captured once by CaptureStaticText.
  /// ApplyLanguage re-translates from the source instead of from text that is already translated.
  /// </summary>
  private readonly Dictionary<Control, string> textBindings = new Dictionary<Control, string>();
  /// <summary>
  /// Each button's font when it was captured. ApplyLanguage starts from it before shrinking text to
  /// fit.
  /// </summary>
  private readonly Dictionary<Button, Font> preferredButtonFonts = new Dictionary<Button, Font>();
  private readonly ToolTip toolTips = new ToolTip();
  /// <summary>
  /// Source keys for the grid headers. They are collected separately because CaptureStaticText
  /// skips the grid.
  /// </summary>
  private string[] columnKeys;
  private CoreWebView2Environment environment;
  /// <summary>
  /// In-flight environment creation, shared so concurrent callers await the same task. It is reset
  /// on failure so a later call can retry.
  /// </summary>
  private Task<CoreWebView2Environment> environmentTask;
  /// <summary>
  /// Browser per part, reused when that part's link is clicked again.
  /// </summary>
  private readonly Dictionary<int, WebView2> partBrowsers = new Dictionary<int, WebView2>();
  /// <summary>
  /// Parts whose page is being opened right now. This stops a double click from creating two tabs
  /// for the same part.
  /// </summary>
  private readonly HashSet<int> openingParts = new HashSet<int>();
  /// <summary>
  /// Address used by the external-browser button when no tab exists. Every navigation request
  /// updates it.
  /// </summary>
  private string lastRequestedUrl = "https://www.pessmokepatch.com/2026/10/spfl27.html";
  private string officialInstallerLog;
  /// <summary>
  /// Current file and completed count from the last read of the installer log. A phase is logged
  /// only when this changes.
  /// </summary>
  private string progressFingerprint;
  private string installedLauncher;
  private InstallerLogReader officialProgressReader;
  /// <summary>
  /// When set, a language change rebuilds the phase from this key and its arguments instead of from
  /// lastPhase.
  /// </summary>
  private string phaseFormatKey;
  private object[] phaseFormatArguments;
  /// <summary>
  /// Exists only while StartInstallation runs. The stop button cancels it.
  /// </summary>
  private CancellationTokenSource cancellation;
  private bool tracking;
  private bool busy;
  private bool installed;
  /// <summary>
  /// Set once closing is committed, so Tick and RefreshDownloads stop touching the controls.
  /// </summary>
  private bool closing;
  /// <summary>
  /// Start of the current timer interval, used for speed calculations.
  /// </summary>
  private DateTime previousTick = DateTime.UtcNow;
  private string lastPhase = I18n.T("等待开始");
  /// <summary>
  /// These let a mouse-down on the custom caption start the native window drag.
  /// </summary>
  [DllImport("user32.dll")] private static extern bool ReleaseCapture();
  [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
  /// <summary>
  /// Hides Form.WindowState so that requests to maximize through this property are ignored. Other
  /// states pass through.
  /// </summary>
  public new FormWindowState WindowState { get { return base.WindowState; } set { if (value != FormWindowState.Maximized) base.WindowState = value; } }
  /// <summary>
  /// Builds the title bar that replaces the native one: icon, title, and minimize and close
  /// buttons. A mouse-down on the bar, the title or the icon starts a window drag.
  /// </summary>
  private Panel BuildWindowChrome()
  {
    Panel caption = new CaptionPanel { Name = "WindowCaption", Dock = DockStyle.Top, Height = CaptionHeight, Width = ClientSize.Width, BackColor = Palette.Deep, RightToLeft = RightToLeft.No };
    PictureBox icon = new PictureBox { Name = "CaptionLogo", Image = BrandAssets.Logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(16, 6, 24, 24), BackColor = Palette.Deep };
    Label title = new Label { Text = "SP FOOTBALL LIFE 2027", AutoSize = false, UseMnemonic = false, Bounds = new Rectangle(51, 0, 330, CaptionHeight), Font = new Font("Segoe UI", 9F), ForeColor = Palette.Paper, TextAlign = ContentAlignment.MiddleLeft, BackColor = Palette.Deep };
    minimizeWindow.Name = "WindowMinimize";
    minimizeWindow.Dock = DockStyle.Right;
    minimizeWindow.Click += delegate { WindowState = FormWindowState.Minimized; };
    closeWindow.Name = "WindowClose";
    closeWindow.Dock = DockStyle.Right;
    closeWindow.Click += delegate { Close(); };
    // closeWindow is added last, so it docks first and sits at the far right, with minimize to its
    // left.
    caption.Controls.Add(title); caption.Controls.Add(icon); caption.Controls.Add(minimizeWindow); caption.Controls.Add(closeWindow);
    caption.MouseDown += DragCaption; title.MouseDown += DragCaption; icon.MouseDown += DragCaption;
    return caption;
  }
  private void DragCaption(object sender, MouseEventArgs e)
  {
    // Only a single left click starts a drag. Double clicks and other buttons do nothing here.
    if (e.Button != MouseButtons.Left || e.Clicks != 1) return;
    ReleaseCapture();
    // 0xA1 is WM_NCLBUTTONDOWN and 2 is HTCAPTION. After mouse capture is released, the window is
    // told the button went down on its caption, so Windows runs its usual move loop.
    SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
  }
  private void UpdateWindowControlLabels()
  {
    minimizeWindow.AccessibleName = I18n.T("最小化");
    closeWindow.AccessibleName = I18n.T("退出");
    toolTips.SetToolTip(minimizeWindow, minimizeWindow.AccessibleName);
    toolTips.SetToolTip(closeWindow, closeWindow.AccessibleName);
  }
  protected override CreateParams CreateParams
  {
    get
    {
      // Remove the native resizing frame and maximize box.
      CreateParams createParams = base.CreateParams;
      createParams.Style &= ~0x00050000;
      return createParams;
    }
  }
  protected override void WndProc(ref Message message)
  {
    // 0x0112 is WM_SYSCOMMAND and 0xF030 is SC_MAXIMIZE; Windows requires the low four bits of
    // wParam to be masked off. 0x00A3 is WM_NCLBUTTONDBLCLK, a double click in the non-client
    // area. Both are swallowed with a zero result, so neither the system menu nor a non-client
    // double click maximizes the form.
    const int SysCommand = 0x0112; const int NonClientHitTest = 0x00A3; const int Maximize = 0xF030;
    if ((message.Msg == SysCommand && (message.WParam.ToInt64() & 0xFFF0) == Maximize) || message.Msg == NonClientHitTest) { message.Result = IntPtr.Zero; return; }
    base.WndProc(ref message);
  }
  protected override void OnResize(EventArgs e)
  {
    // If the window still ends up maximized, it is restored before any layout runs.
    if (WindowState == FormWindowState.Maximized) { WindowState = FormWindowState.Normal; return; }
    base.OnResize(e);
  }
  /// <summary>
  /// Counts only downloads whose size matched on completion. Imported parts are not counted here.
  /// </summary>
  public int CompletedDownloads { get { return downloads.Values.Count(x => x.Complete); } }
  /// <summary>
  /// True once the shared environment exists and the selected tab holds an initialized browser.
  /// </summary>
  public bool BrowserReady { get { return environment != null && ActiveWeb() != null; } }

  public MainForm(bool portable) : this(portable, null, null) { }

  /// <summary>
  /// testUrl, when given, opens the embedded browser on that page after the form is shown. The data
  /// directory is the test directory if one is given. Otherwise it is .data beside the launch
  /// directory in portable mode, or a per-user folder under LocalApplicationData.
  /// </summary>
  public MainForm(bool portable, string testUrl, string testDataDirectory)
  {
    if (testUrl != null)
    {
      // Requires both a loopback host and the plain http scheme. new Uri throws for a relative or
      // malformed address.
      if (!new Uri(testUrl).IsLoopback || !testUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        throw new ArgumentException(I18n.T("测试页面必须是本机 HTTP 地址。"));
    }
    // An environment variable can move the portable data location, but only when it holds a rooted
    // path. Otherwise the executable's directory is used.
    string launchDirectory = Environment.GetEnvironmentVariable("FL27_INSTALLER_LAUNCH_DIRECTORY");
    if (string.IsNullOrEmpty(launchDirectory) || !Path.IsPathRooted(launchDirectory))
      launchDirectory = AppDomain.CurrentDomain.BaseDirectory;
    dataDirectory = testDataDirectory ?? (portable
      ? Path.Combine(launchDirectory, ".data")
      : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FL27Installer"));
    Directory.CreateDirectory(dataDirectory);
    settingsPath = Path.Combine(dataDirectory, "settings.json");
    preferences = Preferences.Read(settingsPath);
    // English is used when the settings name no language.
    I18n.Select(string.IsNullOrWhiteSpace(preferences.Language) ? "en" : preferences.Language);
    Text = I18n.T("FL27 安装助手 · 原站下载与安装");
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.None;
    MaximizeBox = false;
    MinimizeBox = false;
    ControlBox = false;
    Icon = BrandAssets.AppIcon;
    DoubleBuffered = true;
    // Fixed design size. BuildLayout computes every position from this client size.
    ClientSize = new Size(1240, 896);
    MinimumSize = new Size(1120, 790);
    Font = new Font("Segoe UI", 10);
    BackColor = Palette.Paper;
    AutoScaleMode = AutoScaleMode.Dpi;

    // Order matters. Controls must exist before CaptureStaticText records their source text, and
    // that capture must happen before ApplyLanguage first rewrites the text.
    BuildLayout();
    CaptureStaticText(this);
    // I18n.SourceOf maps each header back to its key, so later language switches translate from
    // keys.
    columnKeys = files.Columns.Cast<DataGridViewColumn>().Select(c => I18n.SourceOf(c.HeaderText)).ToArray();
    languagePicker.Items.AddRange(I18n.Languages.Cast<object>().ToArray());
    // Selected before the handler is attached, so the initial selection does not trigger
    // SetLanguage and a settings write.
    languagePicker.SelectedItem = I18n.Current;
    languagePicker.SelectedIndexChanged += delegate
    {
      LanguageInfo language = languagePicker.SelectedItem as LanguageInfo;
      if (language != null) SetLanguage(language.Code);
    };
    // Defaults are a subfolder of the user's Downloads, and a Games folder at the root of the
    // drive that holds the user profile.
    downloadPath.Text = preferences.DownloadDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SPFL27");
    targetPath.Text = preferences.InstallDirectory ?? Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), "Games", "SP Football Life 2027");
    automatic.Checked = preferences.Automatic;
    ApplyLanguage();

    // Ticks once per second on the UI thread. It drives speeds, folder rescans, installer progress
    // and automatic installation.
    timer.Interval = 1000;
    timer.Tick += Tick;
    timer.Start();
    FormClosing += OnClosing;
    // Runs once the window is visible. In test mode it first opens the download step and the local
    // page, then loads any parts already in the download folder.
    Shown += async delegate
    {
      Palette.StyleWindow(Handle);
      if (testUrl != null) { NavigateToStep(2); await InitializeBrowser(testUrl); }
      ScanLocal(); RefreshDownloads();
    };
  }

  /// <summary>
  /// Walks the control tree and records in textBindings every control whose text maps to a known
  /// translation key, and keeps each button's original font. It skips the grid (its headers use
  /// columnKeys), text boxes (they hold paths) and phase, summary and counts, which are rewritten
  /// as state changes.
  /// </summary>
  private void CaptureStaticText(Control control)
  {
    if (control is DataGridView) return;
    Button preferred = control as Button;
    // Only the first font seen for a button is kept, so a repeat capture cannot lock in a shrunken
    // font.
    if (preferred != null && !preferredButtonFonts.ContainsKey(preferred)) preferredButtonFonts[preferred] = preferred.Font;
    if (!(control is TextBox) && control != phase && control != summary && control != counts)
    {
      string source = I18n.SourceOf(control.Text);
      if (I18n.Contains(source)) textBindings[control] = source;
    }
    foreach (Control child in control.Controls) CaptureStaticText(child);
  }
  public string LanguageCode { get { return I18n.Current.Code; } }
  public void SetLanguage(string code)
  {
    // lastPhase is mapped back to its source text while the old language is still selected, so
    // ApplyLanguage can translate it into the new one.
    lastPhase = I18n.SourceOf(lastPhase);
    I18n.Select(code); ApplyLanguage();
    // Keeps the picker in sync when the change came from code rather than from the picker.
    if (languagePicker.SelectedItem != I18n.Current) languagePicker.SelectedItem = I18n.Current;
    SavePreferences();
  }
  /// <summary>
  /// Re-translates every bound control from its source key and switches right-to-left layout, then
  /// refreshes all text that depends on state. Buttons without AutoSize start from their captured
  /// font and shrink, so the text fits the current language.
  /// </summary>
  private void ApplyLanguage()
  {
    SuspendLayout();
    RightToLeft = I18n.Current.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
    RightToLeftLayout = I18n.Current.RightToLeft;
    foreach (KeyValuePair<Control, string> binding in textBindings)
    {
      if (!binding.Key.IsDisposed)
      {
        binding.Key.Text = I18n.T(binding.Value);
        toolTips.SetToolTip(binding.Key, binding.Key.Text);
        Button button = binding.Key as Button;
        if (button != null && !button.AutoSize)
        {
          Font preferred;
          if (!preferredButtonFonts.TryGetValue(button, out preferred)) preferred = new Font("Segoe UI", 10, FontStyle.Bold);
          button.Font = new Font(preferred.FontFamily, preferred.Size, preferred.Style);
          // Shrinks in half-point steps while the text is wider than the button minus 20 pixels,
          // stopping at 8. A 10-point label measuring 120 pixels on a 108-pixel button shrinks
          // until it fits in 88 pixels or reaches 8.
          while (button.Font.Size > 8 && TextRenderer.MeasureText(button.Text, button.Font).Width > button.Width - 20)
            button.Font = new Font(preferred.FontFamily, button.Font.Size - .5f, preferred.Style);
        }
      }
    }
    if (columnKeys != null) for (int i = 0; i < columnKeys.Length; i++) files.Columns[i].HeaderText = I18n.T(columnKeys[i]);
    // Phases set with SetPhaseFormat are rebuilt from their key and arguments. Plain phases go
    // through SourceOf, so text that is already translated still finds its key.
    lastPhase = phaseFormatKey == null ? I18n.T(I18n.SourceOf(lastPhase)) : I18n.T(phaseFormatKey, phaseFormatArguments);
    phase.Text = lastPhase;
    track.Text = I18n.T(tracking ? "停止追踪" : "追踪下载进度");
    if (installed) help.Text = I18n.T("游戏目录：{0}\n启动文件：{1}\n原始分卷与临时解压文件已保留，确认成功后可自行清理。", targetPath.Text, Path.GetFileName(installedLauncher));
    // Paths, the address bar, the browser tabs, the grid and the picker stay left-to-right even in
    // right-to-left languages.
    downloadPath.RightToLeft = targetPath.RightToLeft = address.RightToLeft = RightToLeft.No;
    browserTabs.RightToLeft = files.RightToLeft = languagePicker.RightToLeft = RightToLeft.No;
    toolTips.SetToolTip(downloadPath, downloadPath.Text);
    toolTips.SetToolTip(targetPath, targetPath.Text);
    // Layout resumes before the refresh calls, so text fitting measures controls at their final
    // sizes.
    ResumeLayout(true);
    RefreshStageView();
    RefreshDownloads();
    UpdateWizardNavigation();
    UpdateWindowControlLabels();
  }
  /// <summary>
  /// Records the stage and percent and redraws. StartInstallation hands it to InstallEngine.Prepare
  /// as the stage callback.
  /// </summary>
  private void SetStage(InstallStage stage, int? percent)
  {
    // The first time a running installation enters a new stage other than Download, the wizard
    // moves to the install step.
    if (busy && stage != InstallStage.Download && stageProgress.Stage != stage) NavigateToStep(3);
    stageProgress.Update(stage, percent);
    RefreshStageView();
    UpdateWizardNavigation();
  }
  /// <summary>
  /// Renders stageProgress on the last step. In an unfinished Install stage, the caption points to
  /// the setup window instead of a percentage. Without a percent, the bar runs as a marquee only
  /// while busy. The download bar on the files page follows the percent only during the Download
  /// stage.
  /// </summary>
  private void RefreshStageView()
  {
    string[] keys = new[] { "下载", "校验", "解压", "安装" };
    string caption; if (stageProgress.Stage != InstallStage.Install || stageProgress.Finished) caption = stageProgress.Percent.HasValue ? stageProgress.Percent.Value + "%" : I18n.T("等待进度信息"); else caption = I18n.T("请在原版窗口查看完整安装进度");
    overall.Style = stageProgress.Percent.HasValue || !busy ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
    overall.Value = stageProgress.Percent ?? 0;
    // For example, the Verify stage at 40 percent gives step 2/4, the translated Verify name and
    // 40%.
    progressCaption.Text = I18n.T("第 {0}/4 步：{1} · {2}", (int)stageProgress.Stage + 1, I18n.T(keys[(int)stageProgress.Stage]), caption);
    progressTitle.Text = I18n.T(keys[(int)stageProgress.Stage]);
    progressValue.Text = stageProgress.Percent.HasValue ? stageProgress.Percent.Value + "%" : (busy ? "…" : "—");
    downloadProgress.Style = ProgressBarStyle.Continuous;
    if (stageProgress.Stage == InstallStage.Download) downloadProgress.Value = stageProgress.Percent ?? 0;
  }
  /// <summary>
  /// Creates, places and adds a fixed-size transparent label in the form's font family.
  /// </summary>
  private Label LabelAt(Control parent, string text, int x, int y, int w, int h, float size, Color color, bool bold)
  {
    Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), ForeColor = color, Font = new Font(Font.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent };
    parent.Controls.Add(label); return label;
  }
  private Button ButtonAt(Control parent, string text, int x, int y, int w, int h, bool primary, EventHandler action)
  {
    Button button = new ModernButton(); StyleButton(button, text, primary); button.SetBounds(x, y, w, h); button.Click += action; parent.Controls.Add(button); return button;
  }
  /// <summary>
  /// Primary buttons get the lime fill and Outlined false. Secondary buttons get the paper fill and
  /// Outlined true when they are ModernButtons. The flat border size is zeroed.
  /// </summary>
  private void StyleButton(Button b, string text, bool primary)
  {
    b.Text = text; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
    ModernButton modern = b as ModernButton; if (modern != null) modern.Outlined = !primary;
    b.FlatAppearance.BorderColor = Palette.Line; b.BackColor = primary ? mint : Palette.Paper; b.ForeColor = ink;
    b.Cursor = Cursors.Hand; b.Font = new Font("Segoe UI", 10, FontStyle.Bold); b.UseVisualStyleBackColor = false;
  }
  /// <summary>
  /// Toolbar buttons size themselves to their text, with a 60-pixel minimum. Actions run through
  /// Guard, so an exception becomes a message box instead of escaping the click handler.
  /// </summary>
  private void AddToolbar(FlowLayoutPanel panel, string title, Action action)
  {
    Button b = new ModernButton { AutoSize = true, Height = 31, MinimumSize = new Size(60, 31), Margin = new Padding(0,1,7,1) };
    StyleButton(b, title, false); b.Font = new Font("Segoe UI", 9); b.Click += delegate { Guard(action); }; panel.Controls.Add(b);
  }
  /// <summary>
  /// Catches any exception from the action and reports it through ShowError. Whatever the action
  /// did before failing is not undone.
  /// </summary>
  private void Guard(Action action)
  {
    try { action(); } catch (Exception error) { ShowError(error.Message); }
  }
  /// <summary>
  /// Copies the current paths, the automatic flag and the language into preferences and writes the
  /// settings file. A failed write is only logged.
  /// </summary>
  private void SavePreferences()
  {
    preferences.DownloadDirectory = downloadPath.Text;
    preferences.InstallDirectory = targetPath.Text;
    preferences.Automatic = automatic.Checked;
    preferences.Language = I18n.Current.Code;
    try { preferences.Save(settingsPath); } catch (Exception error) { AppendLog(I18n.T("保存设置失败：") + error.Message); }
  }
  /// <summary>
  /// Opens the first browser tab at url. On any failure it logs the error, adds a tab explaining
  /// that the WebView2 runtime could not start, and shows a message, so importing parts stays
  /// usable.
  /// </summary>
  public async Task InitializeBrowser(string url)
  {
    try
    {
      lastRequestedUrl = url;
      await EnsureBrowserEnvironment();
      WebView2 tab = await NewBrowserTab("SmokePatch");
      tab.CoreWebView2.Navigate(url);
      AppendLog(I18n.T("内置浏览器已就绪，原站广告与下载流程由用户操作。"));
    }
    catch (Exception error)
    {
      AppendLog(I18n.T("内置浏览器启动失败：") + error.Message);
      TabPage failed = new TabPage(I18n.T("浏览器未能启动"));
      Label notice = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Text = I18n.T("未能启动 Microsoft Edge WebView2。\n\n请安装微软 WebView2 Evergreen Runtime，或使用上方“外部浏览器”访问原站，然后导入已下载分卷。\n\n") + error.Message };
      failed.Controls.Add(notice);
      browserTabs.TabPages.Add(failed);
      ShowError(I18n.T("内置浏览器暂不可用，可使用外部浏览器下载后导入分卷。"));
    }
  }
  /// <summary>
  /// Creates the WebView2 environment once, with its user data under the app's data directory.
  /// Callers that arrive during creation await the same task. If it fails, the task is dropped and
  /// the exception rethrown, so the next call tries again.
  /// </summary>
  private async Task EnsureBrowserEnvironment()
  {
    if (environment != null) return;
    if (environmentTask == null)
      environmentTask = CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDirectory, "browser"));
    try { environment = await environmentTask; }
    catch { environmentTask = null; throw; }
  }

  /// <summary>
  /// Shows the browser page and reuses the part's tab while its browser is alive. Otherwise it
  /// creates a tab for the part and navigates to the part's link. Calls are ignored while
  /// installing, and finally releases the part even on failure.
  /// </summary>
  public async Task OpenPartDownload(int part)
  {
    string url = PartLinks.GetUrl(part);
    // Add returns false when the part is already opening, so a second click during the awaits
    // below is dropped.
    if (busy || !openingParts.Add(part)) return;
    try
    {
      lastRequestedUrl = url;
      pages.SelectedIndex = 1;
      NavigateToStep(2);
      WebView2 existing;
      if (partBrowsers.TryGetValue(part, out existing) && !existing.IsDisposed && existing.CoreWebView2 != null)
      {
        // This early return still runs the finally block, which releases the part.
        browserTabs.SelectedTab = (TabPage)existing.Parent;
        return;
      }
      await EnsureBrowserEnvironment();
      WebView2 browser = await NewBrowserTab("Part " + part.ToString("00") + " · MediaFire");
      partBrowsers[part] = browser;
      browser.CoreWebView2.Navigate(url);
      AppendLog(I18n.T("已打开 Part {0} 的下载页面。", part));
    }
    catch (Exception error)
    {
      AppendLog(I18n.T("内置浏览器启动失败：") + error.Message);
      ShowError(I18n.T("内置浏览器暂不可用，可使用外部浏览器下载后导入分卷。"));
    }
    finally { openingParts.Remove(part); }
  }

  /// <summary>
  /// Creates and selects the tab before the asynchronous initialization, so the tab appears at
  /// once. Every handler is attached here, so popup tabs and part tabs share the same navigation,
  /// download and new-window handling. The environment must already exist.
  /// </summary>
  private async Task<WebView2> NewBrowserTab(string title)
  {
    TabPage tab = new TabPage(title);
    WebView2 browser = new WebView2();
    browser.Dock = DockStyle.Fill; browser.DefaultBackgroundColor = Color.White;
    tab.Controls.Add(browser); browserTabs.TabPages.Add(tab); browserTabs.SelectedTab = tab;
    await browser.EnsureCoreWebView2Async(environment);
    CoreWebView2 core = browser.CoreWebView2;
    core.Settings.IsStatusBarEnabled = true;
    core.SourceChanged += delegate { UpdateAddress(); };
    // Tab titles are cut to 20 characters plus an ellipsis, so a 32-character page title shows its
    // first 20.
    core.DocumentTitleChanged += delegate { string value = core.DocumentTitle; tab.Text = value.Length > 20 ? value.Substring(0, 20) + "…" : value; };
    core.NavigationStarting += OnNavigationStarting;
    core.NavigationCompleted += OnNavigationCompleted;
    core.DownloadStarting += DownloadStarting;
    core.NewWindowRequested += OnNewWindow;
    // A page that closes its own window removes its tab, unless that tab is the only one left.
    core.WindowCloseRequested += delegate { if (browserTabs.TabPages.Count > 1) { browserTabs.TabPages.Remove(tab); tab.Dispose(); } };
    return browser;
  }

  /// <summary>
  /// Accepts only absolute http or https URIs. Null and relative strings fail TryCreate and return
  /// false.
  /// </summary>
  private static bool IsHttp(string value)
  {
    Uri uri;
    return Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http");
  }
  /// <summary>
  /// Returns null when no tab is selected, when the tab holds no WebView2 (such as the failure
  /// notice), or when its browser is not initialized yet.
  /// </summary>
  private CoreWebView2 ActiveWeb()
  {
    if (browserTabs.SelectedTab == null) return null;
    WebView2 browser = browserTabs.SelectedTab.Controls.OfType<WebView2>().FirstOrDefault();
    return browser == null ? null : browser.CoreWebView2;
  }
  private void UpdateAddress()
  {
    CoreWebView2 web = ActiveWeb();
    address.Text = web == null ? "" : web.Source;
  }
  /// <summary>
  /// async void because toolbar delegates call it. Errors are caught here, since no caller could
  /// observe them.
  /// </summary>
  private async void Navigate(string url)
  {
    try
    {
      lastRequestedUrl = url;
      pages.SelectedIndex = 1; NavigateToStep(2);
      CoreWebView2 web = ActiveWeb();
      if (web != null) web.Navigate(url);
      else await InitializeBrowser(url);
    }
    catch (Exception error) { ShowError(error.Message); }
  }
  /// <summary>
  /// Refuses to close the last tab. It refuses any tab while a browser download is still
  /// unfinished.
  /// </summary>
  private void CloseBrowserTab()
  {
    if (browserTabs.SelectedTab == null || browserTabs.TabPages.Count <= 1) return;
    TabPage current = browserTabs.SelectedTab;
    if (downloads.Values.Any(d => d.Operation != null && !d.Complete)) { ShowError(I18n.T("存在未完成下载，请完成下载后再关闭网页。")); return; }
    browserTabs.TabPages.Remove(current); current.Dispose();
  }

  /// <summary>
  /// Only http, https, about:blank and blob: addresses may load. Any other scheme is cancelled and
  /// logged.
  /// </summary>
  private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
  {
    if (!IsHttp(e.Uri) && !e.Uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase) && !e.Uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
    { e.Cancel = true; AppendLog(I18n.T("网页请求打开非网页地址，已留在安装助手内。")); }
  }
  private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
  {
    // Canceled navigations are not reported as failures.
    if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
      AppendLog(I18n.T("网页加载失败：") + e.WebErrorStatus + I18n.T("；可刷新或使用外部浏览器。"));
  }
  /// <summary>
  /// A deferral lets the popup be hosted in a tab that is created asynchronously, and assigning
  /// NewWindow loads the popup there. On failure Handled is still set, so the request does not open
  /// a separate window. The deferral always completes.
  /// </summary>
  private async void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
  {
    CoreWebView2Deferral deferral = e.GetDeferral();
    try
    {
      WebView2 popup = await NewBrowserTab(I18n.T("加载中…"));
      e.NewWindow = popup.CoreWebView2;
      e.Handled = true;
    }
    catch (Exception error) { e.Handled = true; ShowError(I18n.T("无法打开新网页：") + error.Message); }
    finally { deferral.Complete(); }
  }

  /// <summary>
  /// Intercepts every browser download. It accepts only recognized part files, and none while
  /// installing or while the same part is still downloading. An accepted download is redirected
  /// into the download folder and tracked in downloads, replacing any earlier entry for that part.
  /// Any exception cancels it.
  /// </summary>
  private void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
  {
    try
    {
      string fileName = Path.GetFileName(e.ResultFilePath);
      // PartNumber returns 0 for names that are not parts.
      int part = PackageRules.PartNumber(fileName);
      if (part == 0)
      {
        e.Cancel = true;
        AppendLog(I18n.T("当前助手只接收 SPFL27.part01.rar—part08.rar。其他下载请通过外部浏览器获取。")); return;
      }
      if (busy) { e.Cancel = true; ShowError(I18n.T("正在处理已收齐的分卷，请稍后再下载。")); return; }
      DownloadItem existing;
      if (downloads.TryGetValue(part, out existing) && existing.Operation != null && existing.Operation.State == CoreWebView2DownloadState.InProgress)
      { e.Cancel = true; ShowError(I18n.T("该分卷正在下载，请勿重复下载。")); return; }
      Directory.CreateDirectory(downloadPath.Text);
      PackageRules.RejectReparseAncestors(downloadPath.Text);
      string target = Path.Combine(downloadPath.Text, PackageRules.PartName(part));
      // An existing file is never overwritten. For part 3, if the usual name is taken, the file
      // becomes SPFL27.part03 (2).rar, then (3) if that exists too.
      int suffix = 2;
      while (File.Exists(target)) target = Path.Combine(downloadPath.Text, "SPFL27.part" + part.ToString("00") + " (" + suffix++ + ").rar");
      // Handled suppresses WebView2's own download UI, and ResultFilePath redirects the file.
      e.ResultFilePath = target; e.Handled = true;
      DownloadItem item = new DownloadItem { Part = part, Path = target, Operation = e.DownloadOperation };
      downloads[part] = item;
      // On completion the part counts as Complete only if the file on disk has exactly the
      // received byte count. The operation is then dropped, so size calculations use the file. A
      // mismatch keeps the operation, and the grid shows it as needing a recheck.
      item.Operation.StateChanged += delegate
      {
        if (item.Operation == null) return;
        if (item.Operation.State == CoreWebView2DownloadState.Completed)
        {
          item.Complete = File.Exists(item.Path) && new FileInfo(item.Path).Length == item.Operation.BytesReceived;
          AppendLog(PackageRules.PartName(part) + (item.Complete ? I18n.T(" 下载完成。") : I18n.T(" 下载完成事件与文件大小不一致。")));
          if (item.Complete) item.Operation = null;
        }
        RefreshDownloads();
      };
      AppendLog(I18n.T("开始下载 ") + PackageRules.PartName(part) + I18n.T("，保存至 ") + target);
      RefreshDownloads();
    }
    catch (Exception error) { e.Cancel = true; ShowError(I18n.T("无法保存下载：") + error.Message); }
  }
  /// <summary>
  /// Throws when the part has no entry. StartInstallation calls it only after AllReady has
  /// confirmed every part.
  /// </summary>
  private string PartPath(int i) { return downloads[i].Path; }

  /// <summary>
  /// The folder passes RejectReparseAncestors before it is accepted. A new folder discards every
  /// tracked part, stops tracking and resets installation state, then rescans and saves.
  /// </summary>
  private void ChooseDownload(object sender, EventArgs e)
  {
    Guard(() =>
    {
      using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = I18n.T("选择分卷下载保存目录"), SelectedPath = downloadPath.Text })
      {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        PackageRules.RejectReparseAncestors(dialog.SelectedPath);
        downloadPath.Text = dialog.SelectedPath; downloads.Clear(); tracking = false; track.Text = I18n.T("追踪下载进度");
        installed = false; stageProgress.Reset();
        ScanLocal(); SavePreferences();
      }
    });
  }
  /// <summary>
  /// CheckTarget validates the choice against the download folder before the box changes, so a
  /// rejected folder keeps the old value.
  /// </summary>
  private void ChooseTarget(object sender, EventArgs e)
  {
    Guard(() =>
    {
      using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = I18n.T("选择一个空文件夹用于全新安装（可新建文件夹）"), SelectedPath = targetPath.Text })
      {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        PackageRules.CheckTarget(dialog.SelectedPath, downloadPath.Text);
        targetPath.Text = dialog.SelectedPath; installed = false; stageProgress.Reset(); SavePreferences();
      }
    });
  }
  /// <summary>
  /// Imports any selected part files through AddLocal, which skips files it cannot use, then shows
  /// the file list on the download step.
  /// </summary>
  private void ImportParts(object sender, EventArgs e)
  {
    Guard(delegate
    {
      using (OpenFileDialog dialog = new OpenFileDialog { Title = I18n.T("选择 SPFL27 的 RAR 分卷（可多选）"), Filter = I18n.T("FL27 分卷 (SPFL27.part*.rar)|SPFL27.part*.rar"), Multiselect = true })
      {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        foreach (string path in dialog.FileNames) AddLocal(path);
        AppendLog(I18n.T("已导入本地分卷，安装前会执行全部分卷完整性校验。"));
        RefreshDownloads(); pages.SelectedIndex = 0;
        NavigateToStep(2);
      }
    });
  }
  /// <summary>
  /// Registers a file as a part unless its name is not a part, that part is still downloading in
  /// the browser, the file is missing or empty, or it cannot be opened for shared reading. An
  /// accepted file replaces any earlier entry for its part, including a completed download.
  /// </summary>
  private void AddLocal(string path)
  {
    int part = PackageRules.PartNumber(path);
    if (part == 0) return;
    DownloadItem existing;
    if (downloads.TryGetValue(part, out existing) && existing.Operation != null && !existing.Complete) return;
    if (!File.Exists(path) || new FileInfo(path).Length == 0) return;
    try { using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { } } catch (IOException) { return; }
    downloads[part] = new DownloadItem { Part = part, Path = path, Local = true };
  }
  /// <summary>
  /// Adds part files from the download folder, oldest write time first. Since parts that already
  /// have an entry are skipped, the oldest usable file wins when several match one part. A file
  /// with a .crdownload, .part or .download sibling is treated as incomplete.
  /// </summary>
  private void ScanLocal()
  {
    try
    {
      if (!Directory.Exists(downloadPath.Text)) return;
      foreach (string path in Directory.GetFiles(downloadPath.Text, "SPFL27.part*.rar").OrderBy(File.GetLastWriteTimeUtc))
      {
        int part = PackageRules.PartNumber(path);
        if (part != 0 && !downloads.ContainsKey(part) && !File.Exists(path + ".crdownload") && !File.Exists(path + ".part") && !File.Exists(path + ".download")) AddLocal(path);
      }
    }
    catch (Exception error) { AppendLog(I18n.T("读取本地分卷失败：") + error.Message); }
  }
  /// <summary>
  /// Starting to track validates the target, creates and checks the download folder, and resets the
  /// install state. Stopping only clears the flag. Nothing happens while busy.
  /// </summary>
  private void ToggleTracking(object sender, EventArgs e)
  {
    if (busy) return;
    if (tracking)
    {
      // Only automatic handling stops; browser downloads carry on.
      tracking = false; track.Text = I18n.T("追踪下载进度"); SetPhase(I18n.T("已停止自动处理，网页中的下载仍会继续。")); RefreshDownloads(); return;
    }
    Guard(delegate
    {
      PackageRules.CheckTarget(targetPath.Text, downloadPath.Text);
      Directory.CreateDirectory(downloadPath.Text);
      PackageRules.RejectReparseAncestors(downloadPath.Text);
      tracking = true; installed = false; stageProgress.Reset(); track.Text = I18n.T("停止追踪");
      SavePreferences(); ScanLocal(); pages.SelectedIndex = 0; SetPhase(automatic.Checked ? I18n.T("正在追踪下载，收齐 8 个分卷后自动处理。") : I18n.T("正在追踪下载，收齐后点击“校验并安装”。")); RefreshDownloads();
    });
  }
  /// <summary>
  /// Each second it works out download speeds, rescans while tracking, turns installer log progress
  /// into phase text while busy, redraws, and starts the installation once tracking with the
  /// automatic option finds every part ready.
  /// </summary>
  private void Tick(object sender, EventArgs e)
  {
    if (closing) return;
    // Elapsed time has a 0.2-second floor, so ticks that arrive close together cannot divide by
    // nearly zero. 5,000,000 bytes over one second gives 5,000,000 bytes per second.
    double elapsed = Math.Max(.2, (DateTime.UtcNow - previousTick).TotalSeconds);
    previousTick = DateTime.UtcNow;
    foreach (DownloadItem item in downloads.Values)
    {
      if (item.Operation == null) continue;
      long received = item.Operation.BytesReceived;
      // A drop in the received count is clamped to a speed of zero.
      item.Speed = Math.Max(0, (received - item.PreviousBytes) / elapsed);
      item.PreviousBytes = received;
    }
    if (tracking && !busy) ScanLocal();
    if (busy && officialProgressReader != null)
    {
      InstallerProgress progress = officialProgressReader.Read();
      if (progress != null && !String.IsNullOrWhiteSpace(progress.CurrentFile))
      {
        // Only a change of current file or completed count updates the phase, giving one log line
        // per change rather than one per second.
        string fingerprint = progress.CurrentFile + "|" + progress.CompletedFiles;
        if (fingerprint != progressFingerprint)
        {
          progressFingerprint = fingerprint;
          SetPhaseFormat("正在安装：{0}（已完成 {1} 个文件）", Path.GetFileName(progress.CurrentFile), progress.CompletedFiles);
        }
      }
    }
    RefreshDownloads();
    // StartInstallation sets busy before its first await, so the next tick cannot start a second
    // run.
    if (tracking && automatic.Checked && !busy && !installed && AllReady()) BeginAutomaticInstallation();
  }

  /// <summary>
  /// async void wrapper, so the timer handler can start an installation without awaiting it.
  /// </summary>
  private async void BeginAutomaticInstallation()
  {
    await StartInstallation();
  }

  /// <summary>
  /// True only when every part from 1 to PartCount has an entry that is a completed download or an
  /// imported file, and that file still exists. A download with a size mismatch does not count.
  /// </summary>
  private bool AllReady()
  {
    return Enumerable.Range(1, PackageRules.PartCount).All(i => downloads.ContainsKey(i) && (downloads[i].Complete || downloads[i].Local) && File.Exists(downloads[i].Path));
  }
  /// <summary>
  /// Redraws each part's row and the totals, then, while nothing is installing or installed,
  /// updates the Download stage percent. It also toggles the install and folder buttons and
  /// refreshes wizard navigation.
  /// </summary>
  private void RefreshDownloads()
  {
    if (closing) return;
    // known starts true only if every part has an entry, and becomes false when any total is
    // unknown. With known totals of 16 GB and 3 GB received, the stage shows 18 percent after
    // truncation.
    int count = 0; long received = 0, size = 0; bool known = downloads.Count == PackageRules.PartCount;
    for (int i = 1; i <= PackageRules.PartCount; i++)
    {
      DataGridViewRow row = files.Rows[i - 1]; row.Cells[4].Value = PartLinks.HasSponsoredStep(i) ? I18n.T("MediaFire（广告）") : "MediaFire ↗"; row.Cells[4].ToolTipText = PartLinks.GetUrl(i);
      DownloadItem item; if (!downloads.TryGetValue(i, out item)) { row.Cells[1].Value = I18n.T("等待下载"); row.Cells[2].Value = "—"; row.Cells[3].Value = "—"; continue; }
      bool exists = File.Exists(item.Path);
      // Without an operation, the file size on disk is used as both received and total, so
      // finished and imported parts count as fully received.
      long partReceived = item.Operation == null ? (exists ? new FileInfo(item.Path).Length : 0) : item.Operation.BytesReceived;
      // TotalBytesToReceive is an unsigned nullable. It is clamped to long.MaxValue, and a missing
      // total becomes 0, which marks the size as unknown.
      long total = item.Operation == null ? partReceived : (long)Math.Min((ulong)long.MaxValue, item.Operation.TotalBytesToReceive ?? 0);
      received += partReceived; size += Math.Max(0, total); if (total <= 0) known = false;
      string status = I18n.T("等待下载");
      // Status order: a missing file wins, then verified, complete and imported, each of which
      // counts toward the ready total, then the browser state.
      if (!exists && (item.Local || item.Complete)) status = I18n.T("文件已移走");
      else if (item.Verified) { status = I18n.T("已通过校验"); count++; }
      else if (item.Complete) { status = I18n.T("下载完成"); count++; }
      else if (item.Local) { status = I18n.T("已找到 · 待校验"); count++; }
      else if (item.Operation != null)
      {
        // A download in progress shows its percent with one decimal, capped at 100. For example,
        // 750 MB of 1,000 MB reads 75.0%.
        CoreWebView2DownloadOperation operation = item.Operation;
        if (operation.State == CoreWebView2DownloadState.Interrupted) status = operation.CanResume ? I18n.T("已暂停 / 可继续") : I18n.T("下载中断");
        else if (operation.State == CoreWebView2DownloadState.Completed) status = I18n.T("需重新检查");
        else status = total <= 0 ? I18n.T("正在下载") : Math.Min(100, 100.0 * partReceived / total).ToString("0.0") + "%";
      }
      row.Cells[1].Value = status; row.Cells[1].ToolTipText = status; row.DefaultCellStyle.ForeColor = item.Complete || item.Verified ? Color.FromArgb(24,121,77) : ink;
      row.Cells[2].Value = PackageRules.FormatBytes(partReceived) + " / " + (total > 0 ? PackageRules.FormatBytes(total) : I18n.T("大小未知"));
      // Remaining time is capped at 86399 seconds, so the hh:mm:ss format cannot roll over a day.
      // For example, 600 MB left at 10 MB/s shows 00:01:00.
      row.Cells[3].Value = item.Speed <= 0 || item.Complete ? "—" : PackageRules.FormatBytes((long)item.Speed) + "/s" + (total <= partReceived ? "" : " · " + TimeSpan.FromSeconds(Math.Min(86399, (total - partReceived) / item.Speed)).ToString(@"hh\:mm\:ss"));
    }
    counts.Text = I18n.T("{0} / 8 个分卷已就绪   ·   已接收 {1}", count, PackageRules.FormatBytes(received));
    // While busy, the summary shows the current phase instead of the download hint.
    summary.Text = busy ? lastPhase : I18n.T("Part 1、2 需完成广告；Part 3–8 直达 MediaFire。");
    // The percent is given in bytes only when every size is known. Otherwise it is 100 when all
    // parts are ready, or unknown.
    if (!busy && !installed && stageProgress.Stage == InstallStage.Download)
      SetStage(InstallStage.Download, known && size > 0 ? (int)Math.Min(100, received * 100d / size) : (count == PackageRules.PartCount ? 100 : (int?)null));
    install.Enabled = !busy && AllReady();
    bool browserHasWork = downloads.Values.Any(d => d.Operation != null && d.Operation.State == CoreWebView2DownloadState.InProgress);
    // Folder buttons are locked while installing and while any browser download is in progress.
    foreach (Button button in settingsButtons) button.Enabled = !busy && !browserHasWork;
    UpdateWizardNavigation();
  }
  /// <summary>
  /// Maps the selected row back to its part (row index plus one) and applies the action only if
  /// that part has an entry.
  /// </summary>
  private void WithSelected(Action<DownloadItem> action)
  {
    if (files.SelectedRows.Count == 0) return; DownloadItem item; if (downloads.TryGetValue(files.SelectedRows[0].Index + 1, out item)) action(item); RefreshDownloads();
  }

  /// <summary>
  /// Only the link column, index 4, opens a part. Header clicks have row -1 and are ignored.
  /// </summary>
  private async void OnDataGridViewCellContentClick(object sender, DataGridViewCellEventArgs e)
  {
    if (e.RowIndex >= 0 && e.ColumnIndex == 4) await OpenPartDownload(e.RowIndex + 1);
  }
  /// <summary>
  /// Runs the pipeline after the downloads: InstallEngine.Prepare verifies and extracts, reporting
  /// stages through SetStage. Then the target is checked again, setup is classified, launched and
  /// awaited, and a launcher is looked for in the target. busy, the cancellation source and the log
  /// reader exist only during this call, and finally restores the controls.
  /// </summary>
  private async Task StartInstallation()
  {
    if (busy || !AllReady()) return;
    stageProgress.Reset();
    // All of this runs before the first await, so the timer and the buttons see busy immediately.
    busy = true; tracking = false; track.Text = I18n.T("追踪下载进度"); track.Enabled = false; automatic.Enabled = false; cancel.Enabled = true; install.Enabled = false;
    cancellation = new CancellationTokenSource(); SavePreferences(); pages.SelectedIndex = 0; NavigateToStep(3);
    // The extraction tool is expected next to the executable.
    InstallEngine engine = new InstallEngine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.exe"));
    bool? officialInstaller = null;
    try
    {
      SetStage(InstallStage.Verify, null);
      string target = targetPath.Text, downloadDir = downloadPath.Text;
      // Part paths in part order, 1 through PartCount.
      string[] parts = Enumerable.Range(1, PackageRules.PartCount).Select(PartPath).ToArray();
      string setup = await engine.Prepare(parts, downloadDir, target, SetPhase, cancellation.Token, SetStage);
      // Prepare returning without throwing is taken to mean every part passed verification.
      foreach (DownloadItem item in downloads.Values) item.Verified = true;
      // The target is checked again after extraction, just before setup can write to it.
      RefreshDownloads(); PackageRules.CheckTarget(target, downloadDir);
      // Runs on the thread pool to keep the UI thread free.
      officialInstaller = await Task.Run(() => InstallEngine.IsInno(setup));
      // Last cancellation point. After this the stop button is disabled and setup runs to the end.
      cancellation.Token.ThrowIfCancellationRequested();
      cancel.Enabled = false;
      // For a recognized installer, its arguments point a log into the staging directory, and Tick
      // reads that log to show the file being installed. Otherwise the interactive wizard runs
      // with no arguments and no progress is read.
      officialInstallerLog = officialInstaller.Value ? Path.Combine(engine.StagingDirectory, "official-setup.log") : null;
      officialProgressReader = officialInstaller.Value ? new InstallerLogReader(officialInstallerLog) : null;
      progressFingerprint = null;
      string arguments = officialInstaller.Value ? InstallEngine.InnoArguments(target, officialInstallerLog) : "";
      SetStage(InstallStage.Install, null);
      SetPhase(officialInstaller.Value ? I18n.T("正在自动安装，请在原版窗口查看完整进度。") : I18n.T("已打开原版安装向导，请在向导中选择目标目录并完成安装。"));
      AppendLog(I18n.T("原版安装器：") + setup);
      if (!officialInstaller.Value)
        AppendLog(I18n.T("未识别到受支持的静默安装格式，已使用原版交互安装向导。目标目录：") + target);
      int exitCode = await InstallEngine.LaunchInstaller(setup, arguments);
      officialInstallerLog = null;
      if (officialProgressReader != null) { officialProgressReader.Dispose(); officialProgressReader = null; }
      installedLauncher = InstallEngine.FindLauncher(target);
      // Exit codes 0 and 3010 count as success; 3010 is the Windows code for success with a
      // restart required. installed is set only when a launcher is found in the target. A success
      // without one is only reported, because the interactive wizard lets the user pick another
      // folder. Any other code is thrown and handled below.
      if ((exitCode == 0 || exitCode == 3010) && installedLauncher != null)
      {
        installed = true; stageProgress.Complete(); RefreshStageView();
        SetPhase(exitCode == 3010 ? I18n.T("安装完成，原版安装器提示需要重启 Windows。") : I18n.T("安装完成，可以从安装目录启动 Football Life 2027。"));
        help.Text = I18n.T("游戏目录：{0}\n启动文件：{1}\n原始分卷与临时解压文件已保留，确认成功后可自行清理。", target, Path.GetFileName(installedLauncher));
        OpenFolder(target);
      }
      else if (exitCode == 0 || exitCode == 3010)
        SetPhase(I18n.T("原版安装器已退出。未在所选目录找到启动文件，请检查向导实际安装位置。临时文件已保留。"));
      else throw new InvalidOperationException(I18n.T("原版安装器退出代码：{0}。请查看原版安装日志，安装尚未完成。", exitCode));
    }
    catch (OperationCanceledException) { SetPhase(I18n.T("已停止处理，原始分卷和临时文件已保留。")); }
    catch (Exception error) { ShowError(error.Message); SetPhase(I18n.T("处理已停止，请根据日志修复后点击“校验并安装”重试。")); }
    finally
    {
      // The staging directory is logged even after a failure, since its files are kept.
      if (engine.StagingDirectory != null) AppendLog(I18n.T("临时工作目录：") + engine.StagingDirectory);
      officialInstallerLog = null; progressFingerprint = null;
      if (officialProgressReader != null) { officialProgressReader.Dispose(); officialProgressReader = null; }
      // Clearing busy before RefreshDownloads re-enables tracking, the folder buttons and the next
      // button.
      busy = false; cancellation.Dispose(); cancellation = null; RefreshStageView();
      track.Enabled = automatic.Enabled = true; cancel.Enabled = false; RefreshDownloads();
    }
  }
  /// <summary>
  /// Sets plain phase text. Dropping the format key makes language changes translate this text
  /// instead. Passing the text through SourceOf and T accepts either source or translated strings.
  /// It goes to the install card, the download summary and the log.
  /// </summary>
  private void SetPhase(string text)
  {
    phaseFormatKey = null; phaseFormatArguments = null;
    text = I18n.T(I18n.SourceOf(text));
    lastPhase = text; phase.Text = text; summary.Text = text; AppendLog(text);
  }
  /// <summary>
  /// Keeps the key and arguments so ApplyLanguage can rebuild this phase in another language.
  /// </summary>
  private void SetPhaseFormat(string key, params object[] arguments)
  {
    phaseFormatKey = key; phaseFormatArguments = arguments; string text = I18n.T(key, arguments);
    lastPhase = text; phase.Text = text; summary.Text = text; AppendLog(text);
  }
  /// <summary>
  /// Appends a time-stamped line to the log page and to installer.log in the data directory. I/O
  /// and access errors on the file are ignored; other exceptions propagate.
  /// </summary>
  private void AppendLog(string text)
  {
    string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine;
    log.AppendText(line);
    try { File.AppendAllText(Path.Combine(dataDirectory, "installer.log"), line); } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  /// <summary>
  /// Logs the text, then shows a blocking message box owned by the form.
  /// </summary>
  private void ShowError(string text)
  {
    AppendLog(text); MessageBox.Show(this, text, I18n.T("FL27 安装助手"), MessageBoxButtons.OK, MessageBoxIcon.Information);
  }
  /// <summary>
  /// Creates the folder if needed and opens it in Explorer, with the path quoted as its argument.
  /// Errors surface through Guard.
  /// </summary>
  private void OpenFolder(string path)
  {
    Guard(delegate { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo("explorer.exe", PackageRules.Quote(path)) { UseShellExecute = true }); });
  }
  /// <summary>
  /// Blocks closing while busy, and asks for confirmation while browser downloads are running.
  /// Otherwise it marks the form as closing, stops the timer, saves preferences and cancels running
  /// downloads.
  /// </summary>
  private void OnClosing(object sender, FormClosingEventArgs e)
  {
    if (busy) {
      e.Cancel = true;
      // cancel stays enabled only until setup launches, so its state tells which message applies.
      ShowError(cancel.Enabled ? I18n.T("请先点击“停止处理”，等待当前步骤停止后再关闭。") : I18n.T("原版安装器正在运行，请先完成或取消安装向导。"));
      return;
    }
    if (downloads.Values.Any(d => d.Operation != null && d.Operation.State == CoreWebView2DownloadState.InProgress))
      if (MessageBox.Show(this, I18n.T("仍有分卷正在下载。关闭助手会中断下载，确定关闭？"), I18n.T("关闭安装助手"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
    closing = true;
    timer.Stop(); SavePreferences();
    foreach (DownloadItem item in downloads.Values) if (item.Operation != null && item.Operation.State == CoreWebView2DownloadState.InProgress) item.Operation.Cancel();
  }
}
