using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Xunit.Sdk;

namespace Hoard.Tests.Jobs
{
    /// <summary>Three processes of the start on 127.0.0.1: a dedicated server and two clients, driven by typed lines.</summary>
    public sealed class TwoPlayerTests
    {
        // admin over hoard_Admin / hoard_AdminResp; requests carried, Open served, windows pushed,
        // tables sent on join; the ward store and its permitted list; NetFeature: no client session on a dedicated server.
        [Fact]
        public void DedicatedServerServesTwoPlayersInOneWardStore()
        {
            string root = Path.Combine(Path.GetTempPath(), "hoard-2p-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "srv"));
            File.WriteAllText(Path.Combine(root, "srv", "adminlist.txt"), "Alice\n");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var procs = new List<Proc>();
            try
            {
                Proc srv = new Proc(procs, "--server " + port + " --data \"" + Path.Combine(root, "srv") + "\"");
                srv.Wait(90, "[play] dedicated server");
                Proc a = new Proc(procs, "--connect " + port + " --name Alice --data \"" + Path.Combine(root, "a") + "\"");
                Proc b = new Proc(procs, "--connect " + port + " --name Bob --data \"" + Path.Combine(root, "b") + "\"");
                a.Wait(90, "[play] joined");
                b.Wait(90, "[play] joined");

                // A client's hoard command: answered for an admin, refused with the reason for anyone else.
                a.Do("hoard stats", "[console] hoard stats: PlayWorld.hoard: ");
                b.Do("hoard stats", "[console] hoard: only server admins can use these commands (not in the server's admin list)");

                // Alice builds a Hoard in her ward; Bob, not permitted, is refused by the server.
                a.Do("give SwordIron magic=2 effects=AddFireDamage:12", "[play] gave");   // at (0,0)
                foreach (string give in new[] { "give Hammer", "give Wood 10", "give FineWood 10", "give Bronze 2" }) a.Do(give, "[play] gave");
                a.Do("build piece_workbench 2 0", "[play] built");
                a.Do("build hoard_vault 3 2", "[play] built hoard_vault");
                a.Do("ward 0 0", "[play] ward owner Alice, on");
                b.Do("give AxeBronze magic=3", "[play] gave");                            // at (0,0)
                b.Do("move 2 2", "[play] at");
                b.Until("hover 3 2", "Only Alice's ward members can open this Hoard.");
                b.Do("use 3 2", "[msg] Only Alice's ward members can open this Hoard.");
                srv.Wait(30, "refused Open from Bob");

                // Permitted, Bob opens the same store: each deposits, each takes what the other put in.
                a.Do("ward 0 0 permit=Bob", "permitted: Bob");
                b.Until("hover 3 2", "[E] Open Hoard (Alice's ward)");
                a.Do("use 3 2", "[play] used");
                a.Until("ui hoard_window", "Hoard · Alice's ward");
                a.Do("ctrl 0 0", "[play] ctrl-clicked cell (0,0): Iron sword");
                string put1 = srv.Wait(30, "[txn] PUT Alice", "Epic Iron sword");
                b.Do("use 3 2", "[play] used");
                b.Until("ui list", "Epic Iron sword");
                b.Do("ctrl 0 0", "[play] ctrl-clicked cell (0,0): Bronze axe");
                string put2 = srv.Wait(30, "[txn] PUT Bob", "Bronze axe");
                b.Do("click Epic Iron sword", "[play] clicked");
                string take1 = srv.Wait(30, "[txn] TAKE Bob", "Epic Iron sword");
                a.Until("ui list", "Legendary Bronze axe");
                a.Do("click Legendary Bronze axe", "[play] clicked");
                string take2 = srv.Wait(30, "[txn] TAKE Alice", "Bronze axe");
                b.Until("inv", "Iron sword [SwordIron]");
                a.Until("inv", "Bronze axe [AxeBronze]");

                string store = put1.Substring(put1.LastIndexOf(" store ", StringComparison.Ordinal));
                Assert.All(new[] { put2, take1, take2 }, l => Assert.EndsWith(store, l));
                Assert.Contains("[txn] reconciled", a.Text);          // each client runs its session...
                Assert.DoesNotContain("[txn] reconciled", srv.Text);  // ...the dedicated server none

                // A client logs out and in three times in one process: each time the server knows its character and serves the Open.
                for (int i = 0; i < 3; i++)
                {
                    a.Do("logout", "[play] left the world");
                    a.Do("login", "[play] back in world");
                    a.Do("use 3 2", "[play] used");
                    a.Until("ui hoard_window", "Hoard · Alice's ward");
                }

                // MultiUserChest: Bob opens the Rune Cache Alice has open (she stays its owner); his adds come from
                // his own inventory, an owned one, so they go in (else "Someone else is using this Rune Cache.").
                foreach (string give in new[] { "give Wood 10", "give FineWood 30", "give SurtlingCore 1", "give GreydwarfEye 10", "give DustMagic 5" }) a.Do(give, "[play] gave");
                a.Do("move 20 0", "[play] at");
                foreach (string build in new[] { "piece_workbench 18 0", "piece_enchantingtable 22 0", "hoard_runecache 20 3" }) a.Do("build " + build, "[play] built");
                a.Do("use 20 3", "[play] used hoard_runecache");
                b.Do("give DustRare 3", "[play] gave");                                    // at (1,0)
                b.Do("give ShardEpic 2", "[play] gave");                                   // at (2,0)
                b.Do("move 20 1", "[play] at");
                b.Until("hover 20 3", "[E] Open");
                b.Do("use 20 3", "[play] used hoard_runecache");
                b.Do("ctrl 1 0", "[play] ctrl-clicked cell (1,0): Rare dust");
                b.Do("drag 2 0", "[play] clicked cell (2,0): Epic shard");
                b.Do("cdrag 7 7", "[play] clicked cell (7,7)");
                a.Until("chest", "(3,2) Epic shard [ShardEpic] x2");                      // routed to its shelf cell
                a.Until("chest", "Rare dust [DustRare] x3");
                Assert.DoesNotContain("Someone else is using this Rune Cache.", b.Text);
            }
            finally
            {
                foreach (Proc p in procs) p.Kill();
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// <summary>One process of the start with piped standard input and output.</summary>
        sealed class Proc
        {
            readonly Process _p;
            readonly List<string> _lines = new List<string>();
            int _mark;

            public Proc(List<Proc> all, string args)
            {
                string play = Path.Combine(AppContext.BaseDirectory, "Play.dll");
                _p = new Process
                {
                    StartInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "\"" + play + "\" " + args)
                    {
                        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
                    }
                };
                _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _p.Start();
                all.Add(this);
                _p.BeginOutputReadLine();
                _p.BeginErrorReadLine();
            }

            public string Text { get { lock (_lines) return string.Join("\n", _lines); } }

            /// <summary>Types a line and waits for a line after it that holds <paramref name="want"/>.</summary>
            public string Do(string line, string want)
            {
                Send(line);
                return Wait(30, want);
            }

            /// <summary>Types the line again until its answer holds <paramref name="want"/> (state that comes over the network).</summary>
            public void Until(string line, string want)
            {
                for (DateTime end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end;)
                {
                    Send(line);
                    if (Find(2, new[] { want }) != null) return;
                }
                throw Fail("'" + line + "' never showed '" + want + "'");
            }

            /// <summary>The first line since the last typed one holding every part.</summary>
            public string Wait(int seconds, params string[] parts) =>
                Find(seconds, parts) ?? throw Fail("no line with '" + string.Join("' and '", parts) + "' within " + seconds + " s");

            string Find(int seconds, string[] parts)
            {
                for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(50))
                {
                    lock (_lines)
                    {
                        string hit = _lines.Skip(_mark).FirstOrDefault(l => parts.All(l.Contains));
                        if (hit != null) return hit;
                    }
                    if (DateTime.UtcNow > end || _p.HasExited) return null;
                }
            }

            void Send(string line)
            {
                lock (_lines) _mark = _lines.Count;
                _p.StandardInput.WriteLine(line);
            }

            Exception Fail(string why)
            {
                lock (_lines) return new XunitException(why + "; last output of '" + _p.StartInfo.Arguments + "':\n" + string.Join("\n", _lines.TakeLast(30)));
            }

            public void Kill()
            {
                try { if (!_p.HasExited) _p.Kill(true); _p.WaitForExit(10000); }
                catch (InvalidOperationException) { }
                _p.Dispose();
            }
        }
    }
}
