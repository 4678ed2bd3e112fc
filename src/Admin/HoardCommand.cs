/*
 * The `hoard` console command runs its text on the server and shows the result in the console.
 * Typing the command joins its arguments into one line, and AdminClient.Command does one of two
 * things with it. On the host it hands the line to AdminServer directly. On a client AdminNet
 * sends it over the "hoard_Admin" RPC, and the server's OnAdmin checks the sender and returns text
 * over "hoard_AdminResp", which the client prints through AdminClient.Show. AdminFeature registers
 * the command and hooks AdminNet.Tick into the plugin tick, which registers the RPCs on each
 * connection once that peer is ready.
 */
using Hoard.Net;
using HarmonyLib;
using Jotunn.Entities;
using System.Collections.Generic;

namespace Hoard.Admin
{
    // `hoard` console command: the admin surface.
    internal sealed class HoardCommand : ConsoleCommand
    {
        public override string Name => "hoard";
        public override string Help =>
            "Hoard admin commands (server admins only): " +
            "hoard stats | hoard journal <player name|player ID|item ID|request ID> [store:<store ID>] | "
            + "hoard restore <item ID|request ID> [player ID] | " +
            "hoard export | " +
            "hoard verify | hoard stores [orphans|<player name|player ID>] | " +
            "hoard reattach <store ID> [transfer [<player name|player ID>]] [force]";

        public override void Run(string[] args, Terminal context)
        {
            // A null argument array becomes an empty line rather than a failure, and the words are
            // rejoined with single spaces.
            AdminClient.Command(string.Join(" ", args ?? System.Array.Empty<string>()), context);
        }

        public override List<string> CommandOptionList()
        {
            // These are the same verbs the Help text lists, offered by Jotunn as the command's
            // options.
            return new List<string> { "stats", "journal", "restore", "export", "verify", "stores", "reattach" };
        }
    }

    internal static class AdminClient
    {
        /// <summary>
        /// This is the terminal of the most recent command, kept so that a reply arriving later by
        /// RPC prints where the command was typed.
        /// </summary>
        private static Terminal? _context;

        // server: run locally, print here. client: ship the line to the server.
        public static void Command(string line, Terminal context)
        {
            _context = context;
            ZNet? z = ZNet.instance;
            if (z == null)
            {
                // Without a ZNet there is neither a local server to run on nor a connection to
                // send over.
                Show("hoard: join a world first");
                return;
            }
            if (z.IsServer())
            {
                // The host identifies itself by its own session ID, and a failed lookup passes
                // null as the sender.
                Sender? host = Rpc.TryIdentify(ZDOMan.GetSessionID(), out Sender s) ? s : null;
                AdminServer.Run(line, "the host", Show, null, host);
            }
            else if (!AdminNet.Send(line))
            {
                // Send returns false only when ZNet has no server RPC.
                Show("hoard: not connected to a server");
            }
        }

        // the terminal when there is one, the log always
        public static void Show(string text)
        {
            // The log gets the whole text on one line, with each newline turned into " | ".
            Log.Info("admin", text.Replace("\n", " | "));
            // Unity's null check treats a destroyed terminal as null, so the game console is used
            // in that case and when no command has run yet.
            Terminal? ctx = _context != null ? _context : Console.instance;
            if (ctx == null)
            {
                return;
            }
            // Each line is added separately, because a multi-line reply arrives as one string.
            string[] lines = (text ?? "").Split('\n');
            foreach (string l in lines)
            {
                ctx.AddString(l);
            }
        }
    }

    internal sealed class AdminFeature : IFeature
    {
        public string Name => "Admin";
        public bool Core => false;

        public void Init()
        {
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new HoardCommand());
            // once per tick: peers can appear at any time
            Plugin.Tick += AdminNet.Tick;
        }

        public void RegisterPrefabs()
        {
        }

        public string Patch(Harmony harmony)
        {
            return AdminServer.BindGate();
        }
    }

    // client <-> server transport for console commands only: connection-level
    // RPCs registered on each peer's ZRpc once that peer is ready.
    internal static class AdminNet
    {
        // every ZRpc that has had this feature's RPCs registered; cleared when
        // the ZNet instance changes (shutdown, next load).
        private static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();

        /// <summary>
        /// This is the ZNet that the Registered set belongs to; a different instance means every
        /// stored ZRpc is stale.
        /// </summary>
        private static ZNet? _znet;
        /// <summary>
        /// This flag is set after the first failure and never reset, so the error is logged once
        /// per session.
        /// </summary>
        private static bool _reported;

        // a failure here would repeat every tick, so it is reported once
        public static void Tick()
        {
            try
            {
                ZNet? z = ZNet.instance;
                if (z == null)
                {
                    // Leaving the world clears the registrations, so the next ZNet starts from an
                    // empty set.
                    if (_znet != null)
                    {
                        Registered.Clear();
                    }
                    _znet = null;
                    return;
                }
                if (z != _znet)
                {
                    Registered.Clear();
                    _znet = z;
                }
                // The server registers on all ready peers, and a client, whose peer list holds its
                // server connection, registers on that.
                RegisterReady(z.GetPeers(), z.IsServer(), Registered);
            }
            catch (System.Exception ex)
            {
                if (_reported)
                {
                    return;
                }
                _reported = true;
                Log.Error("admin", "registering the admin RPCs failed: " + Log.Innermost(ex) + " (reported once)");
            }
        }

        // the server registers the request RPC on every ready peer, the client
        // the reply RPC on its server peer. Registrations whose connection is
        // no longer in the peer list are pruned.
        // Returns how many connections were registered by this call.
        internal static int RegisterReady(
            List<ZNetPeer> peers, bool server, HashSet<ZRpc> registered)
        {
            int done = 0;
            int live = 0;
            foreach (ZNetPeer peer in peers)
            {
                // Null peers and peers without a ZRpc are skipped and are not counted as live.
                ZRpc? rpc = peer?.m_rpc;
                if (peer == null || rpc == null)
                {
                    continue;
                }
                // A connection that is already registered only counts as live, so its handler is
                // added once.
                if (registered.Contains(rpc))
                {
                    live++;
                    continue;
                }
                // A peer that is not ready yet is left for a later tick.
                if (!peer.IsReady())
                {
                    continue;
                }
                if (server)
                {
                    // The lambda captures the peer, so OnAdmin can check that the request arrived
                    // on that peer's own ZRpc.
                    rpc.Register<string>("hoard_Admin",
                        (r, line) => OnAdmin(peer, r, line));
                }
                else
                {
                    rpc.Register<string>("hoard_AdminResp", OnAdminResp);
                }
                registered.Add(rpc);
                live++;
                done++;
            }
            // The set only holds more entries than live when some registered ZRpc was not seen in
            // this pass. For example, with 3 registered and 2 matched, the one ZRpc no peer
            // carries is removed.
            if (registered.Count > live)
            {
                registered.RemoveWhere(r => peers.Find(p => p != null && p.m_rpc == r) == null);
            }
            return done;
        }

        // client: ship the line to the server
        public static bool Send(string line)
        {
            ZRpc? rpc = ZNet.instance != null ? ZNet.instance.GetServerRPC() : null;
            if (rpc == null)
            {
                return false;
            }
            // A null line is sent as an empty string.
            rpc.Invoke("hoard_Admin", line ?? "");
            return true;
        }

        // server: the connection's host name identifies the sender
        internal static void OnAdmin(ZNetPeer peer, ZRpc rpc, string line)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                // The id is the socket's host name, or "" when there is no socket.
                string id = rpc?.GetSocket()?.GetHostName() ?? "";
                // a connection that hasn't finished joining is refused
                if (peer == null || rpc == null || peer.m_rpc != rpc || !peer.IsReady())
                {
                    AdminServer.Refused("(unauthenticated)",
                        "a connection that hasn't finished joining", line, "not authenticated yet");
                    return;
                }
                // This builds, for example, "Name (host, peer 42)", with "?" in place of an empty
                // player name.
                string desc = $"{(string.IsNullOrEmpty(peer.m_playerName) ? "?" : peer.m_playerName)} ({id}, peer {peer.m_uid})";
                Sender? remote = Rpc.TryIdentify(peer.m_uid, out Sender s) ? s : null;
                AdminServer.Handle(id, desc, line, (string text) => {
                        // The reply is dropped when the requester has disconnected by the time the
                        // handler answers.
                        if (rpc.IsConnected())
                        {
                            rpc.Invoke("hoard_AdminResp", text);
                        }
                    }, null, remote);
            }
            catch (System.Exception ex)
            {
                Log.Error("admin", "hoard_Admin failed: " + Log.Innermost(ex));
            }
        }

        private static void OnAdminResp(ZRpc rpc, string text)
        {
            try
            {
                // A reply is shown only on a client, never on the server.
                if (ZNet.instance == null || ZNet.instance.IsServer())
                {
                    return;
                }
                AdminClient.Show(text);
            }
            catch (System.Exception ex)
            {
                Log.Warn("admin", "showing an admin reply failed: " + Log.Innermost(ex));
            }
        }

    }
}
