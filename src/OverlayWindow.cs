/*
 * Keeps a borderless, topmost WebView2 window sized to the client area of a recognised game window
 * and clipped by a window region to the rectangles the hosted page reports. A 250 ms timer (Watch)
 * tracks the foreground game and decides visibility, and a location-change WinEvent hook follows
 * window moves. A background thread (MenuLoop) samples a strip at the top of the game image every
 * 50 ms to spot a dark menu or a top banner, and hands its results back to the UI thread with
 * BeginInvoke. Global low-level keyboard and mouse hooks turn Tab into a toggle and Alt+left-click
 * into an OCR pick, while a 30 ms timer drives the cursor ring shown while Alt is held. All
 * traffic with the page is JSON sent through Post and received in OnWebMessage, and OnShown must
 * finish before the hooks, timers and thread are started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace ExecDesktop {

    // Randloses Fenster genau ueber dem Spielbereich mit der Overlay-Seite. Sichtbar sind nur
    // die Flaechen, die die Seite meldet (Fensterregion). Tab schaltet die Seite im Spiel um,
    // Alt+Klick liest den Text an der Klickstelle per OCR.
    internal sealed class OverlayWindow : Form {
        /// <summary>
        /// When set, Watch wants the overlay shown even with no game in front, and with no game
        /// window it sizes the overlay to the screen of the main window.
        /// </summary>
        public static bool Always;

        /// <summary>
        /// Compared case-insensitively in IsGame against the foreground process's file name without
        /// extension.
        /// </summary>
        private static readonly string[] GameProcesses = { "RobloxPlayerBeta" };

        /// <summary>
        /// The one live overlay the static hook callbacks act on; Start sets it and OnFormClosed
        /// clears it only if it still points at the form being closed.
        /// </summary>
        private static OverlayWindow instance;
        private static IntPtr hook = IntPtr.Zero;
        /// <summary>
        /// Hook delegates live in fields so they stay reachable for as long as the native hook can
        /// call them; a collected delegate would break the callback.
        /// </summary>
        private static Native.LowLevelKeyboardProc hookProc;
        /// <summary>
        /// True from a swallowed Tab key-down until its key-up, so auto-repeat key-downs toggle
        /// only once and the matching key-up is swallowed too.
        /// </summary>
        private static bool tabHeld;
        private static IntPtr mouseHook = IntPtr.Zero;
        private static Native.LowLevelKeyboardProc mouseProc;
        /// <summary>
        /// Set when an Alt+left-button-down is swallowed, so the following button-up is swallowed
        /// as well and the game never receives half a click.
        /// </summary>
        private static bool pickUpSwallow;

        private readonly WebView2 web;
        private readonly BrowserWindow main;
        private readonly Timer watch;
        /// <summary>
        /// Kept in a field for the same reason as the hook delegates: the WinEvent hook calls it
        /// for as long as it is installed.
        /// </summary>
        private Native.WinEventProc moveProc;
        private IntPtr moveHook = IntPtr.Zero;
        /// <summary>
        /// Process the location-change hook listens to; UseGameWindow re-hooks only when the game
        /// process changes.
        /// </summary>
        private uint moveHookPid;
        /// <summary>
        /// Positive cache: process ids already known to be a game, kept for the life of the form.
        /// </summary>
        private readonly Dictionary<int, bool> gamePids = new Dictionary<int, bool>();
        /// <summary>
        /// Volatile because MenuLoop and the tracking worker read it off the UI thread.
        /// </summary>
        private volatile IntPtr gameWnd = IntPtr.Zero;
        private volatile bool enabled = true;
        /// <summary>
        /// Page pixel ratio from ov-rects, clamped to 0.5..4; every page rectangle is multiplied by
        /// it to get screen pixels.
        /// </summary>
        private double dpr = 1.0;
        /// <summary>
        /// Each entry is x, y, width, height and corner radius in page units, relative to the game
        /// client area. The list is only ever replaced whole, so a thread holding the old reference
        /// still sees a complete list.
        /// </summary>
        private List<double[]> rects = new List<double[]>();
        /// <summary>
        /// Written only by ApplyMenu on the UI thread; read by MenuLoop, MarkTick and the hooks.
        /// </summary>
        private volatile bool menuOpen;
        /// <summary>
        /// True while the region is emptied for an open menu; it trails menuOpen by the 160 ms
        /// menuFade delay.
        /// </summary>
        private bool menuCut;
        /// <summary>
        /// Luminance grid and column positions of the previous BannerHeight sample, used to measure
        /// motion between frames.
        /// </summary>
        private int[] prevSample;
        private List<int> prevCols;
        private readonly Timer markTimer;
        private CursorMark mark;
        /// <summary>
        /// Tick of the last time the ring was raised back to topmost.
        /// </summary>
        private int markTop;
        private bool markExc;
        /// <summary>
        /// markLogs is never reset, so at most 61 ring lines are written per form.
        /// </summary>
        private int markExcAt, markLogs;
        private string markWhy = "";
        private Timer menuFade;
        private Thread menuThread;
        private volatile bool menuRun;
        private volatile bool ready, shown;
        /// <summary>
        /// lastWake paces ov-wake messages; glassAt paces the periodic ApplyGlass in Watch.
        /// </summary>
        private int lastWake, glassAt;
        /// <summary>
        /// Negative cache: tick at which a process id was last found not to be a game.
        /// </summary>
        private readonly Dictionary<int, int> notGameAt = new Dictionary<int, int>();
        /// <summary>
        /// Running average brightness of the rows below a known banner, used to judge whether a
        /// menu darkened them.
        /// </summary>
        private double belowRef;
        /// <summary>
        /// Offset of the last pick capture inside the game area; StartTrack adds it to OCR
        /// coordinates, which are relative to that capture.
        /// </summary>
        private int pickOx, pickOy;
        /// <summary>
        /// Generation counter: each increment makes any running tracker stop at its next check.
        /// </summary>
        private int trackGen;

        /// <summary>
        /// The web view stays invisible until the page sends ov-enabled, and the timers are created
        /// here but only started in OnShown once the web view is ready.
        /// </summary>
        public OverlayWindow(BrowserWindow main) {
            this.main = main;
            Text = "Exec Overlay";
            if (App.AppIcon != null) Icon = App.AppIcon;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black; // unter dem ausgedehnten DWM-Rahmen durchsichtig
            // Only an initial size; Watch and FollowGame move the window over the game later.
            Bounds = Screen.PrimaryScreen.Bounds;
            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.Transparent;
            web.Visible = false; // bis die Seite das Overlay einschaltet
            Controls.Add(web);
            watch = new Timer { Interval = 250 };
            watch.Tick += (o, a) => Watch();
            markTimer = new Timer { Interval = 30 };
            markTimer.Tick += (o, a) => MarkTick();
        }

        /// <summary>
        /// Pick runs right after this in the same UI call, so the 40 ms pause sits between
        /// excluding the ring and the screen copy.
        /// </summary>
        private void ExcludeMarkForPick() {
            if (mark == null || !mark.Visible) return;
            mark.SetExcluded(true);
            markExc = true;
            markExcAt = Environment.TickCount;
            Thread.Sleep(40);
        }

        private void MarkFollow(Point pt) {
            if (mark != null && mark.Visible) mark.Place(pt);
        }

        /// <summary>
        /// A reason is written only when it differs from the previous one, which keeps the log from
        /// filling while a state holds.
        /// </summary>
        private void MarkLog(string why) {
            if (why == markWhy || markLogs > 60) return;
            markWhy = why;
            markLogs++;
            try { File.AppendAllText(Path.Combine(App.DataDir, "overlay-ring.log"),
                DateTime.Now.ToString("HH:mm:ss") + " " + why + "\r\n"); } catch (Exception) { }
        }

        /// <summary>
        /// Runs every 30 ms. While Alt is held, the ring is shown at the cursor only if every check
        /// passes; the first failing check, in the order below, becomes the logged reason and hides
        /// the ring.
        /// </summary>
        private void MarkTick() {
            bool alt = Native.Down(0x12);
            // Lifts the exclusion set by ExcludeMarkForPick once Alt is released or 1800 ms have
            // passed, whichever comes first.
            if (markExc && mark != null && (!alt || Environment.TickCount - markExcAt > 1800)) {
                mark.SetExcluded(false);
                markExc = false;
            }
            if (!alt) {
                if (mark != null && mark.Visible) mark.Hide();
                // Clearing the reason lets the next Alt press log the same reason again.
                markWhy = "";
                return;
            }
            string why = null;
            Point c = Cursor.Position;
            Rectangle game = Rectangle.Empty;
            if (!ready) why = "ready=0";
            else if (!enabled) why = "enabled=0";
            else if (!shown) why = "shown=0";
            else if (menuOpen) why = "menuOpen";
            else if (!IsGame(Native.GetForegroundWindow())) why = "kein Spiel vorne";
            else if (!Native.IsWindow(gameWnd) || !GameArea(gameWnd, out game)) why = "kein Spielbereich";
            else if (!game.Contains(c)) why = "Zeiger ausserhalb " + c + " in " + game;
            else if (OnOverlay(c)) why = "auf Overlay-Flaeche";
            if (why != null) {
                MarkLog(why);
                if (mark != null && mark.Visible) mark.Hide();
                return;
            }
            // Der Kreis zeigt, wo ein Alt+Klick greift.
            try {
                if (mark == null) mark = new CursorMark();
                // Klickt man auf den Kreis, bekommt ihn das Spiel.
                mark.GiveBackTo = gameWnd;
                // The first appearance uses MoveTo, later ticks Place, so the ring jumps to the
                // cursor when it first appears.
                if (!mark.Visible) { mark.Show(); mark.MoveTo(c); } else mark.Place(c);
                // Spiele schieben ihr Fenster gern vor den Ring: alle 200 ms wieder nach oben legen.
                if (Environment.TickCount - markTop >= 200) {
                    markTop = Environment.TickCount;
                    // Flags 0x10, 0x2 and 0x1 keep position and size and do not activate the ring,
                    // so the game keeps focus.
                    Native.SetWindowPos(mark.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001);
                }
                uint fpid;
                Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out fpid);
                MarkLog("Ring sichtbar, vorne: " + (ProcessNameOf(fpid) ?? "?"));
            } catch (Exception e) { MarkLog("Fehler: " + e.Message); }
        }

        /// <summary>
        /// Start is the entry point. If construction or Show throws, instance stays null and both
        /// hooks ignore every event.
        /// </summary>
        public static void Start(BrowserWindow main) {
            // Veraltete Pick-Abbilder aus dem Datenordner raeumen
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    string picks = Path.Combine(App.DataDir, "picks");
                    if (Directory.Exists(picks)) Directory.Delete(picks, true);
                } catch (Exception) { }
            });
            try { instance = new OverlayWindow(main); instance.Show(); }
            catch (Exception) { instance = null; }
        }

        /// <summary>
        /// Together with WS_EX_NOACTIVATE, this lets the window appear without taking focus from
        /// the game.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_NOACTIVATE: kein Alt-Tab-Platz, holt beim Anzeigen
                // nicht von selbst den Fokus; Tastatur nur bewusst mit SetFocus (TakeKeyboard).
                cp.ExStyle |= 0x80 | 0x08 | 0x08000000;
                return cp;
            }
        }

        /// <summary>
        /// SetRegion runs while shown is still false, so the window starts with an empty region and
        /// shows nothing until SetShown.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            SetRegion();
            int corner = 1;
            Native.DwmSetWindowAttribute(Handle, 33, ref corner, 4); // keine abgerundeten Fensterecken
            ApplyGlass();
        }

        // Keine DWM-Rahmenfarbe, Rahmen ueber die ganze Flaeche ausgedehnt
        // (die Fensterregion schneidet die sichtbaren Teile zu).
        private void ApplyGlass() {
            if (!IsHandleCreated) return;
            try {
                int borderColor = -2;
                Native.DwmSetWindowAttribute(Handle, 34, ref borderColor, 4);
                // Margins of -1 mean the whole window, so no strip of opaque client area is left
                // outside the extended frame.
                var m = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                Native.DwmExtendFrameIntoClientArea(Handle, ref m);
            } catch (Exception) { }
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            ApplyGlass(); // DWM legt den Rahmen bei jeder Groessenaenderung neu aus
        }

        // Alt-Zeichen (WM_SYSCHAR/WM_SYSDEADCHAR) schlucken: kein Systemton, kein Fenstermenue.
        protected override void WndProc(ref Message m) {
            // Returning zero without calling the base handler drops these messages completely.
            if (m.Msg == 0x0106 || m.Msg == 0x0107) { m.Result = IntPtr.Zero; return; }
            base.WndProc(ref m);
            if (m.Msg == 0x031E || m.Msg == 0x0047 || m.Msg == 0x0085) ApplyGlass(); // WM_DWMCOMPOSITIONCHANGED/WM_WINDOWPOSCHANGED/WM_NCPAINT
        }

        /// <summary>
        /// async void on the UI thread: each await resumes there, so the hooks are installed on the
        /// UI thread, whose message loop must keep pumping for low-level hooks to be called. Any
        /// failure closes the form, and OnFormClosed removes whatever had already been installed.
        /// </summary>
        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            try {
                CoreWebView2Environment env = await App.WebEnvironment();
                await web.EnsureCoreWebView2Async(env);
                CoreWebView2 core = web.CoreWebView2;
                CoreWebView2Settings s = core.Settings;
                s.UserAgent = s.UserAgent + " ExecDesktop/" + App.Version + " ExecOverlay";
                s.AreDevToolsEnabled = App.DevTools;
                s.AreDefaultContextMenusEnabled = App.DevTools;
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;
                core.WebMessageReceived += OnWebMessage;
                core.ProcessFailed += delegate(object o, CoreWebView2ProcessFailedEventArgs a) {
                    // Only an exited render process is recovered by reloading; other failure kinds
                    // are left alone.
                    if (a.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) core.Reload();
                };
                // This is the only address OnNavigationStarting lets through in this web view.
                core.Navigate(new Uri(App.StartUri, "admin?overlay=1").AbsoluteUri);
                // ready gates SetShown, MarkTick, MenuLoop and both hooks, so it is set before any
                // of them start.
                ready = true;
                hookProc = HookProc;
                // Thread id 0 with the current module makes the hook global; the same pattern is
                // used for the mouse hook below.
                hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, hookProc, Native.GetModuleHandle(null), 0);
                mouseProc = MouseHookProc;
                mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, Native.GetModuleHandle(null), 0);
                watch.Start();
                markTimer.Start();
                menuRun = true;
                menuThread = new Thread(MenuLoop);
                menuThread.IsBackground = true;
                menuThread.Name = "Exec Overlay Menue";
                menuThread.Start();
            } catch (Exception) { Close(); }
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            watch.Stop();
            markTimer.Stop();
            if (mark != null) { mark.Close(); mark = null; }
            menuRun = false; // der Menue-Faden beendet sich beim naechsten Takt
            if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
            if (mouseHook != IntPtr.Zero) Native.UnhookWindowsHookEx(mouseHook);
            mouseHook = IntPtr.Zero;
            if (moveHook != IntPtr.Zero) Native.UnhookWinEvent(moveHook);
            moveHook = IntPtr.Zero;
            // Only clears the static if no newer overlay has taken its place.
            if (instance == this) instance = null;
            base.OnFormClosed(e);
        }

        // Vollstaendiger Prozesspfad, Kurzform als Reserve (hat der Prozess hoehere
        // Rechte, verweigert OpenProcess den Zugriff, der Namens-Abruf nicht)
        private static string ProcessNameOf(uint pid) {
            IntPtr h = Native.OpenProcess(0x1000u, false, pid);
            if (h != IntPtr.Zero) {
                try {
                    var sb = new StringBuilder(1024);
                    int size = sb.Capacity;
                    // size goes in as the buffer capacity and comes back as the number of
                    // characters written; only the file name without extension is returned.
                    if (Native.QueryFullProcessImageName(h, 0, sb, ref size) && size > 0)
                        return Path.GetFileNameWithoutExtension(sb.ToString(0, size));
                } finally { Native.CloseHandle(h); }
            }
            // Returns null when the process has exited or cannot be read, and IsGame then treats
            // the window as not a game.
            try { return Process.GetProcessById((int)pid).ProcessName; } catch (Exception) { return null; }
        }

        /// <summary>
        /// Never counts a null window or the overlay itself. A positive answer is cached per
        /// process id; a negative one is remembered for 10 s so the name lookup is not repeated on
        /// every 250 ms tick.
        /// </summary>
        private bool IsGame(IntPtr hwnd) {
            if (hwnd == IntPtr.Zero || hwnd == Handle) return false;
            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            if (gamePids.TryGetValue((int)pid, out bool cached)) return cached;
            int at;
            if (notGameAt.TryGetValue((int)pid, out at) && Environment.TickCount - at < 10000) return false;
            string name = ProcessNameOf(pid);
            if (name == null) return false;
            foreach (string g in GameProcesses) if (string.Equals(name, g.Trim(), StringComparison.OrdinalIgnoreCase)) cached = true;
            if (cached) gamePids[(int)pid] = true;
            else {
                // The negative table is cleared wholesale past 256 entries rather than pruned.
                if (notGameAt.Count > 256) notGameAt.Clear();
                notGameAt[(int)pid] = Environment.TickCount;
            }
            return cached;
        }

        /// <summary>
        /// Runs every 250 ms on the UI thread: picks up a new game window, keeps the overlay on it,
        /// and decides whether it should be shown.
        /// </summary>
        private void Watch() {
            // Reapplies the DWM settings at most once per second.
            if (Environment.TickCount - glassAt >= 1000) { glassAt = Environment.TickCount; ApplyGlass(); }
            IntPtr fg = Native.GetForegroundWindow();
            bool game = IsGame(fg);
            // A game that moves to the front replaces the tracked window; the earlier one is
            // dropped.
            if (game && fg != gameWnd) UseGameWindow(fg);
            if (Native.IsWindow(gameWnd)) FollowGame();
            else if (Always) { // „immer“ ohne Spiel: das Overlay liegt ueber dem Bildschirm des Hauptfensters
                Rectangle sb = Screen.FromHandle(main.Handle).Bounds;
                if (Bounds != sb) Bounds = sb;
            }
            // When the overlay itself is in front, it still counts only if it is already shown
            // over a live game window, so clicking into the page does not hide it.
            bool want = enabled && (Always || game || (fg == Handle && shown && Native.IsWindow(gameWnd)));
            if (!want && menuOpen) ApplyMenu(false); // Ausblenden bei offenem Menue klappt die Aussparung wieder zu
            SetShown(want);
            // Ist das Overlay aus, bekommt die Seite bei Spiel im Vordergrund alle 4 s ein Lebenszeichen.
            if (!enabled && ready && game && Environment.TickCount - lastWake >= 4000) {
                lastWake = Environment.TickCount;
                Post("{\"type\":\"ov-wake\"}");
            }
        }

        // Hintergrundfaden (alle 50 ms bei Spiel im Vordergrund): erkennt das Tab-Menue und den
        // Banner am oberen Rand des Spielbilds und meldet beides an die Seite.
        private void MenuLoop() {
            // strip is the loop's own capture bitmap, passed by ref so BannerHeight can replace it
            // when the game size changes; it is disposed when menuRun goes false.
            Bitmap strip = null;
            // menuGoneTicks counts ticks without a menu while one is open, sentBanner is the banner
            // height last sent (0 = none), and bannerGoneTicks counts ticks without a banner while
            // one is reported.
            int menuGoneTicks = 0, sentBanner = 0, confirm = 0, bannerGoneTicks = 0, lastBanner = 0;
            // sharpHistory and chromaHistory keep up to 20 recent sharpness and colourfulness values
            // from calm frames; motionHistory keeps the last three motion values.
            var sharpHistory = new List<double>();
            var motionHistory = new List<double>();
            var chromaHistory = new List<double>();
            int bannerIgnoreUntil = 0;
            try {
            while (menuRun) {
                Thread.Sleep(50);
                // gameWnd is read once per tick because the UI thread can change it at any time.
                IntPtr gw = gameWnd;
                if (!ready || !enabled || gw == IntPtr.Zero || !Native.IsWindow(gw)) continue;
                IntPtr fg = Native.GetForegroundWindow();
                if (fg != gw) continue;
                int votes, usable;
                double sharp, motion, chroma;
                bool menuLike;
                int banner = BannerHeight(gw, ref strip, sentBanner, out votes, out usable, out sharp, out menuLike, out motion, out chroma);
                motionHistory.Add(motion);
                if (motionHistory.Count > 3) motionHistory.RemoveAt(0);
                // tail is the largest motion of the last three frames, so one calm frame after
                // movement is not taken as a still scene; 999 means no comparison was possible.
                double tail = 0;
                foreach (double r in motionHistory) tail = Math.Max(tail, r);
                // -1 means the capture failed or fewer than 10 columns were usable; no state
                // changes on such a tick.
                if (banner < 0) continue;
                if (motion > 9 && motion < 999) { sharpHistory.Clear(); chromaHistory.Clear(); } // Bewegung im Bild: Ruhevergleich neu beginnen
                // The ignore window lasts 1.2 s from the moment it was triggered.
                bool ignoring = bannerIgnoreUntil != 0 && Environment.TickCount - bannerIgnoreUntil < 1200;
                if (bannerIgnoreUntil != 0 && !ignoring) {
                    bannerIgnoreUntil = 0;
                    // When the window ends without a real menu seen, the calm-scene reference
                    // starts over.
                    if (!menuLike) { sharpHistory.Clear(); chromaHistory.Clear(); }
                }
                // Ruhiges Bild, das ploetzlich viel weniger Kanten zeigt als bisher: 1,2 s wie ein Menue behandeln
                if (!menuOpen && !menuLike && bannerIgnoreUntil == 0) {
                    if (sharpHistory.Count >= 6) {
                        var sortedSharp = new List<double>(sharpHistory); sortedSharp.Sort();
                        double sceneSharp = sortedSharp[sortedSharp.Count / 2];
                        var sortedChroma = new List<double>(chromaHistory); sortedChroma.Sort();
                        double sceneChroma = sortedChroma.Count > 0 ? sortedChroma[sortedChroma.Count / 2] : 0;
                        // Example: with a median sharpness of 10, a frame below 3 triggers, but
                        // only if the last three frames were calm and its colourfulness is at most
                        // 1.15 times the median of the calm frames.
                        if (sceneSharp > 2 && sharp < sceneSharp * 0.3 && motionHistory.Count >= 3 && tail <= 9 && chroma <= sceneChroma * 1.15) {
                            bannerIgnoreUntil = Environment.TickCount;
                            ignoring = true;
                        }
                    }
                    // Frames inside the ignore window are not added, so the dark frame cannot pull
                    // the median down.
                    if (!ignoring) {
                        sharpHistory.Add(sharp);
                        if (sharpHistory.Count > 20) sharpHistory.RemoveAt(0);
                        chromaHistory.Add(chroma);
                        if (chromaHistory.Count > 20) chromaHistory.RemoveAt(0);
                    }
                }
                // Opening is reported at once; closing needs four ticks in a row without a menu,
                // about 200 ms.
                if (menuLike || ignoring) { menuGoneTicks = 0; if (!menuOpen) SetMenuOpen(true); }
                else if (menuOpen) {
                    // Schliessen erst nach vier Takten ohne Menue
                    if (++menuGoneTicks >= 4) {
                        menuGoneTicks = 0;
                        sharpHistory.Clear(); chromaHistory.Clear();
                        SetMenuOpen(false);
                    }
                }
                // No banner is reported while a menu is open or suspected.
                if (menuOpen || menuLike || ignoring) banner = 0;
                if (banner > 0) {
                    bannerGoneTicks = 0;
                    confirm = Math.Abs(banner - lastBanner) <= 3 ? Math.Min(confirm + 1, 2) : 1;
                    lastBanner = banner;
                    // Only changes of more than 3 px are sent, e.g. with 60 reported a reading of
                    // 62 sends nothing, so the edge does not flicker.
                    if (Math.Abs(banner - sentBanner) > 3) {
                        sentBanner = banner;
                        SendBanner(banner, votes, usable);
                    }
                } else {
                    confirm = 0;
                    if (sentBanner != 0) {
                        // A banner is cleared only after 6 ticks in a row without it, about 300
                        // ms, except when a menu causes the loss, which clears it at once.
                        if (!menuLike && !ignoring && ++bannerGoneTicks < 6) continue;
                        sentBanner = 0; bannerGoneTicks = 0;
                        SendBanner(0, votes, usable); // 0 = kein Banner mehr
                    }
                }
            }
            } finally { if (strip != null) strip.Dispose(); }
        }

        /// <summary>
        /// Called from MenuLoop: Post must run on the UI thread, so it is queued with BeginInvoke,
        /// and the exception it throws once the handle is gone is swallowed.
        /// </summary>
        private void SendBanner(int h, int votes, int usable) {
            try { BeginInvoke(new Action(delegate { Post("{\"type\":\"ov-banner\",\"h\":" + h + "}"); })); }
            catch (Exception) { }
            // Entscheidungslog: ab 64 KB neu begonnen.
            try {
                string log = Path.Combine(App.DataDir, "overlay-banner.log");
                // The log is deleted once it passes 64 KB and starts again with this line.
                if (File.Exists(log) && new FileInfo(log).Length > 65536) File.Delete(log);
                File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.f", CultureInfo.InvariantCulture) +
                    " h=" + h + " votes=" + votes + "/" + usable + Environment.NewLine);
            } catch (Exception) { }
        }

        // Sucht im oberen Streifen des Spielbilds die Unterkante eines hellen Banners und erkennt
        // daneben ein gleichmaessig dunkles, farbloses Tab-Menue. -1 = keine Messung moeglich.
        private int BannerHeight(IntPtr gw, ref Bitmap bmp, int cur, out int votes, out int usable, out double sharp, out bool menuLike, out double motion, out double chroma) {
            // motion stays 999 unless the previous sample can be compared; a game area below 400
            // by 300 gives 0 without any capture.
            votes = 0; usable = 0; sharp = 0; menuLike = false; motion = 999; chroma = 0;
            Rectangle game;
            if (!GameArea(gw, out game) || game.Width < 400 || game.Height < 300) return 0;
            // Example for a 1920x1080 game area: top 43, bh 75, bandH 89, left 115 and wide 1497,
            // so the band spans rows 0..88 of the middle part of the width.
            int top = Math.Max(16, game.Height * 4 / 100);
            int bh = game.Height * 7 / 100, bandH = bh + 14;
            int left = game.Width * 6 / 100, wide = game.Width * 84 / 100 - left;
            try {
                if (bmp == null || bmp.Width != wide || bmp.Height != bandH) {
                    if (bmp != null) bmp.Dispose();
                    bmp = new Bitmap(wide, bandH, PixelFormat.Format32bppRgb);
                }
                // CopyFromScreen copies what is on screen, including the overlay's own visible
                // surfaces; that is why columns under page rectangles are dropped below.
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(game.Left + left, game.Top, 0, 0, new Size(wide, bandH));
            } catch (Exception) { return -1; }
            // rects and dpr are copied once because ov-rects can replace them on the UI thread
            // during the scan.
            var pageRects = rects; double pageDpr = dpr;
            var usableCols = new List<int>();
            const int colN = 48;
            for (int i = 0; i < colN; i++) {
                int x = (int)((i + 0.5) * wide / colN), bad = 0;
                foreach (double[] r in pageRects) {
                    // A page rectangle blocks a column if the column lies within 6 px of its sides
                    // and the rectangle starts above the bottom of the band.
                    double rLeft = r[0] * pageDpr - 6, rRight = (r[0] + r[2]) * pageDpr + 6;
                    double rTop = r[1] * pageDpr;
                    if (rTop < bandH && left + x >= rLeft && left + x <= rRight) { bad = 1; break; }
                }
                // x + 3 < wide keeps the two right-hand neighbours read in the sharpness step
                // inside the row.
                if (bad == 0 && x + 3 < wide) usableCols.Add(x);
            }
            usable = usableCols.Count;
            if (usable < 10) return -1;
            int n = usable;
            var p = new int[n, bandH];
            var bgrow = new double[n]; // Mittelwert Zeilen 2 bis 8 = Tabmenue-Hintergrund
            var bgspan = new double[n]; // Farbspanne Zeilen 2 bis 8
            double edgeSum = 0, spreadSum = 0;
            int pairs = 0;
            var bmpd = bmp.LockBits(new Rectangle(0, 0, wide, bandH), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppRgb);
            byte[] row;
            try {
                // One scanline at a time is copied because Stride can be larger than wide * 4.
                row = new byte[wide * 4];
                for (int y = 0; y < bandH; y++) {
                    Marshal.Copy(bmpd.Scan0 + y * bmpd.Stride, row, 0, wide * 4);
                    for (int i = 0; i < n; i++) {
                        int x = usableCols[i] * 4;
                        int b = row[x], gr = row[x + 1], r = row[x + 2];
                        int lum = (b + gr + r) / 3;
                        p[i, y] = lum;
                        if (y >= 2 && y <= 8) {
                            bgrow[i] += lum / 7.0;
                            bgspan[i] += (Math.Max(r, Math.Max(gr, b)) - Math.Min(r, Math.Min(gr, b))) / 7.0;
                        }
                        // Sharpness and colourfulness use even rows only; each sample adds two
                        // differences to pairs, so chroma divides by pairs / 2, the number of
                        // samples.
                        if ((y & 1) == 0) {
                            // Helligkeitsspruenge zu den beiden rechten Nachbarpixeln (Schaerfe) und Farbigkeit
                            int o = x + 4, o2 = x + 8;
                            int l1 = (row[o] + row[o + 1] + row[o + 2]) / 3;
                            int l2 = (row[o2] + row[o2 + 1] + row[o2 + 2]) / 3;
                            edgeSum += Math.Abs(lum - l1) + Math.Abs(l1 - l2);
                            pairs += 2;
                            spreadSum += Math.Max(r, Math.Max(gr, b)) - Math.Min(r, Math.Min(gr, b));
                        }
                    }
                }
            } finally { bmp.UnlockBits(bmpd); }
            sharp = pairs > 0 ? edgeSum / pairs : 0;
            chroma = pairs > 0 ? spreadSum / (pairs / 2) : 0;
            // The motion grid takes every fourth row, e.g. bandH 89 gives 23 rows per column.
            int gridN = n * ((bandH + 3) / 4);
            var grid = new int[gridN]; int ci = 0;
            for (int i = 0; i < n; i++) for (int y = 0; y < bandH; y += 4) grid[ci++] = p[i, y];
            // Motion is measured only if the previous grid used exactly the same columns;
            // otherwise motion stays 999.
            bool comparable = prevSample != null && prevSample.Length == gridN && prevCols != null && prevCols.Count == n;
            if (comparable) for (int i = 0; i < n; i++) if (prevCols[i] != usableCols[i]) { comparable = false; break; }
            if (comparable) {
                long total = 0;
                for (int k = 0; k < gridN; k++) total += Math.Abs(grid[k] - prevSample[k]);
                motion = (double)total / gridN;
            }
            prevSample = grid; prevCols = usableCols;
            int dimN = 0;
            double dimLow = 255, dimHigh = 0;
            // A column looks like menu background when rows 2..8 average between 8 and 55 in
            // brightness and are nearly grey (mean channel spread at most 16).
            for (int i = 0; i < n; i++) if (bgrow[i] >= 8 && bgrow[i] <= 55 && bgspan[i] <= 16) { dimN++; dimLow = Math.Min(dimLow, bgrow[i]); dimHigh = Math.Max(dimHigh, bgrow[i]); }
            // Example: with 40 usable columns at least 34 must qualify, and their averages may
            // differ by at most 24.
            menuLike = dimN * 100 >= n * 85 && dimHigh - dimLow <= 24;
            // Bei bekanntem Banner muss der Bereich darunter fuer ein Menue deutlich dunkler sein als sonst.
            if (cur > 0 && cur + 10 < bandH) {
                double belowSum = 0, belowN = 0;
                for (int i = 0; i < n; i++) for (int y = cur + 6; y < bandH; y += 2) { belowSum += p[i, y]; belowN++; }
                double below = belowN > 0 ? belowSum / belowN : 0;
                // Without a reference yet, an absolute average of at most 95 below the banner is
                // required instead of 75 % of the reference.
                if (menuLike) { if (!(belowRef > 0 ? below < belowRef * 0.75 : below <= 95)) menuLike = false; }
                // The reference is a moving average weighted 0.2 toward the new value, updated
                // only on frames not taken as a menu.
                if (!menuLike) belowRef = belowRef > 0 ? belowRef * 0.8 + below * 0.2 : below;
            } else belowRef = 0;
            if (menuLike) return 0;
            var sum = new int[n, bandH + 1];
            // Prefix sums per column: sum[i, y] is the total of rows 0..y-1, so any run of rows
            // costs one subtraction.
            for (int i = 0; i < n; i++) for (int y = 0; y < bandH; y++) sum[i, y + 1] = sum[i, y] + p[i, y];
            // Votes for an edge at row y: a column counts when rows y+2..y+5 average at least 25,
            // at least fac times rows y-5..y-2, and at least runFac times the mean of rows 2..y-2.
            Func<int, double, double, int> voteAround = delegate(int y, double fac, double runFac) {
                int v = 0;
                for (int i = 0; i < n; i++) {
                    double inside = (p[i, y - 5] + p[i, y - 4] + p[i, y - 3] + p[i, y - 2]) / 4.0;
                    double band = (p[i, y + 2] + p[i, y + 3] + p[i, y + 4] + p[i, y + 5]) / 4.0;
                    double run = (double)(sum[i, y - 1] - sum[i, 2]) / (y - 3);
                    if (band >= 25 && band >= inside * fac && run * runFac <= band) v++;
                }
                return v;
            };
            if (cur > 0) { // bekannten Banner nur in seiner Naehe bestaetigen
                int fv = 0, fy = 0;
                for (int y = Math.Max(top, cur - 2); y <= Math.Min(bh, cur + 2); y++) {
                    int v = voteAround(y, 1.6, 1.4);
                    if (v > fv) { fv = v; fy = y; }
                }
                votes = fv;
                // A known edge needs votes from a quarter of the columns, and cur itself is
                // returned rather than the best row, so the reported height does not drift.
                if (fy <= 0 || fv * 4 < n) return 0;
                return cur;
            }
            int by = 0, best = 0;
            for (int y = top; y <= bh; y++) {
                int v = voteAround(y, 1.35, 1.25);
                if (v > best) { best = v; by = y; }
            }
            votes = best;
            // A new edge needs votes from three quarters of the columns, e.g. 30 of 40.
            if (by <= 0 || best * 4 < n * 3) return 0;
            return by;
        }

        /// <summary>
        /// Marshals menu changes from MenuLoop to the UI thread, where ApplyMenu touches the region
        /// and the web view.
        /// </summary>
        private void SetMenuOpen(bool open) {
            try { BeginInvoke(new Action(delegate { ApplyMenu(open); })); }
            catch (Exception) { }
        }

        // Menue offen: nach kurzer Verzoegerung die Overlay-Flaechen aus der Region nehmen.
        private void ApplyMenu(bool open) {
            if (menuOpen == open) return;
            menuOpen = open;
            Post("{\"type\":\"ov-menu\",\"open\":" + (open ? "true" : "false") + "}");
            if (menuFade == null) {
                // Created lazily on the UI thread on first use and reused afterwards.
                menuFade = new Timer { Interval = 160 };
                menuFade.Tick += (o, a) => {
                    menuFade.Stop();
                    if (menuOpen && !menuCut) { menuCut = true; SetRegion(); }
                };
            }
            menuFade.Stop();
            // Opening empties the region only after 160 ms; closing stops any pending cut and
            // restores the region at once.
            if (open) { menuFade.Start(); return; }
            if (menuCut) { menuCut = false; SetRegion(); }
        }

        /// <summary>
        /// Captures the top 7 rows of the game area and needs rows 2 and 6 both to look like menu
        /// background.
        /// </summary>
        private static bool MenuBandVisible(IntPtr gw, ref Bitmap strip) {
            Rectangle game;
            if (!GameArea(gw, out game) || game.Width < 200 || game.Height < 40) return false;
            try {
                if (strip == null || strip.Width != game.Width) {
                    if (strip != null) strip.Dispose();
                    strip = new Bitmap(game.Width, 7, PixelFormat.Format32bppRgb);
                }
                using (Graphics g = Graphics.FromImage(strip)) g.CopyFromScreen(game.Left, game.Top, 0, 0, new Size(game.Width, 7));
            } catch (Exception) { return false; }
            return IsMenuRow(strip, 2) && IsMenuRow(strip, 6);
        }

        /// <summary>
        /// A sample counts when it is dark and grey: every channel between 12 and 50 with at most 8
        /// between them. At least 40 of 48 samples must count, with their brightest channels within
        /// 24 of each other.
        /// </summary>
        private static bool IsMenuRow(Bitmap bmp, int y) {
            int hits = 0, lo = 255, hi = 0;
            for (int i = 0; i < 48; i++) {
                Color c = bmp.GetPixel((int)((i + 0.5) * bmp.Width / 48), y);
                int max = Math.Max(c.R, Math.Max(c.G, c.B));
                int min = Math.Min(c.R, Math.Min(c.G, c.B));
                if (min >= 12 && max <= 50 && max - min <= 8) {
                    hits++;
                    lo = Math.Min(lo, max);
                    hi = Math.Max(hi, max);
                }
            }
            return hits >= 40 && hi - lo <= 24;
        }

        /// <summary>
        /// Windows that are minimised or smaller than 320 by 240 are not adopted.
        /// </summary>
        private void UseGameWindow(IntPtr hwnd) {
            Rectangle game;
            if (!GameArea(hwnd, out game) || game.Width < 320 || game.Height < 240) return;
            gameWnd = hwnd;
            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            if (moveHook == IntPtr.Zero || pid != moveHookPid) {
                if (moveHook != IntPtr.Zero) Native.UnhookWinEvent(moveHook);
                if (moveProc == null) moveProc = OnGameMoved;
                // The hook covers only the game's process, and flags 0 deliver the callback on
                // this thread through its message loop, so OnGameMoved can set Bounds directly.
                moveHook = Native.SetWinEventHook(0x800B, 0x800B, IntPtr.Zero, moveProc, pid, 0, 0); // EVENT_OBJECT_LOCATIONCHANGE
                moveHookPid = pid;
            }
        }

        private void OnGameMoved(IntPtr h, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time) {
            // idObject 0 is the window itself, so caret and child-object location changes are
            // ignored.
            if (hwnd == gameWnd && idObject == 0) FollowGame();
        }

        private void FollowGame() {
            Rectangle game;
            // Bounds is set only when it differs, so repeated move events cause no extra layout.
            if (GameArea(gameWnd, out game) && Bounds != game) Bounds = game;
        }

        // Client-Bereich des Spielfensters in Bildschirmkoordinaten
        private static bool GameArea(IntPtr hwnd, out Rectangle area) {
            area = Rectangle.Empty;
            // A minimised window yields false, so the overlay keeps its last position meanwhile.
            if (!Native.IsWindow(hwnd) || Native.IsIconic(hwnd)) return false;
            Native.RECT rc;
            Native.POINT origin = new Native.POINT();
            if (!Native.GetClientRect(hwnd, out rc) || !Native.ClientToScreen(hwnd, ref origin)) return false;
            area = new Rectangle(origin.X, origin.Y, rc.Right - rc.Left, rc.Bottom - rc.Top);
            return area.Width > 0 && area.Height > 0;
        }

        private void SetShown(bool on) {
            // Ignored until ready. Showing and hiding only change the region; the window itself
            // stays open.
            if (on == shown || !ready) return;
            shown = on;
            ApplyGlass();
            SetRegion();
            if (on) {
                // Showing raises the window to topmost again without moving, resizing or
                // activating it.
                Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001);
                Post("{\"type\":\"ov-shown\"}");
            }
        }

        // Fensterregion = die von der Seite gemeldeten Flaechen (leer, solange verborgen oder das Menue offen ist)
        private void SetRegion() {
            IntPtr rgn = Native.CreateRectRgn(0, 0, 0, 0);
            if (shown && !menuCut) {
                foreach (double[] r in rects) {
                    int x = (int)Math.Floor(r[0] * dpr), y = (int)Math.Floor(r[1] * dpr);
                    int w = (int)Math.Ceiling(r[2] * dpr), h = (int)Math.Ceiling(r[3] * dpr);
                    // Example: [10, 20, 100, 40, 8] at dpr 1.5 gives x 15, y 30, w 150, h 60 and a
                    // corner diameter of 24, so a rounded region is used; diameters of 2 or less
                    // give a plain rectangle.
                    int round = (int)Math.Round(r[4] * dpr * 2);
                    IntPtr part = round > 2 ? Native.CreateRoundRectRgn(x, y, x + w + 1, y + h + 1, round, round)
                                            : Native.CreateRectRgn(x, y, x + w, y + h);
                    Native.CombineRgn(rgn, rgn, part, 2); // RGN_OR
                    Native.DeleteObject(part);
                }
            }
            // After a successful SetWindowRgn the system owns the region, so it is deleted here
            // only when the call fails.
            if (Native.SetWindowRgn(Handle, rgn, true) == 0) Native.DeleteObject(rgn);
        }

        // Tab ohne Strg/Umschalt/Win im Spiel: Overlay umschalten und die Taste schlucken
        private static IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam) {
            if (nCode >= 0 && instance != null) {
                int msg = wParam.ToInt32();
                var key = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                if (key.vkCode == 9) {
                    // The key-up of a swallowed Tab is swallowed too, so the game never sees an
                    // unmatched key-up.
                    if (msg == 0x0101 && tabHeld) { tabHeld = false; return (IntPtr)1; } // WM_KEYUP
                    // Flags 0x30 exclude injected keys and Tab with Alt down, and Ctrl, Shift and
                    // both Win keys must be up, so Ctrl+Tab, Alt+Tab and similar reach the system.
                    if (msg == 0x0100 && (key.flags & 0x30) == 0 && !Native.Down(0x11) && !Native.Down(0x10) && !Native.Down(0x5B) && !Native.Down(0x5C)) {
                        IntPtr fg = Native.GetForegroundWindow();
                        OverlayWindow o = instance;
                        if (o.ready && o.enabled && !o.menuOpen && (fg == o.Handle || o.IsGame(fg))) {
                            // Toggle is queued with BeginInvoke so the hook returns quickly;
                            // repeat key-downs while held are swallowed without toggling again.
                            if (!tabHeld) o.BeginInvoke(new Action(o.Toggle));
                            tabHeld = true;
                            return (IntPtr)1;
                        }
                    }
                }
            }
            return Native.CallNextHookEx(hook, nCode, wParam, lParam);
        }

        // Maus: Ring folgt dem Zeiger; Alt+Linksklick im Spiel loest Pick aus und wird geschluckt
        private static IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam) {
            if (nCode >= 0 && instance != null) {
                int msg = wParam.ToInt32();
                // The ring follows every mouse move through the hook, between the 30 ms ticks of
                // MarkTick.
                if (msg == 0x0200) { // WM_MOUSEMOVE
                    var move = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
                    instance.MarkFollow(new Point(move.pt.X, move.pt.Y));
                }
                if (msg == 0x0202 && pickUpSwallow) { pickUpSwallow = false; return (IntPtr)1; } // WM_LBUTTONUP
                if (msg == 0x0201 && Native.Down(0x12)) { // WM_LBUTTONDOWN mit Alt
                    var click = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
                    OverlayWindow o = instance;
                    IntPtr fg = Native.GetForegroundWindow();
                    Point pt = new Point(click.pt.X, click.pt.Y);
                    // Injected clicks (flag bit 1) and clicks on the overlay's own surfaces are
                    // passed on; only a real Alt+click on the game starts a pick.
                    if ((click.flags & 1) == 0 && o.ready && o.enabled && o.shown && !o.menuOpen && o.IsGame(fg) && !o.OnOverlay(pt)) {
                        pickUpSwallow = true;
                        o.BeginInvoke(new Action(delegate { o.ExcludeMarkForPick(); o.Pick(pt); }));
                        return (IntPtr)1;
                    }
                }
            }
            return Native.CallNextHookEx(mouseHook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Uses the same page-to-screen mapping as SetRegion, with inclusive edges; with no game
        /// area nothing counts as overlay.
        /// </summary>
        private bool OnOverlay(Point pt) {
            Rectangle game;
            if (!GameArea(gameWnd, out game)) return false;
            foreach (double[] r in rects) {
                if (pt.X >= game.Left + r[0] * dpr && pt.X <= game.Left + (r[0] + r[2]) * dpr &&
                    pt.Y >= game.Top + r[1] * dpr && pt.Y <= game.Top + (r[1] + r[3]) * dpr) return true;
            }
            return false;
        }

        private void StartTrack(string text) {
            // Looks up the box of an earlier OCR result for this text: entries 3..6 are its
            // corners in capture coordinates and entry 7 is passed to Locate as a hue.
            if (TextOcr.Last == null || text == null || !TextOcr.Last.TryGetValue(text, out double[] seen) || seen.Length < 8) return;
            int hue = (int)seen[7];
            double[] last = new[] { pickOx + seen[3], pickOy + seen[4], pickOx + seen[5], pickOy + seen[6] };
            // A new generation stops any tracker still running.
            int gen = ++trackGen;
            // Overlay aus Bildschirmaufnahmen ausnehmen, damit es die Suche nicht stoert
            try { Native.SetWindowDisplayAffinity(Handle, 0x11); } catch (Exception) { }
            ThreadPool.QueueUserWorkItem(delegate {
                // Tracks for up to 1.6 s, one search about every 80 ms.
                var end = DateTime.UtcNow.AddMilliseconds(1600);
                try {
                    while (gen == trackGen && DateTime.UtcNow < end) {
                        DateTime t0 = DateTime.UtcNow;
                        Rectangle game;
                        if (!Native.IsWindow(gameWnd) || !GameArea(gameWnd, out game)) break;
                        int bw = (int)(last[2] - last[0]), bh = Math.Max(12, (int)(last[3] - last[1]));
                        // The search window is the last box widened 2.2 times (at least 220 px)
                        // and made six times as tall (at least 60 px), clamped to the game area;
                        // e.g. a 100x20 box gives 220x120.
                        int cw = Math.Min(game.Width, Math.Max(220, bw * 22 / 10)), ch = Math.Min(game.Height, Math.Max(60, bh * 6));
                        int ox = (int)Math.Max(0, Math.Min(game.Width - cw, (last[0] + last[2]) / 2 - cw / 2));
                        int oy = (int)Math.Max(0, Math.Min(game.Height - ch, (last[1] + last[3]) / 2 - ch / 2));
                        Bitmap crop = null;
                        try {
                            crop = new Bitmap(cw, ch, PixelFormat.Format32bppArgb);
                            using (Graphics g = Graphics.FromImage(crop)) g.CopyFromScreen(game.Left + ox, game.Top + oy, 0, 0, new Size(cw, ch));
                            // Locate gets the expected centre relative to the crop; its result is
                            // shifted back into game coordinates.
                            double[] found = TextOcr.Locate(crop, text, hue, (last[0] + last[2]) / 2 - ox, (last[1] + last[3]) / 2 - oy);
                            // Checking the generation again after the OCR drops results from a
                            // tracker cancelled meanwhile.
                            if (found != null && gen == trackGen) {
                                last = new[] { ox + found[0], oy + found[1], ox + found[2], oy + found[3] };
                                string js = "{\"type\":\"ov-trackpos\",\"x0\":" + ((int)last[0]).ToString(CultureInfo.InvariantCulture) +
                                    ",\"y0\":" + ((int)last[1]).ToString(CultureInfo.InvariantCulture) +
                                    ",\"x1\":" + ((int)last[2]).ToString(CultureInfo.InvariantCulture) +
                                    ",\"y1\":" + ((int)last[3]).ToString(CultureInfo.InvariantCulture) + "}";
                                try { BeginInvoke(new Action(delegate { Post(js); })); } catch (Exception) { }
                            }
                        } catch (Exception) { } finally { if (crop != null) crop.Dispose(); }
                        int pause = 80 - (int)(DateTime.UtcNow - t0).TotalMilliseconds;
                        if (pause > 0) Thread.Sleep(pause);
                    }
                } finally {
                    // Only the current generation restores capture; a superseded tracker leaves
                    // that to the newer one or to ov-track-stop.
                    if (gen == trackGen) try { BeginInvoke(new Action(delegate { try { Native.SetWindowDisplayAffinity(Handle, 0); } catch (Exception) { } })); }
                                         catch (Exception) { }
                }
            });
        }

        // Alt+Klick im Spiel: Ausschnitt um den Zeiger aufnehmen, Overlay-Flaechen grau abdecken
        // und die per OCR gelesenen Zeilen an die Seite schicken.
        private void Pick(Point pt) {
            Rectangle game;
            if (!Native.IsWindow(gameWnd) || !GameArea(gameWnd, out game) || !game.Contains(pt)) return;
            // Example for a 1080-pixel-high game: a 486x97 capture centred on the click and pushed
            // back inside the game area at its edges.
            int w = Math.Max(160, game.Height * 45 / 100), h = Math.Max(40, game.Height * 9 / 100);
            w = Math.Min(w, game.Width); h = Math.Min(h, game.Height);
            int x = Math.Max(game.Left, Math.Min(game.Right - w, pt.X - w / 2));
            int y = Math.Max(game.Top, Math.Min(game.Bottom - h, pt.Y - h / 2));
            Bitmap shot = null;
            try {
                shot = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(x, y, 0, 0, new Size(w, h));
            } catch (Exception) { if (shot != null) shot.Dispose(); return; }
            try {
                using (Graphics g = Graphics.FromImage(shot)) {
                    // The page's own surfaces are painted over in mid grey so their text is not
                    // read.
                    using (SolidBrush grey = new SolidBrush(Color.FromArgb(128, 128, 128))) {
                        foreach (double[] r in rects) {
                            g.FillRectangle(grey, (float)(game.Left + r[0] * dpr - x), (float)(game.Top + r[1] * dpr - y), (float)(r[2] * dpr), (float)(r[3] * dpr));
                        }
                    }
                }
            } catch (Exception) { }
            // The click position relative to the capture goes to OCR; ox and oy in the message
            // give the capture's offset within the game area.
            int cx = pt.X - x, cy = pt.Y - y;
            // Stored for StartTrack, which converts the coordinates of this pick's OCR results.
            pickOx = x - game.Left; pickOy = y - game.Top;
            ThreadPool.QueueUserWorkItem(delegate {
                string lines = "[]";
                // The worker owns the capture and disposes it; on any OCR failure an empty list is
                // sent.
                try { lines = TextOcr.Lines(shot, cx, cy); } catch (Exception) { } finally { shot.Dispose(); }
                try {
                    BeginInvoke(new Action(delegate {
                        Post("{\"type\":\"ov-pick\",\"ox\":" + (x - game.Left).ToString(CultureInfo.InvariantCulture) +
                            ",\"oy\":" + (y - game.Top).ToString(CultureInfo.InvariantCulture) + ",\"lines\":" + lines + "}");
                    }));
                } catch (Exception) { }
            });
        }

        // Tab: Overlay auf das Spiel legen, anzeigen und der Seite das Umschalten melden
        private void Toggle() {
            IntPtr fg = Native.GetForegroundWindow();
            if (IsGame(fg) && fg != gameWnd) UseGameWindow(fg);
            if (Native.IsWindow(gameWnd)) FollowGame();
            // This only ever shows the window; ov-toggle reports the key press itself.
            SetShown(true);
            Post("{\"type\":\"ov-toggle\"}");
        }

        // Tastatur bewusst nehmen und wieder hergeben: zum Nehmen kurz an den Eingabe-Thread
        // des Vordergrunds haengen, damit SetForegroundWindow greift
        private void TakeKeyboard(bool on) {
            IntPtr fg = Native.GetForegroundWindow();
            if (on) {
                if (fg != Handle) {
                    uint fgPid, tid = Native.GetCurrentThreadId();
                    uint fgThread = Native.GetWindowThreadProcessId(fg, out fgPid);
                    // Input is attached only to a different, existing thread, and detached right
                    // after SetForegroundWindow.
                    bool attached = fgThread != 0 && fgThread != tid && Native.AttachThreadInput(tid, fgThread, true);
                    Native.SetForegroundWindow(Handle);
                    if (attached) Native.AttachThreadInput(tid, fgThread, false);
                }
                web.Focus();
            } else if (fg == Handle && Native.IsWindow(gameWnd)) {
                Native.SetForegroundWindow(gameWnd);
            }
        }

        /// <summary>
        /// Messages sent before the web view exists, or when posting fails, are dropped silently.
        /// </summary>
        private void Post(string json) {
            try {
                if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json);
            } catch (Exception) { }
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            Uri source;
            // Messages from any origin that App.IsSite rejects are ignored.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source) || !App.IsSite(source)) return;
            Dictionary<string, object> msg;
            try { msg = new JavaScriptSerializer().DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
            catch (Exception) { return; }
            object v;
            if (msg == null || !msg.TryGetValue("type", out v)) return;
            string type = v as string;
            if (type == "ov-rects") {
                var list = new List<double[]>();
                try {
                    // A missing dpr resets it to 1.0; a value outside 0.5..4 is clamped, e.g. 6
                    // becomes 4.
                    dpr = msg.TryGetValue("dpr", out v) ? Math.Max(0.5, Math.Min(4, Convert.ToDouble(v, CultureInfo.InvariantCulture))) : 1.0;
                    object[] items = msg.TryGetValue("rects", out v) ? v as object[] : null;
                    if (items != null) {
                        foreach (object item in items) {
                            object[] r = item as object[];
                            // Entries with fewer than five numbers are skipped, and at most 64
                            // rectangles are kept.
                            if (r == null || r.Length < 5) continue;
                            var d = new double[5];
                            for (int i = 0; i < 5; i++) d[i] = Convert.ToDouble(r[i], CultureInfo.InvariantCulture);
                            list.Add(d);
                            if (list.Count >= 64) break;
                        }
                    }
                } catch (Exception) { return; }
                rects = list;
                SetRegion();
            } else if (type == "ov-enabled") {
                // A missing or non-boolean value switches the overlay off.
                enabled = msg.TryGetValue("on", out v) && v is bool && (bool)v;
                web.Visible = enabled;
                if (!enabled) {
                    TakeKeyboard(false);
                    SetShown(false);
                }
            } else if (type == "ov-track") {
                string text = msg.TryGetValue("t", out v) ? v as string : null;
                if (text != null) StartTrack(text);
            } else if (type == "ov-track-stop") {
                // Stops the tracker at its next check and makes the overlay capturable again at
                // once.
                trackGen++;
                try { Native.SetWindowDisplayAffinity(Handle, 0); } catch (Exception) { }
            } else if (type == "ov-focus") {
                bool on = msg.TryGetValue("on", out v) && v is bool && (bool)v;
                // Taking the keyboard is refused while hidden; giving it back is always allowed.
                if (on && !shown) return;
                TakeKeyboard(on);
            }
        }

        // Nur die eigene Overlay-Seite bleibt hier; andere Ziele gehen ins Hauptfenster oder den Browser.
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target)) return;
            // Only the site's /admin path with overlay=1 in the query may load here.
            if (App.IsSite(target) && target.AbsolutePath.TrimEnd('/').EndsWith("/admin") && target.Query.Contains("overlay=1")) return;
            e.Cancel = true;
            // Navigations not started by the user are just blocked; user ones open in the main
            // window or the external browser.
            if (!e.IsUserInitiated) return;
            string url = e.Uri;
            BeginInvoke(new Action(delegate {
                if (App.IsSite(target)) main.ShowSite(url);
                else App.OpenExternal(target);
            }));
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            // Marked handled in every case, so this web view never opens a window of its own.
            e.Handled = true;
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target)) return;
            string url = e.Uri;
            BeginInvoke(new Action(delegate {
                if (App.IsSite(target)) main.ShowSite(url);
                else App.OpenExternal(target);
            }));
        }
    }
}
