using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static ExecDesktop.Tests.Stage;

namespace ExecDesktop.Tests
{
    /// <summary>Job 18, Discord Rich Presence, against the Discord pipe stand-in.</summary>
    public class PresenceJobTests : IDisposable
    {
        static readonly List<string> discord = new List<string>();

        public PresenceJobTests()
        {
            Reset();
            lock (discord)
                if (discord.Count == 0)
                {
                    File.Delete(Path.Combine(Environment.GetEnvironmentVariable("TMPDIR") ?? "/tmp", "CoreFxPipe_discord-ipc-0"));
                    Start(Stub("discord", "DiscordIpc.exe"), "", discord);
                }
            // The pipe is free: the stand-in waits for a client.
            Wait(() => { lock (discord) return discord.Count > 0 && discord[discord.Count - 1].Contains("waiting on discord-ipc-0"); }, "the pipe", 30000);
        }

        public void Dispose() { CloseAll(); }

        static string Until(string text, int from = 0)
        {
            string hit = null;
            Wait(() => { lock (discord) hit = discord.Skip(from).FirstOrDefault(l => l.Contains(text)); return hit != null; }, text, 30000);
            return hit;
        }

        static int Seen() { lock (discord) return discord.Count; }

        static string StartTime(string line) { return Regex.Match(line, "\"timestamps\":\\{\"start\":(\\d+)").Groups[1].Value; }

        [Fact]
        public void PageSetsKeepsTheStartTimeClearsAndStopClears()
        {
            var w = Main();
            int n = Seen();
            Script(() => w.Core, "document.getElementById('game1').click()");
            string first = StartTime(Until("\"name\":\"Obby\"", n));
            Assert.NotEmpty(first);
            n = Seen();
            Script(() => w.Core, "post({type:'discord-presence',client_id:'123456789012345678',activity:{name:'Obby',details:'Level 2'}})");
            Assert.Equal(first, StartTime(Until("Level 2", n)));
            n = Seen();
            Script(() => w.Core, "document.getElementById('stop').click()");
            Until("cleared", n);
            n = Seen();
            Script(() => w.Core, "document.getElementById('game2').click()");
            Until("Tycoon", n);
            n = Seen();
            App.Presence.Stop();
            Until("cleared", n);
        }

        [Fact]
        public void BadMessagesAreIgnoredAndErrorsLogged()
        {
            var p = new DiscordPresence();
            int n = Seen();
            p.Handle("{not json");
            p.Handle("{\"type\":\"discord-presence\",\"client_id\":\"12ab\",\"activity\":{\"name\":\"X\"}}");
            p.Handle("{\"type\":\"other\",\"client_id\":\"123456789012345678\",\"activity\":{\"name\":\"X\"}}");
            // Nothing of these is taken: no connection to the pipe, no activity.
            Thread.Sleep(2000);
            Assert.Equal(n, Seen());
            p.Handle("{\"type\":\"discord-presence\",\"client_id\":\"223456789012345678\",\"activity\":{\"name\":\"Bad\",\"details\":\"x\"}}");
            string log = Path.Combine(App.DataDir, "discord.log");
            Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("\"evt\":\"ERROR\""), "the logged error");
            lock (discord) Assert.DoesNotContain(discord.Skip(n), l => l.Contains("SET_ACTIVITY"));
            p.Stop();
        }
    }
}
