// Stand-in for the WebView2 package (Microsoft.Web.WebView2), built where Windows and its Edge
// runtime are missing: no browser engine, only the members that src/ uses. Navigate fails as a
// browser does offline; a few public members play the page's side for tests.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { Microphone = 1, Camera, ClipboardRead = 6 }
    public enum CoreWebView2PermissionState { Default, Allow }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath) { }   // yüklenecek dll yok

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // Requires a userDataFolder in this stub, since null makes Directory.CreateDirectory
            // throw; the real CreateAsync uses a default folder instead.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0";
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly object message;
        public CoreWebView2WebMessageReceivedEventArgs(object message) { this.message = message; }

        public string TryGetWebMessageAsString()
        {
            if (!(message is string)) throw new ArgumentException("The message is not a string.");
            return (string)message;
        }
    }

    public class CoreWebView2
    {
        readonly Control view;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public readonly List<string> Scripts = new List<string>();   // sayfaya gönderilen betikler
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(Control view) { this.view = view; }

        // motor ve ağ yok: gezinme, çevrimdışı bir tarayıcıdaki gibi başarısız biter
        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (!e.Cancel) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            // The script is only recorded in Scripts and never run, and the result is always the
            // JSON text null, unlike the real call, which returns the script's result.
            return Task.FromResult("null");
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bmp = new Bitmap(view.Width, view.Height))
            {
                // Captures the empty control's own drawing rather than a rendered page.
                view.DrawToBitmap(bmp, new Rectangle(Point.Empty, view.Size));
                bmp.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }

        // sayfanın tarafı, sınamalar için
        public void PostFromPage(object message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        public CoreWebView2PermissionState RequestPermission(string uri, CoreWebView2PermissionKind kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { Uri = uri, PermissionKind = kind };
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        public bool RequestNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored and no runtime is checked, so this never fails,
            // unlike the real call when the runtime is missing.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
