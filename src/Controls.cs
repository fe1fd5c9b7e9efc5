using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FL27Installer;

/// <summary>
/// The window's colours: a dark green sidebar and caption, a lime accent and light paper pages.
/// </summary>
internal static class Palette
{
  public static readonly Color Ink = ColorTranslator.FromHtml("#17261b");
  public static readonly Color Muted = ColorTranslator.FromHtml("#5f6d5c");
  public static readonly Color Lime = ColorTranslator.FromHtml("#c6e86b");
  public static readonly Color Deep = ColorTranslator.FromHtml("#16301f");
  public static readonly Color Paper = ColorTranslator.FromHtml("#f6f5ee");
  public static readonly Color Line = ColorTranslator.FromHtml("#d8ddc8");
  public static readonly Color Surface = ColorTranslator.FromHtml("#fcfcf7");
  [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
  public static void StyleWindow(IntPtr handle)
  {
    // 33 is DWMWA_WINDOW_CORNER_PREFERENCE and 2 is DWMWCP_ROUND. Systems without rounded corners
    // refuse it, and the result is ignored.
    int round = 2;
    DwmSetWindowAttribute(handle, 33, ref round, sizeof(int));
  }
}

/// <summary>
/// The brand art is missing, so both are blank placeholders.
/// </summary>
internal static class BrandAssets
{
  public static readonly Image Logo = new Bitmap(84, 84);
  public static readonly Icon AppIcon = Icon.FromHandle(new Bitmap(32, 32).GetHicon());
}

internal class ModernButton : Button
{
  public bool Outlined { get; set; }
  protected override void OnPaint(PaintEventArgs e)
  {
    base.OnPaint(e);
    if (Outlined) using (Pen pen = new Pen(Palette.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
  }
}

internal sealed class ModernProgressBar : ProgressBar { }

/// <summary>
/// A tab control without a visible tab strip: its pages switch only through SelectedIndex.
/// </summary>
internal sealed class TablessControl : TabControl
{
  public TablessControl() { Appearance = TabAppearance.FlatButtons; SizeMode = TabSizeMode.Fixed; ItemSize = new Size(0, 1); }
}

internal sealed class SoftCard : Panel
{
  public SoftCard() { BackColor = Palette.Surface; }
  protected override void OnPaint(PaintEventArgs e)
  {
    base.OnPaint(e);
    using (Pen pen = new Pen(Palette.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
  }
}

/// <summary>
/// The welcome picture is missing art, so this is a blank placeholder.
/// </summary>
internal sealed class PitchArtwork : Panel { }

/// <summary>
/// A caption button that draws its own glyph: a bar for minimize, a cross for close.
/// </summary>
internal sealed class WindowControlButton : Button
{
  private readonly bool close;
  public WindowControlButton(bool close)
  {
    this.close = close;
    Width = 46; TabStop = false; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; BackColor = Palette.Deep;
    FlatAppearance.MouseOverBackColor = close ? Color.FromArgb(196, 43, 28) : ColorTranslator.FromHtml("#213d2b");
  }
  protected override void OnPaint(PaintEventArgs e)
  {
    base.OnPaint(e);
    int x = Width / 2, y = Height / 2;
    using (Pen pen = new Pen(Palette.Paper))
    {
      if (!close) e.Graphics.DrawLine(pen, x - 5, y, x + 5, y);
      else { e.Graphics.DrawLine(pen, x - 5, y - 5, x + 5, y + 5); e.Graphics.DrawLine(pen, x - 5, y + 5, x + 5, y - 5); }
    }
  }
}

/// <summary>
/// A message box without an owner that closes itself after a few seconds, so that a start-up
/// notice never keeps the program waiting. It offers the OK button, the one its callers ask for.
/// </summary>
internal static class AutoClosingMessageBox
{
  private const int Seconds = 8;
  public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
  {
    Icon symbol = icon == MessageBoxIcon.Error ? SystemIcons.Error : icon == MessageBoxIcon.Warning ? SystemIcons.Warning : icon == MessageBoxIcon.Question ? SystemIcons.Question : icon == MessageBoxIcon.Information ? SystemIcons.Information : null;
    using (Form box = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16) })
    using (Timer timer = new Timer { Interval = Seconds * 1000 })
    {
      FlowLayoutPanel body = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
      if (symbol != null) body.Controls.Add(new PictureBox { Image = symbol.ToBitmap(), Size = symbol.Size });
      body.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 8, 0, 16) });
      Button ok = new Button { Text = I18n.T("确定"), DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
      body.Controls.Add(ok);
      box.Controls.Add(body); box.AcceptButton = ok;
      timer.Tick += delegate { timer.Stop(); box.DialogResult = DialogResult.OK; };
      timer.Start();
      return box.ShowDialog();
    }
  }
}
