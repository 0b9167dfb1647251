/*
 * Forwards presence messages from the desktop bridge to Discord's local IPC pipe. Handle filters a
 * message and stamps a start time that stays fixed while the activity name is unchanged. Set then
 * records the wanted id and activity under gate, bumps wantVersion and starts one background
 * worker. Run snapshots that state, drains incoming frames, drops the pipe when the client id
 * changes, and sends SET_ACTIVITY at most once per MinInterval while the wanted version differs
 * from the sent one. Stop sets stopping so the worker clears the presence and exits. Each frame is
 * two Int32 values in BitConverter byte order (opcode, length) followed by UTF-8 JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ExecDesktop
{
    /// <summary>
    /// Sendet die Discord-Rich-Presence direkt ueber Discords lokalen IPC-Pipe
    /// (\\.\pipe\discord-ipc-0 bis -9), ohne PowerShell-Kind-Prozess.
    /// Handshake (Opcode 0 { v, client_id }) und Frames werden als UTF-8 gesendet.
    /// Frames von Discord werden im Arbeitsthread ohne Blockieren geleert.
    /// Nach einem fehlgeschlagenen Versuch wird fruehestens nach 15 s erneut verbunden.
    /// </summary>
    internal sealed class DiscordPresence
    {
        private const int OpHandshake = 0;
        private const int OpFrame = 1;
        private const int OpClose = 2;
        private const int OpPing = 3;
        private const int OpPong = 4;
        /// <summary>
        /// Connect appends the digits 0 to 9 to this to probe pipes in order.
        /// </summary>
        private const string PipeBase = "discord-ipc-";
        /// <summary>
        /// Changes that arrive sooner wait for a later loop pass, so only the newest one is sent.
        /// </summary>
        private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Guards wantId, wantActivity, wantVersion, stopping and worker, which the caller's thread
        /// writes and Run reads.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Set and Stop signal this to cut the worker's 1 s or 5 s wait short.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private string wantId;
        private string wantActivity;
        /// <summary>
        /// Incremented on each accepted change; Run sends when it differs from sentVersion, which
        /// Connect resets to -1 so the first pass after a handshake always sends.
        /// </summary>
        private int wantVersion;
        private int sentVersion = -1;
        private bool stopping;
        private Thread worker;
        /// <summary>
        /// Activity name that startTime belongs to; a startTime of 0 means none has been taken yet.
        /// </summary>
        private string startName;
        private long startTime;
        private DateTime lastSend = DateTime.MinValue;
        /// <summary>
        /// Connect moves this 15 s ahead before each attempt, and Run does so after each failure.
        /// </summary>
        private DateTime nextAttempt = DateTime.MinValue;
        private NamedPipeClientStream pipe;
        /// <summary>
        /// Client id used in the open pipe's handshake; a different wanted id forces a disconnect.
        /// </summary>
        private string pipeId;
        /// <summary>
        /// The single outstanding read on pipe; Pump replaces it only after it completes.
        /// </summary>
        private Task<Frame> pendingRead;

        private class Frame
        {
            public int Op;
            public string Json;
        }

        /// <summary>
        /// {"type":"discord-presence","client_id":"...","activity":{...} | null}
        /// aus der Desktop-Bridge. activity null loescht die Presence.
        /// Der Startzeitpunkt wird entkoppelt von der Webseite gehalten und bleibt
        /// gleich, solange dasselbe Spiel weiterlaeuft (Pipe wird nur dann neu
        /// aufgebaut, wenn die App wechselt).
        /// </summary>
        public void Handle(string messageJson)
        {
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> message;
            // Input that fails to parse, or is not a JSON object, is ignored.
            try { message = serializer.DeserializeObject(messageJson) as Dictionary<string, object>; }
            catch (Exception) { return; }
            object o;
            if (message == null || !message.TryGetValue("type", out o)
                || o as string != "discord-presence")
            {
                return;
            }
            // A missing or non-numeric client_id, or one that is not 15 to 21 characters long,
            // drops the message.
            string id = message.TryGetValue("client_id", out o) ? o as string : null;
            if (!IsSnowflake(id))
            {
                return;
            }
            // A missing activity, or one that is not an object (JSON null included), clears the
            // presence.
            var activity = message.TryGetValue("activity", out o)
                ? o as Dictionary<string, object> : null;
            if (activity == null)
            {
                Set(id, null);
                return;
            }
            string name = activity.TryGetValue("name", out o) ? o as string : null;
            // Example: two messages named "X" keep the first startTime, and a later "Y" resets it
            // to now. A null name also counts as a name, so repeated null names keep the time.
            if (name != startName || startTime == 0)
            {
                startName = name;
                startTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            // Replaces any timestamps in the message, so the elapsed time depends only on
            // startTime.
            activity["timestamps"] = new Dictionary<string, object> { { "start", startTime } };
            Set(id, serializer.Serialize(activity));
        }

        /// <summary>
        /// Accepts only 15 to 21 ASCII digits. An 18-digit string passes, while a 14-digit string
        /// or one containing a letter fails.
        /// </summary>
        private static bool IsSnowflake(string s)
        {
            if (s == null || s.Length < 15 || s.Length > 21)
            {
                return false;
            }
            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        private void Set(string id, string activity)
        {
            lock (gate)
            {
                // A duplicate returns before wake.Set, so it neither bumps the version nor causes
                // a resend.
                if (id == wantId && activity == wantActivity)
                {
                    return;
                }
                wantId = id;
                wantActivity = activity;
                wantVersion++;
                // The worker is created once; the field is never cleared, so a second worker is
                // never started.
                if (worker == null)
                {
                    worker = new Thread(Run) { IsBackground = true, Name = "Discord-Status" };
                    worker.Start();
                }
            }
            wake.Set();
        }

        /// <summary>Loescht die Presence und beendet den Thread vor dem Prozessende.</summary>
        public void Stop()
        {
            Thread w;
            lock (gate)
            {
                stopping = true;
                w = worker;
            }
            wake.Set();
            if (w != null)
            {
                // Waits at most 2 s so shutdown is not held up by a stalled pipe.
                w.Join(2000);
            }
        }

        private void Run()
        {
            while (true)
            {
                string id, activity;
                int version;
                bool halt;
                // Works on a snapshot so the pipe I/O below runs without holding gate.
                lock (gate)
                {
                    id = wantId;
                    activity = wantActivity;
                    version = wantVersion;
                    halt = stopping;
                }
                try
                {
                    // Inbound frames are drained first, so a closed or broken pipe surfaces before
                    // anything is sent.
                    if (pipe != null)
                    {
                        Pump();
                    }
                    // On shutdown the presence is cleared with an activity-less SET_ACTIVITY
                    // before closing. An id change only closes, so the next pass can handshake
                    // with the new id.
                    if (pipe != null && (halt || pipeId != id))
                    {
                        if (halt)
                        {
                            Send(null);
                        }
                        Disconnect();
                    }
                    if (halt)
                    {
                        break;
                    }
                    // With no activity, nothing needs a pipe; otherwise connect only once the
                    // back-off time has passed.
                    if (pipe == null && activity != null && DateTime.UtcNow >= nextAttempt)
                    {
                        Connect(id);
                    }
                    // Example: three changes within 4 s of a send are skipped on each wake; once 4
                    // s have passed, only the newest activity and version go out.
                    if (pipe != null && sentVersion != version
                        && DateTime.UtcNow - lastSend >= MinInterval)
                    {
                        Send(activity);
                        sentVersion = version;
                        lastSend = DateTime.UtcNow;
                    }
                }
                catch (Exception)
                {
                    // Any failure drops the pipe and delays the next connect by 15 s; during
                    // shutdown the loop just exits.
                    Disconnect();
                    if (halt)
                    {
                        break;
                    }
                    nextAttempt = DateTime.UtcNow.AddSeconds(15);
                }
                // Polls every second while connected so Pump answers pings, and every 5 s
                // otherwise.
                wake.WaitOne(pipe != null ? 1000 : 5000);
            }
        }

        private void Connect(string id)
        {
            nextAttempt = DateTime.UtcNow.AddSeconds(15);
            // Stops at the first index whose handshake succeeds, because pipe is then non-null.
            for (int i = 0; i < 10 && pipe == null; i++)
            {
                string name = PipeBase + i;
                // Names that Native.WaitNamedPipe rejects are skipped without opening a stream.
                if (!Native.WaitNamedPipe("\\\\.\\pipe\\" + name, 1))
                {
                    continue;
                }
                var candidate = new NamedPipeClientStream(".", name,
                                                          PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    candidate.Connect(1000);
                    Write(candidate, OpHandshake, "{\"v\":1,\"client_id\":\"" + id + "\"}");
                    var first = ReadFrameAsync(candidate);
                    // The handshake counts only if the first reply comes within 5 s and is an
                    // OpFrame. A timeout, a closed stream or any other opcode discards the
                    // candidate and moves on to the next index.
                    if (!first.Wait(5000) || first.Result == null || first.Result.Op != OpFrame)
                    {
                        throw new IOException("Discord-Handshake fehlgeschlagen");
                    }
                    pipe = candidate;
                    pipeId = id;
                    sentVersion = -1;
                    pendingRead = ReadFrameAsync(candidate);
                }
                catch (Exception)
                {
                    candidate.Dispose();
                }
            }
        }

        /// <summary>Wertet nur abgeschlossene Lesevorgaenge aus (keine Wartezeit).</summary>
        private void Pump()
        {
            // Never blocks: it handles only reads that have already finished, queuing a fresh read
            // after each one.
            while (pendingRead.IsCompleted)
            {
                // A faulted read rethrows here and reaches the catch in Run.
                Frame frame = pendingRead.Result;
                if (frame == null || frame.Op == OpClose)
                {
                    throw new IOException("Discord hat die Verbindung beendet");
                }
                if (frame.Op == OpPing)
                {
                    // Pongs echo the ping's body.
                    Write(pipe, OpPong, frame.Json);
                }
                else if (frame.Json.Contains("\"evt\":\"ERROR\""))
                {
                    try
                    {
                        // WriteAllText replaces the file, so only the latest error is kept; write
                        // failures are swallowed and leave the connection intact.
                        File.WriteAllText(
                            Path.Combine(App.DataDir, "discord.log"),
                            DateTime.Now.ToString("s") + " " + frame.Json);
                    }
                    catch (Exception)
                    {
                    }
                }
                pendingRead = ReadFrameAsync(pipe);
            }
        }

        /// <summary>SET_ACTIVITY setzen (activity=null loescht sie).</summary>
        private void Send(string activity)
        {
            // The activity is already-serialized JSON and is spliced in as is, next to this
            // process id and a fresh nonce. Omitting it clears the presence.
            Write(pipe, OpFrame,
                  "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":"
                  + Process.GetCurrentProcess().Id
                  + (activity != null ? ",\"activity\":" + activity : "")
                  + "},\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"}");
        }

        private void Disconnect()
        {
            if (pipe != null)
            {
                // Errors from Dispose are ignored, and the fields are cleared regardless so a
                // later pass can reconnect.
                try { pipe.Dispose(); } catch (Exception) { }
            }
            pipe = null;
            pipeId = null;
            pendingRead = null;
        }

        /// <summary>
        /// The length field counts UTF-8 bytes, not characters. Example: "{}" gives a 10-byte
        /// buffer whose length field is 2.
        /// </summary>
        private static void Write(Stream s, int op, string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            var buffer = new byte[8 + payload.Length];
            BitConverter.GetBytes(op).CopyTo(buffer, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(buffer, 4);
            payload.CopyTo(buffer, 8);
            s.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns null when the stream ends before a whole frame arrives; callers treat that as a
        /// closed connection.
        /// </summary>
        private static async Task<Frame> ReadFrameAsync(Stream s)
        {
            byte[] header = await ReadExactAsync(s, 8).ConfigureAwait(false);
            if (header == null)
            {
                return null;
            }
            int length = BitConverter.ToInt32(header, 4);
            // Negative lengths and lengths over 1048576 bytes throw before any body buffer is
            // allocated.
            if (length < 0 || length > 1048576)
            {
                throw new IOException("Discord-IPC: ungueltiger Frame");
            }
            byte[] body = await ReadExactAsync(s, length).ConfigureAwait(false);
            if (body == null)
            {
                return null;
            }
            return new Frame
            {
                Op = BitConverter.ToInt32(header, 0),
                Json = Encoding.UTF8.GetString(body)
            };
        }

        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than asked for. A 0-byte read means end
        /// of stream and yields null even after partial data. With n at 0, it returns an empty
        /// array without reading.
        /// </summary>
        private static async Task<byte[]> ReadExactAsync(Stream s, int n)
        {
            var buffer = new byte[n];
            int done = 0;
            while (done < n)
            {
                int read = await s.ReadAsync(buffer, done, n - done).ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }
                done += read;
            }
            return buffer;
        }
    }
}
