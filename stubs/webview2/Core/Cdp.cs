// Stand-in for the WebView2 runtime, for Linux builds: one headless chromium per environment,
// driven over the Chrome DevTools Protocol (one WebSocket, one attached session per page).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal Cdp Browser;
        internal string UserAgent;

        /// <summary>Kept for the real runtime's loader; the stand-in needs none.</summary>
        public static void SetLoaderDllFolderPath(string path) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.Run(async () =>
            {
                // When no folder is passed and the variable is unset, this searches each PATH
                // entry for a chromium, chromium-browser or chrome binary, whereas the real
                // CreateAsync looks for an installed WebView2 Runtime.
                string exe = FindBrowser(browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"));
                if (exe == null) throw new WebView2RuntimeNotFoundException("No chromium found for the WebView2 stand-in");
                // A null userDataFolder makes Directory.CreateDirectory throw here, while the real
                // runtime picks a default user data folder.
                Directory.CreateDirectory(userDataFolder);
                string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
                File.Delete(portFile);
                // The browser ends with the program, however that ends: a shell runs chromium and
                // stops it once the pipe from this process to its standard input closes.
                var psi = new ProcessStartInfo("/bin/sh", "-c 'exec 3<&0 </dev/null; \"$0\" \"$@\" & c=$!; (read x <&3; kill $c) & w=$!; wait $c; r=$?; kill $w; exit $r' \"" + exe + "\""
                    + " --headless --no-sandbox --remote-debugging-port=0 --disable-gpu --disable-quic --no-first-run"
                    + " --disable-background-networking --disable-component-update --disable-sync --hide-scrollbars --mute-audio"
                    + " \"--user-data-dir=" + userDataFolder + "\" " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
                Process p = Process.Start(psi);
                p.ErrorDataReceived += delegate { };
                p.OutputDataReceived += delegate { };
                p.BeginErrorReadLine();
                p.BeginOutputReadLine();
                string[] port = null;
                for (int i = 0; i < 300 && port == null; i++)
                {
                    if (p.HasExited) throw new WebView2RuntimeNotFoundException("chromium exited with " + p.ExitCode);
                    try { port = File.ReadAllLines(portFile); if (port.Length < 2) port = null; } catch (IOException) { }
                    if (port == null) await Task.Delay(100);
                }
                if (port == null) throw new WebView2RuntimeNotFoundException("chromium did not open its DevTools port");
                var env = new CoreWebView2Environment { Browser = new Cdp() };
                await env.Browser.Connect(new Uri("ws://127.0.0.1:" + port[0] + port[1]));
                var v = await env.Browser.Call(null, "Browser.getVersion");
                env.UserAgent = ((string)v["userAgent"]).Replace("HeadlessChrome", "Chrome");
                await env.Browser.Call(null, "Target.setDiscoverTargets", "discover", true);
                return env;
            });
        }

        static string FindBrowser(string folder)
        {
            var dirs = new List<string>();
            if (!string.IsNullOrEmpty(folder)) dirs.Add(folder);
            else dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (string d in dirs)
                foreach (string n in new[] { "chromium", "chromium-browser", "chrome" })
                    if (d.Length > 0 && File.Exists(Path.Combine(d, n))) return Path.Combine(d, n);
            return null;
        }
    }

    /// <summary>One DevTools connection: calls with ids, events handed to the page of their session.</summary>
    class Cdp
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        internal readonly Dictionary<string, CoreWebView2> Pages = new Dictionary<string, CoreWebView2>();
        int next;

        internal async Task Connect(Uri uri)
        {
            ws.Options.KeepAliveInterval = TimeSpan.Zero;
            await ws.ConnectAsync(uri, CancellationToken.None);
            var t = new Thread(Receive) { IsBackground = true, Name = "WebView2 stand-in CDP" };
            t.Start();
        }

        internal async Task<Dictionary<string, object>> Call(string session, string method, params object[] args)
        {
            var p = new Dictionary<string, object>();
            for (int i = 0; i + 1 < args.Length; i += 2) p[(string)args[i]] = args[i + 1];
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (calls) { id = ++next; calls[id] = tcs; }
            var msg = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", p } };
            if (session != null) msg["sessionId"] = session;
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(msg));
            await sending.WaitAsync();
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            return await tcs.Task;
        }

        void Receive()
        {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var buf = new byte[1 << 16];
            var msg = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var m = json.DeserializeObject(Encoding.UTF8.GetString(msg.ToArray())) as Dictionary<string, object>;
                    msg.SetLength(0);
                    object o;
                    if (m.TryGetValue("id", out o))
                    {
                        TaskCompletionSource<Dictionary<string, object>> tcs;
                        lock (calls) { if (calls.TryGetValue((int)o, out tcs)) calls.Remove((int)o); }
                        if (tcs == null) continue;
                        if (m.TryGetValue("error", out o)) tcs.TrySetException(new InvalidOperationException(json.Serialize(o)));
                        else tcs.TrySetResult(m.TryGetValue("result", out o) ? (Dictionary<string, object>)o : new Dictionary<string, object>());
                        continue;
                    }
                    var p = m.TryGetValue("params", out o) ? (Dictionary<string, object>)o : new Dictionary<string, object>();
                    string session = m.TryGetValue("sessionId", out o) ? (string)o : null;
                    string method = (string)m["method"];
                    CoreWebView2 page = null;
                    lock (Pages)
                    {
                        if (session != null) Pages.TryGetValue(session, out page);
                        else if (method == "Target.targetInfoChanged")
                        {
                            var info = (Dictionary<string, object>)p["targetInfo"];
                            foreach (var pg in Pages.Values) if (pg.TargetId == (string)info["targetId"]) page = pg;
                        }
                    }
                    if (page != null) page.OnEvent(method, p);
                }
            }
            catch (Exception) { }
            // When the connection drops, pending calls fail with an IOException, but no page
            // raises ProcessFailed, whereas the real runtime raises ProcessFailed with
            // BrowserProcessExited once the browser process ends.
            lock (calls) foreach (var c in calls.Values) c.TrySetException(new IOException("chromium is gone"));
        }
    }
}
