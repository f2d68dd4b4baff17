/*
 * Drives a Bubble and its ChatPanel through simulated clicks and drags and through the context
 * menu by item index. It checks panel placement, the queued voice command, the autostart Run value
 * and uninstall. Mouse events go straight to the protected handlers through Ui, so no real pointer
 * is needed.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class BubbleTests
{
    [Fact]
    public void ClickTogglesPanelBesideBubbleAndDragMovesBoth()
    {
        Bubble b;
        var panel = Ui.Join(out b);
        Ui.Mouse(b, "OnMouseDown", 10, 10); Ui.Mouse(b, "OnMouseUp", 10, 10);
        Assert.True(panel.Visible);
        Assert.Equal(b.Left - 6, panel.Right);   // solunda, 6 piksel arayla
        Assert.Equal(b.Bottom, panel.Bottom);

        var at = b.Location;
        // The move covers 140 pixels Manhattan, well past the 4-pixel threshold, so the release
        // does not toggle the panel.
        Ui.Mouse(b, "OnMouseDown", 10, 10); Ui.Mouse(b, "OnMouseMove", -90, -40); Ui.Mouse(b, "OnMouseUp", -90, -40);
        Assert.Equal(new System.Drawing.Point(at.X - 100, at.Y - 50), b.Location);
        Assert.True(panel.Visible);   // sürükleme tıklama sayılmaz
        Assert.Equal(b.Left - 6, panel.Right);

        Ui.Mouse(b, "OnMouseDown", 10, 10); Ui.Mouse(b, "OnMouseUp", 10, 10);
        Assert.False(panel.Visible);
    }

    [Fact]
    public void VoiceFromMenuIsSentOnceWhenPageIsReady()
    {
        Bubble b;
        var panel = Ui.Join(out b);
        b.ContextMenuStrip.Items[1].PerformClick();   // "Sesli sohbet"
        var core = Ui.Core(panel);
        // Nothing goes out before the page reports ready, and the second ready must not resend the
        // queued command.
        Assert.Empty(core.Scripts);
        core.PostFromPage("ready");
        core.PostFromPage("ready");
        Assert.Equal(new[] { "window.deskCmd && deskCmd('voice')" }, core.Scripts);
    }

    [Fact]
    public void StartWithWindowsSwitchesFromMenu()
    {
        Bubble b;
        Ui.Join(out b);
        App.Autostart(true);
        Assert.True(App.Autostart());
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + Path.Combine(App.Home, "WelteMex.exe") + "\"", k.GetValue("WelteMex"));
        // Showing the menu raises Opening, which sets Checked to true, so the next click turns
        // autostart off.
        b.ContextMenuStrip.Show(b, 0, 0);   // açılırken işaret App.Autostart()'tan okunur
        b.ContextMenuStrip.Items[2].PerformClick();
        Assert.False(App.Autostart());
    }

    [Fact]
    public void UninstallAsksThenRemovesSettingsAndFolder()
    {
        Bubble b;
        Ui.Join(out b);
        App.Autostart(true);
        Directory.CreateDirectory(App.Home);
        var no = Ui.Answer(false);
        b.ContextMenuStrip.Items[3].PerformClick();   // "Kaldır"
        // Cancelling keeps everything: the dialog was answered, the Run value stays and the bubble
        // is not disposed.
        Assert.True(no() && App.Autostart() && !b.IsDisposed);

        var yes = Ui.Answer(true);
        b.ContextMenuStrip.Items[3].PerformClick();
        Assert.True(yes());
        Assert.False(App.Autostart());
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\WelteMex"));
        Assert.True(b.IsDisposed);   // Application.Exit
        Application.DoEvents();      // Exit'in çıkış iletisini tüketir: sonraki ileti kutuları açılabilsin
        // Waits up to 50 × 100 ms = 5 s for the delayed folder removal.
        for (int t = 0; t < 50 && Directory.Exists(App.Home); t++) System.Threading.Thread.Sleep(100);
        Assert.False(Directory.Exists(App.Home));   // stubs/cmd.exe 2 sn sonra siler
    }
}
