// Stand-in for the Exec portal server and a login provider, for runs on this machine.
// ExecSite.exe PORT [--version V]: http://localhost:PORT/ is the site (pages, overlay page, update
// manifest and installer, login callback); http://127.0.0.1:PORT/ is the provider, another host.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

static class ExecSite
{
    static int port;
    static string version = "1.6.0";
    static byte[] installer;

    const string Head = "<!DOCTYPE html><html><head><meta charset=\"utf-8\">";
    const string Post = "<script>function post(o){window.chrome.webview.postMessage(o)}</script>";

    static string Home()
    {
        string provider = "http://127.0.0.1:" + port + "/oauth/authorize?client_id=4711&state=";
        string back = "&redirect_uri=" + Uri.EscapeDataString("http://localhost:" + port + "/auth/");
        string rnd = Guid.NewGuid().ToString("N").Substring(0, 12);
        return Head + "<title>Exec Portal</title><meta name=\"theme-color\" content=\"#f4f1e8\"></head><body style=\"background:#f4f1e8;font:15px sans-serif\">"
            + "<h1>Exec Portal</h1><p><a id=\"site\" href=\"/page\">Site page</a> <a id=\"off\" href=\"http://offsite.example/\">Off-site</a>"
            + " <a id=\"mail\" href=\"mailto:help@portal.example\">Mail</a></p>"
            + "<p><a id=\"discord\" href=\"" + provider + "d" + rnd + back + "discord\">Sign in with Discord</a> "
            + "<a id=\"roblox\" href=\"" + provider + "r" + rnd + back + "roblox\">Sign in with Roblox</a></p>"
            + "<p><button id=\"popup\" onclick=\"window.open('/popup','p','width=500,height=400')\">Popup</button>"
            + "<button id=\"popoff\" onclick=\"window.open('http://offsite.example/')\">Off-site popup</button>"
            + "<a id=\"blank\" href=\"/popup\" target=\"_blank\">Popup link</a>"
            + "<button id=\"popout\" onclick=\"window.open('/out')\">Popup that leads off-site</button>"
            + "<button id=\"fs\" onclick=\"document.fullscreenElement?document.exitFullscreen():document.documentElement.requestFullscreen()\">Fullscreen</button></p>"
            + "<p>Update: <span id=\"update\">?</span> <button id=\"check\" onclick=\"post({type:'app-update-check'})\">Check</button>"
            + "<button id=\"action\" onclick=\"post({type:'app-update-action'})\">Action</button></p>"
            + "<p><button id=\"game1\" onclick=\"post({type:'discord-presence',client_id:'123456789012345678',activity:{name:'Obby',details:'Playing Obby'}})\">Play Obby</button>"
            + "<button id=\"game2\" onclick=\"post({type:'discord-presence',client_id:'123456789012345678',activity:{name:'Tycoon',details:'Playing Tycoon'}})\">Play Tycoon</button>"
            + "<button id=\"stop\" onclick=\"post({type:'discord-presence',client_id:'123456789012345678',activity:null})\">Stop</button></p>"
            + Post + "<script>window.chrome.webview.addEventListener('message',function(e){var d=e.data;if(d.type==='app-update')"
            + "document.getElementById('update').textContent=d.phase+' '+d.version+' '+d.percent+'% '+d.error});post({type:'app-update-get'})</script></body></html>";
    }

    const string Overlay = Head + "<title>Overlay</title></head><body style=\"background:transparent;margin:0;font:13px sans-serif\">"
        + "<div id=\"panel\" style=\"position:absolute;left:20px;top:20px;width:320px;height:260px;background:#1c1e24;color:#eee;border-radius:12px;padding:8px;box-sizing:border-box;overflow:auto\">"
        + "<label><input id=\"on\" type=\"checkbox\" checked onchange=\"post({type:'ov-enabled',on:this.checked})\"> Overlay</label>"
        + " <input id=\"text\" placeholder=\"type\" onfocus=\"post({type:'ov-focus',on:true})\" onblur=\"post({type:'ov-focus',on:false})\">"
        + " <button id=\"stoptrack\" onclick=\"post({type:'ov-track-stop'})\">Stop</button>"
        + "<div><a id=\"site\" href=\"/page\">Site page</a> <a id=\"off\" href=\"http://offsite.example/\">Off-site</a></div>"
        + "<div id=\"lines\"></div><div id=\"log\"></div></div>" + Post
        + "<script>var open=true,panel=document.getElementById('panel');"
        + "function rects(){var r=panel.getBoundingClientRect();post({type:'ov-rects',dpr:devicePixelRatio,rects:open?[[r.left,r.top,r.width,r.height,12]]:[]})}"
        + "function log(t){var l=document.getElementById('log');l.textContent=t+' | '+l.textContent.substring(0,400)}"
        + "window.chrome.webview.addEventListener('message',function(e){var d=e.data;log(JSON.stringify(d));"
        + "if(d.type==='ov-toggle'){open=!open;panel.style.display=open?'':'none';rects()}"
        + "if(d.type==='ov-pick'){var h='';d.lines.forEach(function(l){h+='<button class=\"line\">'+l.t.replace(/</g,'&lt;')+'</button>'});"
        + "document.getElementById('lines').innerHTML=h;document.querySelectorAll('.line').forEach(function(b){b.onclick=function(){post({type:'ov-track',t:b.textContent})}})}});"
        + "post({type:'ov-enabled',on:true});rects()</script></body></html>";

    static void Main(string[] args)
    {
        port = int.Parse(args[0]);
        for (int i = 1; i + 1 < args.Length; i++) if (args[i] == "--version") version = args[i + 1];
        installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exec-Setup.exe"));
        var l = new HttpListener();
        l.Prefixes.Add("http://localhost:" + port + "/");
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        Console.WriteLine("ExecSite on http://localhost:" + port + "/ (update " + version + ")");
        while (true)
        {
            var c = l.GetContext();
            try { Serve(c); } catch (Exception e) { Console.WriteLine(e.Message); }
            try { c.Response.Close(); } catch (Exception) { }
        }
    }

    static void Send(HttpListenerContext c, string type, byte[] body)
    {
        c.Response.ContentType = type;
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
    }

    static void Page(HttpListenerContext c, string html) { Send(c, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html)); }

    static void Serve(HttpListenerContext c)
    {
        var q = c.Request.QueryString;
        string path = c.Request.Url.AbsolutePath, query = c.Request.Url.Query;
        Console.WriteLine(c.Request.Url.Host + " " + c.Request.Url.PathAndQuery);
        if (c.Request.Url.Host == "127.0.0.1")
        {
            // The provider: signs the user in at once and sends them back with a fresh code.
            if (path != "/oauth/authorize" || q["redirect_uri"] == null) { c.Response.StatusCode = 404; return; }
            c.Response.Redirect(q["redirect_uri"] + "?code=" + Guid.NewGuid().ToString("N").Substring(0, 10) + "&state=" + Uri.EscapeDataString(q["state"] ?? ""));
            return;
        }
        if (path == "/") Page(c, Home());
        else if (path == "/admin" && q["overlay"] == "1") Page(c, Overlay);
        else if (path == "/page") Page(c, Head + "<title>Site page</title></head><body><h1>Site page</h1><a id=\"home\" href=\"/\">Home</a></body></html>");
        else if (path == "/popup") Page(c, Head + "<title>Popup</title></head><body><h1>Popup</h1><button id=\"close\" onclick=\"window.close()\">Close</button></body></html>");
        else if (path == "/out") c.Response.Redirect("http://offsite.example/");
        else if (path == "/downloads/exec-desktop.json")
            using (var sha = SHA256.Create())
                Send(c, "application/json", Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"sha256\":\""
                    + BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "").ToLowerInvariant() + "\"}"));
        else if (path == "/downloads/Exec-Setup.exe")
        {
            // In twenty pieces, as over a slow line, so that a download shows its progress.
            c.Response.ContentType = "application/octet-stream";
            c.Response.ContentLength64 = installer.Length;
            for (int i = 0, from = 0, to; i < 20; i++, from = to)
            {
                to = installer.Length * (i + 1) / 20;
                c.Response.OutputStream.Write(installer, from, to - from);
                c.Response.OutputStream.Flush();
                Thread.Sleep(20);
            }
        }
        else if (path.StartsWith("/auth/"))
        {
            string provider = path.Substring(6), state = q["state"] ?? "";
            int dot = state.LastIndexOf('.');
            int relay;
            // The relay's port rides on the state: hand the browser on to the app's loopback relay.
            if (dot > 0 && int.TryParse(state.Substring(dot + 1), out relay))
                c.Response.Redirect("http://127.0.0.1:" + relay + "/exec-login" + query);
            else
                Page(c, Head + "<title>Signed in</title></head><body><h1>Signed in with " + HttpUtility.HtmlEncode(provider) + "</h1><p>code "
                    + HttpUtility.HtmlEncode(q["code"]) + ", state " + HttpUtility.HtmlEncode(state) + "</p></body></html>");
        }
        else c.Response.StatusCode = 404;
    }
}
