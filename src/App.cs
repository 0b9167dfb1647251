/*
 * Starts the program and holds helpers shared across it. Start reads the command-line switches,
 * creates the per-user data folder and loads the icon. It then either hands off to a staged
 * installer and returns at once, or runs the main browser window until it closes, after which the
 * updater's exit hook runs and presence stops. WebEnvironment builds one WebView2 environment on
 * first use, after writing the embedded loader DLL into a folder named by its hash. The remaining
 * helpers check site URLs, open external links, pick German or English text and build small
 * standalone HTML pages.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExecDesktop
{
    static class App
    {
        /// <summary>
        /// Updater.IsNewer compares server versions against this value, and the status bar and
        /// updater user agent display it.
        /// </summary>
        public const string Version = "1.5.9";
        public static readonly Color Background = Color.FromArgb(0x0e, 0x0f, 0x13);
        public static bool DevTools;
        public static Uri StartUri = new Uri("https://portal.example/");
        public static string DataDir;
        public static Icon AppIcon;
        public static readonly DiscordPresence Presence = new DiscordPresence();
        /// <summary>
        /// T returns its German argument only when the UI culture's two-letter language code is
        /// "de".
        /// </summary>
        public static readonly bool German = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

        /// <summary>
        /// Null until the first WebEnvironment call; every later call returns this same task.
        /// </summary>
        static Task<CoreWebView2Environment> envTask;

        public static void Start(string[] args)
        {
            // --devtools, --overlay-always and an absolute http(s) site URL; anything else is ignored.
            foreach (string a in args)
            {
                Uri u;
                // Arguments are checked in order, so when several valid http(s) URLs are given,
                // the last one becomes StartUri.
                if (a == "--devtools") DevTools = true;
                else if (a == "--overlay-always") OverlayWindow.Always = true;
                else if (Uri.TryCreate(a, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) StartUri = u;
            }
            // DataDir must be set here, before ExtractLoader, WebEnvironment or any Updater path
            // property reads it.
            DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Exec");
            Directory.CreateDirectory(DataDir);

            byte[] iconBytes = Resources.Read("exec.ico");
            // A missing resource leaves AppIcon null.
            if (iconBytes != null) AppIcon = new Icon(new MemoryStream(iconBytes));

            Updater.UseModernTls();
            // Neues Update von der Vorgaengerinstanz als reiner Installer starten und gleich beenden.
            if (Updater.ApplyPending()) return;

            // Run blocks until the main window closes; OnExit may then start a staged installer
            // silently.
            Application.Run(new BrowserWindow(isMain: true));
            Updater.OnExit();
            Presence.Stop();
        }

        /// <summary>Embedded WebView2Loader.dll is extracted to a per-version directory under the data dir.</summary>
        public static Task<CoreWebView2Environment> WebEnvironment()
        {
            // Only the first call sets the loader folder and the browser-arguments variable, so
            // changing them after that has no effect on the cached environment.
            if (envTask == null)
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(ExtractLoader());
                // Keep mini-player/background work scheduled like a real foreground window.
                var args = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
                // Keeps any value the user already set and appends the flag; with no prior value,
                // Trim leaves just the flag.
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                    (((args ?? "") + " --disable-features=IntensiveWakeUpThrottling").Trim()));
                // A null browser folder makes WebView2 use the installed runtime; the user data
                // goes under DataDir\WebView2.
                envTask = CoreWebView2Environment.CreateAsync(null, Path.Combine(DataDir, "WebView2"));
            }
            return envTask;
        }

        static string ExtractLoader()
        {
            var bytes = Resources.Read("WebView2Loader.dll");
            string hash;
            using (var sha = SHA1.Create())
                hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 12).ToLowerInvariant();

            var dir = Path.Combine(DataDir, "runtime", hash);
            var path = Path.Combine(dir, "WebView2Loader.dll");
            // An existing file is reused when its size matches; its content is not rehashed.
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
            {
                Directory.CreateDirectory(dir);
                // The process id in the temp name keeps two starting instances from writing the
                // same temp file.
                var tmp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                try
                {
                    // File.Move throws if the target exists, so an old copy of the wrong size is
                    // deleted first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                catch (IOException)
                {
                    // Another instance of the same build finished first; its file is equally valid.
                    try { File.Delete(tmp); } catch (IOException) { /* still in use */ }
                }
            }
            // Returns the folder, not the DLL path, because SetLoaderDllFolderPath takes a
            // directory.
            return dir;
        }

        public static bool IsSite(Uri u)
        {
            // With StartUri host a.b, this accepts a.b and x.a.b but not xa.b; port and path are
            // not checked.
            return u != null
                && (u.Host == StartUri.Host || u.Host.EndsWith("." + StartUri.Host))
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>Opens a link in the user's browser - for the OS, not for a process Exec controls.</summary>
        public static void OpenExternal(Uri u)
        {
            if (u == null) return;
            // Only http, https and mailto links reach the shell; every other scheme is dropped
            // silently.
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeMailto)
                return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception) { /* no browser */ }
        }

        public static string T(string de, string en)
        {
            return German ? de : en;
        }

        /// <summary>A small standalone page with a title, a text and buttons given as label/target pairs.</summary>
        public static string InfoPage(string title, string text, string script, params string[] links)
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Exec</title><style>html,body{height:100%;margin:0}body{display:grid;place-items:center;background:#0e0f13;color:#edeff2;font:15px/1.55 'Segoe UI',system-ui,sans-serif}main{max-width:360px;padding:32px 24px;text-align:center}h1{font-size:20px;font-weight:650;margin:0 0 6px}p{color:#9aa4b0;margin:0 0 22px}button{font:inherit;font-weight:600;cursor:pointer;padding:9px 20px;border-radius:10px;border:0;background:#fff;color:#14151a;margin:0 4px}button:hover{background:#e4e6ea}button+button{background:transparent;color:#edeff2;box-shadow:inset 0 0 0 1px #3a3f48}button+button:hover{background:#1c1e24}</style></head><body><main>");
            html.Append("<h1>").Append(title).Append("</h1><p>").Append(text).Append("</p>");
            var targets = new List<string>();
            // Entries are read as label/target pairs, so five entries give two buttons and the
            // fifth is ignored.
            for (int i = 0; i + 1 < links.Length; i += 2)
            {
                html.Append("<button type=\"button\">").Append(links[i]).Append("</button>");
                // Target i/2 lines up with button i/2, which the click handler below looks up by
                // index.
                targets.Add(JsString(links[i + 1]));
            }
            html.Append("</main><script>var t=[").Append(string.Join(",", targets)).Append("];")
                .Append("document.querySelectorAll('button').forEach(function(b,i){b.onclick=function(){location.href=t[i]}});")
                .Append(script)
                .Append("</script></body></html>");
            return html.ToString();
        }

        static string JsString(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("<", "\\u003c") + "\"";
        }
    }

    static class Resources
    {
        /// <summary>
        /// Returns null when no manifest resource has this exact name; otherwise it returns a full
        /// copy of the bytes.
        /// </summary>
        public static byte[] Read(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
