// Stand-in for the Discord client's IPC pipe (discord-ipc-0), for Rich Presence runs: it answers the
// handshake, SET_ACTIVITY, pings and unknown commands as frames (op and length as little-endian
// 32-bit ints, then UTF-8 JSON), prints each activity it is given, answers an activity text that is
// not 2 to 128 characters with an ERROR event, and serves one client after another.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

static class DiscordIpc
{
    static void Main()
    {
        var json = new JavaScriptSerializer();
        while (true)
        {
            using (var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
            {
                Console.WriteLine("waiting on discord-ipc-0");
                pipe.WaitForConnection();
                string client = null;
                try
                {
                    while (true)
                    {
                        byte[] head = Read(pipe, 8);
                        if (head == null) break;
                        int op = BitConverter.ToInt32(head, 0);
                        byte[] body = Read(pipe, BitConverter.ToInt32(head, 4));
                        if (body == null) break;
                        string text = Encoding.UTF8.GetString(body);
                        var m = json.DeserializeObject(text) as Dictionary<string, object>;
                        object o;
                        if (op == 0)
                        {
                            client = m != null && m.TryGetValue("client_id", out o) ? o as string : null;
                            long id;
                            if (client == null || !long.TryParse(client, out id)) { Write(pipe, 2, "{\"code\":4000,\"message\":\"Invalid client ID\"}"); break; }
                            Write(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1,\"user\":{\"username\":\"stand-in\"}}}");
                        }
                        else if (op == 1)
                        {
                            string cmd = m.TryGetValue("cmd", out o) ? o as string : null;
                            string nonce = m.TryGetValue("nonce", out o) ? o as string : null;
                            var a = m.TryGetValue("args", out o) ? o as Dictionary<string, object> : null;
                            object act = a != null && a.TryGetValue("activity", out o) ? o : null;
                            string bad = Invalid(act as Dictionary<string, object>);
                            if (cmd == "SET_ACTIVITY" && a != null && bad == null)
                            {
                                Console.WriteLine("SET_ACTIVITY client " + client + " pid " + a["pid"] + " " + (act == null ? "cleared" : json.Serialize(act)));
                                Write(pipe, 1, json.Serialize(new Dictionary<string, object> { { "cmd", cmd }, { "nonce", nonce }, { "evt", null }, { "data", act } }));
                            }
                            else
                                Write(pipe, 1, json.Serialize(new Dictionary<string, object> { { "cmd", cmd }, { "nonce", nonce }, { "evt", "ERROR" },
                                    { "data", new Dictionary<string, object> { { "code", 4000 }, { "message", bad ?? "Unknown command " + cmd } } } }));
                        }
                        else if (op == 3) Write(pipe, 4, text);
                        else if (op == 2) break;
                    }
                }
                catch (IOException) { }
                Console.WriteLine("client gone");
            }
        }
    }

    /// <summary>Texts of an activity are strings of 2 to 128 characters.</summary>
    static string Invalid(Dictionary<string, object> activity)
    {
        if (activity != null)
            foreach (string k in new[] { "details", "state" })
                if (activity.ContainsKey(k) && (!(activity[k] is string) || ((string)activity[k]).Length < 2 || ((string)activity[k]).Length > 128))
                    return "child \"" + k + "\" must be a string of 2 to 128 characters";
        return null;
    }

    static byte[] Read(Stream s, int n)
    {
        var b = new byte[n];
        for (int done = 0, r; done < n; done += r)
            if ((r = s.Read(b, done, n - done)) == 0) return null;
        return b;
    }

    static void Write(Stream s, int op, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        var frame = new byte[8 + body.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        s.Write(frame, 0, frame.Length);
        s.Flush();
    }
}
