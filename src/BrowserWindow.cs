/*
 * Hosts the Exec site in a WebView2 control inside a WinForms window; the same form serves as the
 * main window and as pop-ups opened by the page. The main window restores its saved placement,
 * shows a status bar and follows updater changes. When it is first shown it initialises WebView2,
 * loads the start URI and starts the overlay and the updater. Each window keeps navigation to site
 * URLs inside the web view and sends other http(s) links to the default browser, with a waiting
 * page when LoginRelay takes over a sign-in. Page messages trigger update commands, and the update
 * state is posted back as JSON. Each window tints its caption from the page's theme-color and
 * follows page fullscreen; the main window also saves its placement on closing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ExecDesktop
{
    class BrowserWindow : Form
    {
        readonly WebView2 web;
        /// <summary>
        /// Fixed at construction; pop-ups created in OnNewWindowRequested pass false, so they get
        /// no status bar, placement file, updater subscription or web-message handler.
        /// </summary>
        readonly bool isMain;

        public BrowserWindow(bool isMain)
        {
            this.isMain = isMain;
            Text = "Exec";
            if (App.AppIcon != null) Icon = App.AppIcon;
            BackColor = App.Background;
            MinimumSize = new Size(420, 320);

            // DefaultBackgroundColor matches the form, so the area behind the page shows the same
            // color as the window before anything is painted.
            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = App.Background };
            Controls.Add(web);
            if (isMain)
            {
                // Added after the web view, so it docks first and takes the bottom edge.
                status = new StatusBar();
                Controls.Add(status);
                // Updater.Changed is a static event, so the handler keeps this form reachable
                // until Dispose removes it again.
                Updater.Changed += PostUpdateState;
                placementFile = Path.Combine(App.DataDir, "window.txt");
                // Runs in the constructor, before the handle exists, so the StartPosition and
                // Bounds it sets take effect when the form is first shown.
                RestorePlacement();
            }
        }

        /// <summary>
        /// Null until InitAsync has finished EnsureCoreWebView2Async; OnNewWindowRequested reads it
        /// only after awaiting the pop-up's InitAsync.
        /// </summary>
        public CoreWebView2 Core { get { return web.CoreWebView2; } }

        protected override void Dispose(bool disposing)
        {
            // Only the main window subscribed in the constructor, so only it unsubscribes.
            if (disposing && isMain) Updater.Changed -= PostUpdateState;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Pop-ups return early because the opener's OnNewWindowRequested initialises them;
        /// exceptions are caught here because an async void method has no caller to receive them.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!isMain) return;
            try
            {
                // InitAsync must finish before Navigate, because CoreWebView2 is null until then;
                // the overlay and the updater start only after the browser exists.
                await InitAsync();
                web.CoreWebView2.Navigate(App.StartUri.AbsoluteUri);
                OverlayWindow.Start(this);
                Updater.Start();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Reached when the WebView2 runtime is missing; the user may open the download
                // page, and the window closes either way.
                var r = MessageBox.Show(this,
                    App.T("Exec benötigt die Microsoft Edge WebView2 Runtime. Sie ist auf Windows 11 vorinstalliert und lässt sich kostenlos bei Microsoft herunterladen.\n\nDownloadseite jetzt öffnen?",
                          "Exec needs the Microsoft Edge WebView2 Runtime. It comes with Windows 11 and is a free download from Microsoft.\n\nOpen the download page now?"),
                    "Exec", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes)
                    App.OpenExternal(new Uri("https://developer.microsoft.com/microsoft-edge/webview2/"));
                Close();
            }
            catch (Exception ex)
            {
                // Any other start-up failure shows its message and closes the window.
                MessageBox.Show(this, App.T("Exec konnte nicht gestartet werden:\n\n", "Exec could not be started:\n\n") + ex.Message, "Exec",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        public async Task InitAsync()
        {
            var env = await App.WebEnvironment();
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            var settings = core.Settings;
            // The site sees " ExecDesktop/" plus App.Version appended to the normal WebView2 user
            // agent.
            settings.UserAgent = settings.UserAgent + " ExecDesktop/" + App.Version;
            settings.AreDevToolsEnabled = App.DevTools;
            // Disables WebView2's own link-hover status bubble.
            settings.IsStatusBarEnabled = false;

            core.DocumentTitleChanged += (o, a) =>
            {
                string t = core.DocumentTitle;
                // An empty title or one such as "about:blank" gives the plain caption "Exec".
                Text = string.IsNullOrWhiteSpace(t) || t.StartsWith("about:") ? "Exec" : t;
            };
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.DOMContentLoaded += OnDomContentLoaded;
            if (isMain) core.WebMessageReceived += OnWebMessageReceived;
            core.ContainsFullScreenElementChanged += (o, a) => SetFullscreen(core.ContainsFullScreenElement);
            // window.close() from a page closes pop-ups only; the main window ignores it.
            core.WindowCloseRequested += (o, a) => { if (!isMain) Close(); };
            core.ProcessFailed += (o, a) =>
            {
                // Only a crashed render process triggers a reload; other failure kinds are left
                // alone.
                if (a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                    core.Reload();
            };
        }

        // Navigation stays inside the window only for the site's own origins.
        // Auth providers and everything else open in the default browser.
        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri target;
            // Unparseable targets and non-http(s) schemes are not cancelled, so WebView2 handles
            // them itself.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target)) return;
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) return;   // e.g. new-exec:, flutter-web-auth-2:
            if (App.IsSite(target)) { LoginRelay.Cancel(this); return; }      // left the login page normally: abort waiting

            // Every other http(s) target is cancelled here and opened outside the window.
            e.Cancel = true;
            string url = e.Uri;
            // Read before the cancellation takes effect; OpenOutside uses it as the Cancel target
            // of the waiting page and to tell whether a pop-up never showed anything. The actual
            // work is deferred with BeginInvoke.
            string shown = web.CoreWebView2.Source;                           // current URL before cancellation
            // After cancellation, navigate only once the event has been processed.
            BeginInvoke((Action)(() => OpenOutside(url, target, shown)));
        }

        // Opens the link in the browser – except for the Exec account login:
        // there the browser leg is intercepted, so the waiting screen and the
        // continuation inside the window apply.
        void OpenOutside(string url, Uri target, string shown)
        {
            // While a sign-in is already waiting, further outside links open directly and the
            // waiting page stays.
            if (LoginRelay.IsWaiting(this))
            {
                // A second external request – no new interception, just open it.
                App.OpenExternal(target);
                return;
            }
            // A non-null result means LoginRelay has taken over this URL and gives the address to
            // open in the browser instead.
            Uri browser = LoginRelay.Start(this, url);
            if (browser != null)
            {
                App.OpenExternal(browser);
                ShowLoginWaiting(browser, target, shown);
                return;
            }
            App.OpenExternal(target);
            // A link in a popup should not leave a pop-up window abandoned.
            if (!isMain && (string.IsNullOrEmpty(shown) || shown == "about:blank")) Close();
        }

        // Can we reach the site at all? If not, show our own info page; as soon as
        // we are back online we try again automatically.
        void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Failed navigations with a status not listed below keep WebView2's own error page.
            if (e.IsSuccess) return;
            switch (e.WebErrorStatus)
            {
                case CoreWebView2WebErrorStatus.ServerUnreachable:
                case CoreWebView2WebErrorStatus.Timeout:
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                case CoreWebView2WebErrorStatus.ConnectionReset:
                case CoreWebView2WebErrorStatus.Disconnected:
                case CoreWebView2WebErrorStatus.CannotConnect:
                case CoreWebView2WebErrorStatus.HostNameNotResolved:
                    // Source is the address that failed; SiteOr falls back to the start URI if it
                    // is not a site URL.
                    ShowOffline(web.CoreWebView2.Source);
                    break;
            }
        }

        void ShowOffline(string failedUrl)
        {
            // The script string adds an online listener; SiteOr(failedUrl) is passed as the target
            // of the Try again button.
            web.CoreWebView2.NavigateToString(App.InfoPage(
                App.T("Keine Verbindung", "No connection"),
                App.T("Exec erreicht den Server gerade nicht. Prüfe deine Internetverbindung – die Seite lädt automatisch neu, sobald du wieder online bist.",
                      "Exec can't reach the server right now. Check your internet connection – the page reloads automatically once you're back online."),
                "addEventListener('online',function(){location.href=t[0]});",
                App.T("Erneut versuchen", "Try again"), SiteOr(failedUrl)));
        }

        void ShowLoginWaiting(Uri browserUri, Uri provider, string returnUrl)
        {
            string host = "." + provider.Host;
            string name = host.EndsWith(".roblox.com") ? "Roblox"
                        : host.EndsWith(".discord.com") || host.EndsWith(".discordapp.com") ? "Discord"
                        : provider.Host;
            // No script; Open again reopens the browser address, and Cancel returns to the page
            // shown before, or to the start URI if that was not a site URL.
            web.CoreWebView2.NavigateToString(App.InfoPage(
                App.T("Anmeldung im Browser", "Sign in with your browser"),
                string.Format(App.T("Die Anmeldung mit {0} ist in deinem Browser geöffnet. Sobald du dort fertig bist, geht es hier automatisch weiter.",
                                    "Signing in with {0} continues in your browser. Once you're done there, Exec picks it up automatically."), name),
                "",
                App.T("Erneut öffnen", "Open again"), browserUri.AbsoluteUri,
                App.T("Abbrechen", "Cancel"), SiteOr(returnUrl)));
        }

        // Verification from the browser returned – load the callback.
        public void FinishLogin(string callbackUrl)
        {
            // May be called after the window closed or before its browser exists; it then does
            // nothing.
            if (IsDisposed || web.CoreWebView2 == null) return;
            web.CoreWebView2.Navigate(callbackUrl);
            // Restored before Activate so a minimised window comes back into view with the result.
            if (WindowState == FormWindowState.Minimized) Native.ShowWindow(Handle, 9);   // SW_RESTORE
            Activate();
        }

        /// <summary>
        /// Same steps as FinishLogin, for any URL handed in from outside this window.
        /// </summary>
        public void ShowSite(string url)
        {
            if (IsDisposed || web.CoreWebView2 == null) return;
            web.CoreWebView2.Navigate(url);
            if (WindowState == FormWindowState.Minimized) Native.ShowWindow(Handle, 9);   // SW_RESTORE
            Activate();
        }

        /// <summary>
        /// Null, relative or non-site URLs all give App.StartUri, so the buttons built from it
        /// never point outside the site.
        /// </summary>
        static string SiteOr(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) && App.IsSite(u)
                ? u.AbsoluteUri : App.StartUri.AbsoluteUri;
        }

        async void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri uri;
            // The result is ignored: if parsing fails uri stays null and the request falls through
            // to a pop-up.
            Uri.TryCreate(e.Uri, UriKind.Absolute, out uri);

            // External links open in the browser, not in a popup window.
            if (uri != null && uri.Scheme != "about" && !App.IsSite(uri))
            {
                e.Handled = true;
                App.OpenExternal(uri);
                return;
            }
            // The deferral keeps WebView2 waiting while the popup's browser is created
            // asynchronously. It is completed in finally so the request never stays pending; on
            // failure the popup is closed again and Handled is set without NewWindow.
            var deferral = e.GetDeferral();
            BrowserWindow popup = null;
            try
            {
                popup = new BrowserWindow(false);
                // Placement is applied before Show, so the manual position is used when the window
                // first appears.
                popup.PlaceAsPopup(e.WindowFeatures, this);
                popup.Show();
                await popup.InitAsync();
                // Handing over the pop-up's CoreWebView2 makes WebView2 load the requested page
                // there instead of opening its own window.
                e.NewWindow = popup.Core;
                e.Handled = true;
            }
            catch (Exception)
            {
                if (popup != null) popup.Close();
                // Handled without NewWindow consumes the request, so no window is opened at all.
                e.Handled = true;
            }
            finally
            {
                deferral.Complete();
            }
        }

        // ---- Desktop ↔ web communication -------------------------------
        // Only the main window, only real site requests. Update requests are
        // handled here, everything else goes to the presence handler.
        void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri src;
            // Messages from pages outside the site are dropped.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out src) || !App.IsSite(src)) return;
            // The raw JSON is matched with Contains, so any message whose text contains a quoted
            // token, e.g. {"type":"app-update-get"}, triggers that command.
            string msg = e.WebMessageAsJson ?? "";
            if (msg.Contains("\"app-update-get\"")) { PostUpdateState(); return; }
            if (msg.Contains("\"app-update-action\""))
            {
                // One button action: install when an update is ready, otherwise start a new check.
                if (Updater.State == Updater.Phase.Ready) Updater.InstallNow();
                else Updater.CheckNow();
                return;
            }
            if (msg.Contains("\"app-update-check\"")) { Updater.CheckNow(); return; }
            // Every message that is not an update command goes to the presence handler.
            App.Presence.Handle(msg);
        }

        // JSON strings for messages to the web page (no JSON library needed).
        static string Js(string v)
        {
            // Example: a"b\ becomes "a\"b\\", line breaks become spaces, and null becomes "".
            return "\"" + (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        // Desktop update check status to the website.
        void PostUpdateState()
        {
            // Called from updater events too, which can arrive after the window closed or before
            // its browser exists.
            if (IsDisposed || web.CoreWebView2 == null) return;
            string phase;
            switch (Updater.State)
            {
                case Updater.Phase.Checking:    phase = "checking"; break;
                case Updater.Phase.Downloading: phase = "downloading"; break;
                case Updater.Phase.Ready:       phase = "ready"; break;
                case Updater.Phase.Current:     phase = "current"; break;
                case Updater.Phase.Failed:      phase = "failed"; break;
                // Any phase not listed is reported as "off".
                default:                        phase = "off"; break;
            }
            try
            {
                // Produces e.g.
                // {"type":"app-update","phase":"downloading","version":"…","percent":42,"error":""};
                // posting errors are swallowed.
                web.CoreWebView2.PostWebMessageAsJson(
                    "{\"type\":\"app-update\",\"phase\":" + Js(phase) +
                    ",\"version\":" + Js(Updater.NewVersion) +
                    ",\"percent\":" + Updater.Percent + ",\"error\":" + Js(Updater.LastError) + "}");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs after each page's DOM is ready, so the caption follows the theme-color of whichever
        /// page is loaded.
        /// </summary>
        async void OnDomContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            Color c = App.Background;
            try
            {
                // "#RRGGBB", possibly additionally JSON-quoted.
                string raw = await web.CoreWebView2.ExecuteScriptAsync(
                    "(function(){var m=document.querySelector('meta[name=\"theme-color\"]');return m?m.content:''})()");
                // ExecuteScriptAsync returns JSON, so a string arrives quoted: "\"#1a2b3c\"" trims
                // to #1a2b3c and yields RGB 26, 43, 60.
                string s = (raw ?? "").Trim('"').Trim();
                // Only the six-digit form is read; "#abc", rgb() values or bad hex keep
                // App.Background.
                if (s.Length == 7 && s[0] == '#')
                    c = Color.FromArgb(int.Parse(s.Substring(1, 2), NumberStyles.HexNumber),
                                       int.Parse(s.Substring(3, 2), NumberStyles.HexNumber),
                                       int.Parse(s.Substring(5, 2), NumberStyles.HexNumber));
            }
            catch (Exception) { }
            // Applied even on fallback, so a page without theme-color resets the caption to the
            // default color.
            ApplyCaptionColor(c);
        }

        void ApplyCaptionColor(Color c)
        {
            // The DWM calls need a window handle; OnHandleCreated applies the first color once it
            // exists.
            if (!IsHandleCreated) return;
            // Weighted luminance: RGB 30, 30, 30 gives 30, below 140, so dark; white gives 255, so
            // light.
            bool dark = (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) < 140;
            int darkMode = dark ? 1 : 0;
            Native.DwmSetWindowAttribute(Handle, 20, ref darkMode, sizeof(int));                       // immersive dark mode
            // Example: RGB 0x1a, 0x2b, 0x3c packs to 0x3c2b1a.
            int cr = c.R | (c.G << 8) | (c.B << 16);                                                   // COLORREF = 0x00BBGGRR
            Native.DwmSetWindowAttribute(Handle, 35, ref cr, sizeof(int));                             // caption color
            // White caption text on a dark color, black on a light one.
            int tr = dark ? 0xFFFFFF : 0x000000;
            Native.DwmSetWindowAttribute(Handle, 36, ref tr, sizeof(int));                             // caption text color
            if (status != null) status.SetColors(c);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyCaptionColor(App.Background);                                                          // until the site color arrives
        }

        // ---- Fullscreen: when the page goes fullscreen (e.g. a video player),
        // the window goes fullscreen too.
        readonly StatusBar status;

        /// <summary>
        /// Also read by OnFormClosing to save the state from before fullscreen.
        /// </summary>
        bool fullscreen;
        FormWindowState fsPrevState;
        FormBorderStyle fsPrevBorder;

        void SetFullscreen(bool on)
        {
            // Repeated events with the same value are ignored, so the saved state is not
            // overwritten by the fullscreen state.
            if (on == fullscreen) return;
            fullscreen = on;
            if (status != null) status.Visible = !on;
            if (on)
            {
                fsPrevState = WindowState;
                fsPrevBorder = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;   // applies borderless
                WindowState = FormWindowState.Maximized;                                              // fills the monitor
            }
            else
            {
                // Restores the border and window state saved on entry.
                FormBorderStyle = fsPrevBorder;
                WindowState = fsPrevState;
            }
        }

        // Pop-up always on the window: size from window.open() features, otherwise
        // 80% of the opener window – centered on it.
        void PlaceAsPopup(CoreWebView2WindowFeatures f, Form opener)
        {
            // window.open() sizes are in CSS pixels and are scaled by the opener's DPI factor:
            // 500×400 at 1.5 becomes 750×600.
            double dpr = Native.DpiScale(opener.Handle);
            Size size;
            if (f != null && f.HasSize && f.Width > 0 && f.Height > 0)
                size = new Size((int)(f.Width * dpr), (int)(f.Height * dpr));
            else
                size = new Size((int)(opener.ClientSize.Width * 0.8), (int)(opener.ClientSize.Height * 0.8));
            ClientSize = size;
            StartPosition = FormStartPosition.Manual;
            Rectangle r = opener.Bounds;
            // Centred over the opener's outer bounds: an opener 1000 wide at left 100 and a pop-up
            // 800 wide give left 200.
            Location = new Point(r.Left + (r.Width - Width) / 2, r.Top + (r.Height - Height) / 2);
        }

        // ---- Saved window placement: "left top width height maximized" ---
        string placementFile;

        void RestorePlacement()
        {
            try
            {
                // A missing file, fewer than four fields or a non-number throws and falls back to
                // the default size below.
                string[] p = File.ReadAllText(placementFile).Trim().Split(' ');
                var r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                bool onScreen = false;
                foreach (Screen sc in Screen.AllScreens)
                {
                    Rectangle overlap = Rectangle.Intersect(sc.WorkingArea, r);
                    // A saved rectangle counts as visible if at least 200×120 of it lies in some
                    // screen's working area.
                    if (overlap.Width >= 200 && overlap.Height >= 120) onScreen = true;   // enough visible
                }
                if (onScreen && r.Width >= MinimumSize.Width && r.Height >= MinimumSize.Height)
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                    // The fifth field is optional; only "1" restores the maximised state.
                    if (p.Length > 4 && p[4] == "1") WindowState = FormWindowState.Maximized;
                    return;
                }
            }
            catch (Exception) { }
            // Example: a 1920×1040 working area gives min(1600, 1574) × min(1000, 894) = 1574×894.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(1600, (int)(wa.Width * 0.82)), Math.Min(1000, (int)(wa.Height * 0.86)));
            StartPosition = FormStartPosition.CenterScreen;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Setting MinimumSize in the constructor can fire a resize before web is assigned.
            if (web == null) return;
            bool min = WindowState == FormWindowState.Minimized;
            // Acts only when the minimised state changes, not on every resize.
            if (web.Visible == min)
            {
                web.Visible = !min;                  // hide while minimised – no static picture on the taskbar/alt-tab
                var core = web.CoreWebView2;
                if (core != null)
                {
                    // TargetLevel Low lets the browser reduce its memory use while minimised.
                    try { core.MemoryUsageTargetLevel = min ? CoreWebView2MemoryUsageTargetLevel.Low
                                                            : CoreWebView2MemoryUsageTargetLevel.Normal; }
                    catch (Exception) { }
                }
                // Focus is returned only after web is visible again, since the page otherwise
                // ignores keys.
                if (!min) web.Focus();               // after setting Visible again – otherwise WebView2 has no focus and the page ignores keys
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!isMain) return;
            try
            {
                // In fullscreen the window is borderless and maximised, so the state from before
                // fullscreen is saved instead.
                bool maximized = fullscreen ? fsPrevState == FormWindowState.Maximized : WindowState == FormWindowState.Maximized;
                // RestoreBounds gives the normal rectangle when maximised, so reopening and
                // un-maximising returns to it.
                Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // Written in the space-separated format that RestorePlacement reads back.
                File.WriteAllText(placementFile, string.Format(CultureInfo.InvariantCulture,
                    "{0} {1} {2} {3} {4}", r.Left, r.Top, r.Width, r.Height, maximized ? 1 : 0));
            }
            catch (Exception) { }
        }

        // On DPI changes apply the window rectangle suggested by the system.
        protected override void WndProc(ref Message m)
        {
            // Only normal windows take the suggested rectangle; maximised or minimised windows are
            // left to the system.
            if (m.Msg == 0x02E0 && WindowState == FormWindowState.Normal)   // WM_DPICHANGED
            {
                // For this message LParam points to the rectangle the system suggests for the new
                // DPI.
                var s = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                Bounds = new Rectangle(s.Left, s.Top, s.Right - s.Left, s.Bottom - s.Top);
            }
            base.WndProc(ref m);
        }
    }
}
