using Hoard.Pure;

namespace Hoard.Net
{
    internal sealed class HoardView
    {
        public long StoreId = -1;
        public ulong Token;
        public ViewKind Kind;
        public string OwnerName = "";
        public bool WardOff;
        /// <summary>The vault's tier and capacity.</summary>
        public int Tier;
        public int Capacity;
        /// <summary>The store's total history size, as the server reported it.</summary>
        public long HistoryTotal;
        /// <summary>
        /// Tier, Capacity and HistoryTotal are not compared, so a change in only those is still the
        /// same view.
        /// </summary>
        public bool SameView(HoardView o)
        {
            return o != null && Token == o.Token && StoreId == o.StoreId && Kind == o.Kind && OwnerName == o.OwnerName && WardOff == o.WardOff;
        }
    }
}
