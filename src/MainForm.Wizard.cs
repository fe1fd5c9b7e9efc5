/*
 * Builds and drives the four-step wizard of the partial MainForm: a dark left rail of step
 * buttons, a header with the language picker, a footer with back and next buttons, and a stage
 * that holds one full-size sheet per step. BuildLayout must run once, from the constructor, before
 * anything calls NavigateToStep, because it creates the sheets and step buttons that
 * NavigateToStep indexes directly. wizardIndex holds the navigation state. NavigateToStep shows
 * exactly one sheet, and UpdateWizardNavigation recomputes every label and enabled flag from
 * wizardIndex plus the busy, installed and tracking flags kept in MainForm.cs. The next button
 * goes through AdvanceWizard, which picks a different action for each step rather than always
 * moving forward.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FL27Installer;

public sealed partial class MainForm
{
  /// <summary>
  /// One panel per step, indexed 0 to 3 by wizardIndex. BuildLayout fills the array, so the entries
  /// are null until then, and UpdateWizardNavigation checks for that before using them.
  /// </summary>
  private readonly Panel[] wizardSheets = new Panel[4];
  /// <summary>
  /// Left-rail buttons, matched to wizardSheets by index. Each click jumps straight to its own
  /// step.
  /// </summary>
  private readonly Button[] stepButtons = new Button[4];
  /// <summary>
  /// Source-language keys for the step names. They go through I18n.T on every refresh of the rail
  /// and header, so they must stay valid translation keys, not display text.
  /// </summary>
  private readonly string[] stepKeys = { "欢迎", "安装位置", "分卷下载", "安装与完成" };
  private readonly Button previous = new ModernButton();
  private readonly Button next = new ModernButton();
  private readonly Button openInstalled = new ModernButton();
  private readonly Label pageIndicator = new Label();
  private readonly Label headerStep = new Label();
  private readonly Label progressTitle = new Label();
  private readonly Label progressValue = new Label();
  private readonly ModernProgressBar downloadProgress = new ModernProgressBar();
  /// <summary>
  /// Buttons that switch the download sheet's inner pages. Button i selects pages.SelectedIndex i,
  /// and UpdateContextNavigation highlights the one that matches.
  /// </summary>
  private readonly Button[] contextButtons = new Button[3];
  /// <summary>
  /// Current step, from 0 to 3. Only NavigateToStep writes it.
  /// </summary>
  private int wizardIndex;

  public int WizardStep { get { return wizardIndex; } }

  /// <summary>
  /// Places a label through the shared LabelAt helper, then swaps in a Georgia face at the same
  /// size for headings. The label is already added to its parent when it is returned.
  /// </summary>
  private Label Heading(Control parent, string text, int x, int y, int width, int height, float size)
  {
    Label label = LabelAt(parent, text, x, y, width, height, size, ink, false);
    label.Font = new Font("Georgia", size, FontStyle.Regular);
    return label;
  }
  /// <summary>
  /// The width and height are only starting values, because Dock Fill resizes the sheet to the
  /// stage.
  /// </summary>
  private Panel Sheet(int width, int height)
  {
    return new Panel { Width = width, Height = height, BackColor = Palette.Paper, Dock = DockStyle.Fill };
  }

  private void BuildLayout()
  {
    // Sizes come from the client area: 236 is the left rail width and CaptionHeight is the custom
    // title bar. With the constructor's 1240 by 896 client size, contentWidth is 1004,
    // contentHeight is 860 and sheetWidth is 924, which leaves the stage's 40-pixel padding on
    // each side.
    int contentWidth = ClientSize.Width - 236, contentHeight = ClientSize.Height - CaptionHeight, sheetWidth = contentWidth - 80;
    // Space left for a sheet after the 72-pixel header, the 104-pixel footer and the stage's 17
    // plus 27 pixels of vertical padding. With contentHeight 860 this comes to 640.
    int viewportHeight = contentHeight - 72 - 104 - 44;

    Panel wizardBody = new Panel { Name = "WizardBody", Dock = DockStyle.Fill, Width = ClientSize.Width, Height = contentHeight, BackColor = Palette.Paper };
    Panel left = new Panel { Dock = DockStyle.Left, Width = 236, BackColor = Palette.Deep };
    left.Controls.Add(new PictureBox { Name = "BrandLogo", Image = BrandAssets.Logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(24, 35, 84, 84), BackColor = Palette.Deep, AccessibleName = "SP Football Life 2027" });
    LabelAt(left, "SP", 120, 39, 100, 29, 18, Palette.Paper, true);
    LabelAt(left, "FOOTBALL", 120, 77, 100, 20, 8.5f, Palette.Paper, true);
    LabelAt(left, "LIFE 2027", 120, 99, 100, 20, 8.5f, Palette.Paper, true);
    for (int i = 0; i < 4; i++)
    {
      // The closure captures a per-iteration copy, so each step button navigates to its own step
      // instead of to the loop variable's final value of 4.
      int index = i;
      ModernButton step = new ModernButton(); StyleButton(step, "", false); step.SetBounds(17, 188 + i * 64, 202, 47); step.Font = new Font("Segoe UI", 10); step.Outlined = false; step.Click += delegate { NavigateToStep(index); };
      stepButtons[i] = step; left.Controls.Add(step);
    }
    // Rail footer with the community notice and the version. It is docked at the bottom while the
    // step buttons above it use absolute bounds.
    Panel official = new Panel { Dock = DockStyle.Bottom, Height = 136, BackColor = Palette.Deep };
    LabelAt(official, "社区安装助手  ·  非 SmokePatch 官方", 29, 20, 182, 57, 8.5f, Color.FromArgb(174,192,162), false);
    LabelAt(official, "v1.0", 29, 95, 190, 22, 7.5f, Color.FromArgb(130,155,124), false);
    left.Controls.Add(official);

    // Right-hand column holding the header, the stage and the footer. It fills whatever width the
    // 236-pixel rail leaves.
    Panel right = new Panel { Dock = DockStyle.Fill, Width = contentWidth, BackColor = Palette.Paper };
    Panel top = new Panel { Dock = DockStyle.Top, Width = contentWidth, Height = 72, BackColor = Palette.Paper, Padding = new Padding(40, 18, 40, 14) };
    headerStep.Dock = DockStyle.Fill; headerStep.ForeColor = muted; headerStep.Font = new Font("Segoe UI", 9); headerStep.TextAlign = ContentAlignment.MiddleLeft;
    Panel languageBox = new Panel { Dock = DockStyle.Right, Width = 208, Padding = new Padding(0, 2, 0, 0) };
    languagePicker.Name = "LanguagePicker"; languagePicker.AccessibleName = "Language"; languagePicker.Dock = DockStyle.Top; languagePicker.DropDownStyle = ComboBoxStyle.DropDownList; languagePicker.FlatStyle = FlatStyle.Flat; languagePicker.BackColor = Palette.Surface; languagePicker.ForeColor = ink; languagePicker.Font = new Font("Segoe UI", 10);
    languageBox.Controls.Add(languagePicker);
    // WinForms docks children from the last added to the first. headerStep is added before the
    // right-docked language box, so it is laid out last and fills the width that remains.
    top.Controls.Add(headerStep); top.Controls.Add(languageBox);
    // Draws the header divider on its bottom pixel row (the height is 72), inset by 40 pixels to
    // line up with the padding.
    top.Paint += delegate(object sender, PaintEventArgs e) { using (Pen p = new Pen(Palette.Line)) e.Graphics.DrawLine(p, 40, 71, top.Width - 40, 71); };

    Panel footer = new Panel { Dock = DockStyle.Bottom, Width = contentWidth, Height = 104, BackColor = Palette.Paper, Padding = new Padding(40, 24, 40, 22) };
    footer.Paint += delegate(object sender, PaintEventArgs e) { using (Pen p = new Pen(Palette.Line)) e.Graphics.DrawLine(p, 40, 0, footer.Width - 40, 0); };
    // On the first step the back button quits the form instead of navigating, which matches the
    // exit label UpdateWizardNavigation gives it there.
    StyleButton(previous, "返回", false); previous.Name = "WizardBack"; previous.Dock = DockStyle.Left; previous.Width = 108; previous.Click += delegate
    {
      if (wizardIndex == 0) { Close(); return; }
      NavigateToStep(wizardIndex - 1);
    };
    // The handler is async so AdvanceWizard can await a whole installation. Setting AcceptButton
    // makes Enter take the same path.
    StyleButton(next, "开始设置", true); next.Name = "WizardNext"; next.Dock = DockStyle.Right; next.Width = 204; next.Click += async delegate { await AdvanceWizard(); }; AcceptButton = next;
    pageIndicator.Dock = DockStyle.Fill; pageIndicator.Font = new Font("Segoe UI", 9); pageIndicator.ForeColor = muted; pageIndicator.TextAlign = ContentAlignment.MiddleCenter;
    footer.Controls.Add(pageIndicator); footer.Controls.Add(next); footer.Controls.Add(previous);

    // The stage height is the content height minus the 72-pixel header and the 104-pixel footer.
    // The padding insets every sheet.
    Panel stage = new Panel { Dock = DockStyle.Fill, Width = contentWidth, Height = contentHeight - 72 - 104, BackColor = Palette.Paper, Padding = new Padding(40, 17, 40, 27) };
    // All four sheets are stacked in the same stage at the same size. Visibility alone decides
    // which one shows.
    for (int i = 0; i < 4; i++) { wizardSheets[i] = Sheet(sheetWidth, viewportHeight); stage.Controls.Add(wizardSheets[i]); }
    BuildWelcome(wizardSheets[0], sheetWidth);
    BuildLocations(wizardSheets[1], sheetWidth);
    // Only the download sheet gets the viewport height, because its tab control is sized from it.
    // The other sheets scroll instead.
    BuildDownloadSheet(wizardSheets[2], sheetWidth, viewportHeight);
    BuildInstallSheet(wizardSheets[3], sheetWidth);
    // Sheets 0, 1 and 3 place controls at fixed offsets down to about y=570, so they get a
    // 570-pixel scroll floor. The download sheet does not scroll, because its grid and browser
    // fill the available space.
    foreach (int scrollingSheet in new int[] { 0, 1, 3 })
    {
      wizardSheets[scrollingSheet].AutoScroll = true;
      wizardSheets[scrollingSheet].AutoScrollMinSize = new Size(0, 570);
    }
    // The fill-docked stage is added before the footer and header so that it docks last and takes
    // the space between them. The same ordering is why right comes before left, and wizardBody
    // before the caption.
    right.Controls.Add(stage); right.Controls.Add(footer); right.Controls.Add(top);
    wizardBody.Controls.Add(right);
    wizardBody.Controls.Add(left);
    Controls.Add(wizardBody);
    Controls.Add(BuildWindowChrome());
    // Sets the first phase text, which is also logged, and shows step 0. That runs
    // UpdateWizardNavigation for the first time, now that the sheets exist.
    SetPhase("先选择路径，再点击各分卷的下载入口。"); NavigateToStep(0);
    // Palette.StyleWindow is given the native handle, so it is called again whenever a handle is
    // created. The Shown handler also calls it.
    HandleCreated += delegate { Palette.StyleWindow(Handle); };
  }

  private void BuildWelcome(Panel sheet, int width)
  {
    // Text uses the left 56 percent of the sheet, and the artwork takes the rest minus a 28-pixel
    // gap. For a 924-pixel sheet, left is 517, and the artwork starts at 545 with a width of 379.
    int left = (int)(width * .56);
    Heading(sheet, "下载与安装", 0, 100, left, 80, 29);
    LabelAt(sheet, "点击每个分卷的下载入口。\n助手负责追踪、校验、解压和安装。", 0, 204, left - 8, 104, 11, muted, false);
    PitchArtwork pitch = new PitchArtwork { Name = "WelcomePitch", Bounds = new Rectangle(left + 28, 57, width - left - 28, 446), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    sheet.Controls.Add(pitch);
    // Lets users who downloaded the parts elsewhere skip the browser. ImportParts moves to the
    // download step afterwards.
    ButtonAt(sheet, "导入已有分卷", 0, 333, 178, 40, false, ImportParts);
  }

  /// <summary>
  /// Lays out one folder row in a card: the title at y, a read-only box inside a painted border at
  /// y plus CaptionHeight, a browse button to its right, and a note at y plus 91. The path changes
  /// only through the browse handler. The button is registered in settingsButtons so
  /// RefreshDownloads can disable it while work runs.
  /// </summary>
  private void AddPath(SoftCard card, TextBox box, string title, string note, int y, EventHandler browse)
  {
    LabelAt(card, title, 25, y, card.Width - 50, 27, 10.5f, ink, true);
    // The field stops 178 pixels short of the card width. That leaves a 12-pixel gap before the
    // 115-pixel browse button at width minus 141, and both keep a 25-pixel outer margin.
    Panel field = new Panel { BackColor = Palette.Surface, Bounds = new Rectangle(25, y + CaptionHeight, card.Width - 178, 44), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Padding = new Padding(12, 10, 12, 5) };
    field.Paint += delegate(object sender, PaintEventArgs e) { using (Pen p = new Pen(Palette.Line)) e.Graphics.DrawRectangle(p, 0, 0, field.Width - 1, field.Height - 1); };
    box.BorderStyle = BorderStyle.None; box.ReadOnly = true; box.Dock = DockStyle.Fill; box.BackColor = Palette.Surface; box.ForeColor = ink; box.Font = new Font("Segoe UI", 10);
    field.Controls.Add(box); card.Controls.Add(field);
    Button button = ButtonAt(card, "选择目录", card.Width - 141, y + CaptionHeight, 115, 44, false, browse);
    button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    settingsButtons.Add(button);
    LabelAt(card, note, 25, y + 91, card.Width - 50, 43, 9, muted, false);
  }

  private void BuildLocations(Panel sheet, int width)
  {
    Heading(sheet, "安装位置", 0, 14, width, 59, 29);
    LabelAt(sheet, "选择下载位置和全新的游戏安装文件夹。", 0, 79, width, 34, 10.5f, muted, false);
    SoftCard paths = new SoftCard { Name = "PathsCard", Bounds = new Rectangle(0, 125, width, 299), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    // Rows at y 22 and y 158 are 136 pixels apart, enough for the title, the field and the note,
    // which ends at y plus 134.
    AddPath(paths, downloadPath, "下载保存位置", "下载分卷会保留，之后可以重复使用。", 22, ChooseDownload);
    AddPath(paths, targetPath, "游戏安装位置", "请使用空文件夹，游戏本体需约 40 GB。", 158, ChooseTarget);
    sheet.Controls.Add(paths);
    SoftCard options = new SoftCard { Name = "OptionsCard", Bounds = new Rectangle(0, 443, width, 72), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    // This box decides whether Tick starts the installation on its own once every part is present
    // while tracking is on.
    automatic.Text = "收齐后自动校验、解压并接续安装"; automatic.SetBounds(25, 18, width - 50, 29); automatic.Font = new Font("Segoe UI", 10); automatic.ForeColor = ink;
    options.Controls.Add(automatic);
    sheet.Controls.Add(options);
  }

  /// <summary>
  /// Builds the download step as a heading, a row of view buttons, and a tabless page control with
  /// three pages: the part grid with its tracking toolbar, the embedded browser tabs, and the log.
  /// MainForm.cs shares the pages control; it switches to page 1 when opening a browser and to page
  /// 0 when tracking or installing.
  /// </summary>
  private void BuildDownloadSheet(Panel sheet, int width, int height)
  {
    Panel heading = new Panel { Dock = DockStyle.Top, Width = width, Height = 111, BackColor = Palette.Paper };
    Heading(heading, "分卷下载", 0, 9, width, 55, 29);
    summary.SetBounds(0, 73, width, 33); summary.ForeColor = muted; summary.Font = new Font("Segoe UI", 10); heading.Controls.Add(summary);

    FlowLayoutPanel views = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 43, BackColor = Palette.Paper, WrapContents = false };
    string[] labels = { "分卷下载", "原站浏览器", "操作日志" };
    for (int i = 0; i < 3; i++)
    {
      int index = i;
      Button button = new ModernButton(); StyleButton(button, labels[i], false); button.Size = new Size(130, 35); button.Margin = new Padding(0,0,8,0);
      // Choosing a page by button also refreshes the highlight directly. The SelectedIndexChanged
      // handler below covers changes made from code.
      button.Click += delegate { pages.SelectedIndex = index; UpdateContextNavigation(); };
      contextButtons[i] = button; views.Controls.Add(button);
    }

    // 154 is the heading height (111) plus the view row (43) above the pages.
    pages.Name = "MainPages"; pages.Dock = DockStyle.Fill; pages.Size = new Size(width, height - 154); pages.Font = new Font("Segoe UI", 9.5F);
    TabPage filesTab = new TabPage { BackColor = Palette.Paper, Size = new Size(width, height - 154) };
    TabPage browserTab = new TabPage { BackColor = Palette.Paper };
    TabPage logTab = new TabPage { BackColor = Palette.Paper };
    // The order fixes the indexes: 0 is files, 1 is browser and 2 is log, matching contextButtons
    // and the SelectedIndex values set elsewhere.
    pages.TabPages.AddRange(new[] { filesTab, browserTab, logTab });
    pages.SelectedIndexChanged += delegate { UpdateContextNavigation(); };

    Panel filesPanel = new Panel { Dock = DockStyle.Top, Width = width, Height = 57, BackColor = Palette.Paper };
    counts.SetBounds(0, 12, width - 223, 28); counts.Font = new Font("Segoe UI", 10); counts.ForeColor = ink; filesPanel.Controls.Add(counts);
    // The tracking button is anchored to the right. The counts label takes the width minus 223
    // pixels, which is the 208-pixel button plus a 15-pixel gap.
    StyleButton(track, "追踪下载进度", true); track.SetBounds(width - 208, 3, 208, 38); track.Anchor = AnchorStyles.Top | AnchorStyles.Right; track.Click += ToggleTracking;
    filesPanel.Controls.Add(track);
    downloadProgress.Dock = DockStyle.Bottom; downloadProgress.Height = 4; filesPanel.Controls.Add(downloadProgress);
    files.Name = "PartDownloads"; files.AccessibleName = "PartDownloads"; files.Dock = DockStyle.Fill;
    files.BackgroundColor = Palette.Paper; files.BorderStyle = BorderStyle.None; files.AllowUserToAddRows = false; files.AllowUserToDeleteRows = false; files.AllowUserToResizeRows = false;
    files.ReadOnly = true; files.MultiSelect = false; files.RowHeadersVisible = false; files.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
    files.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; files.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; files.GridColor = Palette.Line;
    files.Font = new Font("Segoe UI", 9.25f); files.RowTemplate.Height = 39; files.ColumnHeadersHeight = 38; files.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
    files.EnableHeadersVisualStyles = false; files.ColumnHeadersDefaultCellStyle.BackColor = Palette.Paper; files.ColumnHeadersDefaultCellStyle.ForeColor = muted; files.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
    files.DefaultCellStyle.BackColor = Palette.Paper; files.DefaultCellStyle.ForeColor = ink; files.DefaultCellStyle.SelectionBackColor = ColorTranslator.FromHtml("#e6edda"); files.DefaultCellStyle.SelectionForeColor = ink; files.DefaultCellStyle.Padding = new Padding(5, 0, 4, 0);
    string[] columns = { "分卷文件", "状态", "已下载 / 总大小", "速度 / 剩余" };
    // Relative fill weights for the four text columns. Together with the link column's 141 they
    // share the grid width in proportion.
    float[] weights = { 177, 120, 177, 118 };
    // Columns 0 to 3 hold the name, status, size and speed, and RefreshDownloads writes them by
    // index. The link column is added next, at index 4, which the click handler and
    // RefreshDownloads test for.
    for (int i = 0; i < 4; i++) files.Columns.Add(new DataGridViewTextBoxColumn { Name = "PartColumn" + i, HeaderText = columns[i], FillWeight = weights[i], SortMode = DataGridViewColumnSortMode.NotSortable });
    DataGridViewLinkColumn link = new DataGridViewLinkColumn { Name = "DownloadLink", HeaderText = "下载入口", FillWeight = 141, MinimumWidth = 125, SortMode = DataGridViewColumnSortMode.NotSortable };
    files.Columns.Add(link); link.TrackVisitedState = false; link.LinkBehavior = LinkBehavior.HoverUnderline; link.LinkColor = Palette.Deep; link.VisitedLinkColor = Palette.Deep; link.ActiveLinkColor = Color.FromArgb(94,122,52);
    // One row per part, in part order. RefreshDownloads relies on row i - 1 describing part i.
    for (int i = 1; i <= PackageRules.PartCount; i++) files.Rows.Add(PackageRules.PartName(i), "等待下载", "—", "—", "MediaFire");
    files.CellContentClick += OnDataGridViewCellContentClick;
    FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, BackColor = Palette.Paper, WrapContents = false, Padding = new Padding(0,7,0,0) };
    // Pause applies only to a browser download that is in progress. Imported parts have no
    // Operation and are skipped.
    AddToolbar(actions, "暂停所选", delegate { WithSelected(d => { if (d.Operation != null && d.Operation.State == CoreWebView2DownloadState.InProgress) d.Operation.Pause(); }); });
    // Resume only when WebView2 reports that the interrupted download can resume.
    AddToolbar(actions, "继续所选", delegate { WithSelected(d => { if (d.Operation != null && d.Operation.CanResume) d.Operation.Resume(); }); });
    // Picks up parts that appeared in the download folder by other means, then redraws the grid.
    AddToolbar(actions, "重新扫描", delegate { ScanLocal(); RefreshDownloads(); });
    AddToolbar(actions, "导入已有分卷", delegate { ImportParts(null, EventArgs.Empty); });
    filesTab.Controls.Add(files); filesTab.Controls.Add(actions); filesTab.Controls.Add(filesPanel);

    // Navigation toolbar for the embedded browser. Each action runs through Guard, so failures
    // show as a message instead of escaping the click handler.
    FlowLayoutPanel browserBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45, BackColor = Palette.Paper, WrapContents = false, AutoScroll = true };
    AddToolbar(browserBar, "←", delegate { CoreWebView2 web = ActiveWeb(); if (web != null && web.CanGoBack) web.GoBack(); });
    AddToolbar(browserBar, "刷新", delegate { CoreWebView2 web = ActiveWeb(); if (web != null) web.Reload(); });
    // Both site buttons go through Navigate, which opens the first browser tab if none exists yet.
    AddToolbar(browserBar, "原站", delegate { Navigate("https://www.pessmokepatch.com/2026/10/spfl27.html"); });
    AddToolbar(browserBar, "下载页", delegate { Navigate("https://www.pessmokepatch.com/p/fl27-links.html"); });
    // CloseBrowserTab refuses when only one tab is left or a browser download is unfinished.
    AddToolbar(browserBar, "关闭当前页", CloseBrowserTab);
    // Falls back to the last requested address when no browser is active. Only http or https
    // addresses are handed to the shell, which opens them in the default browser.
    AddToolbar(browserBar, "外部浏览器", delegate { CoreWebView2 web = ActiveWeb(); string url = web == null ? lastRequestedUrl : web.Source; if (IsHttp(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); });
    address.Dock = DockStyle.Top; address.ReadOnly = true; address.BorderStyle = BorderStyle.None; address.BackColor = ColorTranslator.FromHtml("#e9eddd"); address.Font = new Font("Segoe UI", 9);
    // Keeps the read-only address bar in step with the selected browser tab.
    browserTabs.Dock = DockStyle.Fill; browserTabs.SelectedIndexChanged += delegate { UpdateAddress(); };
    browserTab.Controls.Add(browserTabs); browserTab.Controls.Add(address); browserTab.Controls.Add(browserBar);

    log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Dock = DockStyle.Fill; log.BorderStyle = BorderStyle.None; log.BackColor = Palette.Paper; log.Font = new Font("Consolas", 9);
    logTab.Padding = new Padding(8); logTab.Controls.Add(log);
    // pages is added first so that, being docked Fill, it gets the room left under the heading and
    // the view row.
    sheet.Controls.Add(pages); sheet.Controls.Add(views); sheet.Controls.Add(heading); pages.SelectedIndex = 0;
  }

  /// <summary>
  /// Builds the final step as a card with the stage name, a large percentage, the phase text, a
  /// stage bar with its caption, and stop and open-folder buttons. RefreshStageView fills these
  /// from stageProgress.
  /// </summary>
  private void BuildInstallSheet(Panel sheet, int width)
  {
    Heading(sheet, "安装与完成", 0, 14, width, 59, 29);
    LabelAt(sheet, "校验、解压与安装会自动接续。", 0, 79, width, 33, 10.5f, muted, false);
    SoftCard progress = new SoftCard { Name = "InstallProgressCard", Bounds = new Rectangle(0, 127, width, 302), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    progressTitle.SetBounds(27, 24, width - 235, 43);
    progressTitle.Font = new Font("Georgia", 26); progressTitle.ForeColor = ink; progressTitle.BackColor = Color.Transparent;
    progress.Controls.Add(progressTitle);
    progressValue.Name = "InstallProgressValue";
    progressValue.SetBounds(width - 201, 15, 174, 66);
    progressValue.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    progressValue.Font = new Font("Georgia", 42);
    progressValue.ForeColor = ink;
    progressValue.TextAlign = ContentAlignment.MiddleRight;
    progressValue.BackColor = Color.Transparent;
    progress.Controls.Add(progressValue);
    phase.SetBounds(28, 91, width - 56, 59); phase.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    phase.Font = new Font("Segoe UI", 10); phase.ForeColor = muted; phase.BackColor = Color.Transparent; progress.Controls.Add(phase);
    overall.Name = "StageProgressBar"; overall.SetBounds(28, 165, width - 56, 14); overall.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; progress.Controls.Add(overall);
    progressCaption.Name = "StageProgressCaption";
    progressCaption.SetBounds(28, 198, width - 56, 37); progressCaption.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    progressCaption.Font = new Font("Segoe UI", 10); progressCaption.ForeColor = ink; progressCaption.BackColor = Color.Transparent;
    progress.Controls.Add(progressCaption);
    // Stop only signals the token. StartInstallation checks it and disables this button again just
    // before launching setup, so the external installer cannot be cancelled from here.
    StyleButton(cancel, "停止处理", false); cancel.Name = "CancelProcessing"; cancel.SetBounds(25, 246, 136, 37); cancel.Enabled = false; cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); }; progress.Controls.Add(cancel);
    // Enabled only after installed is set. OpenFolder creates the folder if it is missing before
    // opening it.
    StyleButton(openInstalled, "打开游戏目录", true); openInstalled.SetBounds(width - 209, 246, 184, 37); openInstalled.Anchor = AnchorStyles.Top | AnchorStyles.Right; openInstalled.Click += delegate { OpenFolder(targetPath.Text); }; progress.Controls.Add(openInstalled);
    sheet.Controls.Add(progress);
    help.SetBounds(0, 447, width, 70); help.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; help.ForeColor = muted; help.Font = new Font("Segoe UI", 10);
    help.Text = "原始分卷会保留，无需重复下载。\n安装阶段请在原版窗口查看完整进度。";
    sheet.Controls.Add(help);
    // Jumps back to the download step and shows its log page, since the log lives only there.
    ButtonAt(sheet, "操作日志", 0, 530, 130, 37, false, delegate { NavigateToStep(2); pages.SelectedIndex = 2; });
  }

  /// <summary>
  /// Out-of-range steps throw instead of being clamped. Hiding every other sheet and bringing the
  /// chosen one to the front stops the stacked fill-docked sheets from showing through each other.
  /// </summary>
  public void NavigateToStep(int step)
  {
    if (step < 0 || step > 3) throw new ArgumentOutOfRangeException("step");
    wizardIndex = step;
    for (int i = 0; i < 4; i++) wizardSheets[i].Visible = i == step;
    wizardSheets[step].BringToFront();
    UpdateWizardNavigation();
  }

  /// <summary>
  /// Draws the selected view button filled and the others outlined. The null check covers calls
  /// made before BuildDownloadSheet has created them, and the cast relies on every entry being a
  /// ModernButton.
  /// </summary>
  private void UpdateContextNavigation()
  {
    for (int i = 0; i < contextButtons.Length; i++) if (contextButtons[i] != null)
    {
      contextButtons[i].BackColor = pages.SelectedIndex == i ? Palette.Deep : Palette.Paper;
      contextButtons[i].ForeColor = pages.SelectedIndex == i ? Palette.Paper : ink;
      ((ModernButton)contextButtons[i]).Outlined = pages.SelectedIndex != i;
      contextButtons[i].Invalidate();
    }
  }
  /// <summary>
  /// Shrinks a footer button's bold font in half-point steps from 10.5 until the text fits with 25
  /// pixels to spare. On the 108-pixel back button the text must measure at most 83 pixels; if it
  /// never does, the loop ends at 8.5 anyway. The font is replaced only when it differs, so
  /// repeated refreshes do not allocate fonts.
  /// </summary>
  private void FitNavigation(Button button)
  {
    float size = 10.5f;
    for (; size > 8.5f; size -= .5f)
    {
      using (Font candidate = new Font("Segoe UI", size, FontStyle.Bold))
      {
        if (TextRenderer.MeasureText(button.Text, candidate).Width <= button.Width - 25) break;
      }
    }
    if (Math.Abs(button.Font.Size - size) > .01f || button.Font.Name != "Segoe UI" || button.Font.Style != FontStyle.Bold)
      button.Font = new Font("Segoe UI", size, FontStyle.Bold);
  }
  /// <summary>
  /// Called from NavigateToStep, SetStage, RefreshDownloads and ApplyLanguage, so it must stay
  /// cheap and give the same result when repeated. Every label, colour and enabled flag is derived
  /// from the current state, not toggled.
  /// </summary>
  private void UpdateWizardNavigation()
  {
    // Guards against calls made before BuildLayout has filled the sheet array.
    if (wizardSheets[0] == null) return;
    for (int i = 0; i < 4; i++)
    {
      // Labels start with a two-digit, one-based number: step index 0 reads 01 followed by its
      // translated name.
      stepButtons[i].Text = (i + 1).ToString("00") + "    " + I18n.T(stepKeys[i]);
      stepButtons[i].BackColor = i == wizardIndex ? ColorTranslator.FromHtml("#213d2b") : Palette.Deep;
      stepButtons[i].ForeColor = i == wizardIndex ? Palette.Lime : Color.FromArgb(196,210,183);
      stepButtons[i].Invalidate();
    }
    headerStep.Text = "FOOTBALL LIFE 2027   /   " + I18n.T(stepKeys[wizardIndex]);
    // The indicator is one-based, so wizardIndex 2 shows step 3 of 4.
    pageIndicator.Text = I18n.T("第 {0} 步，共 4 步", wizardIndex + 1);
    previous.Text = I18n.T(wizardIndex == 0 ? "退出" : "返回");
    previous.Enabled = !busy;
    // Step 0 can always move on. Step 1 is blocked while an installation runs.
    if (wizardIndex == 0) { next.Text = I18n.T("开始设置"); next.Enabled = true; }
    else if (wizardIndex == 1) { next.Text = I18n.T("下一步：下载分卷"); next.Enabled = !busy; }
    else if (wizardIndex == 2)
    {
      // On the download step the label follows the first state that applies, in this order:
      // running work, finished install, every part ready, tracking, otherwise start tracking. The
      // button is disabled only when tracking and still waiting, because AdvanceWizard has nothing
      // to do then.
      next.Text = I18n.T(busy ? "查看安装进度" : installed ? "打开游戏目录" : AllReady() ? "校验并安装" : tracking ? "等待下载完成" : "追踪下载进度");
      next.Enabled = busy || installed || AllReady() || !tracking;
    }
    else
    {
      // Indexed by InstallStage cast to int, so the stage values must run 0 to 3 in this order.
      // RefreshStageView uses the same order.
      string[] keys = { "下载", "校验", "解压", "安装" };
      // While busy the button shows the current stage with an ellipsis and is disabled. Otherwise
      // it reads finished, back to downloads, or retry, depending on where stageProgress stopped.
      next.Text = busy && !installed ? I18n.T(keys[(int)stageProgress.Stage]) + "…" : I18n.T(installed ? "完成" : stageProgress.Stage == InstallStage.Download ? "前往下载" : "重试安装");
      next.Enabled = !busy;
    }
    openInstalled.Enabled = installed;
    // Fonts are refitted after the texts change, because labels differ in length between steps and
    // languages.
    FitNavigation(previous); FitNavigation(next);
    UpdateContextNavigation();
  }
  /// <summary>
  /// Runs the footer's next action for the current step, matching the labels set by
  /// UpdateWizardNavigation. Step 1 validates and saves before moving on. Step 2 opens progress,
  /// opens the folder, installs or starts tracking. Step 3 closes, goes back to downloads or
  /// retries.
  /// </summary>
  private async Task AdvanceWizard()
  {
    if (wizardIndex == 0) { NavigateToStep(1); return; }
    // Guard turns a validation failure into a message box. NavigateToStep comes last, so any
    // exception leaves the user on this step with the folders as they were.
    if (wizardIndex == 1) { Guard(() => { PackageRules.CheckTarget(targetPath.Text, downloadPath.Text); Directory.CreateDirectory(downloadPath.Text); PackageRules.RejectReparseAncestors(downloadPath.Text); SavePreferences(); NavigateToStep(2); }); return; }
    if (wizardIndex == 2)
    {
      if (busy) NavigateToStep(3);
      else if (installed) OpenFolder(targetPath.Text);
      else if (AllReady()) await StartInstallation();
      else if (!tracking) ToggleTracking(null, EventArgs.Empty);
      return;
    }
    // A finished install closes the form. If the stage never left Download, the user is sent back
    // to the downloads; otherwise the installation is retried.
    if (installed) Close();
    else if (!busy && stageProgress.Stage == InstallStage.Download) NavigateToStep(2);
    else if (!busy) await StartInstallation();
  }
}
