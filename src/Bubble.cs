/*
 * Shows a small round, topmost button that never takes focus in the bottom-right of the primary
 * screen's work area, and uses it to drive a ChatPanel. A left click without a drag and the global
 * hotkey both call panel.Toggle. A drag moves the button and makes a visible panel Follow. Each
 * change in the panel's visibility repaints the focus ring. The right-click menu reaches App for
 * chat, voice, autostart and uninstall.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>Ekrandaki yuvarlak balon – tıklayınca sohbet paneli açılır/kapanır.</summary>
class Bubble : Form
{
    readonly ChatPanel panel;
    readonly Bitmap logo = App.Res("logo.png");
    readonly ToolTip tip = new ToolTip();
    /// <summary>
    /// Client coordinates of the last left press; drag offsets are measured from it.
    /// </summary>
    Point down;
    /// <summary>
    /// Set once the pointer has travelled 4 or more pixels since the press, so the release is not
    /// taken as a click.
    /// </summary>
    bool moved;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, int mod, int vk);

    public Bubble(ChatPanel panel)
    {
        this.panel = panel;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        Text = "WelteMex"; BackColor = Color.FromArgb(13, 15, 23);
        // Diameter and screen margin in pixels. With App.Scale 1.5 they are 84 and 24, which puts
        // the top-left 108 pixels in from the work area's right and bottom edges.
        int d = (int)(56 * App.Scale), m = (int)(16 * App.Scale);
        Size = new Size(d, d);
        var wa = Screen.PrimaryScreen.WorkingArea;   // sağ alt köşe
        Location = new Point(wa.Right - d - m, wa.Bottom - d - m);
        var path = new GraphicsPath();
        path.AddEllipse(0, 0, d, d);
        // Clips the window to the circle, so the square's corners are neither drawn nor clickable.
        Region = new Region(path);

        // sağ tık menüsü: başka hiçbir yerden çağrılmayanlar
        var auto = new ToolStripMenuItem("Windows ile başla");
        // Checked was refreshed from the current setting when the menu opened, so this flips it.
        auto.Click += (s, e) => App.Autostart(!auto.Checked);
        var menu = new ContextMenuStrip();
        // Tests click these by index (1 voice, 2 autostart, 3 uninstall), so keep this order.
        menu.Items.Add("Sohbet", null, (s, e) => panel.Open("chat"));
        menu.Items.Add("Sesli sohbet", null, (s, e) => panel.Open("voice"));
        menu.Items.Add(auto);
        menu.Items.Add("Kaldır", null, (s, e) => App.Uninstall());
        menu.Opening += (s, e) => auto.Checked = App.Autostart();
        ContextMenuStrip = menu;
        // Repaints so the focus ring follows the panel as it shows and hides.
        panel.VisibleChanged += (s, e) => Render();
    }

    // tıklanınca da odak almaz: Toggle panelin odağını görebilsin
    protected override bool ShowWithoutActivation { get { return true; } }

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000; return cp; }   // WS_EX_NOACTIVATE
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // Registration needs the handle, hence this hook. Bound to it, the hotkey arrives in
        // WndProc. A false return or a thrown exception just leaves the bubble without a hotkey.
        base.OnHandleCreated(e);
        // Ctrl+Shift+Boşluk: MOD_CONTROL|MOD_SHIFT, VK_SPACE
        try { RegisterHotKey(Handle, 1, 0x2 | 0x4, 0x20); } catch { }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x312) panel.Toggle();   // WM_HOTKEY
        base.WndProc(ref m);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) { down = e.Location; moved = false; }
    }

    // sol tuşla sürükleme balonu taşır, açık panel de peşinden gelir
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (e.Button != MouseButtons.Left) return;
        // Manhattan distance: a move of (2, 1) sums to 3 and stays a click, while (3, 1) starts a
        // drag.
        if (!moved && Math.Abs(e.X - down.X) + Math.Abs(e.Y - down.Y) < 4) return;   // titreme tıklamadır
        moved = true;
        // The pointer keeps its offset inside the window, so adding the client offset moves the
        // window with it. A press at (10, 10) and a move reported at (-90, -40) shift it by (-100,
        // -50).
        Location = new Point(Left + e.X - down.X, Top + e.Y - down.Y);
        if (panel.Visible) panel.Follow();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left && !moved) panel.Toggle();
    }

    /// <summary>
    /// Places the text so it ends 16 pixels inside the bubble's right edge and sits 28 scaled
    /// pixels above its top, shown for 6 seconds.
    /// </summary>
    public void Hint(string text)
    {
        // balonun üstünde, sağ kenarı balonla hizalı
        tip.Show(text, this, Width - TextRenderer.MeasureText(text, Font).Width - 16, -(int)(28 * App.Scale), 6000);
    }

    public void Render()
    {
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A missing logo leaves only the dark background. At scale 1 and 56 pixels, the ring below
        // is a 51×51 ellipse at (2, 2) drawn with a 3-pixel pen inside the clipped circle.
        if (logo != null) g.DrawImage(logo, ClientRectangle);
        // panel açık ve odaktaysa halka
        if (panel.Visible && panel.ContainsFocus)
            using (var p = new Pen(Color.White, 3 * App.Scale))
                g.DrawEllipse(p, 2 * App.Scale, 2 * App.Scale, Width - 5 * App.Scale, Height - 5 * App.Scale);
    }
}
