/*
 * Hosts a web page in a borderless, always-on-top window that sits beside a floating bubble and
 * can be shown, hidden or sent commands. Open places the window next to the bubble with Follow,
 * starts Init once, and keeps a command in pending until the page posts "ready", after which Js
 * delivers it. Init sets up WebView2, loads a fixed set of hosts inside the panel while sending
 * other links to the default browser, and handles the page's string messages. The window size is
 * stored in logical pixels, and in self-test mode Shot saves page state and a screenshot, then
 * exits.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>Yandan çıkan sohbet – weltemex.example sohbet sayfası.</summary>
class ChatPanel : Form
{
    /// <summary>
    /// Set from outside; Follow and the Deactivate handler both check it for null before use.
    /// </summary>
    public Bubble Bubble;
    readonly WebView2 wv;
    bool ready;
    /// <summary>
    /// Command waiting to be sent until the page reports ready; a null argument to Open keeps
    /// whatever was already waiting.
    /// </summary>
    string pending;
    bool shotDone;
    /// <summary>
    /// Stops a second Open from starting WebView2 setup again while the first async setup is still
    /// running.
    /// </summary>
    bool initStarted;

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int s);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    public ChatPanel()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = true;
        Text = "WelteMex"; BackColor = Color.FromArgb(13, 15, 23);
        // A one-pixel scaled padding leaves a thin strip of BackColor around the docked browser,
        // which acts as the window border.
        Padding = new Padding((int)(1 * App.Scale));
        var ic = App.Res("logo.png");
        if (ic != null)
        {
            using (var ic32 = new Bitmap(ic, 32, 32))
                Icon = Icon.FromHandle(ic32.GetHicon());
        }
        // The saved size is in logical pixels, so it is multiplied by the current scale; the
        // defaults are 420 by 660.
        Size = new Size((int)(App.CfgGet("pw", 420) * App.Scale), (int)(App.CfgGet("ph", 660) * App.Scale));
        MinimumSize = new Size((int)(340 * App.Scale), (int)(460 * App.Scale));

        wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(wv);

        KeyPreview = true;
        // A close by the user only hides the form, so the browser and its loaded page survive;
        // other close reasons, such as application exit, go ahead.
        FormClosing += (s, e) => {
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };
        // Losing focus asks the bubble to redraw, presumably so it can reflect that the panel is
        // no longer active.
        Deactivate += (s, e) => { if (Bubble != null) Bubble.Render(); };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int rounded = 2;   // DWMWCP_ROUND
        try { DwmSetWindowAttribute(Handle, 33, ref rounded, 4); } catch { }
        int dark = 1;      // başlık çubuğu koyu
        try { DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
    }

    // pencerenin tüm kenarlarından boyutlandırma (HTCLIENT → sınır imleci)
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x84)   // WM_NCHITTEST
        {
            base.WndProc(ref m);
            // The low and high words of LParam are signed screen coordinates; the short cast and
            // the arithmetic shift keep negative values that occur on monitors left of or above
            // the primary one.
            var c = PointToClient(new Point((short)(m.LParam.ToInt32() & 0xffff), m.LParam.ToInt32() >> 16));
            int b = (int)(6 * App.Scale);
            // Width of the grab band is 6 logical pixels; at Scale 1.5 it is 9 pixels from each
            // edge.
            bool L = c.X < b, R = c.X > Width - b, T = c.Y < b, Bo = c.Y > Height - b;
            // Corners are tested before edges so that a point near two edges gets the diagonal
            // resize; the values are the Win32 hit-test codes for each corner and edge, and a
            // point inside the band keeps the base result.
            if (T && L) m.Result = (IntPtr)13;
            else if (T && R) m.Result = (IntPtr)14;
            else if (Bo && L) m.Result = (IntPtr)16;
            else if (Bo && R) m.Result = (IntPtr)17;
            else if (L) m.Result = (IntPtr)10;
            else if (R) m.Result = (IntPtr)11;
            else if (T) m.Result = (IntPtr)12;
            else if (Bo) m.Result = (IntPtr)15;
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        // At Scale 1.5 a 630-pixel width is saved as 420, which the constructor scales back to
        // 630.
        App.Cfg("pw", (int)(Width / App.Scale));  // mantıksal piksel olarak saklanır
        App.Cfg("ph", (int)(Height / App.Scale));
    }

    public void Toggle()
    {
        // Hides only when the panel is both visible and focused; a visible but unfocused panel is
        // brought forward instead.
        if (Visible && ContainsFocus) Hide(); else Open(null);
    }

    /// <summary>cmd: "chat" → metin sohbet aç, "voice" → sesli sohbet başlat.</summary>
    public void Open(string cmd)
    {
        if (!Visible) { Follow(); Show(); }            // yalnızca gerçekten kapalıysa yerleştir
        Activate(); BringToFront();
        // The first Open before WebView2 exists starts Init; the command is delivered later by the
        // "ready" message handler.
        if (wv.CoreWebView2 == null) { pending = cmd ?? pending; Init(); return; }
        if (!ready) { pending = cmd ?? pending; return; }
        wv.Focus();
        // Any command other than "voice", including null, is sent as "chat".
        Js(cmd == "voice" ? "voice" : "chat");
    }

    /// <summary>
    /// Matches the domain itself or any subdomain; a name like "evilweltemex.example" does not
    /// match because a dot is required.
    /// </summary>
    static bool HostIs(string host, string domain)
    {
        return string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) ||
               host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
    }

    void Js(string cmd)
    {
        try { wv.CoreWebView2.ExecuteScriptAsync("window.deskCmd && deskCmd('" + cmd + "')"); } catch { }
    }

    public void Follow()
    {
        if (Bubble == null) return;
        var b = Bubble.Bounds;
        var wa = Screen.FromRectangle(b).WorkingArea;
        int g = (int)(6 * App.Scale);
        // Prefers the left side of the bubble: with the bubble at Left 1000, width 420 and gap 6,
        // x is 574; with the bubble at Left 200 the left side would be off the work area, so x
        // becomes the bubble's Right plus 6.
        int x = b.Left - Width - g >= wa.Left ? b.Left - Width - g : b.Right + g;
        // Bottom-aligns with the bubble, then clamps inside the work area: bubble bottom 1000,
        // height 660 and work area 0 to 1040 give min(340, 374) = 340, and max(6, 340) = 340.
        int y = Math.Max(wa.Top + g, Math.Min(b.Bottom - Height, wa.Bottom - Height - g));
        if (App.SelfTest != null) { x = b.Right + g; y = 40; }   // otomatik turda ekran içinde konumlandır
        // Clamps x so the whole width stays within the work area horizontally.
        Location = new Point(Math.Max(wa.Left, Math.Min(x, wa.Right - Width)), y);
    }

    async void Init()
    {
        if (initStarted) return; initStarted = true;
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, App.DataDir);
            await wv.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            if (MessageBox.Show(
                "WelteMex'nin çalışması için Microsoft Edge WebView2 gerekli (Windows 11'de yerleşik).\n\n" +
                "Şimdi indirme sayfası açılsın mı?\n\n(" + ex.Message + ")",
                "WelteMex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/");
            }
            return;
        }
        var core = wv.CoreWebView2;
        // The appended tag and version let the page recognise that it runs inside this desktop
        // host.
        core.Settings.UserAgent = core.Settings.UserAgent + " WelteMexDesktop/" + App.Ver;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;   // kopyala/yapıştır için BURASI şart

        // Only microphone and clipboard-read requests from the site's own host are granted here;
        // all other requests keep their default state.
        core.PermissionRequested += (s, e) =>
        {
            var h = new Uri(e.Uri).Host;
            if (HostIs(h, "weltemex.example") &&
                (e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                 e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead))
                e.State = CoreWebView2PermissionState.Allow;
        };
        // Google ve kendi sitemizin yeni pencereleri olduğu gibi açılır; diğerleri tarayıcıya gider
        core.NewWindowRequested += (s, e) =>
        {
            Uri u;
            // Unparsable addresses leave the request untouched.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
            if (HostIs(u.Host, "google.com") || HostIs(u.Host, "weltemex.example")) return; // bunlar kendi akışının parçası
            e.Handled = true;   // yeni pencereyi iptal et
            // güvenli değilse (file:, javascript: vb.) web sitesinin verdiği yola açma
            if (u.Scheme == "https" || u.Scheme == "http") Process.Start(u.AbsoluteUri);
        };
        // weltemex.example + sağlayıcılarının dışındaki gezinmeleri iptal edip tarayıcıda aç.
        core.NavigationStarting += (s, e) =>
        {
            Uri u;
            // Allowed hosts load in the panel; any other http or https navigation is cancelled and
            // handed to the default browser.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http")) return;
            if (HostIs(u.Host, "weltemex.example") || HostIs(u.Host, "google.com") ||
                HostIs(u.Host, "gstatic.com") || HostIs(u.Host, "cloudflare.com")) return;
            e.Cancel = true;
            Process.Start(u.AbsoluteUri);
        };
        core.WebMessageReceived += (s, e) =>
        {
            // Reading a non-string message throws, so such messages are ignored.
            string m; try { m = e.TryGetWebMessageAsString(); } catch { return; }
            if (m == "hide") { Hide(); return; }
            // Releasing capture and sending a non-client left-button-down on the caption makes the
            // system move the borderless window as though its title bar were dragged.
            if (m == "drag") { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); return; }
            if (m == "ready")
            {
                ready = true;
                // Delivers the command saved by Open before the page was ready, then clears it so
                // it runs once.
                if (pending != null) { Js(pending); pending = null; }
                if (App.SelfTest != null) Shot();   // otomatik tur: arayüzü ekran görüntüsüne al
                return;
            }
            // only genuine https URLs, never arbitrary scripts/protocols from the web page
            Uri u;
            if (m.StartsWith("open:") && Uri.TryCreate(m.Substring(5), UriKind.Absolute, out u) && u.Scheme == "https")
                Process.Start(u.AbsoluteUri);
        };
        // In self-test mode a failed load still produces a capture, so the run ends instead of
        // waiting for "ready".
        core.NavigationCompleted += (s, e) => { if (App.SelfTest != null && !e.IsSuccess) Shot(); };
        core.Navigate("https://weltemex.example/");
    }

    async void Shot()
    {
        // Both "ready" and a failed navigation can call this; the flag keeps it to a single
        // capture.
        if (shotDone) return; shotDone = true;
        await Task.Delay(3500);   // arayüzün çizilmesi için bekle
        try
        {
            string st = await wv.CoreWebView2.ExecuteScriptAsync(
                "JSON.stringify({desk: document.body.classList.contains('desk'), bar: !!document.getElementById('deskBar'), auth: !document.getElementById('authView').hidden, ua: navigator.userAgent.slice(-24), w: innerWidth, h: innerHeight})");
            File.WriteAllText(Path.Combine(App.SelfTest, "state.json"), st);
            using (var fs = File.Create(Path.Combine(App.SelfTest, "panel.png")))
                await wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(App.SelfTest, "error.txt"), ex.ToString()); }
        // Ends the self-test run whether the capture succeeded or error.txt was written.
        Application.Exit();
    }
}
