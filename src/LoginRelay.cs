using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExecDesktop {
    // The login runs in the user's real browser, which cannot reach the app's window directly,
    // so this relay catches the provider's redirect on a loopback port and hands the result URL
    // back to the window the login started from.
    //
    // The relay accepts the one callback it was armed for and nothing else:
    //   * the request must target /exec-login;
    //   * the state sent to the provider, extended with the relay's port, must ride along in `state`;
    //   * only the provider's original state, which the WebView registered, is handed back.
    static class LoginRelay {
        const int LifetimeMs = 10 * 60 * 1000;
        static TcpListener listener;
        static BrowserWindow owner;
        static string state;      // the provider state the WebView registered
        static string sentState;  // state with this relay's port, sent to the provider
        static string callback;   // the exec-login URL the user's browser is sent back to
        static Timer expiry;

        public static bool IsWaiting(BrowserWindow w) { return listener != null && owner == w; }
        // Rewrite the login URL's state so the provider's reply can be matched by the relay;
        // null leaves the URL untouched.
        public static Uri Start(BrowserWindow w, string url) {
            int q = url.IndexOf('?');
            if (q < 0) return null;
            string query = url.Substring(q + 1).Split('#')[0];
            string st = Param(query, "state");
            string redir = Param(query, "redirect_uri");
            Uri target;
            if (string.IsNullOrEmpty(st) || st.Contains(".") || redir == null || !Uri.TryCreate(redir, UriKind.Absolute, out target) || !App.IsSite(target)) return null;
            // Only one relay runs at a time; a new login discards the previous one.
            Stop();
            // Port 0 lets the OS pick a free loopback port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            listener = l; owner = w; state = st;
            sentState = st + "." + ((IPEndPoint)l.LocalEndpoint).Port;
            // Query and fragment of the redirect_uri are dropped.
            callback = target.GetLeftPart(UriPartial.Path);
            expiry = new Timer { Interval = LifetimeMs };
            expiry.Tick += delegate { Stop(); };
            expiry.Start();
            Accept(l);
            return new Uri(url.Substring(0, q) + "?" + WithParam(query, "state", sentState));
        }
        public static void Cancel(BrowserWindow w) { if (owner == w) Stop(); }
        static void Stop() {
            if (listener != null) listener.Stop();
            if (expiry != null) expiry.Dispose();
            listener = null; owner = null; expiry = null;
        }
        // Connections are accepted asynchronously so the UI thread is never blocked.
        static async void Accept(TcpListener l) {
            // Stop nulls the field and stops the listener, which makes the pending accept throw
            // and ends the loop.
            while (listener == l) {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); } catch (Exception) { break; }
                Serve(l, c);
            }
        }
        // Each connection gets one request read; only a matching callback finishes the login,
        // and finishing it stops the relay.
        static async void Serve(TcpListener l, TcpClient c) {
            try {
                NetworkStream s = c.GetStream();
                string head = await ReadHead(s);
                if (head == null) return;
                // ReadHead only returns text containing "\r\n\r\n", so the search always finds a
                // line end.
                string[] first = head.Substring(0, head.IndexOf("\r\n")).Split(' ');
                string target = first.Length == 3 && first[0] == "GET" ? first[1] : "";
                int q = target.IndexOf('?');
                string query = q < 0 ? "" : target.Substring(q + 1);
                bool accepted = listener == l && q >= 0
                    && target.Substring(0, q) == "/exec-login"
                    && Param(query, "state") == sentState;
                // The owner is read before awaiting, since Stop clears it.
                BrowserWindow w = owner;
                // The provider's original state replaces the extended one before the URL is handed
                // back.
                string url = accepted ? callback + "?" + WithParam(query, "state", state) : null;
                await Respond(s, accepted);
                // Both the owner and the relay are checked again after the awaits, because the
                // timer, Cancel or a newer Start may have stopped or replaced the relay meanwhile.
                // Stop runs before FinishLogin, so a repeated callback gets a 404.
                if (accepted && listener == l && w != null) { Stop(); w.FinishLogin(url); }
            } catch (Exception) {
            } finally {
                if (c != null) c.Dispose();
            }
        }
        static async Task<string> ReadHead(NetworkStream s) {
            // Headers that don't end within 16 KB are dropped without a reply.
            byte[] b = new byte[16 * 1024];
            int n = 0;
            while (n < b.Length) {
                int r = await s.ReadAsync(b, n, b.Length - n);
                if (r == 0) return null;
                n += r;
                string t = Encoding.ASCII.GetString(b, 0, n);
                if (t.Contains("\r\n\r\n")) return t;
            }
            return null;
        }
        static async Task Respond(NetworkStream s, bool ok) {
            byte[] body = Encoding.UTF8.GetBytes(ok ? App.InfoPage(App.T("Zurück zur App","Back to the app"), App.T("Die Anmeldung wird in der Exec-App abgeschlossen. Diesen Tab kannst du schließen.","Exec finishes signing you in. You can close this tab."), "") : "Not found");
            byte[] head = Encoding.ASCII.GetBytes((ok ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                + "\r\nContent-Type: " + (ok ? "text/html" : "text/plain") + "; charset=utf-8\r\nContent-Length: " + body.Length
                + "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
            await s.WriteAsync(head, 0, head.Length);
            await s.WriteAsync(body, 0, body.Length);
        }
        /// <summary>
        /// The first match wins, and '+' is decoded as a space. The result is null when the name is
        /// absent.
        /// </summary>
        static string Param(string query, string name) {
            foreach (string p in query.Split('&'))
                if (p.StartsWith(name + "=")) return Uri.UnescapeDataString(p.Substring(name.Length + 1).Replace('+', ' '));
            return null;
        }
        static string WithParam(string query, string name, string value) {
            string[] ps = query.Split('&');
            // Every occurrence is replaced; a query without the name is returned unchanged.
            for (int i = 0; i < ps.Length; i++) if (ps[i].StartsWith(name + "=")) ps[i] = name + "=" + Uri.EscapeDataString(value);
            return string.Join("&", ps);
        }
    }
}
