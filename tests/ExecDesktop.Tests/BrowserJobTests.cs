using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static ExecDesktop.Tests.Stage;

namespace ExecDesktop.Tests
{
    /// <summary>
    /// The main window's jobs (../shared/JOBS.md), driven through BrowserWindow with the WebView2 and
    /// Win32 stand-ins and the portal stand-in: 3 links, 4 sign-in, 5 offline page, 6 popups,
    /// 7 page colour, 8 fullscreen, 9 placement, 10 minimize, 11 renderer crash, 12 DPI change,
    /// 13 update state for the page.
    /// </summary>
    public class BrowserJobTests : IDisposable
    {
        public BrowserJobTests() { Reset(); }

        public void Dispose() { CloseAll(); }

        [Fact] // job 3
        public void SiteLinksStayOffSiteOnesAreCancelled()
        {
            var w = Main();
            var seen = new List<string>();
            Ui(() => w.Core.NavigationStarting += (o, e) => seen.Add(e.Uri + (e.Cancel ? " cancelled" : "")));
            Script(() => w.Core, "document.getElementById('off').click()");
            Wait(() => seen.Contains("http://offsite.example/ cancelled"), "the off-site link cancelled");
            Script(() => w.Core, "document.getElementById('popout').click()");
            Wait(() => Application.OpenForms.OfType<BrowserWindow>().Count() == 2, "the popup");
            Wait(() => Application.OpenForms.OfType<BrowserWindow>().Count() == 1, "the popup that only led outside closed");
            Script(() => w.Core, "document.getElementById('site').click()");
            Wait(() => w.Core.Source == App.StartUri + "page", "the site link in the window");
        }

        [Fact] // job 4
        public void SignInRunsThroughTheBrowserAndTheRelay()
        {
            var w = Main();
            Script(() => w.Core, "document.getElementById('discord').click()");
            // The waiting page's "Open again" is the provider link as the browser got it.
            string browser = WaitScript(() => w.Core, "typeof t=='object'?t[0]:''", "127.0.0.1");
            string state = Array.Find(new Uri(browser).Query.Split('&', '?'), p => p.StartsWith("state=")).Substring(6);
            Assert.Matches(@"^d[0-9a-f]{12}\.\d+$", state);
            using (var r = new WebClient()) Assert.Contains("Back to the app", r.DownloadString(browser));
            Wait(() => w.Core.Source.StartsWith(App.StartUri + "auth/discord?code="), "the callback in the window");
            Assert.EndsWith("state=" + state.Split('.')[0], w.Core.Source);
        }

        [Fact] // job 5
        public void OfflinePageRetriesTheFailedUrl()
        {
            int port = FreePort();
            Reset(new Uri("http://localhost:" + port + "/"));
            var w = Ui(() => { var b = new BrowserWindow(isMain: true); b.Show(); return b; });
            Wait(() => w.Core != null, "the browser");
            WaitScript(() => w.Core, "document.querySelector('h1')&&document.querySelector('h1').textContent", "No connection");
            var l = new HttpListener();
            l.Prefixes.Add(App.StartUri.AbsoluteUri);
            l.Start();
            // Every request is answered: the browser may retry the overlay's failed page too.
            AsyncCallback serve = null;
            serve = a =>
            {
                HttpListenerContext c;
                try { c = l.EndGetContext(a); } catch (Exception) { return; }
                l.BeginGetContext(serve, null);
                var body = Encoding.UTF8.GetBytes("<title>Back</title>");
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            };
            l.BeginGetContext(serve, null);
            Script(() => w.Core, "dispatchEvent(new Event('online'))");
            Wait(() => w.Text == "Back", "the site again");
            l.Stop();
        }

        [Fact] // job 6
        public void SitePopupsOpenCentredAndCloseThemselves()
        {
            var w = Main();
            Script(() => w.Core, "document.getElementById('popoff').click()");
            Script(() => w.Core, "document.getElementById('popup').click()");
            Wait(() => Application.OpenForms.OfType<BrowserWindow>().Count() == 2, "the popup");
            var p = Form<BrowserWindow>();
            Wait(() => p.Core != null && p.Core.Source == App.StartUri + "popup", "the popup's page");
            Ui(() =>
            {
                Assert.Equal(new Size(500, 400), p.ClientSize);
                Assert.Equal(w.Bounds.Left + (w.Width - p.Width) / 2, p.Left);
            });
            Script(() => w.Core, "window.close()");
            Script(() => p.Core, "document.getElementById('close').click()");
            Wait(() => p.IsDisposed, "the popup closed");
            Assert.False(w.IsDisposed);
            Assert.Equal(1, Ui(() => Application.OpenForms.OfType<BrowserWindow>().Count()));
        }

        [Fact] // job 7
        public void StatusBarFollowsThePageColour()
        {
            var w = Main();
            var bar = Ui(() => w.Controls.OfType<StatusBar>().Single());
            Wait(() => bar.BackColor.ToArgb() == Color.FromArgb(0xf4, 0xf1, 0xe8).ToArgb(), "the theme colour");
            Script(() => w.Core, "document.getElementById('site').click()");
            Wait(() => bar.BackColor.ToArgb() == App.Background.ToArgb(), "the default colour");
        }

        [Fact] // job 8
        public void FullscreenCoversTheScreenAndComesBack()
        {
            var w = Main();
            var bar = Ui(() => w.Controls.OfType<StatusBar>().Single());
            Script(() => w.Core, "document.getElementById('fs').click()");
            Wait(() => w.FormBorderStyle == FormBorderStyle.None && !bar.Visible && w.Bounds == Screen.PrimaryScreen.Bounds, "fullscreen");
            Script(() => w.Core, "document.getElementById('fs').click()");
            // Mono keeps the size that the window manager gave the maximized window: the frame and
            // the status bar tell.
            Wait(() => w.FormBorderStyle == FormBorderStyle.Sizable && bar.Visible, "the window again");
        }

        [Fact] // job 9
        public void PlacementIsSavedAndRestoredWhenOnScreen()
        {
            var w = Main();
            Ui(() => { w.Bounds = new Rectangle(30, 40, 700, 500); w.Close(); });
            string file = Path.Combine(App.DataDir, "window.txt");
            Assert.Equal("30 40 700 500 0", File.ReadAllText(file));
            Assert.Equal(new Rectangle(30, 40, 700, 500), Ui(() => new BrowserWindow(isMain: true).Bounds));
            File.WriteAllText(file, "-5000 40 700 500 0");
            Ui(() =>
            {
                var b = new BrowserWindow(isMain: true);
                Assert.Equal(FormStartPosition.CenterScreen, b.StartPosition);
                Assert.NotEqual(new Size(700, 500), b.Size);
            });
        }

        [Fact] // job 10
        public void MinimizeHidesThePageAndLowersMemory()
        {
            var w = Main();
            var web = Ui(() => w.Controls.OfType<WebView2>().Single());
            string top = TopOf(Ui(() => w.Handle));
            Xdo("windowminimize " + top);
            Wait(() => !web.Visible && w.Core.MemoryUsageTargetLevel == CoreWebView2MemoryUsageTargetLevel.Low, "hidden");
            Xdo("windowactivate " + top);
            Wait(() => web.Visible && web.Focused && w.WindowState == FormWindowState.Normal
                && w.Core.MemoryUsageTargetLevel == CoreWebView2MemoryUsageTargetLevel.Normal, "shown");
        }

        [Fact] // job 11
        public void ACrashedRendererReloadsThePage()
        {
            var w = Main();
            Script(() => w.Core, "window.mark=1");
            Ui(() => w.Core.Navigate("chrome://crash"));
            WaitScript(() => w.Core, "typeof window.mark", "undefined");
            Wait(() => w.Core.Source == App.StartUri.AbsoluteUri, "the page again");
        }

        [Fact] // job 12
        public void DpiChangeAppliesTheSuggestedRectangle()
        {
            var w = Main();
            IntPtr rect = Marshal.AllocHGlobal(16);
            Marshal.StructureToPtr(new Native.RECT { Left = 10, Top = 20, Right = 810, Bottom = 620 }, rect, false);
            Ui(() =>
            {
                var m = Message.Create(w.Handle, 0x02E0, IntPtr.Zero, rect);
                typeof(BrowserWindow).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(w, new object[] { m });
            });
            Assert.Equal(new Rectangle(10, 20, 800, 600), Ui(() => w.Bounds));
            Marshal.FreeHGlobal(rect);
        }

        [Fact] // job 13
        public void PageGetsTheUpdateStateAndForeignPagesAreIgnored()
        {
            var w = Main();
            WaitScript(() => w.Core, "document.getElementById('update').textContent", "off ");
            Ui(() => w.Core.NavigateToString("<script>window.chrome.webview.postMessage({type:'app-update-get'})</script>"
                + "<script>window.chrome.webview.addEventListener('message',function(e){document.title='got'})</script>"));
            WaitScript(() => w.Core, "document.readyState", "complete");
            Thread.Sleep(500);
            Assert.Equal("", Script(() => w.Core, "document.title"));
        }
    }
}
