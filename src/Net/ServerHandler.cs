using System;
using System.Collections.Generic;
using Jotunn.Extensions;
using UnityEngine;

namespace Hoard.Net
{
    /// Glue between the pure <see cref="Pure.ViewServer"/> (which decides), the
    /// <see cref="Store.WorldStore"/> (which journals and snapshots), and the
    /// outside world (mods moving items, the game's routed RPCs sending packages).  Every host
    /// callback from the view server is the literal body of the server half of
    /// the view protocol — the decision-to-side-effect mapping that must stay in
    /// one place.
    internal sealed class ServerHandler
    {
        /// <summary>
        /// Compared with a ZDO's prefab hash in DefaultTarget; the stable hash gives the same value
        /// in every process, which string.GetHashCode does not.
        /// </summary>
        private readonly int _vaultHash = StringExtensionMethods.GetStableHashCode("hoard_vault");
        /// <summary>
        /// Static, so each failure is reported once per process, not once per handler or world.
        /// </summary>
        private static bool _reportedRows;
        /// <summary>
        /// Same once-per-process rule for index failures.
        /// </summary>
        private static bool _reportedIndex;
        /// <summary>
        /// Realtime deadline for the next sweep; it starts at zero, so the first Poll sweeps.
        /// </summary>
        private float _nextSweep;

        /// <summary>Where a request from a sender at a vault lands; defaults to <see cref="DefaultTarget"/>.</summary>
        internal Func<Sender, Pure.PieceRef, Pure.StoreTarget> TargetFor;

        /// <summary>Called with every decision the view server makes, before it is logged.</summary>
        internal Action<Sender, Pure.Msg, Pure.TxnDecision> OnDecided;

        /// <summary>
        /// Encoder for the view packages' row section.
        /// </summary>
        internal static Func<IReadOnlyList<Pure.Row>, byte[]> RowEncoder = Pure.RowCodec.Encode;

        /// <summary>
        /// The server that's live in this process, or null when there is none.
        /// </summary>
        public static ServerHandler Instance { get; internal set; }

        /// <param name="store">
        /// The server's store, handed here rather than published to a
        /// process-global slot by its constructor: two may be alive at once
        /// (successive worlds joined in one session), and only their owner
        /// knows which one the handlers bind to.
        /// </param>
        public ServerHandler(Store.WorldStore store, IReplySink sink)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            Sink = sink ?? throw new ArgumentNullException(nameof(sink));
            // Replaceable; Checks reads the field on every call, so a later replacement applies to
            // later requests.
            TargetFor = DefaultTarget;
            // Wall-clock milliseconds for stamps, the realtime clock for timeouts.
            View = new Pure.ViewServer(store,
                new Host(this),
                () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                () => Time.realtimeSinceStartup);
        }

        public Store.WorldStore Store { get; }
        public IReplySink Sink { get; }
        /// <summary>
        /// The view protocol's server side: subscriptions, fences, pushes, the
        /// reconnect sweep.  <see cref="Txn"/> is its replica.
        /// </summary>
        public Pure.ViewServer View { get; }

        public Pure.ServerTxn Txn => View.Txn;

        public void Handle(Sender sender, Pure.Msg msg)
        {
            // Checked before the view server sees the message, so it never decides for player 0.
            if (sender.PlayerId == 0)
            {
                // Never identified on this join: refused.
                Rpc.RefuseUnavailable(sender.Uid, msg, "player ID 0");
                return;
            }
            // A throwing message is logged and dropped rather than thrown back to the transport
            // caller.
            try
            {
                View.Receive(ToRequester(sender), msg);
            }
            catch (Exception ex)
            {
                Log.Error("txn", $"{msg.Type} from {sender} failed: {Log.Innermost(ex)}");
            }
        }

        /// <summary>Transport callback: the peer has left.</summary>
        public void OnPeerDisconnected(long uid) => View.PeerLeft(uid);

        public void PeerReady(long uid) => View.PeerReady(uid);

        /// <summary>
        /// A config entry may have changed; the view protocol re-evaluates
        /// what depends on it.
        /// </summary>
        public void SettingChanged() => View.SettingsChanged();

        /// <summary>
        /// Main thread: tick the view server every call and run the sweep
        /// at most once a second.
        /// </summary>
        public void Poll()
        {
            View.Tick();
            // Example: a sweep at 10.0 s sets the deadline to 11.0 s, so calls at 10.2 and 10.9
            // only tick.
            if (Time.realtimeSinceStartup < _nextSweep) return;
            _nextSweep = Time.realtimeSinceStartup + 1f;
            View.Sweep();
        }

        /// <summary>
        /// The hoard_restore command's write: the bytes enter the journal
        /// attributed to the player.  The reply callback runs when that journal
        /// record is DURABLE — the command confirming earlier would announce a
        /// grant a crash could take back.  The target player is sent the grant
        /// when online; otherwise it is delivered on their next join or open.
        /// </summary>
        public void AdminGrant(long playerId, string playerName, byte[] blob,
                               ulong sourceItemId, uint storeId, Action<string> reply)
        {
            Pure.TxnDecision d;
            try
            {
                // Only ArgumentException is turned into a reply; any other exception leaves this
                // method.
                d = Txn.AdminGrant(playerId, playerName, blob, sourceItemId, storeId);
            }
            catch (ArgumentException ex)
            {
                // A blob the grant refuses: reported before the store ever sees it.
                reply($"restore refused: {ex.Message}");
                return;
            }
            // Relies on the grant's first OnDurable message being the GrantedMsg; any other type
            // fails the cast.
            var grant = (Pure.GrantedMsg)d.OnDurable[0];
            // Uid 0 and a zero position: this sender is only the log's subject, never a
            // connection.
            Sender target = new Sender(0, playerId, playerName, Vector3.zero);
            // Log, send, reply and AfterCommit all wait for durability, so a failed write grants
            // and announces nothing.
            Store.Submit(d.Events, onDurable: () =>
            {
                // Null when the bytes don't decode; the lines then name the prefab without display
                // name or rarity.
                Pure.Row row = FreshRow(blob);
                LogCommitted(target, d.Events, null, restoreRow: row);
                bool online = View.SendToPlayer(playerId, grant);
                reply($"restore: {Describe(blob, row)} granted to {playerName} ({playerId}) as request " +
                      $"{grant.ReqId:x} (store {storeId}); " +
                      (online ? "sent now" : "delivered when they next join or open a Hoard"));
                View.AfterCommit(d.Events);
            }, onFailed: reason =>
            {
                Log.Error("txn", $"RESTORE for {playerName} ({playerId}) not written: {reason}");
                reply($"restore failed: storage error ({reason}); nothing was granted");
            });
        }

        /// <summary>
        /// The admin bind/claim/re-attach, handed to the view protocol — see
        /// <see cref="Pure.ViewServer.AdminBind"/>.
        /// </summary>
        public void AdminBind(long adminId, string adminName, Pure.AdminBindRequest request,
                              Action<string> reply)
        {
            View.AdminBind(adminId, adminName, request, reply);
        }

        /// <summary>
        /// Position travels as three floats; ToSender rebuilds the same sender from them.
        /// </summary>
        private static Pure.Requester ToRequester(Sender s) =>
            new Pure.Requester(s.Uid, s.PlayerId, s.Name, s.Pos.x, s.Pos.y, s.Pos.z);

        private static Sender ToSender(Pure.Requester r) =>
            new Sender(r.Uid, r.PlayerId, r.Name, new Vector3(r.X, r.Y, r.Z));

        /// <summary>
        /// The store's index slice, or null when it can't be built: the
        /// failure is logged once and the push is simply not sent.
        /// </summary>
        private Store.IndexSlice IndexOf(uint storeId, int epoch, long rev)
        {
            try
            {
                // Any exception here becomes a null slice, and the host then sends no push.
                return Store.Index(storeId, epoch, rev);
            }
            catch (Exception ex)
            {
                if (!_reportedIndex)
                {
                    _reportedIndex = true;
                    Log.Error("txn", $"the store couldn't build an index: " +
                        $"{Log.Innermost(ex)} (reported once)");
                }
                return null;
            }
        }

        /// <summary>
        /// Encodes the rows; rows that can't be encoded send the index
        /// without them.
        /// </summary>
        private static byte[] EncodeRows(IReadOnlyList<Pure.Row> rows)
        {
            try { return RowEncoder(rows); }
            catch (Exception ex)
            {
                if (!_reportedRows)
                {
                    _reportedRows = true;
                    Log.Warn("row", "rows couldn't be encoded (" + Log.Innermost(ex) +
                        "); the index is sent without rows (reported once)");
                }
                // Empty rather than null, so the slice always carries a row section.
                return Array.Empty<byte>();
            }
        }

        private Pure.StoreTarget DefaultTarget(Sender s, Pure.PieceRef vault)
        {
            // No vault, or no world object manager yet: nothing to check a position against.
            if (vault.IsNone || ZDOMan.instance == null)
                return Pure.StoreTarget.Refuse("$hoard_refuse_novault");

            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(vault.UserId, vault.Id));
            // A missing object or one of another prefab is refused the same way.
            if (zdo == null || zdo.GetPrefab() != _vaultHash)
                return Pure.StoreTarget.Refuse("$hoard_refuse_novault");   // removed / not ours

            Vector3 pos = zdo.GetPosition();
            // Example: a range of 5 and a tolerance of 1 accept a sender 6.0 away and refuse one
            // 6.5 away.
            float range = Cfg.AccessRange.Value + Cfg.AccessTolerance.Value;
            if (Vector3.Distance(s.Pos, pos) > range)
                return Pure.StoreTarget.Refuse("$hoard_refuse_range");

            // Past the vault and range checks, the wards choose which store the request lands in.
            return Pure.StoreTarget.For(Access.Wards.Target(
                pos, s.PlayerId, Store.StoreFor, Cfg.WardSettingsNow()));
        }

        /// <summary>
        /// The live state of a ward key, read by the upgrade checks.
        /// </summary>
        internal Func<Pure.WardKey, Pure.WardState> WardStateFor = Access.Wards.StateOf;

        /// <summary>
        /// The ward settings the upgrade checks read, from the bound config
        /// (<see cref="Cfg.WardSettingsNow"/>).
        /// </summary>
        internal Func<Pure.WardSettings> SettingsFor = Cfg.WardSettingsNow;

        /// <summary>
        /// Seam: the live state of a world key.
        /// </summary>
        internal static bool HasWorldKey(string key) =>
            ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

        /// <summary>
        /// Seam: the first cost with no item on this server's registry, or
        /// null when all are known.  Without a registry the first cost counts
        /// as unknown.
        /// </summary>
        internal static string FirstUnknownItem(IReadOnlyList<Pure.Cost> costs)
        {
            // Empty costs give null even with no registry.
            if (ObjectDB.instance == null)
                return costs.Count > 0 ? costs[0].Prefab : null;
            foreach (var c in costs)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(c.Prefab);
                // A prefab without an ItemDrop counts as unknown too.
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                    return c.Prefab;
            }
            return null;
        }

        /// <summary>
        /// Seam: Hoard admission of a blob, refused when it doesn't decode.
        /// </summary>
        internal static Pure.Verdict AdmitForHoard(byte[] blob)
        {
            var item = Items.ItemCodec.FromBlob(blob);
            // A blob that decodes to anything other than one item is refused here.
            if (item == null) return Pure.Verdict.No("$hoard_refuse_unknownitem");
            var facts = EpicLoot.ElBridge.Admission(item);
            return Pure.Admission.ForHoard(in facts);
        }

        /// <summary>
        /// Seam: the withdrawal gate on a stored blob.  Null → hand it back.
        /// </summary>
        internal static string TakeRefusal(byte[] blob)
        {
            int hash = Pure.ItemBlob.PrefabHash(blob);
            // Hash 0, no registry, or a prefab the registry lacks all refuse the withdrawal.
            if (hash != 0 && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(hash) != null)
                return null;
            return "$hoard_refuse_unknownitem";
        }

        /// <summary>
        /// Why the server declined a request, for the operator log.
        /// </summary>
        private static void WarnRefusal(Sender s, Pure.Msg m)
        {
            switch (m)
            {
                case Pure.RefusedMsg t:
                    Log.Warn("txn", $"refused TAKE from {s} req {t.ReqId:x}: {t.Reason}");
                    break;
                case Pure.PutResultMsg put:
                    foreach (var r in put.Results)
                        if (!r.Accepted)
                            Log.Warn("txn", $"refused PUT from {s} req {r.ReqId:x}: {r.Reason} (recorded earlier)");
                    break;
                case Pure.UpgradeRespMsg up:
                    if (!up.Ok)
                        Log.Warn("txn", $"refused UPGRADE from {s} req {up.ReqId:x}: {up.Reason}");
                    break;
                case Pure.ClaimRespMsg cl:
                    if (!cl.Ok)
                        Log.Warn("txn", $"refused CLAIM from {s} req {cl.ReqId:x}: {cl.Reason}");
                    break;
            }
        }

        /// <summary>
        /// A decision's rows of taken items, from Decided until Durable or Failed removes them.
        /// </summary>
        private readonly Dictionary<Pure.TxnDecision, Dictionary<ulong, Pure.Row>> _takenRows =
            new Dictionary<Pure.TxnDecision, Dictionary<ulong, Pure.Row>>();

        /// <summary>
        /// Operator-visible record of the change a write brought: who did
        /// what, to which store, what it bound to, logged on the store's
        /// durable write.
        /// </summary>
        private void LogCommitted(Sender s, IReadOnlyList<Pure.JournalEvent> events,
                                  Dictionary<ulong, Pure.Row> takenRows,
                                  Pure.Row restoreRow = null)
        {
            foreach (Pure.JournalEvent ev in events)
            {
                switch (ev.Kind)
                {
                    // A put item's row is read from the cache at the moment of logging.
                    case Pure.EventKind.Put:
                        Log.Info("txn", $"PUT {ev.PlayerName} ({ev.PlayerId}) item {ev.ItemId} " +
                            $"{Describe(ev.Blob, CachedRow(ev.ItemId))} req {ev.ReqId:x} store {ev.StoreId}");
                        break;
                    case Pure.EventKind.Take:
                        Pure.Row row = null;
                        // Null for a restore or when no row was captured; Describe then names only
                        // the prefab.
                        takenRows?.TryGetValue(ev.ItemId, out row);
                        Log.Info("txn", $"TAKE {ev.PlayerName} ({ev.PlayerId}) item {ev.ItemId} " +
                            $"{Describe(ev.Blob, row)} req {ev.ReqId:x} store {ev.StoreId}");
                        break;
                    case Pure.EventKind.Restore:
                        Log.Info("txn", $"RESTORE {ev.PlayerName} ({ev.PlayerId}) item {ev.ItemId} " +
                            $"{Describe(ev.Blob, restoreRow)} req {ev.ReqId:x} store {ev.StoreId}");
                        break;

                    // The default operation value is logged as QUERY-FENCE.
                    case Pure.EventKind.Reject:
                        // Refusal: which operation, which player, which
                        // request, why, and for a PUT which store.
                        Log.Warn("txn", $"refused {(ev.Op == default(Pure.OpKind) ? "QUERY-FENCE" : ev.Op.ToString().ToUpperInvariant())} {ev.PlayerName} ({ev.PlayerId}) req {ev.ReqId:x}: {ev.Reason}" +
                            (ev.Op == Pure.OpKind.Put ? $" store {ev.StoreId}" : ""));
                        break;
                    case Pure.EventKind.Tier:
                        Log.Info("txn", $"UPGRADE {ev.PlayerName} ({ev.PlayerId}) to tier {ev.Tier} " +
                            $"req {ev.ReqId:x} ({Cfg.Tiers.SlotsFor(ev.Tier)} slots) store {ev.StoreId}");
                        break;
                    case Pure.EventKind.Bind:
                    {
                        // Any bind kind other than claim or reattach is logged as BIND.
                        string kind = ev.BindKind == Pure.BindKind.Claim ? "CLAIM"
                            : ev.BindKind == Pure.BindKind.Reattach ? "REATTACH" : "BIND";
                        Log.Info("txn", $"{kind} store {ev.StoreId} -> {ev.Binding} owner {ev.OwnerName} ({ev.Owner}) " +
                            $"by {ev.PlayerName} ({ev.PlayerId})" +
                            (ev.ReqId != 0 ? $" req {ev.ReqId:x}" : "") +
                            (ev.PrevTag != 0 ? $" (was {ev.PrevTag:x16})" : ""));
                        break;
                    }
                    // Other kinds go to debug, with the name of the sender whose write carried
                    // them.
                    default:
                        Log.Debug("txn", $"{ev.Kind.ToString().ToUpperInvariant()} {ev.PlayerName} ({ev.PlayerId}) " +
                            $"req {ev.ReqId:x} item {ev.ItemId} (from {s.Name})");
                        break;
                }
            }
        }

        /// <summary>
        /// A restored item's row for the restore line, built from its bytes.
        /// A blob that can't be built names nothing rather than failing a
        /// line that is only commentary.
        /// </summary>
        private static Pure.Row FreshRow(byte[] blob)
        {
            try
            {
                var item = Items.ItemCodec.FromBlob(blob);
                return item == null ? null : EpicLoot.ElBridge.ComputeRow(item);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The store's cached row for an item, soft-failed: a log line can't
        /// be allowed to cost a commit.
        /// </summary>
        private Pure.Row CachedRow(ulong itemId)
        {
            try { return Store.Core.RowOf(itemId); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// What an item IS, for the operator log: the prefab's name, and — when
        /// a row is given — its display name and rarity.  Read from the BLOB,
        /// never from a live object; a blob that can't be read names nothing,
        /// rather than failing a line whose only job is to help an admin.
        /// </summary>
        internal static string Describe(byte[] blob, Pure.Row row = null)
        {
            // Checked before any lookup, so empty bytes never reach PrefabHash.
            if (blob == null || blob.Length == 0) return "(no bytes)";
            try
            {
                int hash = Pure.ItemBlob.PrefabHash(blob);
                var prefab = hash != 0 && ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(hash) : null;
                var data = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (data == null) return "(unknown prefab)";
                string what = $"'{data.m_itemData.m_shared.m_name}'";
                if (row == null) return what;
                // Example: rarity 2 prints "Epic", -1 prints "not magic", 7 prints "rarity 7".
                return what + (string.IsNullOrEmpty(row.DisplayName) ? "" : " \"" + row.DisplayName + "\"") +
                    " " + (row.Rarity >= 0 && row.Rarity < RarityNames.Length ? RarityNames[row.Rarity] :
                        row.Rarity < 0 ? "not magic" : "rarity " + row.Rarity);
            }
            catch (Exception ex) { return $"(unreadable: {ex.GetType().Name})"; }
        }

        /// <summary>EpicLoot's rarity names by number; a number past the
        /// table is printed as is.</summary>
        private static readonly string[] RarityNames = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };

        /// <summary>The view server's host: routes its decisions to the
        /// store, the transport and the operator log.</summary>
        private sealed class Host : Pure.IViewHost
        {
            private readonly ServerHandler _h;
            public Host(ServerHandler h) => _h = h;

            /// <summary>
            /// A fresh Checks per requester, so every check sees that requester's position and id.
            /// </summary>
            Pure.ITxnChecks Pure.IViewHost.ChecksFor(Pure.Requester who) =>
                new Checks(_h, ToSender(who));
            Pure.StoreSlice Pure.IViewHost.Slice(uint store, int epoch, long fromRev)
            {
                var idx = _h.IndexOf(store, epoch, fromRev);
                // A null index makes a null slice.
                if (idx == null) return null;
                return new Pure.StoreSlice
                {
                    Full = idx.Full, Epoch = idx.Epoch, FromRev = idx.FromRev, ToRev = idx.ToRev,
                    Tier = idx.Tier, StoreId = idx.StoreId, HistoryTotal = idx.HistoryTotal,
                    // A delta with no added rows sends an empty row section.
                    Rows = idx.Full || idx.Added.Count > 0 ? EncodeRows(idx.Added) : Array.Empty<byte>(),
                    Removed = idx.Removed.ToArray()
                };
            }
            int Pure.IViewHost.SlotsFor(int tier) => Cfg.Tiers.SlotsFor(tier);
            void Pure.IViewHost.Submit(IReadOnlyList<Pure.JournalEvent> events,
                Action onDurable, Action<string> onFailed) =>
                _h.Store.Submit(events, onDurable, onFailed);
            void Pure.IViewHost.Send(long uid, Pure.Msg msg) => _h.Sink.Send(uid, msg);
            void Pure.IViewHost.SendStores(long uid, Pure.StoresTable table) => _h.Sink.SendStores(uid, table);
            bool Pure.IViewHost.IsConnected(long uid) => _h.Sink.IsConnected(uid);
            IEnumerable<long> Pure.IViewHost.ReadyPeers() => _h.Sink.ReadyPeers();

            // Decided records the rows of taken items while they are still
            // cached; Durable logs the committed write with them.
            void Pure.IViewHost.Decided(Pure.Requester who, Pure.Msg msg, Pure.TxnDecision d)
            {
                var s = ToSender(who);
                _h.OnDecided?.Invoke(s, msg, d);
                // Only the immediate replies are warned about here; journal refusals are logged on
                // durability.
                foreach (var m in d.Immediate) WarnRefusal(s, m);
                Dictionary<ulong, Pure.Row> taken = null;
                foreach (var ev in d.Events)
                    if (ev.Kind == Pure.EventKind.Take)
                        (taken ?? (taken = new Dictionary<ulong, Pure.Row>()))[ev.ItemId] = _h.CachedRow(ev.ItemId);
                if (taken != null) _h._takenRows[d] = taken;
            }
            void Pure.IViewHost.Durable(Pure.Requester who, Pure.TxnDecision d)
            {
                // Removed as it is read, so each decision's rows are logged once.
                _h._takenRows.TryGetValue(d, out var taken); _h._takenRows.Remove(d);
                _h.LogCommitted(ToSender(who), d.Events, taken);
            }
            void Pure.IViewHost.Failed(Pure.Requester who, Pure.Msg msg, Pure.TxnDecision d, string reason)
            {
                // A failed write logs no items, so its captured rows are dropped.
                _h._takenRows.Remove(d);
                // Names the operation and the player, so a report that something
                // did not work has a line to point at.
                Log.Error("txn", $"{msg?.Type.ToString() ?? "an admin change"} from {who}: the store couldn't write it ({reason}); refused with a storage error");
            }
            void Pure.IViewHost.Log(Pure.StoreLog level, string text)
            {
                switch (level)
                {
                    case Pure.StoreLog.Debug: Log.Debug("txn", text); break;
                    case Pure.StoreLog.Info:  Log.Info("txn", text);  break;
                    case Pure.StoreLog.Warn:  Log.Warn("txn", text);  break;
                    // Error and any level not listed above log as errors.
                    default:                  Log.Error("txn", text); break;
                }
            }
        }

        // The per-requester checks the transaction and upgrade logic consult.
        private sealed class Checks : Pure.ITxnChecks, Pure.IUpgradeChecks
        {
            private readonly ServerHandler _h;
            private readonly Sender _s;
            public Checks(ServerHandler h, Sender s) { _h = h; _s = s; }
            /// <summary>
            /// Reads the handler's field on each call, not a copy.
            /// </summary>
            Pure.StoreTarget Pure.ITxnChecks.Target(Pure.PieceRef vault) => _h.TargetFor(_s, vault);
            Pure.Verdict Pure.ITxnChecks.Admit(Pure.PutEntry entry) => AdmitForHoard(entry.Blob);
            string Pure.ITxnChecks.Takeable(Pure.StoredItem item) => TakeRefusal(item.Blob);
            // Slots and per-PUT cap at config values.
            int Pure.ITxnChecks.SlotsFor(int tier) => Cfg.Tiers.SlotsFor(tier);
            int Pure.ITxnChecks.MaxEntries => Cfg.MaxItemsPerPut.Value;
            Pure.WardState Pure.IUpgradeChecks.StateOf(Pure.WardKey key) => _h.WardStateFor(key);
            Pure.WardSettings Pure.IUpgradeChecks.Settings => _h.SettingsFor();
            Pure.TierTable Pure.IUpgradeChecks.Tiers => Cfg.Tiers;
            bool Pure.IUpgradeChecks.HasGlobalKey(string key) => HasWorldKey(key);
            string Pure.IUpgradeChecks.UnknownItem(IReadOnlyList<Pure.Cost> costs) =>
                FirstUnknownItem(costs);
        }
    }
}
