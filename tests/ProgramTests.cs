/*
 * Runs the built exe as a separate process with its own HOME, then inspects the files it leaves.
 * These are the self-test output, the installed copy with its Mono registry entries, and the
 * Windows build's unpacked WebView2 libraries. Install also finds and kills the copy that
 * installing starts, so no process outlives the test.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class ProgramTests
{
    static readonly string Exe = new Uri(typeof(App).Assembly.CodeBase).LocalPath;   // gölge kopya değil, bin/

    [Fact]
    public void SelfTestWritesStateAndPanelShot()
    {
        string dir = Ui.Temp();
        var p = Ui.Start(Exe, "--selftest " + dir, Ui.Temp());
        Assert.True(p.WaitForExit(30000));
        Assert.True(File.Exists(Path.Combine(dir, "state.json")));
        Assert.True(Directory.Exists(Path.Combine(dir, "wv2data")));
        using (var png = Image.FromFile(Path.Combine(dir, "panel.png")))
            Assert.Equal(new Size(418, 658), png.Size);   // 420×660 panelin içi (1 px kenar)
    }

    [Fact]
    public void InstallCopiesSelfAndStartsInstalledCopy()
    {
        string home = Ui.Temp(), inst = Path.Combine(home, ".local/share/WelteMex/WelteMex.exe");
        // Mono keeps the registry as values.xml files under HOME, so the Run value is read from
        // there, with its quotes escaped as &quot;.
        string run = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        Install(home, inst);
        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(inst));
        Assert.Contains("installed", File.ReadAllText(Path.Combine(home, ".mono/registry/CurrentUser/software/weltemex/values.xml")));
        Assert.Contains("&quot;" + inst + "&quot;", File.ReadAllText(run));

        File.Delete(run);   // Windows ile başla kapatıldı
        Install(home, inst);
        // The existing settings key marks a repeat install, which leaves the removed Run entry
        // alone.
        Assert.False(File.Exists(run));   // ayar anahtarı duruyor: ilk kurulum değil
    }

    static void Install(string home, string inst)
    {
        Assert.True(Ui.Start(Exe, "", home).WaitForExit(30000));
        // kurulu kopya --welcome ile çalışıyor: sürecini bulup kapat
        var pid = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))
            .Single(d => { try { return File.ReadAllText("/proc/" + d + "/cmdline").Contains(inst + "\0--welcome"); } catch { return false; } });
        // cmdline separates arguments with NUL, and Single fails the test unless exactly one such
        // process exists.
        Process.GetProcessById(int.Parse(pid)).Kill();
    }

    [Fact]
    public void WindowsBuildUnpacksCoreDllsAndResolvesThem()
    {
        string home = Ui.Temp(), bin = Path.Combine(home, ".local/share/WelteMex/bin");
        // Climbs four levels from the test output to the repository root, then goes down into the
        // Release net48 build.
        string exe = Path.Combine(Path.GetDirectoryName(Exe), "../../../../src/bin/Release/net48/WelteMex.exe");
        var p = Ui.Start(exe, "--selftest " + Ui.Temp(), home);
        // Reads to the end before waiting, so a full output pipe cannot stall the child.
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(30000));
        Assert.Equal("Microsoft.Web.WebView2.Core", AssemblyName.GetAssemblyName(Path.Combine(bin, "Microsoft.Web.WebView2.Core.dll")).Name);
        Assert.True(File.Exists(Path.Combine(bin, "WebView2Loader.dll")));
        // gerçek WinForms denetimi bin/'den yüklendi (burada WndProc'u çöker: shared/JOBS.md)
        Assert.Contains("Microsoft.Web.WebView2.WinForms.WebView2.WndProc", output);
    }
}
