using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;
using static ExecDesktop.Tests.Stage;

namespace ExecDesktop.Tests
{
    /// <summary>
    /// Jobs that start the program itself, as a user does, from a copy of its build: 1 start,
    /// 2 no web runtime, 15 "Restart now", 17 pending update at start.
    /// </summary>
    public class ProgramJobTests : IDisposable
    {
        readonly string install = Path.Combine(Path.GetTempPath(), "exec-install-" + Guid.NewGuid().ToString("N"));
        readonly string data;
        Process exec;

        public ProgramJobTests()
        {
            Reset();
            string build = Path.Combine(Root, "src", "bin", "Debug", "net48");
            Directory.CreateDirectory(install);
            // What a run of the program leaves beside it (the updatable mark, the installer's log) stays.
            foreach (string f in Directory.GetFiles(build).Where(f => Path.GetFileName(f) != "Uninstall.exe" && Path.GetFileName(f) != "installer.log"))
                File.Copy(f, Path.Combine(install, Path.GetFileName(f)));
            data = Path.Combine(install, "home");
        }

        public void Dispose() { if (exec != null && !exec.HasExited) exec.Kill(); }

        Process Exec(string args, Dictionary<string, string> env = null)
        {
            env = env ?? new Dictionary<string, string>();
            env["XDG_DATA_HOME"] = data;
            return exec = Start(Path.Combine(install, "ExecDesktop.exe"), args, null, env);
        }

        static void Until(Func<bool> cond, string what, int ms = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!cond()) { Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what); System.Threading.Thread.Sleep(200); }
        }

        [Fact] // job 1
        public void StartsWithThePortalTitleAndTheLoaderInTheDataFolder()
        {
            Exec(Site() + " --devtools");
            Until(() => Xdo("search --name '^Exec Portal$'").Length > 0, "the portal's title");
            Assert.Single(Directory.GetFiles(Path.Combine(data, "Exec", "runtime"), "WebView2Loader.dll", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(install, "Microsoft.Web.WebView2*"));
        }

        static string ScreenText()
        {
            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            Run("import", "-window root " + png);
            return Run("tesseract", png + " stdout");
        }

        [Fact] // job 2
        public void WithoutARuntimeItOffersTheDownloadAndCloses()
        {
            Directory.CreateDirectory(Path.Combine(install, "nobrowser"));
            var p = Exec(Site().AbsoluteUri, new Dictionary<string, string> { { "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(install, "nobrowser") } });
            Until(() => ScreenText().Contains("WebView2"), "the message");
            Xdo("key Return");
            Until(() => p.HasExited, "the window closing");
        }

        string Stage(string version)
        {
            byte[] setup = File.ReadAllBytes(Stub("site", "Exec-Setup.exe"));
            string dir = Path.Combine(data, "Exec", "update");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "Exec-Setup-" + version + ".exe");
            File.WriteAllBytes(path, setup);
            using (var sha = SHA256.Create())
                File.WriteAllText(Path.Combine(dir, "pending.txt"), version + "|" + path + "|" + BitConverter.ToString(sha.ComputeHash(setup)).Replace("-", ""));
            File.WriteAllBytes(Path.Combine(install, "Uninstall.exe"), new byte[0]);
            return Path.Combine(install, "installer.log");
        }

        [Fact] // job 17
        public void AStagedNewerInstallerRunsInsteadOfAWindow()
        {
            string log = Stage("1.6.0");
            var p = Exec(Site().AbsoluteUri);
            Until(() => p.HasExited, "Exec ending");
            Until(() => File.Exists(log), "the installer");
            Assert.Equal("/S /dir=" + install, File.ReadAllText(log).Trim());
            Assert.Contains("1.6.0|", File.ReadAllText(Path.Combine(data, "Exec", "update.txt")));
        }

        [Fact] // job 15
        public void RestartNowStartsTheInstallerAndEndsExec()
        {
            string log = Stage("1.6.0");
            File.WriteAllText(Path.Combine(data, "Exec", "update.txt"), "1.6.0|" + DateTime.UtcNow.Ticks);
            var p = Exec(Site().AbsoluteUri);
            Until(() => Xdo("search --name '^Exec Portal$'").Length > 0, "the window");
            string top = Xdo("search --name '^Exec Portal$'").Split('\n')[0];
            var geo = Run("xwininfo", "-id " + top);
            int x = int.Parse(System.Text.RegularExpressions.Regex.Match(geo, @"Absolute upper-left X:\s+(\d+)").Groups[1].Value);
            int y = int.Parse(System.Text.RegularExpressions.Regex.Match(geo, @"Absolute upper-left Y:\s+(\d+)").Groups[1].Value);
            int w = int.Parse(System.Text.RegularExpressions.Regex.Match(geo, @"Width:\s+(\d+)").Groups[1].Value);
            int h = int.Parse(System.Text.RegularExpressions.Regex.Match(geo, @"Height:\s+(\d+)").Groups[1].Value);
            Until(() => { Click(x + w - 30, y + h - 10); return p.HasExited; }, "Exec ending");
            Until(() => File.Exists(log), "the installer");
            Assert.Equal("/S /dir=" + install, File.ReadAllText(log).Trim());
        }
    }
}
