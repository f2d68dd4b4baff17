/*
 * Installs and runs a single-instance desktop chat app. When launched from anywhere other than its
 * fixed home folder, it copies itself there, creates a Start Menu shortcut, turns on autostart on
 * a first install and relaunches the copy with --welcome. The installed copy unpacks its embedded
 * WebView2 dlls into Bin, resolves them through AssemblyResolve and runs the bubble and panel UI.
 * A named mutex decides which process came first, and two named auto-reset events let later
 * launches tell the running one to show its panel or quit. Settings are DWORD values under a
 * per-user registry key, and Uninstall removes the registry entries, the shortcut and the home
 * folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class App {
  public const string Url = "https://assistant.example/";
  public const string Ver = "1.0.0";
  public static readonly string Home = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelteMex");
  public static readonly string Bin = Path.Combine(Home, "bin");
  /// <summary>
  /// Reassigned in Main for self-test before Run starts, so anything that reads it during Run gets
  /// the test path.
  /// </summary>
  public static string DataDir = Path.Combine(Home, "WebView2");
  public static string SelfTest;     // --selftest <dir>: gerçek UI akışını sınama
  private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string CfgKey = @"Software\WelteMex";
  /// <summary>
  /// Set in Run from the screen's horizontal DPI divided by 96; for example, 120 DPI gives 1.25.
  /// </summary>
  public static float Scale = 1f;    // Windows ölçek oranı (%100=1, %125=1.25)

  [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

  [STAThread]
  private static void Main(string[] args) {
    // çekirdek dll'ler Bin/ içinde; onların çözümünü buradan biz veriyoruz
    AppDomain.CurrentDomain.AssemblyResolve += (s, e) => {
      // Only simple names that match a dll in Bin are served; returning null lets the load fail as
      // it normally would.
      string n = new AssemblyName(e.Name).Name;
      string p = Path.Combine(Bin, n + ".dll");
      return File.Exists(p) ? Assembly.LoadFrom(p) : null;
    };
    for (int a = 0; a < args.Length; a++)
      if (args[a] == "--selftest" && a + 1 < args.Length) SelfTest = args[a + 1];
    bool portable = SelfTest != null || Array.IndexOf(args, "--portable") >= 0;
    // DPI farkındalığı: 125/150% ölçekte de net çizim
    try { SetProcessDPIAware(); } catch { }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);

    bool first;
    // Self-test uses its own mutex and event names, so it can run beside an installed copy without
    // stopping it, signalling it or taking its signals.
    string id = SelfTest != null ? "WelteMexDesktopTest" : "WelteMexDesktop";
    // first is true only when this process created the mutex; since it is created owned, later
    // launches see false until this process exits.
    var mtx = new Mutex(true, id, out first);
    var showEv = new EventWaitHandle(false, EventResetMode.AutoReset, id + "Show");
    var quitEv = new EventWaitHandle(false, EventResetMode.AutoReset, id + "Quit");
    string self = Application.ExecutablePath;
    string inst = Path.Combine(Home, "WelteMex.exe");

    // --portable ya da self-test ile çalışıyorsa kurulumu ellemez
    if (!portable && !Same(self, inst)) {
      // çalışan sürüm varsa kapat
      if (!first) { quitEv.Set(); Thread.Sleep(1500); }
      try {
        // SABİT konum: istenen yerden başlatılsa da artık burada çalışır.
        Directory.CreateDirectory(Home);
        // Retries the copy until the attempt with t equal to 11 fails, which makes 12 tries about
        // 300 ms apart; that last failure is rethrown to the message box below.
        for (int t = 0; ; t++) {
          try { File.Copy(self, inst, true); break; }   // kilitliyse yeniden dene
          catch { if (t > 10) throw; Thread.Sleep(300); }
        }
        // ilk kurulum mu: ayar anahtarı henüz yoksa
        bool fresh = Registry.CurrentUser.OpenSubKey(CfgKey) == null;
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "WelteMex.lnk"), inst);
        // fresh must be read before this call, because Autostart creates CfgKey and every later
        // launch would then count as an upgrade.
        if (fresh) Autostart(true);                   // ilk kurulum: Windows ile başla
        // This process returns right after starting the installed copy and opens no UI of its own.
        Process.Start(inst, "--welcome");
      } catch (Exception ex) {
        MessageBox.Show("WelteMex kurulamadı: " + ex.Message, "WelteMex",
          MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      return;
    }
    // Second launch of the installed copy: it asks the running instance to open its panel and
    // exits.
    if (!first) { showEv.Set(); return; }

    Unpack();
    if (SelfTest != null) DataDir = Path.Combine(SelfTest, "wv2data");  // giriş/ses oturumu sınamada da geçerli
    Run(args, showEv, quitEv);
    // Keeps the mutex reachable until the message loop ends, so the single-instance claim is not
    // lost to garbage collection.
    GC.KeepAlive(mtx);
  }

  private static void Run(string[] args, EventWaitHandle showEv, EventWaitHandle quitEv) {
    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Scale = g.DpiX / 96f;
    var panel = new ChatPanel();
    var bubble = new Bubble(panel);
    // Bubble and panel refer to each other, so the back-link is set after both exist.
    panel.Bubble = bubble;
    bubble.Show();
    if (Array.IndexOf(args, "--welcome") >= 0) bubble.Hint("Merhaba! Bana tıkla ya da Ctrl+Shift+Boşluk");

    // Each event is auto-reset, so WaitOne(0) consumes a signal once; a request can wait up to
    // about 400 ms before it is handled.
    var poll = new System.Windows.Forms.Timer { Interval = 400 };
    poll.Tick += (s, e) => {
      if (showEv.WaitOne(0)) panel.Open(null);               // 2. örnek "aç" dedi
      if (quitEv.WaitOne(0)) Application.Exit();             // 2. örnek/kaldır "kapat" dedi
    };
    poll.Start();

    if (SelfTest != null) panel.Open(null);   // kendi kendini sınama: paneli aç
    // Blocks until the bubble closes or Application.Exit is called from the timer or from
    // Uninstall.
    Application.Run(bubble);
  }

  /// <summary>
  /// Gömülü çekirdek WebView2 dll'lerini %LocalAppData%\AytAi\bin'e çıkarır;
  /// aynı boyutta olanlar yeniden yazılmaz.
  /// </summary>
  private static void Unpack() {
    Directory.CreateDirectory(Bin);
    Assembly asm = Assembly.GetExecutingAssembly();
    string[] files = { "Microsoft.Web.WebView2.Core.dll",
                       "Microsoft.Web.WebView2.WinForms.dll",
                       "WebView2Loader.dll" };
    foreach (string file in files) {
      string target = Path.Combine(Bin, file);
      using (Stream src = asm.GetManifestResourceStream(file)) {
        if (src == null) continue;
        // Only the file length is compared, so an existing dll of the same size is kept as it is.
        if (File.Exists(target) && new FileInfo(target).Length == src.Length) continue;
        // Write errors are swallowed, for example when another process has the dll locked; the
        // existing file then stays.
        try { using (FileStream dst = File.Create(target)) src.CopyTo(dst); } catch { }
      }
    }
    // If the Core dll cannot be loaded, the failure happens on entering LoaderPath and is
    // swallowed here.
    try { LoaderPath(); }
    catch { }
  }

  // Ayrı yöntem: JIT, Core türünü Unpack derlenirken değil, dll'ler yazıldıktan sonra yükler.
  [MethodImpl(MethodImplOptions.NoInlining)]
  private static void LoaderPath() {
    Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(Bin);
  }

  public static Bitmap Res(string n) {
    Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(n);
    // Returns null for a missing resource; the stream is left open because a Bitmap needs its
    // source stream for as long as it lives.
    return s == null ? null : new Bitmap(s);
  }

  private static bool Same(string a, string b) {
    // GetFullPath resolves relative paths and .. segments, and the comparison ignores case as
    // Windows paths do.
    return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
  }

  public static void Shortcut(string lnk, string target) {
    try {
      // Late-bound COM, so no interop assembly is needed; any failure is swallowed and no shortcut
      // is created.
      Type t = Type.GetTypeFromProgID("WScript.Shell");
      object sh = Activator.CreateInstance(t);
      object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
      Type st = s.GetType();
      st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { target });
      st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { Home });
      st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { "WelteMex masaüstü asistanı" });
      st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
    } catch { }
  }

  public static bool Autostart() {
    // Reports only whether a Run value exists, not whether it points at the installed exe.
    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
      return k != null && k.GetValue("WelteMex") != null;
  }

  public static void Autostart(bool on) {
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
      // The quotes keep a path that contains spaces intact when Windows runs the command.
      if (on) k.SetValue("WelteMex", "\"" + Path.Combine(Home, "WelteMex.exe") + "\"");
      else k.DeleteValue("WelteMex", false);
    }
    // Written whether autostart is turned on or off, so any call here makes later installs count
    // as not fresh.
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CfgKey)) k.SetValue("installed", Ver);
  }

  public static int CfgGet(string n, int d) {
    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CfgKey)) {
      object v = k == null ? null : k.GetValue(n);
      // Values that are missing or not stored as a DWORD fall back to d.
      return v is int ? (int)v : d;
    }
  }

  public static void Cfg(string n, int v) {
    // self-test kendi kaydını YAZMAZ — kurulu dağıtımın ayarlarını değiştirmesin
    if (SelfTest != null) return;
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CfgKey))
      k.SetValue(n, v, RegistryValueKind.DWord);
  }

  public static void Uninstall() {
    if (MessageBox.Show(
      "WelteMex masaüstü uygulaması bu bilgisayardan kaldırılsın mı?\n\n" +
      "Hesabın ve sohbetlerin assistant.example'de kalır.",
      "WelteMex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
    Autostart(false);
    try { Registry.CurrentUser.DeleteSubKeyTree(CfgKey, false); } catch { }
    try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "WelteMex.lnk")); } catch { }
    // çalışan exe kendini silemeyeceği için küçük bir temizlik yardımcısı
    // başlatır: önce uygulama biter, sonra klasörü o siler
    Process.Start(new ProcessStartInfo("cmd.exe",
      "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Home + "\""
    ) { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
    Application.Exit();
  }
}
