/*
 * Checks how ChatPanel responds to its WebView2 page through the stub's page-side members. It
 * covers which messages act, which permissions and hosts are allowed, and how navigations outside
 * them leave. It also covers how the size is saved to and read back from the settings key, and
 * what happens when the runtime folder cannot be set up. Opened builds the pair and opens the
 * panel with no command, so the first ready has nothing to send.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Xunit;

public class PanelTests
{
    static CoreWebView2 Opened(out ChatPanel panel)
    {
        Bubble b;
        panel = Ui.Join(out b);
        panel.Open(null);
        return Ui.Core(panel);
    }

    [Fact]
    public void PageMessages()
    {
        ChatPanel panel;
        var core = Opened(out panel);
        core.PostFromPage(42);                           // dizgi değil: yok sayılır
        core.PostFromPage("open:javascript:alert(1)");   // https değil: hiçbir şey açılmaz
        // Plain http is refused too. Handing a URL to the browser throws Win32Exception here, as
        // the navigation test shows, so getting past this line means nothing was launched.
        core.PostFromPage("open:http://weltemex.example/");
        core.PostFromPage("ready");
        Assert.Empty(core.Scripts);
        // After ready, a command goes out at once instead of waiting.
        panel.Open("chat");
        Assert.Equal(new[] { "window.deskCmd && deskCmd('chat')" }, core.Scripts);
        core.PostFromPage("hide");
        Assert.False(panel.Visible);
    }

    [Fact]
    public void MicrophoneAndClipboardOnlyForOwnSite()
    {
        ChatPanel panel;
        var core = Opened(out panel);
        var allow = CoreWebView2PermissionState.Allow;
        Assert.Equal(allow, core.RequestPermission("https://weltemex.example/", CoreWebView2PermissionKind.Microphone));
        Assert.Equal(allow, core.RequestPermission("https://app.weltemex.example/x", CoreWebView2PermissionKind.ClipboardRead));
        Assert.NotEqual(allow, core.RequestPermission("https://weltemex.example/", CoreWebView2PermissionKind.Camera));
        // A host that merely ends with the site's name is refused, so matching must be on whole
        // labels.
        Assert.NotEqual(allow, core.RequestPermission("https://evilweltemex.example/", CoreWebView2PermissionKind.Microphone));
        Assert.NotEqual(allow, core.RequestPermission("https://other.example/", CoreWebView2PermissionKind.Microphone));
    }

    [Fact]
    public void NavigationsAndNewWindowsOutsideAllowedHostsLeave()
    {
        ChatPanel panel;
        var core = Opened(out panel);
        int done = 0;
        core.NavigationCompleted += (s, e) => done++;
        foreach (var u in new[] { "https://weltemex.example/a", "https://accounts.google.com/", "https://www.gstatic.com/x.js",
                                  "https://challenges.cloudflare.com/", "about:blank" })
            core.Navigate(u);
        // All five are allowed hosts or blank, so each one completes.
        Assert.Equal(5, done);
        // yabancı adres iptal edilip tarayıcıya verilir; burada tarayıcı yok (Win32Exception)
        Assert.Throws<Win32Exception>(() => core.Navigate("https://other.example/"));
        // The cancelled navigation raised no completion.
        Assert.Equal(5, done);

        // Allowed hosts are left unhandled, so WebView2 treats the window normally; other schemes
        // are marked handled.
        Assert.False(core.RequestNewWindow("https://accounts.google.com/o"));
        Assert.False(core.RequestNewWindow("https://weltemex.example/x"));
        Assert.True(core.RequestNewWindow("javascript:alert(1)"));
        Assert.True(core.RequestNewWindow("file:///etc/passwd"));
    }

    [Fact]
    public void SizeIsKeptInSettingsAndPanelHidesOnClose()
    {
        Bubble b;
        var panel = Ui.Join(out b);
        panel.Size = new Size((int)(500 * App.Scale), (int)(700 * App.Scale));
        Ui.Call(panel, "OnResizeEnd", EventArgs.Empty);
        // A fresh panel reads the saved size back.
        Assert.Equal(panel.Size, new ChatPanel().Size);

        App.SelfTest = "x";
        App.Cfg("pw", 1);   // self-test ayar yazmaz
        App.SelfTest = null;
        // The size is stored in unscaled units: 500 × Scale divided by Scale gives 500, whatever
        // the screen scale.
        Assert.Equal(500, App.CfgGet("pw", 0));
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\WelteMex")) k.SetValue("ph", "700");
        Assert.Equal(660, App.CfgGet("ph", 660));   // DWORD değil
        Assert.Equal(7, App.CfgGet("yok", 7));

        // sol üst köşe: boyutlandırma kodu 13
        var m = Message.Create(panel.Handle, 0x84, IntPtr.Zero, (IntPtr)((panel.Top + 1) << 16 | (panel.Left + 1)));
        // lParam packs screen y in the high 16 bits and x in the low 16, one pixel inside the
        // top-left corner. Message is passed by ref, so Invoke writes the handled copy back into
        // the array that Call returns.
        Assert.Equal((IntPtr)13, ((Message)Ui.Call(panel, "WndProc", m)[0]).Result);

        panel.Open(null);
        // Close only hides the panel, so it stays usable for the next Open.
        panel.Close();
        Assert.False(panel.Visible || panel.IsDisposed);
    }

    [Fact]
    public void MissingRuntimeOffersDownloadPage()
    {
        string file = Path.GetTempFileName();
        // GetTempFileName creates a file, so no folder can be created beneath it.
        App.DataDir = Path.Combine(file, "wv2");   // kullanıcı klasörü kurulamaz: çalışma zamanı yok sayılır
        try
        {
            Bubble b;
            var panel = Ui.Join(out b);
            var no = Ui.Answer(false);
            panel.Open(null);
            Assert.True(no());
            // No WebView2 core is initialised once the download offer is declined.
            Assert.Null(Ui.Core(panel));
        }
        finally { App.DataDir = Path.Combine(App.Home, "WebView2"); }
    }
}
