/*
 * Keeps the client up to date without administrator rights. Work runs on a pool thread: it reads a
 * JSON manifest under StartUri, downloads the installer, checks its SHA-256, keeps it in the
 * update folder and writes pending.txt as version|path|hash. Each state change goes through Post
 * onto the UI context captured by Start and is then announced through Changed. StatusBar draws the
 * state and turns clicks into CheckNow or InstallNow. The installer runs at close (OnExit), on
 * request (InstallNow) or at the next start (ApplyPending). update.txt records each launch so a
 * failing version is not retried within 24 hours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ExecDesktop
{
    /// <summary>
    /// Updates without administrator rights.
    ///
    /// A client update is the installer run silently into the install folder:
    /// /S runs it and /dir= redirects it.
    ///
    /// Ordering: the new build is downloaded, hash-verified and staged before
    /// anything is installed. The installer runs when Exec closes, on request,
    /// or otherwise on the next start.
    /// </summary>
    static class Updater
    {
        /// <summary>
        /// /S makes the installer run without its UI; Launch appends the /dir= and /nolaunch
        /// options.
        /// </summary>
        const string SilentFlags = "/S";

        /// <summary>What the status bar shows.</summary>
        public enum Phase { Off, Idle, Checking, Downloading, Ready, Current, Failed }

        /// <summary>
        /// Stays Off until Start finds an updatable install; Set and Post are the only places that
        /// change it afterwards, apart from InstallNow setting it back to Off.
        /// </summary>
        public static Phase State = Phase.Off;
        public static string NewVersion;
        public static int Percent;
        public static string LastError;

        /// <summary>
        /// Raised synchronously on whichever thread calls Set; for Post that is the UI context
        /// captured in Start, when there is one.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// App.Start calls this before any window opens, so every later updater request uses TLS
        /// 1.2 or 1.3.
        /// </summary>
        public static void UseModernTls()
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch (Exception)
            {
                // Older Windows can reject the Tls13 flag - Tls12 is enough there.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
        }

        /// <summary>
        /// Captured by Start; when it is null, Post applies changes directly on the worker thread.
        /// </summary>
        static SynchronizationContext ui;
        static System.Windows.Forms.Timer timer;
        /// <summary>
        /// Allows one Work run at a time: CheckNow sets it, and Post clears it for every phase
        /// except Checking and Downloading.
        /// </summary>
        static bool busy;
        static string readyPath; // verified installer waiting to install

        /// <summary>
        /// The folder of the running executable; the installer is pointed at it through /dir=.
        /// </summary>
        static string Dir => Path.GetDirectoryName(Application.ExecutablePath);
        static string UpdateDir => Path.Combine(App.DataDir, "update");
        static string PendingFile => Path.Combine(UpdateDir, "pending.txt");
        /// <summary>
        /// Holds "version|ticks", written by Launch and read by RecentlyAttempted.
        /// </summary>
        static string AttemptFile => Path.Combine(App.DataDir, "update.txt");

        /// <summary>
        /// True only for installs the client may update: those with an uninstaller
        /// next to the executable.
        /// </summary>
        public static bool Enabled =>
            File.Exists(Path.Combine(Dir, "Uninstall.exe"));

        /// <summary>Runs in the old instance: hand off to the staged installer.</summary>
        public static bool ApplyPending()
        {
            try
            {
                if (!Enabled) return false;
                string ver, path;
                // A pending entry that fails its hash check or is not newer than the running build
                // (for example, already installed) is deleted.
                if (!ReadPending(out ver, out path) || !IsNewer(ver))
                {
                    ClearPending();
                    return false;
                }
                // Returning false without clearing lets Exec start normally; the pending entry
                // stays for Start to show as Ready.
                if (RecentlyAttempted(ver)) return false; // failed already - never loop
                // Started without /nolaunch so the installer can open the new build; returning
                // true makes App.Start exit without a window.
                Launch(path, false);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static void Start()
        {
            if (!Enabled) return;
            // Calling Start on the UI thread makes Post marshal later state changes back to that
            // thread.
            ui = SynchronizationContext.Current;
            State = Phase.Idle;

            // An update staged on a previous run is still valid.
            string pv, pp;
            // ReadPending rehashes the staged file, so a file changed since staging is not
            // offered.
            if (ReadPending(out pv, out pp) && IsNewer(pv))
            {
                NewVersion = pv;
                readyPath = pp;
                State = Phase.Ready;
            }

            // A WinForms timer ticks on the UI thread: the first check comes about 5 s after
            // Start, and then the interval becomes two hours.
            timer = new System.Windows.Forms.Timer { Interval = 5000 }; // first check shortly after launch
            timer.Tick += delegate
            {
                timer.Interval = (int)TimeSpan.FromHours(2).TotalMilliseconds;
                CheckNow();
            };
            timer.Start();
        }

        public static void CheckNow()
        {
            // A click or tick does nothing while a check is running or an installer is already
            // ready.
            if (!Enabled || busy || State == Phase.Ready) return;
            busy = true;
            Set(Phase.Checking, 0);
            Task.Run(() => Work());
        }

        static void Work()
        {
            try
            {
                var info = new JavaScriptSerializer().DeserializeObject(
                    Encoding.UTF8.GetString(Get(new Uri(App.StartUri, "downloads/exec-desktop.json"), 15000, null)))
                    as Dictionary<string, object>;
                string ver = info != null && info.ContainsKey("version") ? info["version"] as string : null;
                string sha = info != null && info.ContainsKey("sha256") ? info["sha256"] as string : null;
                // A missing or unparsable version, one not above Version, or a missing hash is all
                // reported as Current.
                if (!IsNewer(ver) || string.IsNullOrEmpty(sha))
                {
                    Post(Phase.Current, 0, null, null);
                    return;
                }

                Directory.CreateDirectory(UpdateDir);
                var setup = Path.Combine(UpdateDir, "Exec-Setup-" + ver + ".exe");

                // Reuse a verified download instead of downloading it twice.
                if (!File.Exists(setup) || !HashOf(File.ReadAllBytes(setup)).Equals(sha, StringComparison.OrdinalIgnoreCase))
                {
                    Post(Phase.Downloading, 0, ver, null);
                    var data = Get(new Uri(App.StartUri, "downloads/Exec-Setup.exe"), 30000,
                        p => Post(Phase.Downloading, p, ver, null));
                    if (!HashOf(data).Equals(sha, StringComparison.OrdinalIgnoreCase))
                        // Never run an installer that failed its check.
                        throw new IOException("Pruefsumme passt nicht");
                    File.WriteAllBytes(setup, data);
                }

                // Keep one installer: remove the old versions and stray partials.
                foreach (var old in Directory.GetFiles(UpdateDir, "Exec-Setup-*.exe"))
                    if (!string.Equals(old, setup, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(old); } catch (Exception) { }

                // Stage after the installer is fully verified: pending.txt is what
                // makes the next start install, so it must never name a bad file.
                File.WriteAllText(PendingFile, ver + "|" + setup + "|" + sha);
                Post(Phase.Ready, 100, ver, setup);
            }
            catch (Exception ex)
            {
                var err = ex;
                while (err.InnerException != null) err = err.InnerException;
                // Adds the innermost exception's message, e.g. "outer (inner)", when it differs
                // from the outer one.
                string why = ex.Message + (err != ex ? " (" + err.Message + ")" : "");
                Post(Phase.Failed, 0, null, null, why);
            }
        }

        /// <summary>Status-bar click while ready: install now and let Exec restart.</summary>
        public static void InstallNow()
        {
            // Guards against a missing staged file as well as a wrong state.
            if (State != Phase.Ready || readyPath == null || !File.Exists(readyPath)) return;
            try
            {
                Launch(readyPath, false);
                // Leaving Ready makes the OnExit call that follows Application.Exit return early
                // instead of starting the installer a second time.
                State = Phase.Off;
                Application.Exit();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Set(Phase.Failed, 0);
            }
        }

        /// <summary>Exec is closing: install without opening a window.</summary>
        public static void OnExit()
        {
            if (State != Phase.Ready || readyPath == null || !File.Exists(readyPath)) return;
            // /nolaunch installs without starting Exec again after the app has closed.
            try { Launch(readyPath, true); }
            catch (Exception) { /* try again on the next close */ }
        }

        static void Launch(string setup, bool nolaunch)
        {
            string ver, path;
            // The attempt is recorded before the process starts, using the version in pending.txt
            // after its hash is checked again.
            if (ReadPending(out ver, out path))
                File.WriteAllText(AttemptFile, ver + "|" + DateTime.UtcNow.Ticks);
            // The quotes keep an install path with spaces one argument, e.g.
            // /S "/dir=C:\Apps\Exec" /nolaunch.
            Process.Start(new ProcessStartInfo(setup, SilentFlags + " \"/dir=" + Dir + "\"" + (nolaunch ? " /nolaunch" : ""))
            {
                UseShellExecute = false
            });
        }

        /// <summary>
        /// True only when update.txt names this exact version with a time less than 24 hours old; a
        /// missing or malformed file gives false.
        /// </summary>
        static bool RecentlyAttempted(string ver)
        {
            try
            {
                var p = File.ReadAllText(AttemptFile).Split('|');
                if (p.Length != 2 || p[0] != ver) return false;
                long ticks;
                return long.TryParse(p[1], out ticks)
                    && DateTime.UtcNow.Ticks - ticks < TimeSpan.FromHours(24).Ticks;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The staged installer, but only if it is still intact.</summary>
        static bool ReadPending(out string ver, out string path)
        {
            // Both out values stay null on every failure path, including exceptions.
            ver = path = null;
            try
            {
                var p = File.ReadAllText(PendingFile).Split('|');
                // Anything other than three fields, or a path that no longer exists, counts as no
                // pending update.
                if (p.Length != 3 || !File.Exists(p[1])) return false;
                if (!HashOf(File.ReadAllBytes(p[1])).Equals(p[2], StringComparison.OrdinalIgnoreCase))
                    return false; // truncated or replaced - never install it
                ver = p[0];
                path = p[1];
                return true;
            }
            catch (Exception) { return false; }
        }

        static void ClearPending()
        {
            try { if (File.Exists(PendingFile)) File.Delete(PendingFile); }
            catch (Exception) { }
        }

        /// <summary>
        /// Compares numerically, so "1.5.10" is newer than "1.5.9"; null or unparsable text gives
        /// false.
        /// </summary>
        static bool IsNewer(string ver)
        {
            Version server, current;
            return Version.TryParse(ver, out server)
                && Version.TryParse(App.Version, out current)
                && server > current;
        }

        /// <summary>
        /// Returns 64 uppercase hex characters with no separators.
        /// </summary>
        static string HashOf(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        /// <summary>
        /// Used directly by code already on the UI thread (CheckNow, InstallNow); worker code goes
        /// through Post.
        /// </summary>
        static void Set(Phase p, int percent)
        {
            State = p;
            Percent = percent;
            if (Changed != null) Changed();
        }

        static void Post(Phase p, int percent, string ver, string path, string error = null)
        {
            // The values are captured now and applied later. A null version or path keeps the
            // current one, so a failure does not clear NewVersion or readyPath.
            Action apply = delegate
            {
                if (ver != null) NewVersion = ver;
                if (path != null) readyPath = path;
                // Progress updates keep the last error; every other phase replaces it, which for
                // success means null.
                if (p != Phase.Downloading) LastError = error;
                if (p != Phase.Downloading && p != Phase.Checking) busy = false;
                Set(p, percent);
                // Check again soon after a failure, slower once everything is current.
                if (p == Phase.Failed && timer != null)
                    timer.Interval = (int)TimeSpan.FromMinutes(15).TotalMilliseconds;
                if (p == Phase.Current && timer != null)
                    timer.Interval = (int)TimeSpan.FromHours(2).TotalMilliseconds;
            };
            // SynchronizationContext.Post queues the change and returns without waiting for it.
            if (ui != null) ui.Post(delegate { apply(); }, null);
            else apply();
        }

        static byte[] Get(Uri uri, int timeoutMs, Action<int> progress)
        {
            try { return GetOnce(uri, timeoutMs, progress); }
            catch (WebException ex)
            {
                // Some systems fail the handshake while TLS 1.3 is enabled - retry once on 1.2.
                bool hasTls13 = (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls13) != 0;
                // Any other failure, or one that happens with TLS 1.3 already off, is thrown again
                // unchanged.
                if (ex.Status != WebExceptionStatus.SecureChannelFailure || !hasTls13) throw;
                // The switch to TLS 1.2 only is global and lasts for the rest of the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // If this second attempt fails, the exception goes to Work's catch.
                return GetOnce(uri, timeoutMs, progress);
            }
        }

        static byte[] GetOnce(Uri uri, int timeoutMs, Action<int> progress)
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "ExecDesktop/" + App.Version + " (updater)";
            // Bypasses caches so each check sees the current manifest.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var src = resp.GetResponseStream())
            {
                // ContentLength is -1 when the server sends no length; no progress is reported
                // then.
                long total = resp.ContentLength;
                var buf = new MemoryStream();
                var chunk = new byte[65536];
                int n, last = -1;
                while ((n = src.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buf.Write(chunk, 0, n);
                    if (progress != null && total > 0)
                    {
                        // For example, 3.2 MB received of 6.4 MB gives 50.
                        int pct = (int)(buf.Length * 100 / total);
                        // Only multiples of 5 that differ from the last report are sent; a large
                        // chunk can skip one, e.g. going from 4 to 6 never reports 5.
                        if (pct != last && pct % 5 == 0) { last = pct; progress(pct); }
                    }
                }
                return buf.ToArray();
            }
        }
    }

    /// <summary>
    /// Update indicator at the foot of the window. Renders itself.
    /// </summary>
    sealed class StatusBar : Control
    {
        /// <summary>
        /// OnPaint recomputes this and actionRect on each paint; the mouse handlers hit-test
        /// against the last painted values.
        /// </summary>
        Rectangle versionRect;
        Color fg = Color.FromArgb(150, 158, 170);
        Color accent = Color.White;
        Rectangle actionRect;
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// (-1,-1) means no left press is active; a click counts only when press and release fall
        /// inside the same area.
        /// </summary>
        Point downAt = new Point(-1, -1);

        public StatusBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Bottom;
            BackColor = App.Background;
            Font = new Font("Segoe UI", 8.25f);
            // The static event keeps a reference to this control until Dispose unsubscribes it.
            Updater.Changed += OnChanged;
            Cursor = Cursors.Default;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // 22 pixels at 100 % scaling, so a DPI scale of 1.5 gives 33.
            Height = (int)Math.Round(22 * Native.DpiScale(Handle));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { Updater.Changed -= OnChanged; tip.Dispose(); }
            base.Dispose(disposing);
        }

        void OnChanged()
        {
            if (IsDisposed) return;
            // The tooltip shows the error only in the Failed state with a message; null removes
            // the tooltip.
            tip.SetToolTip(this, Updater.State == Updater.Phase.Failed
                && !string.IsNullOrEmpty(Updater.LastError)
                    ? App.T("Grund: ", "Reason: ") + Updater.LastError : null);
            Invalidate();
        }

        public void SetColors(Color back)
        {
            BackColor = back;
            // Weights red, green and blue by the Rec. 709 luma factors; App.Background gives about
            // 15, well below 140, so it counts as dark.
            bool dark = 0.2126 * back.R + 0.7152 * back.G + 0.0722 * back.B < 140;
            fg = dark ? Color.FromArgb(150, 158, 170) : Color.FromArgb(90, 96, 106);
            accent = dark ? Color.White : Color.Black;
            Invalidate();
        }

        /// <summary>
        /// The action text is non-null only for Ready and Failed, and OnPaint draws a clickable
        /// area only then.
        /// </summary>
        string StatusText(out string action)
        {
            action = null;
            switch (Updater.State)
            {
                case Updater.Phase.Checking: return App.T("Suche nach Updates …", "Checking for updates …");
                case Updater.Phase.Downloading: return string.Format(App.T("Update {0} wird geladen … {1} %", "Downloading update {0} … {1} %"),
                    Updater.NewVersion, Updater.Percent);
                case Updater.Phase.Ready:
                    action = App.T("Jetzt neu starten", "Restart now");
                    return string.Format(App.T("Update {0} bereit – wird beim Beenden installiert", "Update {0} ready – installs when you close Exec"),
                        Updater.NewVersion);
                case Updater.Phase.Current: return App.T("Aktuell", "Up to date");
                case Updater.Phase.Failed: action = App.T("Erneut versuchen", "Try again");
                    return App.T("Update-Prüfung fehlgeschlagen", "Update check failed");
                // Off and Idle show no status text.
                default: return "";
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            using (var line = new Pen(Color.FromArgb(28, fg)))
                g.DrawLine(line, 0, 0, Width, 0);

            int pad = (int)Math.Round(12 * Native.DpiScale(Handle));
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            string version = "Exec " + App.Version;
            var versionSize = TextRenderer.MeasureText(g, version, Font, Size.Empty, flags);
            // The version sits at the left; the action is right-aligned, and the status text ends
            // one pad to its left.
            versionRect = new Rectangle(pad, 0, versionSize.Width, Height);
            TextRenderer.DrawText(g, version, Font, versionRect, fg, flags);

            string action;
            string text = StatusText(out action);
            int right = Width - pad;
            actionRect = Rectangle.Empty;
            if (action != null)
            {
                using (var bold = new Font(Font, FontStyle.Bold))
                {
                    var actionSize = TextRenderer.MeasureText(g, action, bold, Size.Empty, flags);
                    actionRect = new Rectangle(right - actionSize.Width, 0, actionSize.Width, Height);
                    TextRenderer.DrawText(g, action, bold, actionRect, accent, flags);
                    right = actionRect.Left - pad;
                }
            }
            if (text.Length > 0)
            {
                var textSize = TextRenderer.MeasureText(g, text, Font, Size.Empty, flags);
                TextRenderer.DrawText(g, text, Font, new Rectangle(right - textSize.Width, 0, textSize.Width, Height),
                    Updater.State == Updater.Phase.Ready ? accent : fg, flags);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // && binds tighter than ||: the action always shows a hand, and the version only on
            // updatable installs.
            bool active = actionRect.Contains(e.Location) || Updater.Enabled
                && versionRect.Contains(e.Location);
            Cursor = active ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) downAt = e.Location;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var start = downAt;
            downAt = new Point(-1, -1);
            if (e.Button != MouseButtons.Left) return;
            // Both press and release must fall inside the area, so dragging off it cancels the
            // click.
            bool onAction = actionRect.Contains(e.Location) && actionRect.Contains(start);
            bool onVersion = versionRect.Contains(e.Location) && versionRect.Contains(start);
            if (onAction)
            {
                // In Ready the action installs now; in the only other state with an action,
                // Failed, it retries the check.
                if (Updater.State == Updater.Phase.Ready) Updater.InstallNow();
                else Updater.CheckNow();
            }
            else if (onVersion)
                Updater.CheckNow();
        }
    }
}
