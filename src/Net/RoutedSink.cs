using Hoard.Pure;
using System.Collections.Generic;
using UnityEngine;

namespace Hoard.Net
{
    // The game's routed-RPC transport as the store's reply path.
    internal sealed class RoutedSink : IReplySink
    {
        public void Send(long uid, Msg msg)
        {
            // A peer that is no longer connected gets nothing.
            if (Rpc.IsConnected(uid)) Rpc.ToPeer(uid, msg);
        }

        public void SendStores(long uid, StoresTable table)
        {
            if (Rpc.IsConnected(uid)) Rpc.StoresTo(uid, table);
        }

        public bool IsConnected(long uid) => Rpc.IsConnected(uid);

        // The host's own session is the session ID (loopback); a dedicated server's peers are the others with a ready connection.
        public IEnumerable<long> ReadyPeers()
        {
            // Empty when there is no network.
            List<long> ready = new();
            ZNet net = ZNet.instance;
            if (net == null) return ready;
            foreach (ZNetPeer p in net.GetPeers())
            {
                // Peers still joining are left out.
                if (p != null && p.IsReady()) ready.Add(p.m_uid);
            }
            // On a listen host its own session counts only once its local player exists. A
            // dedicated server has no own entry.
            if (net.IsServer() && !net.IsDedicated() && Player.m_localPlayer != null) ready.Add(ZDOMan.GetSessionID());
            return ready;
        }
    }
}
