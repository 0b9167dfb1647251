using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static ExecDesktop.Tests.Stage;

namespace ExecDesktop.Tests
{
    /// <summary>
    /// The overlay's jobs over the game stand-in, with the overlay page of the portal stand-in and
    /// keys and clicks through XTEST: 19 overlay over the game, 20 Tab, 21 keyboard, 22 menu and
    /// banner, 23 Alt+click reading, 24 text tracking, 25 cursor ring, 26 overlay links.
    /// </summary>
    public class OverlayJobTests : IDisposable, IClassFixture<OverlayJobTests.Game>
    {
        /// <summary>The game stand-in, for this class's tests only.</summary>
        public sealed class Game : IDisposable
        {
            readonly System.Diagnostics.Process process = Start(Stub("game", "RobloxPlayerBeta.exe"), "");
            public void Dispose() { process.Kill(); }
        }

        string game;
        readonly BrowserWindow main;
        OverlayWindow overlay;
        readonly int gameX, gameY;

        public OverlayJobTests()
        {
            Reset();
            Wait(() => Xdo("search --name RobloxPlayerBeta").Length > 0, "the game window");
            game = Xdo("search --name RobloxPlayerBeta").Split('\n')[0];
            main = Main();
            Wait(() => (overlay = Form<OverlayWindow>()) != null && Page() != null, "the overlay");
            WaitLog("");
            string geo = Run("xwininfo", "-id " + game);
            gameX = int.Parse(Regex.Match(geo, @"Absolute upper-left X:\s+(-?\d+)").Groups[1].Value);
            gameY = int.Parse(Regex.Match(geo, @"Absolute upper-left Y:\s+(-?\d+)").Groups[1].Value);
            FocusGame();
            WaitLog("ov-shown");
        }

        public void Dispose() { Xdo("keyup alt"); OverlayWindow.Always = false; CloseAll(); }

        CoreWebView2 Page() { return Ui(() => overlay.Controls.OfType<WebView2>().Single().CoreWebView2); }

        string WaitLog(string text) { return WaitScript(Page, "document.getElementById('log')&&document.getElementById('log').textContent", text); }

        void FocusGame() { Xdo("windowactivate " + game); }

        /// <summary>The keyboard is on the overlay's client window or its top-level.</summary>
        bool OverlayKeys()
        {
            string f = Xdo("getwindowfocus");
            return f == overlay.Handle.ToString() || f == Convert.ToInt64(TopOf(overlay.Handle), 16).ToString();
        }

        string Shape() { return Regex.Match(Run("xwininfo", "-shape -id " + TopOf(Ui(() => overlay.Handle))), @"Window shape extents:\s+(\S+)").Groups[1].Value; }

        static void Key(string key) { Xdo("keydown " + key + " sleep 0.15 keyup " + key); }

        /// <summary>Alt+click on "Guest1337" where the game draws it.</summary>
        void PickGuest()
        {
            Xdo("mousemove " + (gameX + 580) + " " + (gameY + 412) + " keydown alt sleep 0.3");
            Click(gameX + 580, gameY + 412);
            Xdo("keyup alt");
            WaitLog("\"t\":\"Guest1337\"");
        }

        [Fact] // job 19
        public void OverlayLiesOnTheGameInThePageRectsOnlyWhileTheGameIsInFront()
        {
            Assert.Equal(new System.Drawing.Point(gameX, gameY), Ui(() => overlay.Location));
            Wait(() => Shape() == "321x261+20+20", "the panel's region");
            Xdo("windowactivate " + TopOf(Ui(() => main.Handle)));
            Wait(() => Shape() == "0x0+0+0", "the overlay hidden");
            OverlayWindow.Always = true;
            Wait(() => Shape() == "321x261+20+20", "the overlay shown always");
            OverlayWindow.Always = false;
            Script(Page, "document.getElementById('on').click()");
            FocusGame();
            WaitLog("ov-wake");
        }

        [Fact] // job 20
        public void TabTogglesTheOverlayOverTheGame()
        {
            Key("Tab");
            WaitLog("ov-toggle");
            Wait(() => Shape() == "0x0+0+0", "the panel closed");
            Key("Tab");
            Wait(() => Shape() == "321x261+20+20", "the panel open");
        }

        [Fact] // job 21
        public void OverlayTakesTheKeyboardAndGivesItBack()
        {
            Script(Page, "document.getElementById('text').focus()");
            Wait(OverlayKeys, "the overlay's keyboard");
            Script(Page, "document.getElementById('text').blur()");
            Wait(() => !OverlayKeys(), "the game's keyboard");
        }

        [Fact] // job 22
        public void BannerAndMenuAreReported()
        {
            Key("b");
            Assert.Matches("\"h\":[1-9]", WaitLog("ov-banner"));
            Key("b");
            WaitLog("\"type\":\"ov-banner\",\"h\":0");
            Key("m");
            WaitLog("\"open\":true");
            Wait(() => Shape() == "0x0+0+0", "the region cut for the menu");
            Key("m");
            WaitLog("\"open\":false");
            Wait(() => Shape() == "321x261+20+20", "the region back");
        }

        [Fact] // job 23
        public void AltClickReadsTheTextNearTheClick()
        {
            PickGuest();
            Assert.Matches("\"ov-pick\",\"ox\":\\d+,\"oy\":\\d+,\"lines\":\\[\\{\"t\":\"Guest1337\"", WaitLog("ov-pick"));
        }

        [Fact] // job 24
        public void TrackingFollowsThePickedTextUntilStopped()
        {
            PickGuest();
            var pick = Regex.Match(WaitLog("ov-pick"), "\"ox\":(\\d+).*?\"x0\":(\\d+)");
            int picked = int.Parse(pick.Groups[1].Value) + int.Parse(pick.Groups[2].Value);
            Script(Page, "document.querySelector('.line').click()");
            Key("Right");
            // The tracker runs for 1.6 s: the box must reach the text's new place, 20 px on.
            WaitScript(Page, "(function(){var m=document.getElementById('log').textContent.match(/ov-trackpos\",\"x0\":(\\d+)/);return m&&+m[1]>" + (picked + 10) + "?'moved':''})()", "moved");
            Script(Page, "document.getElementById('stoptrack').click()");
            Wait(() => Shape() == "321x261+20+20", "the overlay back in captures");
        }

        [Fact] // job 25
        public void RingFollowsAltOverTheGameOnly()
        {
            string log = Path.Combine(App.DataDir, "overlay-ring.log");
            Xdo("mousemove " + (gameX + 600) + " " + (gameY + 500) + " keydown alt");
            Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("Ring sichtbar"), "the ring");
            var ring = Form<CursorMark>();
            Wait(() => ring.Visible && ring.Bounds.Contains(gameX + 600, gameY + 500), "the ring at the cursor");
            Xdo("mousemove " + (gameX + 30) + " " + (gameY + 30));
            Wait(() => File.ReadAllText(log).Contains("auf Overlay-Flaeche") && !ring.Visible, "no ring over the overlay");
            Xdo("mousemove " + (gameX + 600) + " " + (gameY + 500) + " keyup alt");
            Wait(() => !ring.Visible, "no ring without Alt");
        }

        [Fact] // job 26
        public void OverlayLinksOpenInTheMainWindow()
        {
            string admin = Page().Source;
            Script(Page, "document.getElementById('site').click()");
            Wait(() => main.Core.Source == App.StartUri + "page", "the site page in the main window");
            Script(Page, "location.href='/'");
            Script(Page, "document.getElementById('off').click()");
            WaitScript(Page, "document.readyState", "complete");
            Assert.Equal(admin, Page().Source);
            Assert.Equal(App.StartUri + "page", main.Core.Source);
        }
    }
}
