using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ExecDesktop.Tests
{
    /// <summary>
    /// What the job tests stand on: one UI thread with a message loop for the program's windows,
    /// the stand-ins started as processes, and bounded waits for what a job sends back.
    /// </summary>
    static class Stage
    {
        public static readonly string Root = FindRoot();
        static Control ui;
        static readonly List<Process> started = new List<Process>();

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        static Stage()
        {
            // The thread must not touch this class's statics while its type initializer runs.
            var ready = new ManualResetEvent(false);
            Control made = null;
            var t = new Thread(() =>
            {
                made = new Control();
                made.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            ui = made;
            AppDomain.CurrentDomain.DomainUnload += delegate { foreach (var p in started) try { p.Kill(); } catch (Exception) { } };
        }

        public static T Ui<T>(Func<T> f) { return (T)ui.Invoke(f); }
        public static void Ui(Action a) { ui.Invoke(a); }

        /// <summary>Polls the condition on the UI thread until it holds; fails after the bound.</summary>
        public static void Wait(Func<bool> cond, string what, int ms = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Ui(cond))
            {
                if (DateTime.UtcNow > end) Assert.Fail("timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>The script's result: a string as its text, anything else as JSON.</summary>
        public static string Script(Func<CoreWebView2> core, string js)
        {
            var t = Ui(() => core().ExecuteScriptAsync(js));
            Assert.True(t.Wait(15000), "script " + js);
            return t.Result.StartsWith("\"") ? (string)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(t.Result) : t.Result;
        }

        static string Try(Func<CoreWebView2> core, string js)
        {
            try { return Script(core, js); } catch (AggregateException) { return null; }
        }

        /// <summary>Runs the script until its JSON result contains the text.</summary>
        public static string WaitScript(Func<CoreWebView2> core, string js, string contains, int ms = 20000)
        {
            string last = null;
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            // A page that is gone or still loading answers nothing yet.
            while ((last = Try(core, js)) == null || !last.Contains(contains))
            {
                if (DateTime.UtcNow > end) Assert.Fail(js + " gave " + last + ", not " + contains);
                Thread.Sleep(150);
            }
            return last;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts a program with mono; its output lines are collected.</summary>
        public static Process Start(string exe, string args, List<string> output = null, IDictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = Process.Start(psi);
            DataReceivedEventHandler take = (o, e) => { if (e.Data != null && output != null) lock (output) output.Add(e.Data); };
            p.OutputDataReceived += take;
            p.ErrorDataReceived += take;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            lock (started) started.Add(p);
            return p;
        }

        public static string Stub(string name, string exe)
        {
            return Path.Combine(Root, "stubs", name, "bin", "Debug", "net48", exe);
        }

        static readonly Dictionary<string, string> sites = new Dictionary<string, string>();

        /// <summary>The portal stand-in offering the given update version, one per version.</summary>
        public static Uri Site(string version = "1.6.0")
        {
            lock (sites)
            {
                string url;
                if (!sites.TryGetValue(version, out url))
                {
                    int port = FreePort();
                    var lines = new List<string>();
                    Start(Stub("site", "ExecSite.exe"), port + " --version " + version, lines);
                    var end = DateTime.UtcNow.AddSeconds(20);
                    while (!lines.Any(l => l.StartsWith("ExecSite on")) && DateTime.UtcNow < end) Thread.Sleep(100);
                    sites[version] = url = "http://localhost:" + port + "/";
                }
                return new Uri(url);
            }
        }

        public static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o.Trim();
        }

        public static string Xdo(string args) { return Run("xdotool", args); }

        /// <summary>A left click held long enough for the Win32 stand-in's polling hook to see it.</summary>
        public static void Click(int x, int y)
        {
            Xdo("mousemove " + x + " " + y + " sleep 0.2 mousedown 1 sleep 0.15 mouseup 1");
        }

        /// <summary>The X top-level window that holds a form's client window.</summary>
        public static string TopOf(IntPtr handle)
        {
            string tree = Run("xwininfo", "-tree -id " + handle);
            return System.Text.RegularExpressions.Regex.Match(tree, @"Parent window id: (0x[0-9a-f]+)").Groups[1].Value;
        }

        /// <summary>Closes every window the program opened.</summary>
        public static void CloseAll()
        {
            Ui(() => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); });
        }

        /// <summary>A fresh data folder and site for the program's statics, and no window left over.</summary>
        public static void Reset(Uri site = null)
        {
            CloseAll();
            App.StartUri = site ?? Site();
            App.DataDir = Path.Combine(Path.GetTempPath(), "exec-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(App.DataDir);
        }

        /// <summary>
        /// The main window as App.Start makes it, shown; waits for its page and, for the start page,
        /// its title (the page is parsed, and Mono, which rewrites the window's state for the window
        /// manager on a new title, has set it).
        /// </summary>
        public static BrowserWindow Main(string loaded = null)
        {
            var w = Ui(() => { var b = new BrowserWindow(isMain: true); b.Show(); return b; });
            Wait(() => w.Core != null && w.Core.Source.StartsWith(loaded ?? App.StartUri.AbsoluteUri) && (loaded != null || w.Text != "Exec"), "the start page");
            return w;
        }

        public static T Form<T>() where T : Form
        {
            return Ui(() => Application.OpenForms.OfType<T>().LastOrDefault());
        }
    }
}
