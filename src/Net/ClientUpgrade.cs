using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Hoard.Compat;
using Hoard.Pure;
using UnityEngine;

namespace Hoard.Net
{
    /// <summary>Tier upgrades from the upgrade button: check the gate, take the cost from the player's carried items through ACB, send the request, and show what the server answers.</summary>
    internal static class ClientUpgrade
    {
        /// <summary>The request issuer, made on first use and reset when the session changes.</summary>
        private static UpgradeClient _client;

        /// <summary>One ZNet per connection; a new one is a new server that knows nothing of the last.</summary>
        private static ZNet _session;

        /// <summary>World key -> the name of the boss that sets that key, for the missing-gate line; built once, while the world's prefabs are loaded.</summary>
        private static Dictionary<string, string> _bossNames;

        /// <summary>What the last take was short of (or null); shown in place of the done notice when the upgrade is confirmed.</summary>
        private static string _shortNotice;

        /// <summary>
        /// Made on first use only. Tick and Evaluate read _client directly, so neither of them
        /// creates one.
        /// </summary>
        internal static UpgradeClient Client
        {
            get { return _client ?? (_client = Create()); }
        }

        private static UpgradeClient Create()
        {
            UpgradeClient c = new UpgradeClient(m => Rpc.ToServer(m), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ServerTxn.DefaultReqIds(), Consume);
            // Up to 6 attempts, spaced 5000 ms apart.
            c.RetryMs = 5000;
            c.MaxAttempts = 6;
            c.Notice += ClientSession.RaiseNotice;
            c.Upgraded += (tier, what, token) =>
            {
                // Read and cleared together, so a shortfall from one payment is never shown for a
                // later upgrade.
                string shortNotice = _shortNotice;
                _shortNotice = null;
                if (shortNotice != null) Log.Warn("txn", "UPGRADE to tier " + tier + " confirmed by the server; " + what);
                else Log.Info("txn", "UPGRADE to tier " + tier + " confirmed by the server; " + what);
                // Applied only while the view the request was made from is still open (same
                // token). Math.Max keeps a late confirmation from lowering a tier already shown
                // higher.
                if (ClientSession.IsOpen && ClientSession.View.Token == token) ClientSession.OnTier(Math.Max(ClientSession.Tier, tier));
                ClientSession.RaiseNotice(shortNotice != null ? shortNotice : "$hoard_upgrade_done");
            };
            return c;
        }

        /// <summary>Once a frame: catch up on what the server answered, and retry if it has been too long.</summary>
        internal static void Tick()
        {
            // A new ZNet means a new server, so the request in flight is dropped and the
            // connection state is forgotten before this frame's tick.
            if (!object.ReferenceEquals(ZNet.instance, _session))
            {
                _session = ZNet.instance;
                if (_client != null && _client.Busy) Log.Info("txn", "upgrade request " + _client.InFlight.ToString("x") + " forgotten: the session ended before its answer (nothing was consumed)");
                if (_client != null) _client.Reset();
                ClientSession.ForgetConnection();
            }
            if (_client != null) _client.Tick();
        }

        internal static void OnResponse(UpgradeRespMsg m)
        {
            UpgradeClient c = Client;
            // Read before OnResponse, so the match is judged against the request as it stood when
            // the reply came.
            bool mine = c.Busy && c.InFlight == m.ReqId;
            c.OnResponse(m);
            if (!mine)
            {
                Log.Debug("txn", "upgrade reply " + m.ReqId.ToString("x") + " (" + (m.Ok ? "ok" : m.Reason) + ") matches no request in flight: ignored");
                return;
            }
            if (!m.Ok) Log.Info("txn", "upgrade request " + m.ReqId.ToString("x") + " refused: " + m.Reason);
        }

        /// <summary>What the upgrade button should show: the gate, the cost and how much ACB holds.</summary>
        internal static UpgradeState Evaluate(int tier, ZNetView vault)
        {
            Player local = Player.m_localPlayer;
            IAcbView view = AcbBridge.View(local);
            // Busy is false when no client has been made yet.
            return UpgradeRules.Evaluate(tier, Cfg.Tiers, ServerHandler.HasWorldKey, prefab => Count(view, prefab), _client != null && _client.Busy, Access(local, vault));
        }

        /// <summary>Recheck the gate, show why when the upgrade is not possible, and send the request.</summary>
        internal static string Request(int tier, PieceRef vaultRef, ZNetView vault, ulong token)
        {
            UpgradeState s = Evaluate(tier, vault);
            if (!s.CanUpgrade)
            {
                ClientSession.RaiseNotice(s.Reason);
                return s.Reason;
            }
            Log.Info("txn", "upgrade requested: tier " + tier + " -> " + s.NextTier + " (gate '" + s.Gate + "', cost " + Describe(s.Cost) + ")");
            string error = Client.Request(tier, vaultRef, token, s.Cost);
            if (error != null) ClientSession.RaiseNotice(error);
            return error;
        }

        /// <summary>Null when there is a valid vault within the player's reach; else the refusal.</summary>
        private static string Access(Player p, ZNetView vault)
        {
            // Refusals are checked in this order: no valid vault, no player, then out of reach.
            if (vault == null || !vault.IsValid()) return "$hoard_upgrade_notopen";
            if (p == null) return "$hoard_refuse_unavailable";
            Vector3 at = vault.transform.position;
            // For example, with AccessRange 5, a player 6 m from the vault is refused.
            if (Vector3.Distance(p.transform.position, at) > Cfg.AccessRange.Value) return "$hoard_refuse_range";
            return null;
        }

        private static int? Count(IAcbView view, string prefab)
        {
            ItemDrop item = ItemOf(prefab);
            if (item == null) return null;
            // An amount of 0 is enough here, because the item only names what to count.
            return AcbCount.Have(ItemFor(item, 0), view);
        }

        private static AcbItem ItemFor(ItemDrop drop, int amount)
        {
            return new AcbItem(drop.m_itemData.m_shared.m_name, drop.name, amount);
        }

        private static ItemDrop ItemOf(string prefab)
        {
            if (ObjectDB.instance == null) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>Take the cost from the carried items through ACB; returns what was paid.</summary>
        private static string Consume(IReadOnlyList<Cost> costs)
        {
            _shortNotice = null;
            Player p = Player.m_localPlayer;
            Inventory inv = p != null ? p.GetInventory() : null;
            // With no local player, nothing is taken and the returned text says so.
            if (p == null || inv == null) return "no local player, so nothing was consumed (a free tier)";
            CraftingStation at = p.GetCurrentCraftingStation();
            bool upgrader = at != null && at.m_upgrader;
            List<global::Piece.Requirement> reqs = new List<global::Piece.Requirement>();
            AcbItem[] asked = new AcbItem[costs.Count];
            for (int i = 0; i < costs.Count; i++)
            {
                ItemDrop item = ItemOf(costs[i].Prefab);
                // A prefab the ObjectDB lacks still goes into the asked list (with an empty name)
                // so it can be reported short. No requirement is added for it, so it is never
                // consumed.
                asked[i] = item != null ? ItemFor(item, costs[i].Amount) : new AcbItem("", costs[i].Prefab, costs[i].Amount);
                if (item == null) continue;
                reqs.Add(new global::Piece.Requirement { m_resItem = item, m_amount = costs[i].Amount, m_amountPerLevel = 0, m_recover = false, m_upgraderResource = upgrader });
            }
            // Paid and checked in one read of what is there: the answer says what the take covered and what was short.
            IAcbView view = AcbBridge.View(p);
            global::Piece.Requirement[] req = reqs.ToArray();
            AcbPayment paid = AcbCount.PayAndMeasure(asked, view, () => p.ConsumeResources(req, 1, -1, 1));
            // The Upgraded handler shows this notice instead of the done notice.
            if (paid.AnyShort) _shortNotice = StoreChoice.Refusal.With("$hoard_upgrade_short", AcbCount.ShortWords(asked, paid.Paid, paid.Shortfall, DisplayName));
            return paid.Text;
        }

        private static string DisplayName(AcbItem item)
        {
            return item.Name.Length > 0 && Localization.instance != null ? Localization.instance.Localize(item.Name) : item.Prefab;
        }

        /// <summary>A defeat-set key to the name of the boss that sets it, found once from the loaded prefabs; the key itself when none is known.</summary>
        internal static string GateName(string gate)
        {
            // Null or empty gate gives "".
            if (string.IsNullOrEmpty(gate)) return "";
            string name;
            // Built only once ZNetScene exists. Until then the key itself is returned, and the
            // build is tried again on the next call.
            if (_bossNames == null && ZNetScene.instance != null)
            {
                // Keys match case-insensitively. When several prefabs set the same key, the first
                // one found names it.
                Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                {
                    Character ch = p != null ? p.GetComponent<Character>() : null;
                    if (ch == null || string.IsNullOrEmpty(ch.m_defeatSetGlobalKey) || string.IsNullOrEmpty(ch.m_name)) continue;
                    if (!m.ContainsKey(ch.m_defeatSetGlobalKey)) m[ch.m_defeatSetGlobalKey] = ch.m_name;
                }
                _bossNames = m;
            }
            if (_bossNames == null || !_bossNames.TryGetValue(gate, out name)) return gate;
            return name;
        }

        internal static string Describe(IReadOnlyList<Cost> costs)
        {
            // No cost reads as "free".
            if (costs.Count == 0) return "free";
            List<string> parts = new List<string>();
            foreach (Cost c in costs) parts.Add(c.ToString());
            return string.Join(", ", parts.ToArray());
        }
    }
}
