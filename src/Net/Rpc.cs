using Hoard.Pure;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Hoard.Net
{
    /// <summary>
    /// One message is one routed RPC to the server; its reply comes the same way.  Large messages are
    /// gzip-compressed in the method's own argument, and inflating them is bounded by the size of the
    /// output.  "hoard_Stores" carries the stores table on its own method.
    /// </summary>
    internal static class Rpc
    {
        static ZRoutedRpc _registered;   // compared by identity, so a new session is registered again
        static bool _reportedDecode;     // one unreadable message is reported, not every one

        /// <summary>
        /// Kept in arrival order. Receive and ServerTick both keep each peer's messages in that
        /// order.
        /// </summary>
        static readonly List<Held> HeldMsgs = new();

        // A message that arrives before its sender's character is identifiable (see Receive) is
        // held rather than refused. Held messages are retried every server tick and refused once
        // the deadline passes.
        sealed class Held
        {
            public long Uid;
            public Msg Msg;
            public float Since;
        }

        // The routed methods are registered on the current session.
        public static bool Ready => _registered != null && ReferenceEquals(_registered, ZRoutedRpc.instance);

        // == Plugin.Tick == Runs until the session's RPC object arrives.  Re-running is a single comparison.
        public static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registered)) return;
            // Three separate methods - a requester never confuses its own message with the one it is waiting for.
            rpc.Register<ZPackage>("hoard_C2S", OnC2S);
            rpc.Register<ZPackage>("hoard_S2C", OnS2C);
            rpc.Register<ZPackage>("hoard_Stores", OnStores);
            // Delegate.Combine appends, keeping whatever handler the game already set.
            rpc.m_onNewPeer = (Action<long>)Delegate.Combine(rpc.m_onNewPeer, (Action<long>)OnNewPeer);
            _registered = rpc;
            // Messages held for the old session's peers are dropped unanswered.
            HeldMsgs.Clear();   // a new session's world is not the old one's
            Log.Debug("net", "routed RPCs registered on a new session");
        }

        // == Message framing == shared by the routed methods and "hoard_Stores"
        public static ZPackage Pack(Msg msg) => Frame(MessageCodec.Encode(msg));

        // Small messages go out raw.
        static ZPackage Frame(byte[] body)
        {
            byte flags = 0;
            // The threshold is on the encoded size: 1024 bytes go out raw, 1025 are
            // gzip-compressed and bit 1 is set.
            if (body.Length > 1024)
            {
                body = Utils.Compress(body);
                flags |= 1;
            }
            ZPackage pkg = new();
            pkg.Write(flags);
            pkg.Write(body);
            return pkg;
        }

        public static Msg Unpack(ZPackage pkg) => MessageCodec.Decode(Unframe(pkg));

        // Inflated under a ceiling on what it produces, not on the bytes it arrived in.
        static byte[] Unframe(ZPackage pkg)
        {
            byte flags = pkg.ReadByte();
            byte[] body = pkg.ReadByteArray();
            // Any bit besides bit 1 is rejected rather than misread.
            if ((flags & ~1) != 0) throw new InvalidDataException($"unknown flags 0x{flags:x2}");
            // The ceiling is 8388608 bytes, 8 × 1024 × 1024, of inflated output.
            if ((flags & 1) != 0) body = BoundedGzip.Inflate(body, 8388608);
            return body;
        }

        // == client ==
        public static bool ToServer(Msg msg)
        {
            // False tells the caller nothing was sent, because the current session has no
            // registered methods.
            if (!Ready) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC("hoard_C2S", Pack(msg));
            return true;
        }

        // == server == replies ride on their own method (not the request one), so a client never runs a request
        public static void ToPeer(long uid, Msg msg)
        {
            if (!Ready) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "hoard_S2C", Pack(msg));
        }

        public static void StoresTo(long uid, StoresTable table)
        {
            if (!Ready) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "hoard_Stores", Frame(StoresTable.Encode(table)));
        }

        // The local player's own session is the session ID.
        public static bool IsConnected(long uid)
        {
            if (ZNet.instance == null) return false;
            // The host's own client has no peer entry.
            if (uid == ZDOMan.GetSessionID()) return true;
            return ZNet.instance.GetPeer(uid) != null;
        }

        // == hoard_C2S == server: one peer's request.
        static void OnC2S(long sender, ZPackage pkg)
        {
            // Only the server handles requests. A client receiving hoard_C2S ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Unreadable messages are dropped without a reply.
            Msg msg; try { msg = Unpack(pkg); } catch (Exception ex) { ReportDecode(sender, ex); return; }
            try { Receive(sender, msg); }
            catch (Exception ex) { Log.Error("net", $"{msg.Type} from peer {sender} failed: {Log.Innermost(ex)}"); }
        }

        // == hoard_S2C == client: a reply. Only the server's own session may deliver one - anyone else
        // could outrun the real answer with a forged outcome.
        static void OnS2C(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            if (!FromServer(sender)) return;
            Msg msg; try { msg = Unpack(pkg); } catch (Exception ex) { ReportDecode(sender, ex); return; }
            try { ClientSession.Receive(msg); }
            catch (Exception ex) { Log.Error("net", $"handling {msg.Type} failed: {Log.Innermost(ex)}"); }
        }

        // == hoard_Stores == client: the stores table.
        static void OnStores(long sender, ZPackage pkg)
        {
            // The table is framed like a message but decoded by StoresTable, not MessageCodec.
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || !FromServer(sender)) return;
            StoresTable table; try { table = StoresTable.Decode(Unframe(pkg)); } catch (Exception ex) { ReportDecode(sender, ex); return; }
            try { ClientSession.OnStores(table); }
            catch (Exception ex) { Log.Warn("net", "hoard_Stores handling failed: " + Log.Innermost(ex)); }
        }

        // == server == a peer that just finished joining gets the stores table.
        static void OnNewPeer(long uid)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                ServerHandler.Instance?.PeerReady(uid);
            }
            catch (Exception ex) { Log.Warn("net", "the stores table for a new peer failed: " + Log.Innermost(ex)); }
        }

        // On the server (a listen host) only its own session counts; on a client only the server
        // peer does.  Anything else is dropped.
        static bool FromServer(long sender)
        {
            // Callers have already checked ZNet.instance for null.
            if (ZNet.instance.IsServer()) return sender == ZDOMan.GetSessionID();
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            return serverPeer != null && serverPeer.m_uid == sender;
        }

        // Once: a peer sending unreadable messages must not flood the log.
        static void ReportDecode(long sender, Exception ex)
        {
            if (_reportedDecode) return;
            _reportedDecode = true;
            Log.Warn("net", $"dropped an unreadable hoard message from peer {sender}: {Log.Innermost(ex)} (reported once; a peer with another Hoard version?)");
        }

        // == server == one request.  Identity is the ZDO's player ID, never a name.
        internal static void Receive(long uid, Msg msg)
        {
            if (ServerHandler.Instance == null)
            {
                RefuseUnavailable(uid, msg, "the Hoard store isn't loaded");
                return;
            }
            // A later message from a peer with held ones is queued even if the peer is
            // identifiable now, so it is never handled ahead of older ones.
            foreach (Held h in HeldMsgs)
            {
                if (h.Uid == uid)   // one held means the character is still missing - this message is held behind it, so ordering holds too
                {
                    HeldMsgs.Add(new Held { Uid = uid, Msg = msg, Since = Time.realtimeSinceStartup });
                    return;
                }
            }
            if (TryIdentify(uid, out Sender sender)) ServerHandler.Instance.Handle(sender, msg);
            else HeldMsgs.Add(new Held { Uid = uid, Msg = msg, Since = Time.realtimeSinceStartup });
        }

        // == Plugin.Tick == retries the held messages once per server tick.  A message is given
        // this long before the peer is refused.
        const float HeldDeadline = 15f;

        internal static void ServerTick()
        {
            // Nothing held: no allocation on the common tick.
            if (HeldMsgs.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            HashSet<long> done = new();
            // Copied out first, so the list can change while the peers are worked through.
            Held[] pending = HeldMsgs.ToArray();
            for (int i = 0; i < pending.Length; i++)
            {
                Held first = pending[i];
                // Each peer is dealt with once per tick, at its oldest held message.
                if (!done.Add(first.Uid)) continue;
                // FindAll keeps arrival order, which the handling and refusals below follow.
                List<Held> msgs = HeldMsgs.FindAll(held => held.Uid == first.Uid);
                // A departed peer cannot be answered, so its messages are discarded silently.
                if (!IsConnected(first.Uid))
                {
                    HeldMsgs.RemoveAll(held => held.Uid == first.Uid);
                    Log.Debug("net", $"peer {first.Uid} left with {msgs.Count} unidentified message(s)");
                    continue;
                }
                ServerHandler h = ServerHandler.Instance;
                if (h != null && TryIdentify(first.Uid, out Sender sender))
                {
                    HeldMsgs.RemoveAll(held => held.Uid == first.Uid);
                    foreach (Held held in msgs) h.Handle(sender, held.Msg);
                }
                else if (h == null || now - first.Since > HeldDeadline)
                {
                    HeldMsgs.RemoveAll(held => held.Uid == first.Uid);
                    foreach (Held held in msgs)
                        RefuseUnavailable(first.Uid, held.Msg, h == null ? "the Hoard store isn't loaded"
                            : $"no character ZDO with a player ID after {HeldDeadline:0} s");
                }
            }
        }

        // The ZDO is what the game itself synchronises as owned by that player: name and position
        // come from it, and the player ID is the identity.
        internal static bool TryIdentify(long uid, out Sender sender)
        {
            sender = default;
            if (ZNet.instance == null || ZDOMan.instance == null) return false;
            if (uid == ZDOMan.GetSessionID())
            {
                Player player = Player.m_localPlayer;   // the host's own client is the peer, but its session is the ZDO ID
                if (player == null) return false;
                long playerId = player.GetPlayerID();
                // A player ID of 0 counts as no identity yet, so the message waits.
                if (playerId == 0) return false;
                sender = new Sender(uid, playerId, player.GetPlayerName(), player.transform.position);
                return true;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null || peer.m_characterID.IsNone()) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null) return false;
            long id = zdo.GetLong(ZDOVars.s_playerID, 0);
            if (id == 0) return false;
            // The name comes from the ZDO, falling back to the peer's name, then "".
            string name = zdo.GetString(ZDOVars.s_playerName, peer.m_playerName ?? "");
            sender = new Sender(uid, id, name, zdo.GetPosition());
            return true;
        }

        // What a request that cannot be answered properly gets instead of silence: an answer the
        // player can be shown.
        internal static void RefuseUnavailable(long uid, Msg msg, string why)
        {
            // A message type not listed gets no answer.
            Msg answer = msg switch
            {
                OpenMsg m => new OpenRefusedMsg { Reason = "$hoard_refuse_unavailable", Vault = m.Vault, OpenSeq = m.Seq },
                TakeMsg m => new RefusedMsg { ReqId = m.ReqId, Reason = "$hoard_refuse_unavailable" },
                PutMsg m => new PutResultMsg { Results = Array.ConvertAll(m.Entries ?? Array.Empty<PutEntry>(),
                    e => new PutResult { ReqId = e.ReqId, Reason = "$hoard_refuse_unavailable" }) },
                UpgradeMsg m => new UpgradeRespMsg { ReqId = m.ReqId, Reason = "$hoard_refuse_unavailable" },
                ClaimMsg m => new ClaimRespMsg { ReqId = m.ReqId, Reason = "$hoard_refuse_unavailable" },
                QueryMsg m => new QueryRespMsg { Results = Array.ConvertAll(m.ReqIds ?? Array.Empty<ulong>(),
                    r => new QueryResult { ReqId = r, State = OutcomeState.Pending }) },
                _ => null,
            };
            if (answer is OpenRefusedMsg or RefusedMsg or PutResultMsg or UpgradeRespMsg or ClaimRespMsg)
            {
                Log.Warn("txn", $"refused {msg.Type} from peer {uid}: {why}");
            }
            // Nothing is sent to a peer that has left.
            if (answer != null && IsConnected(uid)) ToPeer(uid, answer);
        }
    }
}
