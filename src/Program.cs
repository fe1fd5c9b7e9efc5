/*
 * Entry point: reads command-line switches and answers version and help requests without opening a
 * window. Unless a runtime is bundled, it checks for the WebView2 runtime and only warns when it
 * is missing. Then it runs MainForm, returning 0 on a normal exit or 1 after showing any startup
 * error.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace FL27Installer;

internal static class Program
{
  [STAThread]
  private static int Main(string[] args)
  {
    bool portable = false;
    string testUrl = null;
    string testDataDirectory = null;
    foreach (string arg in args)
    {
      if (arg.Equals("--portable", StringComparison.OrdinalIgnoreCase)) portable = true;
      else if (arg.StartsWith("--test-url=", StringComparison.OrdinalIgnoreCase)) testUrl = arg.Substring(11);
      else if (arg.StartsWith("--test-data=", StringComparison.OrdinalIgnoreCase)) testDataDirectory = arg.Substring(12);
      else if (arg.Equals("--version", StringComparison.OrdinalIgnoreCase) || arg.Equals("-V", StringComparison.OrdinalIgnoreCase))
      { InstallerVersion.PrintVersion(); return 0; }
      else if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase) || arg.Equals("-h", StringComparison.OrdinalIgnoreCase)
        || arg == "/?" || arg.Equals("-?", StringComparison.OrdinalIgnoreCase))
      { InstallerVersion.PrintHelp(); return 0; }
    }
    try
    {
      // A missing runtime only warns, because parts can still be imported. An exception from the
      // probe shows the error and ends with code 1.
      if (!WebView2Boot.SelfContainedRuntime())
      {
        if (!WebView2Boot.Probe())
        {
          AutoClosingMessageBox.Show(I18n.T("未检测到 Microsoft Edge WebView2 Runtime。\n\n"
            + "第一页的“外部浏览器”按钮仍可获取原站链接；安装可继续通过导入分卷完成。\n\n"
            + "如需安装内置浏览器，可稍后重试：\n"
            + "https://developer.microsoft.com/en-us/microsoft-edge/webview2/", "zh-CN"),
            I18n.T("FL27 安装助手", "zh-CN"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
      }
    }
    catch (Exception error)
    {
      AutoClosingMessageBox.Show(error.Message, I18n.T("FL27 安装助手", "zh-CN"), MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
    return RunApplication(portable, testUrl, testDataDirectory);
  }

  [STAThread]
  private static int RunApplication(bool portable, string testUrl, string testDataDirectory)
  {
    try
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // The form is disposed when Run returns.
      using (MainForm form = new MainForm(portable, testUrl, testDataDirectory))
      {
        Application.Run(form);
      }
      return 0;
    }
    catch (Exception error)
    {
      AutoClosingMessageBox.Show(error.Message, I18n.T("FL27 安装助手", "zh-CN"), MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }
}
