// Stand-in for the WebView2 runtime, for Linux builds: the types and members of
// Microsoft.Web.WebView2.Core that src/ uses. The page itself runs in Debian's chromium (Cdp.cs).
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// The real enum has more kinds than these three.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
        CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
        ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled,
        RedirectFailed, UnexpectedError
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2 Owner;
        string userAgent;
        /// <summary>
        /// These four settings default to false and change nothing in the page, whereas the real
        /// ones default to true and turn DevTools, context menus, the status bar and zoom on or
        /// off.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }

        public string UserAgent
        {
            get { return userAgent; }
            set { userAgent = value; Owner.Send("Emulation.setUserAgentOverride", "userAgent", value); }
        }

        internal CoreWebView2Settings(CoreWebView2 owner, string ua) { Owner = owner; userAgent = ua; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2WindowFeatures
    {
        public bool HasSize { get; internal set; }
        public uint Width { get; internal set; }
        public uint Height { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal Task Done { get { return done.Task; } }
        public void Complete() { done.TrySetResult(true); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public string Uri { get; internal set; }
        public CoreWebView2WindowFeatures WindowFeatures { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = Deferral ?? new CoreWebView2Deferral(); }
    }
}
