using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;
using static ExecDesktop.Tests.Stage;

namespace ExecDesktop.Tests
{
    /// <summary>
    /// The updater's jobs in this process, on an updatable install (Uninstall.exe beside the test
    /// host): 14 check and download, 15 the status bar's clicks, 16 install on close; 13 through the
    /// page's update buttons.
    /// </summary>
    public class UpdaterJobTests : IDisposable
    {
        readonly string uninstall = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Uninstall.exe");
        readonly string installerLog = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "installer.log");

        public UpdaterJobTests()
        {
            // An empty Uninstall.exe beside the executable is enough to make the install count as
            // updatable; installer.log is removed so the wait for it only sees this test's
            // installer run.
            File.WriteAllBytes(uninstall, new byte[0]);
            File.Delete(installerLog);
            Updater.State = Updater.Phase.Off;
        }

        public void Dispose()
        {
            File.Delete(uninstall);
            CloseAll();
            Updater.State = Updater.Phase.Off;
            // The updater's check timer lasts as long as the program; here it ends with the test.
            var timer = (Timer)typeof(Updater).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Stopping it on the UI thread keeps a tick from starting a check during the next
            // test.
            if (timer != null) Ui(() => timer.Stop());
        }

        [Fact] // jobs 13, 14 and 16
        public void PageCheckDownloadsVerifiesStagesAndInstallsOnClose()
        {
            Reset(Site("1.6.0"));
            var steps = new List<int>();
            // Runs on every change, but only download steps are recorded, so the asserts below see
            // Percent values taken while Downloading.
            Action seen = () => { if (Updater.State == Updater.Phase.Downloading) steps.Add(Updater.Percent); };
            Updater.Changed += seen;
            var w = Main();
            Script(() => w.Core, "document.getElementById('check').click()");
            WaitScript(() => w.Core, "document.getElementById('update').textContent", "ready 1.6.0 100%");
            Updater.Changed -= seen;
            Assert.Contains(steps, p => p > 0 && p < 100);
            // Progress is reported in steps of 5, so 0, 5, …, 100 are the only allowed values.
            Assert.All(steps, p => Assert.Equal(0, p % 5));
            string setup = Path.Combine(App.DataDir, "update", "Exec-Setup-1.6.0.exe");
            Assert.True(File.Exists(setup));
            // pending.txt holds version, installer path and further fields separated by '|'; only
            // the first two are checked.
            Assert.StartsWith("1.6.0|" + setup + "|", File.ReadAllText(Path.Combine(App.DataDir, "update", "pending.txt")));

            Ui(() => Updater.OnExit());
            Wait(() => File.Exists(installerLog), "the installer");
            // The installer must be called silently, into the executable's folder, without
            // relaunching the program.
            Assert.Equal("/S /dir=" + Path.GetDirectoryName(Application.ExecutablePath) + " /nolaunch", File.ReadAllText(installerLog).Trim());
        }

        static void Check(Uri site, Updater.Phase want)
        {
            Reset(site);
            Ui(() => Updater.CheckNow());
            Wait(() => Updater.State == want, want.ToString());
        }

        [Fact] // job 14: what is not newer, does not verify or cannot be reached
        public void NotNewerIsCurrentBadHashOrNoServerFails()
        {
            // 1.5.9 is not newer than the running version, so the check ends Current without an
            // error.
            Check(Site("1.5.9"), Updater.Phase.Current);
            Assert.Null(Updater.LastError);

            var l = new HttpListener();
            var bad = new Uri("http://localhost:" + FreePort() + "/");
            l.Prefixes.Add(bad.AbsoluteUri);
            l.Start();
            l.BeginGetContext(Serve, l);
            // The listener's manifest offers 9.0.0 with a hash that does not match the served
            // body, so verification fails.
            Check(bad, Updater.Phase.Failed);
            Assert.Equal("Pruefsumme passt nicht", Updater.LastError);
            l.Stop();

            // With the listener stopped, the same URL cannot be reached, so the failure reason
            // differs from the checksum one.
            Check(bad, Updater.Phase.Failed);
            Assert.NotEqual("Pruefsumme passt nicht", Updater.LastError);
        }

        /// <summary>A manifest for 9.0.0 whose hash the installer it serves does not have.</summary>
        static void Serve(IAsyncResult a)
        {
            var l = (HttpListener)a.AsyncState;
            HttpListenerContext c;
            // EndGetContext throws once the listener is stopped; the callback then ends without
            // re-arming.
            try { c = l.EndGetContext(a); } catch (Exception) { return; }
            // Re-armed before answering so that the following request, the installer download, is
            // also served.
            l.BeginGetContext(Serve, l);
            var body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath.EndsWith(".json") ? "{\"version\":\"9.0.0\",\"sha256\":\"00\"}" : "setup");
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        [Fact] // job 15
        public void StatusBarVersionChecksAndTryAgainRetries()
        {
            Reset(new Uri("http://localhost:" + FreePort() + "/"));
            // An empty prefix always matches and skips the title check, so this only waits for the
            // web view to exist.
            var w = Main("");
            var bar = Ui(() => w.Controls.OfType<StatusBar>().Single());
            Wait(() => Updater.State == Updater.Phase.Failed, "the first check failing", 30000);
            int changes = 0;
            Action count = () => changes++;
            Updater.Changed += count;
            var at = Ui(() => bar.PointToScreen(new System.Drawing.Point(bar.Width - 30, bar.Height / 2)));
            Click(at.X, at.Y);
            // Each click is expected to cause at least two changes, such as checking and then
            // failing again, since the port has no server.
            Wait(() => changes >= 2 && Updater.State == Updater.Phase.Failed, "try again");
            at = Ui(() => bar.PointToScreen(new System.Drawing.Point(20, bar.Height / 2)));
            Click(at.X, at.Y);
            Wait(() => changes >= 4 && Updater.State == Updater.Phase.Failed, "the version's check");
            Updater.Changed -= count;
        }
    }
}
