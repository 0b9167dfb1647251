/*
 * Checks three rules of the program's static state: which URIs count as the site, when the login
 * relay arms and how it answers, and when a staged installer is dropped or kept. Each test gets a
 * new instance, so the constructor gives it a fresh data folder and a fixed start URI, and Dispose
 * disarms the relay afterwards. Parallel runs are off because every test writes the same App
 * statics.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExecDesktop.Tests
{
    /// <summary>The rules the jobs rest on that need no window: site origins, the login relay, staged updates.</summary>
    public class RulesTests : IDisposable
    {
        public RulesTests()
        {
            // The relay test's redirect_uri has to match this host and port.
            App.StartUri = new Uri("http://localhost:8080/");
            App.DataDir = Path.Combine(Path.GetTempPath(), "exec-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(App.DataDir);
        }

        /// <summary>No login relay stays armed for the next test.</summary>
        public void Dispose() { LoginRelay.Cancel(null); }

        /// <summary>
        /// The host itself and its subdomains count as the site, on http or https. A longer host
        /// that only ends in it does not, nor does another scheme or null.
        /// </summary>
        [Fact]
        public void IsSiteTakesTheHostAndItsSubdomainsOverHttpOnly()
        {
            Assert.True(App.IsSite(new Uri("https://localhost/x")));
            Assert.True(App.IsSite(new Uri("http://cdn.localhost:9/")));
            Assert.False(App.IsSite(new Uri("http://xlocalhost/")));
            Assert.False(App.IsSite(new Uri("ftp://localhost/")));
            Assert.False(App.IsSite(null));
        }

        /// <summary>
        /// Sends a bare HTTP/1.1 GET to the relay's port. ReadToEnd returns only once the relay
        /// closes the connection.
        /// </summary>
        static Task<string> Get(Uri relay, string pathAndQuery)
        {
            // Off the test's own context, where the relay's continuations run.
            return Task.Run(() =>
            {
                using (var c = new TcpClient("127.0.0.1", relay.Port))
                {
                    var s = c.GetStream();
                    var req = Encoding.ASCII.GetBytes("GET " + pathAndQuery + " HTTP/1.1\r\nHost: x\r\n\r\n");
                    s.Write(req, 0, req.Length);
                    return new StreamReader(s).ReadToEnd();
                }
            });
        }

        [Fact]
        public async Task LoginRelayArmsOnlyForSiteRedirectsAndAnswersOthers404()
        {
            // The relay is refused for a state containing a dot, a redirect_uri off the site, and
            // a missing state.
            string login = "http://127.0.0.1:1/oauth/authorize?client_id=7&state=abc&redirect_uri=" + Uri.EscapeDataString("http://localhost:8080/auth/discord");
            Assert.Null(LoginRelay.Start(null, login.Replace("state=abc", "state=a.b")));
            Assert.Null(LoginRelay.Start(null, login.Replace("localhost%3A8080", "evil.example")));
            Assert.Null(LoginRelay.Start(null, login.Replace("state=abc&", "")));

            Uri sent = LoginRelay.Start(null, login);
            // The state sent on is the original, a dot, then the relay's port. For example,
            // "abc.51234" gives port 51234 through Substring(4).
            string state = Array.Find(sent.Query.TrimStart('?').Split('&'), p => p.StartsWith("state=")).Substring(6);
            Assert.StartsWith("abc.", state);
            var relay = new Uri("http://127.0.0.1:" + state.Substring(4) + "/");
            Assert.Contains("client_id=7", sent.Query);
            // Answers are 404 for a wrong path, for the right path with the original state, and
            // for no state.
            Assert.StartsWith("HTTP/1.1 404", await Get(relay, "/other?state=" + state));
            Assert.StartsWith("HTTP/1.1 404", await Get(relay, "/exec-login?state=abc"));
            Assert.StartsWith("HTTP/1.1 404", await Get(relay, "/exec-login"));
        }

        /// <summary>
        /// Writes pending.txt as "version|installer path|hash". The default hash is uppercase hex
        /// SHA-256, with BitConverter's hyphens removed.
        /// </summary>
        static string Stage(string version, byte[] installer, string hash = null)
        {
            string dir = Path.Combine(App.DataDir, "update");
            Directory.CreateDirectory(dir);
            string setup = Path.Combine(dir, "Exec-Setup-" + version + ".exe");
            File.WriteAllBytes(setup, installer);
            using (var sha = SHA256.Create())
                hash = hash ?? BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "");
            string pending = Path.Combine(dir, "pending.txt");
            File.WriteAllText(pending, version + "|" + setup + "|" + hash);
            return pending;
        }

        [Fact]
        public void ApplyPendingDropsTamperedOrOldInstallersAndSkipsARecentAttempt()
        {
            // An empty Uninstall.exe sits beside the running executable for the test and is
            // removed in finally.
            string uninstall = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Uninstall.exe");
            File.WriteAllBytes(uninstall, new byte[0]);
            try
            {
                // A hash that does not match drops the pending entry.
                string pending = Stage("9.0.0", new byte[] { 1, 2, 3 }, "00");
                Assert.False(Updater.ApplyPending());
                Assert.False(File.Exists(pending));

                // A correct hash for version 1.5.9 is still dropped as old.
                pending = Stage("1.5.9", new byte[] { 1, 2, 3 });
                Assert.False(Updater.ApplyPending());
                Assert.False(File.Exists(pending));

                pending = Stage("9.0.0", new byte[] { 1, 2, 3 });
                // update.txt records an attempt on 9.0.0 from an hour ago, in ticks. ApplyPending
                // then declines but keeps the entry.
                File.WriteAllText(Path.Combine(App.DataDir, "update.txt"), "9.0.0|" + DateTime.UtcNow.AddHours(-1).Ticks);
                Assert.False(Updater.ApplyPending());
                Assert.True(File.Exists(pending));
            }
            finally { File.Delete(uninstall); }
        }
    }
}
