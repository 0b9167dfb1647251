// Stand-in for the WebView2 runtime, for Linux builds: one page (a chromium target) with the
// members and events of CoreWebView2 that src/ uses, raised on the UI thread that created it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        // window.chrome.webview, window.open, target=_blank, window.close and fullscreen reach the
        // app through the binding __wv2; clicks mark the next navigation as the user's.
        const string PageScript = @"(function(){
var post=function(o){o.href=location.href;__wv2(JSON.stringify(o));};
var ls=[];
window.chrome=window.chrome||{};
window.chrome.webview={postMessage:function(d){post({k:'msg',d:JSON.stringify(d)});},
 addEventListener:function(t,f){if(t==='message')ls.push(f);},removeEventListener:function(t,f){ls=ls.filter(function(x){return x!==f;});},
 __dispatch:function(d){ls.slice().forEach(function(f){f({data:d,source:null});});}};
window.open=function(u,n,f){post({k:'open',url:new URL(u||'about:blank',location.href).href,features:f||''});return null;};
window.close=function(){post({k:'close'});};
var fs=null;
Element.prototype.requestFullscreen=function(){fs=this;post({k:'fs',on:true});document.dispatchEvent(new Event('fullscreenchange'));return Promise.resolve();};
Object.defineProperty(document,'fullscreenElement',{get:function(){return fs;}});
document.exitFullscreen=function(){fs=null;post({k:'fs',on:false});document.dispatchEvent(new Event('fullscreenchange'));return Promise.resolve();};
addEventListener('click',function(e){post({k:'click'});var a=e.target.closest&&e.target.closest('a[target=_blank]');
 if(a){e.preventDefault();post({k:'open',url:a.href,features:''});}},true);
})();";

        internal readonly Cdp Browser;
        internal readonly string TargetId, Session;
        readonly SynchronizationContext ui;
        readonly CoreWebView2Settings settings;
        readonly SemaphoreSlim resizing = new SemaphoreSlim(1);
        DateTime clickedAt = DateTime.MinValue;
        volatile bool closed;
        string title = "";
        string documentUrl;

        public string Source { get; private set; }
        public string DocumentTitle { get { return title; } }
        public bool ContainsFullScreenElement { get; private set; }
        /// <summary>
        /// Setting this level has no effect in this stub; the real runtime uses it to ask the
        /// browser to reduce its memory use.
        /// </summary>
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }
        public CoreWebView2Settings Settings { get { return settings; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<object> WindowCloseRequested;

        /// <summary>A new screencast frame (PNG bytes) for the control to paint.</summary>
        internal event Action<byte[]> Frame;

        CoreWebView2(CoreWebView2Environment env, string target, string session)
        {
            Browser = env.Browser;
            TargetId = target;
            Session = session;
            // Without a SynchronizationContext on the creating thread, events are posted to
            // thread-pool threads, while the real CoreWebView2 stays bound to the UI thread that
            // created it.
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            settings = new CoreWebView2Settings(this, env.UserAgent);
            Source = "about:blank";
        }

        internal static async Task<CoreWebView2> Create(CoreWebView2Environment env, Size size, Color background)
        {
            var t = await env.Browser.Call(null, "Target.createTarget", "url", "about:blank");
            string target = (string)t["targetId"];
            var s = await env.Browser.Call(null, "Target.attachToTarget", "targetId", target, "flatten", true);
            var page = new CoreWebView2(env, target, (string)s["sessionId"]);
            lock (env.Browser.Pages) env.Browser.Pages[page.Session] = page;
            foreach (string domain in new[] { "Page", "Runtime", "Network", "Inspector" })
                await page.Call(domain + ".enable");
            await page.Call("Fetch.enable", "patterns", new object[] { new Dictionary<string, object> { { "resourceType", "Document" } } });
            await page.Call("Runtime.addBinding", "name", "__wv2");
            await page.Call("Page.addScriptToEvaluateOnNewDocument", "source", PageScript);
            await page.Call("Emulation.setFocusEmulationEnabled", "enabled", true);
            await page.Call("Emulation.setDefaultBackgroundColorOverride", "color", new Dictionary<string, object> {
                { "r", (int)background.R }, { "g", (int)background.G }, { "b", (int)background.B }, { "a", background.A / 255.0 } });
            await page.Resize(size);
            return page;
        }

        internal Task<Dictionary<string, object>> Call(string method, params object[] args)
        {
            return Browser.Call(Session, method, args);
        }

        /// <summary>Fire and forget, for calls whose answer nobody waits for.</summary>
        internal void Send(string method, params object[] args)
        {
            Call(method, args).ContinueWith(t => { var x = t.Exception; });
        }

        internal async Task Resize(Size size)
        {
            if (size.Width < 1 || size.Height < 1) return;
            // One resize at a time, in the order asked, so that the last size is the one that stays.
            await resizing.WaitAsync();
            try
            {
                await Call("Emulation.setDeviceMetricsOverride", "width", size.Width, "height", size.Height, "deviceScaleFactor", 1, "mobile", false);
                await Call("Page.stopScreencast");
                await Call("Page.startScreencast", "format", "png", "maxWidth", size.Width, "maxHeight", size.Height, "everyNthFrame", 1);
            }
            finally { resizing.Release(); }
        }

        /// <summary>Nothing reaches the app from a closed page.</summary>
        void OnUi(Action a) { ui.Post(delegate { if (!closed) a(); }, null); }

        /// <summary>Closes the page (its chromium target); the control's Dispose calls it.</summary>
        internal void Close()
        {
            closed = true;
            lock (Browser.Pages) Browser.Pages.Remove(Session);
            Browser.Call(null, "Target.closeTarget", "targetId", TargetId).ContinueWith(t => { var x = t.Exception; });
        }

        public void Navigate(string uri)
        {
            clickedAt = DateTime.MinValue;
            // A malformed uri is sent as it is, and no exception reaches the caller, unlike the
            // real Navigate, which throws ArgumentException.
            Send("Page.navigate", "url", uri);
        }

        public void NavigateToString(string html)
        {
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)));
        }

        public void Reload() { Send("Page.reload"); }

        public async Task<string> ExecuteScriptAsync(string script)
        {
            var r = await Call("Runtime.evaluate", "expression", script, "returnByValue", true, "awaitPromise", true);
            var res = (Dictionary<string, object>)r["result"];
            object v;
            return res.TryGetValue("value", out v) ? new JavaScriptSerializer().Serialize(v) : "null";
        }

        public void PostWebMessageAsJson(string json)
        {
            Send("Runtime.evaluate", "expression", "window.chrome&&window.chrome.webview&&window.chrome.webview.__dispatch&&window.chrome.webview.__dispatch(" + json + ")");
        }

        internal void Input(string method, params object[] args) { Send(method, args); }

        static CoreWebView2WebErrorStatus ErrorOf(string net)
        {
            switch (net)
            {
                case "net::ERR_CONNECTION_REFUSED": return CoreWebView2WebErrorStatus.CannotConnect;
                case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "net::ERR_CONNECTION_ABORTED": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "net::ERR_CONNECTION_CLOSED": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "net::ERR_INTERNET_DISCONNECTED": return CoreWebView2WebErrorStatus.Disconnected;
                case "net::ERR_ADDRESS_UNREACHABLE": return CoreWebView2WebErrorStatus.ServerUnreachable;
                case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
                case "net::ERR_CERT_DATE_INVALID": return CoreWebView2WebErrorStatus.CertificateExpired;
                case "net::ERR_CERT_AUTHORITY_INVALID": return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                case "net::ERR_TOO_MANY_REDIRECTS": return CoreWebView2WebErrorStatus.RedirectFailed;
            }
            return net.EndsWith("TIMED_OUT") ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.Unknown;
        }

        /// <summary>Called on the CDP thread; everything the app sees goes to the UI thread.</summary>
        internal void OnEvent(string method, Dictionary<string, object> p)
        {
            object o;
            switch (method)
            {
                case "Page.screencastFrame":
                    Send("Page.screencastFrameAck", "sessionId", p["sessionId"]);
                    byte[] png = Convert.FromBase64String((string)p["data"]);
                    OnUi(() => { if (Frame != null) Frame(png); });
                    break;
                case "Fetch.requestPaused":
                    if ((string)p["frameId"] != TargetId) { Send("Fetch.continueRequest", "requestId", p["requestId"]); break; }
                    string url = (string)((Dictionary<string, object>)p["request"])["url"];
                    // A click counts for the one navigation that follows it within a second.
                    bool user = (DateTime.UtcNow - clickedAt).TotalMilliseconds < 1000;
                    clickedAt = DateTime.MinValue;
                    OnUi(() =>
                    {
                        var a = new CoreWebView2NavigationStartingEventArgs { Uri = url, IsUserInitiated = user };
                        if (NavigationStarting != null) NavigationStarting(this, a);
                        if (a.Cancel) Send("Fetch.failRequest", "requestId", p["requestId"], "errorReason", "Aborted");
                        else { documentUrl = url; Send("Fetch.continueRequest", "requestId", p["requestId"]); }
                    });
                    break;
                case "Network.loadingFailed":
                    if (p.TryGetValue("type", out o) && (string)o == "Document" && documentUrl != null)
                    {
                        string failed = documentUrl, error = (string)p["errorText"];
                        documentUrl = null;
                        OnUi(() =>
                        {
                            Source = failed;
                            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = ErrorOf(error) });
                        });
                    }
                    break;
                case "Page.frameNavigated":
                    var frame = (Dictionary<string, object>)p["frame"];
                    if (frame.ContainsKey("parentId")) break;
                    string at = (string)frame["url"];
                    if (at.StartsWith("chrome-error:")) break;
                    documentUrl = null;
                    OnUi(() => Source = at.StartsWith("data:") ? "about:blank" : at);
                    break;
                case "Page.domContentEventFired":
                    OnUi(() => { if (DOMContentLoaded != null) DOMContentLoaded(this, new CoreWebView2DOMContentLoadedEventArgs()); });
                    // The browser does not always report a title that the document sets.
                    Call("Runtime.evaluate", "expression", "document.title").ContinueWith(r =>
                    {
                        if (r.Status == TaskStatus.RanToCompletion) SetTitle((string)((Dictionary<string, object>)r.Result["result"])["value"]);
                    });
                    break;
                case "Page.loadEventFired":
                    OnUi(() => { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true }); });
                    break;
                case "Target.targetInfoChanged":
                    SetTitle((string)((Dictionary<string, object>)p["targetInfo"])["title"]);
                    break;
                // Only a crashed renderer raises ProcessFailed here, so the other failure kinds
                // that the real runtime reports never occur.
                case "Inspector.targetCrashed":
                    OnUi(() => { if (ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited }); });
                    break;
                case "Runtime.bindingCalled":
                    if ((string)p["name"] == "__wv2") OnBinding(new JavaScriptSerializer().DeserializeObject((string)p["payload"]) as Dictionary<string, object>);
                    break;
            }
        }

        void SetTitle(string t)
        {
            OnUi(() =>
            {
                if (t == title) return;
                title = t;
                if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            });
        }

        void OnBinding(Dictionary<string, object> m)
        {
            string href = (string)m["href"];
            switch ((string)m["k"])
            {
                case "click":
                    clickedAt = DateTime.UtcNow;
                    break;
                case "msg":
                    OnUi(() =>
                    {
                        if (WebMessageReceived != null)
                            WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = href, WebMessageAsJson = (string)m["d"] });
                    });
                    break;
                case "close":
                    OnUi(() => { if (WindowCloseRequested != null) WindowCloseRequested(this, null); });
                    break;
                case "fs":
                    OnUi(() =>
                    {
                        ContainsFullScreenElement = (bool)m["on"];
                        if (ContainsFullScreenElementChanged != null) ContainsFullScreenElementChanged(this, null);
                    });
                    break;
                case "open":
                    OnUi(() => OpenWindow((string)m["url"], (string)m["features"]));
                    break;
            }
        }

        async void OpenWindow(string url, string features)
        {
            var f = new CoreWebView2WindowFeatures();
            uint w = 0, h = 0;
            foreach (string part in features.Split(','))
            {
                string[] kv = part.Split('=');
                if (kv.Length != 2) continue;
                string k = kv[0].Trim().ToLowerInvariant();
                uint n;
                // Only width and height are read, and both must parse to get a size; the real
                // feature object also carries position and other features.
                if (!uint.TryParse(kv[1].Trim().Replace("px", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) continue;
                if (k == "width") w = n;
                if (k == "height") h = n;
            }
            if (w > 0 && h > 0) { f.HasSize = true; f.Width = w; f.Height = h; }
            var a = new CoreWebView2NewWindowRequestedEventArgs { Uri = url, WindowFeatures = f };
            if (NewWindowRequested != null) NewWindowRequested(this, a);
            if (a.Deferral != null) await a.Deferral.Done;
            // When no handler sets NewWindow, nothing opens and Handled is never read, whereas the
            // real runtime opens its own popup window unless Handled is true or NewWindow is set.
            if (a.NewWindow != null) a.NewWindow.Navigate(url);
        }
    }
}
