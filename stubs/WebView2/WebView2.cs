// Stands in for the Microsoft Edge WebView2 runtime on systems without it: the control lists the links of the loaded page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
  private readonly Label heading = new Label { Dock = DockStyle.Top, AutoEllipsis = true, Height = 32, Padding = new Padding(8, 8, 8, 0) };
  private readonly FlowLayoutPanel links = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };
  private readonly Font linkFont = new Font(Control.DefaultFont, FontStyle.Underline);
  private CoreWebView2 core;

  public WebView2()
  {
    // The panel is added first so that the heading docks above it.
    Controls.Add(links);
    Controls.Add(heading);
  }

  public CoreWebView2 CoreWebView2 => core;

  public Color DefaultBackgroundColor
  {
    get => BackColor;
    set => BackColor = value;
  }

  public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
  {
    // Events are raised on the thread that asked for the view, normally the UI thread.
    SynchronizationContext context = SynchronizationContext.Current;
    if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
    if (core != null) return;
    Action<Action> post = action =>
    {
      if (context == null) action();
      else context.Post(_ => action(), null);
    };
    core = new CoreWebView2(environment, post, ShowPage);
  }

  private void ShowPage(string title, IList<CoreWebView2Link> items)
  {
    if (IsDisposed) return;
    links.SuspendLayout();
    while (links.Controls.Count > 0) links.Controls[0].Dispose();
    heading.Text = title;
    foreach (CoreWebView2Link item in items)
    {
      CoreWebView2Link link = item;
      Button button = new Button { Name = "WebLink", Text = link.Text, Tag = link.Url, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = linkFont, ForeColor = Color.Blue, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
      button.FlatAppearance.BorderSize = 0;
      button.Click += delegate { core.FollowLink(link); };
      links.Controls.Add(button);
    }
    links.ResumeLayout();
    links.AutoScrollPosition = Point.Empty;
  }

  protected override void Dispose(bool disposing)
  {
    base.Dispose(disposing);
    if (disposing) linkFont.Dispose();
  }
}
