/*
 * Shared test helpers: pair a ChatPanel with its Bubble as the app does, and reach the panel's
 * WebView2 core. They also call protected members by reflection, answer the next dialog with a
 * timer, and start the built exe under its own HOME. Tests run one at a time because they share
 * App's static fields, the registry and the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Sınamaların ortak adımları.</summary>
static class Ui
{
    // App.Run'daki gibi: panel, onunla yapılan balon, Bubble
    public static ChatPanel Join(out Bubble bubble)
    {
        var panel = new ChatPanel();
        bubble = new Bubble(panel);
        panel.Bubble = bubble;
        bubble.Show();
        return panel;
    }

    public static CoreWebView2 Core(ChatPanel panel)
    {
        // Assumes the WebView2 is the panel's first control; the core is null until it has been
        // ensured.
        return ((WebView2)panel.Controls[0]).CoreWebView2;
    }

    // korumalı yöntemi çağırır (fare olayları, WndProc, OnResizeEnd)
    public static object[] Call(Control c, string name, params object[] args)
    {
        c.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, args);
        // Returned so that ref arguments, which Invoke writes back, can be read.
        return args;
    }

    public static void Mouse(Bubble b, string name, int x, int y)
    {
        Call(b, name, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
    }

    // açılacak ilk ileti kutusunu yanıtlar: evet, varsayılan düğme; hayır, iptal düğmesi
    public static Func<bool> Answer(bool yes)
    {
        bool done = false;
        // Ticks only while a message loop runs, such as the dialog's own.
        var t = new Timer { Interval = 200 };
        t.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms)
                if (f.CancelButton != null) { t.Dispose(); done = true; (yes ? f.AcceptButton : f.CancelButton).PerformClick(); return; }
        };
        t.Start();
        return () => done;
    }

    // derlenen exe'yi kullanıcı gibi başlatır, HOME kendi geçici klasörü
    public static Process Start(string exe, string args, string home)
    {
        // Shell execute must be off to redirect output and set HOME.
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["HOME"] = home;
        return Process.Start(psi);
    }

    public static string Temp()
    {
        string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(d);
        return d;
    }
}
