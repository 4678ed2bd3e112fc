using System.Collections.Generic;
using Hoard.Pure;

namespace Hoard.Net
{
    // Where the server handler's replies go (RoutedSink: the routed RPCs).
    internal interface IReplySink
    {
        void Send(long uid, Msg msg);
        void SendStores(long uid, StoresTable table);
        bool IsConnected(long uid);
        IEnumerable<long> ReadyPeers();
    }
}
