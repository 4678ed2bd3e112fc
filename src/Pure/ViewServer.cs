// ViewServer - the server's vault-window traffic: which peer may
// open which store, how long a peer waits (observes HoldGate), and
// the message the store's current state becomes for this peer.
// The network, the store file and the mod API sit behind IViewHost.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Hoard.Pure
{
    public sealed class ViewServer
    {
        public const int MaxDetailIds = 64;

        private readonly IStoreView _store;
        private readonly IViewHost _host;
        private readonly HoldGate.Decide _decide;
        private readonly Dictionary<long, Sub> _subs = new Dictionary<long, Sub>();
        private readonly Dictionary<long, long> _uidOfPlayer = new Dictionary<long, long>();
        private readonly Dictionary<long, long> _playerOfUid = new Dictionary<long, long>();

        // Who handed in each buffered message: the hold's decision
        // is promised at enqueue time and may run at Release time,
        // and by then the connection it came on may be gone.
        private readonly ConditionalWeakTable<Msg, WhoBox> _who =
            new ConditionalWeakTable<Msg, WhoBox>();

        public ViewServer(IStoreView store, IViewHost host,
                          Func<long> nowUnixMs, Func<double> clockSeconds,
                          Func<ulong> newReqId = null)
        {
            _store = store ?? throw new ArgumentNullException("store");
            _host = host ?? throw new ArgumentNullException("host");
            Txn = new ServerTxn(store, nowUnixMs, newReqId);
            Gate = new HoldGate(clockSeconds, (level, text) => _host.Log(level, text));
            // One delegate instance is reused for every Offer and Poll.
            _decide = Decide;
        }

        public ServerTxn Txn { get; }
        public HoldGate Gate { get; }
        public int Subscribers { get { return _subs.Count; } }

        // What a test can see of a binding that still exists; null
        // once it doesn't.
        public (PieceRef Vault, ulong Token, long StoreId, long PlayerId)? SubscriptionOf(long uid)
        {
            Sub s;
            if (!_subs.TryGetValue(uid, out s)) return null;
            return (s.Vault, s.Token, s.StoreId, s.Who.PlayerId);
        }
        public long? PlayerOf(long uid) { long p; return _playerOfUid.TryGetValue(uid, out p) ? p : (long?)null; }

        // -------------------------------- one peer's message ---

        public void Receive(Requester who, Msg msg)
        {
            if (msg == null) throw new ArgumentNullException("msg");
            // Messages without a player are ignored before any binding is recorded.
            if (who.PlayerId == 0) return;
            // The player's newest connection always wins. A table is sent only when this uid is
            // new or now belongs to a different player.
            _uidOfPlayer[who.PlayerId] = who.Uid;
            long prev;
            if (!_playerOfUid.TryGetValue(who.Uid, out prev) || prev != who.PlayerId)
            {
                _playerOfUid[who.Uid] = who.PlayerId;
                SendTable(who.Uid);
            }
            if (msg is CloseMsg)
            {
                _subs.Remove(who.Uid);
                Gate.Close(who.PlayerId);
                return;
            }
            // Moving the window to another vault closes it on the
            // old one at once: what was shown there is no longer its to
            // take.
            OpenMsg move = msg as OpenMsg;
            Sub before;
            if (move != null && _subs.TryGetValue(who.Uid, out before)
                && !before.Vault.Equals(move.Vault)) _subs.Remove(who.Uid);
            // ConditionalWeakTable.Add throws when the key is already there, so the old entry is
            // removed first. If the same message object is offered again, the latest requester is
            // the one the decision will see.
            _who.Remove(msg); _who.Add(msg, new WhoBox(who));
            Gate.Offer(who.PlayerId, msg, _decide);
        }

        public void Tick() { Release(); }

        /// <summary>A sweep round: forget peers whose connection is gone (drop their windows and anything queued for them), then re-check every open window and drain the holds.</summary>
        public void Sweep()
        {
            List<long> gone = null;
            // Ids are collected first because PeerLeft edits both dictionaries, which would break
            // the enumeration. A uid in both lists is listed twice; the second PeerLeft finds
            // nothing left and returns.
            foreach (long uid in _subs.Keys) if (!_host.IsConnected(uid)) (gone ?? (gone = new List<long>())).Add(uid);
            foreach (long uid in _playerOfUid.Keys)
                if (!_host.IsConnected(uid)) (gone ?? (gone = new List<long>())).Add(uid);
            // Gone peers are forgotten before re-resolution so nothing is sent to them, and the
            // holds are drained last, against the updated windows.
            if (gone != null) foreach (long uid in gone) PeerLeft(uid);
            ReresolveAll();
            Release();
        }

        public void SettingsChanged() { ReresolveAll(); Release(); }

        /// <summary>said goodbye or went quiet: nothing more is owed (closes any hold they left, unless their player logged back in).</summary>
        public void PeerLeft(long uid)
        {
            _subs.Remove(uid);
            long player;
            if (!_playerOfUid.TryGetValue(uid, out player)) return;
            _playerOfUid.Remove(uid);
            long cur;
            // Only when this uid is still the player's current connection has the player really
            // gone, so only then is the player's whole hold closed.
            if (_uidOfPlayer.TryGetValue(player, out cur) && cur == uid)
            {
                _uidOfPlayer.Remove(player);
                Gate.Disconnected(player);
                return;
            }
            // The player is already on a newer connection: only what this uid handed in is
            // dropped, and the player's hold stays open for the newer connection.
            Gate.Drop(player, m => SentBy(m, uid), "peer " + uid + " left");
        }

        public void PeerReady(long uid) { SendTable(uid); }

        // ------------------------------------ after a commit ---

        public void AfterCommit(IReadOnlyList<JournalEvent> events)
        {
            // Every store-changing kind marks its store for the push. A Tier event also changes
            // the tables, and a Bind can change which store any vault opens, so a Bind re-resolves
            // every window. Other kinds change no view.
            var touched = new HashSet<uint>();
            bool placesChanged = false, tiersChanged = false;
            foreach (var e in events)
                switch (e.Kind)
                {
                    case EventKind.Put:
                    case EventKind.Take: touched.Add(e.StoreId); break;
                    case EventKind.Tier: touched.Add(e.StoreId); tiersChanged = true; break;
                    case EventKind.Restore: touched.Add(e.StoreId); break;
                    case EventKind.Bind: touched.Add(e.StoreId); placesChanged = true; break;
                    default: break;
                }
            // Re-resolution runs before the push so that a window whose vault now opens another
            // store is rebound first. The nested finally blocks make sure tables are still sent
            // and holds still drained when an earlier step throws.
            try
            {
                if (placesChanged) ReresolveAll();
                Push(touched);
            }
            finally
            {
                try { if (placesChanged || tiersChanged) SendTables(); }
                finally { Release(); }
            }
        }

        /// <summary>A message to this player's connection right now; false if there isn't one.</summary>
        public bool SendToPlayer(long playerId, Msg msg)
        {
            long uid;
            // Uses the player's most recent connection only.
            if (!_uidOfPlayer.TryGetValue(playerId, out uid)) return false;
            if (!_host.IsConnected(uid)) return false;
            _host.Send(uid, msg);
            return true;
        }

        /// <summary>The administrator's reattach of a store to a ward. Reports in words via reply, carrying the reason when it is refused.</summary>
        public void AdminBind(long adminId, string adminName, AdminBindRequest request, Action<string> reply)
        {
            if (reply == null) throw new ArgumentNullException("reply");
            if (request == null) { reply("reattach refused: no request"); return; }
            TxnDecision d;
            try
            {
                // stamped with the ward state the store is leaving
                StoreInfo si = _store.Committed.Store(request.StoreId);
                if (si != null)
                {
                    // A ward-bound store records its ward's state as read for this admin. An
                    // unbound store counts as Orphan; any other binding counts as Live.
                    request.SourceState = si.Binding.Kind == BindingKind.Ward
                        ? _host.ChecksFor(new Requester(0, adminId, adminName, 0, 0, 0)).StateOf(si.Binding.Ward)
                        : (si.Binding.Kind == BindingKind.None ? WardState.Orphan : WardState.Live);
                }
                d = Txn.AdminBind(adminId, adminName, request);
            }
            catch (InvalidOperationException ex) { reply("reattach refused: the ward couldn't be read (" + ex.Message + ")"); return; }
            catch (ArgumentException ex) { reply("reattach refused: " + ex.Message); return; }
            // No events means refused. The reason comes from the first immediate message when it
            // is a refusal.
            if (d.Events.Count == 0)
            {
                string why = d.Immediate.Count > 0 && d.Immediate[0] is RefusedMsg r ? r.Reason : "nothing to do";
                _host.Log(StoreLog.Warn, string.Format("refused REATTACH of store {0} by {1} ({2}): {3}", request.StoreId, adminName, adminId, why));
                reply("reattach refused: " + why);
                return;
            }
            {
                JournalEvent ev = d.Events[0];
                // Read before submitting, so the reply names the binding the store had before this
                // change.
                StoreInfo before = _store.Committed.Store(ev.StoreId);
                string from = before != null ? before.Binding + ", owner " + before.OwnerName + " (" + before.Owner + ")" : "?";
                {
                    Requester admin = new Requester(0, adminId, adminName, 0, 0, 0);
                    _host.Submit(d.Events, delegate
                    {
                        _host.Durable(admin, d);
                        reply("reattached store " + ev.StoreId + " (was " + from + ") to " + ev.Binding + " -> " + ev.OwnerName + " (" + ev.Owner + ")");
                        AfterCommit(d.Events);
                    },
                    delegate (string reason)
                    {
                        _host.Failed(admin, null, d, reason);
                        reply("reattach failed: storage error (" + reason + "); nothing changed");
                        // Holds waiting on this batch are drained even though it failed.
                        Release();
                    });
                }
            }
        }

        /// <summary>The hold's decision for a buffered message: the batch it must wait for, or 0 once it has been handled (or could not be).</summary>
        private long Decide(long player, Msg msg)
        {
            // With no recorded sender there is no one to act for, so the message counts as handled
            // and nothing is sent.
            WhoBox box; if (!_who.TryGetValue(msg, out box)) return 0;
            Requester who = box.Who;
            try
            {
                if (msg is OpenMsg o) return Open(who, o);
                if (msg is DetailMsg dm) return Detail(who, dm);
                if (msg is HistoryMsg hm) return History(who, hm);
                var d = Txn.Handle(who.PlayerId, who.Name, msg, _host.ChecksFor(who));
                if (d.HoldBatch != 0) return d.HoldBatch;
                Run(who, msg, d);
                return 0;
            }
            catch (Exception ex)
            {
                _host.Log(StoreLog.Error, string.Format("{0} from {1} failed: {2}: {3}", msg.Type, who, ex.GetType().Name, ex.Message));
                return 0;
            }
        }

        /// <summary>Sends what is owed now and submits the decision's batch; once it is durable the host records it and the views are updated, and if it fails the host reports it and the holds are drained.</summary>
        private void Run(Requester who, Msg msg, TxnDecision d)
        {
            // The host learns of the decision before any reply or submit is made.
            _host.Decided(who, msg, d);
            d.Dispatch(
                m => Reply(who, m),
                _host.Submit,
                delegate
                {
                    _host.Durable(who, d);
                    AfterCommit(d.Events);
                },
                delegate (string reason) { _host.Failed(who, msg, d, reason); Release(); });
        }

        private void Reply(Requester who, Msg m)
        {
            long target = who.Uid;
            // A grant follows its player to a newer connection when the
            // one it was asked on is gone.
            if (m is GrantedMsg && !_host.IsConnected(target)
                && _uidOfPlayer.TryGetValue(who.PlayerId, out long cur) && cur != target)
                target = cur;
            if (_host.IsConnected(target)) _host.Send(target, m);
        }

        private void Release()
        {
            // Held messages whose batch is no longer pending are decided again.
            Gate.Poll(_store.Pending.Contains, _decide);
        }

        private long Open(Requester who, OpenMsg m)
        {
            var checks = _host.ChecksFor(who);
            StoreTarget t = checks.Target(m.Vault);
            // A pending batch that touches the target makes the open wait for it, ahead of any
            // refusal, rather than be refused or shown a state that is about to change.
            long? hold = Txn.HoldFor(t);
            if (hold.HasValue) return hold.Value;
            if (t.Refused != null)
            {
                // The vault opens no store for this peer: its window
                // closes here, with the reason.
                _host.Log(StoreLog.Warn, string.Format("refused Open from {0} at {1}: {2}", who, m.Vault, t.Refused));
                _subs.Remove(who.Uid);
                Reply(who, new OpenRefusedMsg { Reason = t.Refused, Vault = m.Vault, OpenSeq = m.Seq });
                return 0;
            }
            var sub = new Sub { Who = who, Vault = m.Vault, Seq = m.Seq };
            // The client's cache counts only if both its token and its store id match. Then the
            // slice may be a delta from the cached epoch and revision; otherwise epoch 0 and
            // revision -1 ask for the whole view.
            bool cached = t.StoreId >= 0 && m.CachedToken == t.Token && m.CachedStoreId == t.StoreId;
            Msg reply = ViewMessage(sub, t, checks, cached ? m.CachedEpoch : 0, cached ? m.CachedRev : -1);
            if (reply == null)
            {
                // the journal could not be read - refuse this open rather than show an empty store the client might cache as real
                _subs.Remove(who.Uid);
                Reply(who, new OpenRefusedMsg { Reason = "$hoard_refuse_unavailable", Vault = m.Vault, OpenSeq = m.Seq });
                return 0;
            }
            // The window is recorded only once its view could be built.
            _subs[who.Uid] = sub;
            Reply(who, reply);
            // The transaction's greeting messages follow the view.
            foreach (var q in Txn.Hello(who.PlayerId).Immediate) Reply(who, q);
            return 0;
        }

        private long Detail(Requester who, DetailMsg m)
        {
            var ids = new List<ulong>();
            foreach (ulong id in m.ItemIds ?? Array.Empty<ulong>())
            {
                // Ids past the cap are dropped without notice: 100 requested ids get 64 answers.
                if (ids.Count >= MaxDetailIds) break;
                ids.Add(id);
            }
            long storeId = -1;
            Sub s;
            if (_subs.TryGetValue(who.Uid, out s))
            {
                // A held window makes the detail wait too. A window that is gone leaves storeId at
                // -1, so every blob is empty.
                Recheck rc = RecheckSub(who.Uid, s, out long hold, out _, out _);
                if (rc == Recheck.Held) return hold;
                if (rc != Recheck.Gone) storeId = s.StoreId;
            }
            var items = new DetailItem[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                var blob = Array.Empty<byte>();
                // An item is served only from the window's own store. Unknown ids and ids from
                // other stores get an empty blob, so the reply always has one entry per kept id.
                if (storeId >= 0 && _store.Committed.Items.TryGetValue(ids[i], out StoredItem it)
                    && it.StoreId == (uint)storeId) blob = it.Blob;
                items[i] = new DetailItem { ItemId = ids[i], Blob = blob };
            }
            Reply(who, new DetailRespMsg { Items = items });
            return 0;
        }

        private long History(Requester who, HistoryMsg m)
        {
            var checks = _host.ChecksFor(who);
            StoreTarget t = checks.Target(m.Vault);
            long? hold = Txn.HoldFor(t);
            if (hold.HasValue) return hold.Value;
            if (t.Refused != null || ServerTxn.ViewRefusal(m.Token, t) != null)
            {
                _host.Log(StoreLog.Debug, string.Format("History from {0} at {1} not served: {2}", who, m.Vault, t.Refused ?? "$hoard_refuse_storechanged"));
                // A refused history re-checks the window at that vault, so the peer gets its new
                // view or its refusal in place of the history.
                if (_subs.TryGetValue(who.Uid, out Sub s) && s.Vault.Equals(m.Vault))
                {
                    RecheckSub(who.Uid, s, out _, out _, out _);
                }
                return 0;
            }
            // Clamped to 0..100: a setting of 250 gives 100, -5 gives 0, and no settings give 100.
            int max = Math.Max(0, Math.Min(100, checks.Settings?.HistoryLength ?? 100));
            StoreInfo store = t.StoreId >= 0 ? _store.Committed.Store((uint)t.StoreId) : null;
            var rows = max > 0 && store != null ? store.Newest(max).ToArray() : Array.Empty<HistoryEntry>();
            Reply(who, new HistoryRespMsg { Token = t.Token, Total = store != null ? store.HistoryTotal : 0, Entries = rows });
            return 0;
        }

        // ------------------------------------- view messages ---

        // On null every caller closes the window (or skips) rather than showing it an empty store the client might cache as real.
        private Msg ViewMessage(Sub sub, StoreTarget t, ITxnChecks checks, int epoch, long rev)
        {
            StoreChoice.Choice c = t.Choice;
            StoreSlice slice = null;
            // A target with no store reads no slice and yields an empty index with epoch 0 and
            // revision -1.
            if (t.StoreId >= 0)
            {
                slice = _host.Slice((uint)t.StoreId, epoch, rev);
                if (slice == null) return null;
            }
            string owner = ServedOwner(sub.Who, c);
            int tier = slice != null ? slice.Tier : 0;
            Msg msg = slice != null && !slice.Full
                ? Delta(sub, t.Token, c.Kind, owner, c.WardOff, slice)
                : (Msg)new IndexMsg
                {
                    Epoch = slice != null ? slice.Epoch : 0,
                    Rev = slice != null ? slice.ToRev : -1,
                    Tier = tier,
                    Capacity = _host.SlotsFor(tier),
                    Rows = slice?.Rows ?? Array.Empty<byte>(),
                    Token = t.Token,
                    StoreId = t.StoreId,
                    Kind = c.Kind,
                    OwnerName = owner,
                    WardOff = c.WardOff,
                    HistoryTotal = slice != null ? slice.HistoryTotal : 0,
                    Claimable = ClaimOffer(sub.Who, c, checks),
                    Vault = sub.Vault,
                    OpenSeq = sub.Seq
                };
            // The window takes on what was just built. On the null path above, it is left
            // untouched.
            sub.Token = t.Token;
            sub.StoreId = t.StoreId;
            sub.Kind = c.Kind;
            sub.WardOff = c.WardOff;
            sub.OwnerName = owner;
            sub.Epoch = slice != null ? slice.Epoch : 0;
            sub.Rev = slice != null ? slice.ToRev : -1;
            sub.Tier = tier;
            sub.HistoryTotal = slice != null ? slice.HistoryTotal : 0;
            sub.Stale = false;
            return msg;
        }

        private IndexDeltaMsg Delta(Sub sub, ulong token, ViewKind kind, string owner, bool wardOff, StoreSlice slice)
        {
            return new IndexDeltaMsg
            {
                Vault = sub.Vault,
                OpenSeq = sub.Seq,
                Epoch = slice.Epoch,
                FromRev = slice.FromRev,
                ToRev = slice.ToRev,
                Tier = slice.Tier,
                Capacity = _host.SlotsFor(slice.Tier),
                Added = slice.Rows ?? Array.Empty<byte>(),
                Removed = slice.Removed ?? Array.Empty<ulong>(),
                Token = token,
                StoreId = slice.StoreId,
                HistoryTotal = slice.HistoryTotal,
                Kind = kind,
                OwnerName = owner,
                WardOff = wardOff
            };
        }

        private string ServedOwner(Requester who, StoreChoice.Choice c)
        {
            if (c.Kind == ViewKind.NoWard) return "";
            string knownName = c.StoreId >= 0 ? (_store.Committed.Store((uint)c.StoreId)?.OwnerName ?? "") : "";
            return ServerTxn.OwnerNameOf(c, who.PlayerId, who.Name, knownName);
        }

        // ----------------------------------- the claim offer ---

        // Empty unless this view is the requester's own ward with no
        // store yet and ward stores are on: then the requester's stores
        // whose ward is no longer live, for it to claim. A store whose
        // ward state cannot be read is skipped for this round.
        private ClaimableStore[] ClaimOffer(Requester who, StoreChoice.Choice c, ITxnChecks checks)
        {
            // Offers only on the requester's own ward view that has no store yet and no pending
            // batch.
            if (c.Kind != ViewKind.Ward || c.StoreId >= 0 || c.PendingBatch != 0 || c.Owner != who.PlayerId || who.PlayerId == 0)
                return Array.Empty<ClaimableStore>();
            if (!(checks.Settings?.WardStores ?? true)) return Array.Empty<ClaimableStore>();
            var offers = new List<ClaimableStore>();
            foreach (StoreInfo store in _store.Committed.Stores.Values)
            {
                if (store.Binding.Kind != BindingKind.Ward || store.Owner != who.PlayerId) continue;
                // A store with a bind pending is not offered.
                if (_store.Pending.BindOf(store.Id) != null) continue; // a bind is pending for it
                WardState state;
                try { state = checks.StateOf(store.Binding.Ward); }
                catch (Exception) { continue; }
                if (state == WardState.Live) continue;
                offers.Add(new ClaimableStore
                {
                    StoreId = store.Id,
                    Items = store.ItemCount,
                    Tier = store.Tier,
                    LastActivity = store.LastActivity,
                    X = store.WardX,
                    Z = store.WardZ,
                    State = state
                });
            }
            // Sorted by store id so the offer comes in the same order each time.
            offers.Sort((a, b) => a.StoreId.CompareTo(b.StoreId));
            return offers.ToArray();
        }

        // ------------------------------------ views stay true ---

        private enum Recheck : byte { Same, Changed, Gone, Held }

        /// <summary>Re-resolves a window's vault: Held with the batch to wait for, Gone when it no longer opens a store (the peer is told and its queued open dropped), Changed when it now shows something else (the peer is sent the new view), Same otherwise.</summary>
        private Recheck RecheckSub(long uid, Sub sub, out long hold, out StoreTarget target, out ITxnChecks checks)
        {
            hold = 0;
            checks = _host.ChecksFor(sub.Who);
            StoreTarget t = checks.Target(sub.Vault);
            target = t;
            long? h = Txn.HoldFor(t);
            if (h.HasValue) { hold = h.Value; return Recheck.Held; }
            if (t.Refused != null)
            {
                _subs.Remove(uid);
                DropQueuedOpens(uid, sub);
                _host.Log(StoreLog.Info, string.Format("the window of {0} at {1} no longer opens its store ({2}): closed", sub.Who, sub.Vault, t.Refused));
                if (_host.IsConnected(uid)) _host.Send(uid, new OpenRefusedMsg { Reason = t.Refused, Vault = sub.Vault, OpenSeq = sub.Seq });
                return Recheck.Gone;
            }
            StoreChoice.Choice c = t.Choice;
            // Same only if token, store id, kind, ward-off flag and served owner name all still
            // match.
            if (t.Token == sub.Token && t.StoreId == sub.StoreId && c.Kind == sub.Kind
                && c.WardOff == sub.WardOff && ServedOwner(sub.Who, c) == sub.OwnerName) return Recheck.Same;
            // Kept before ViewMessage overwrites them, for the log line.
            ulong oldToken = sub.Token;
            long oldId = sub.StoreId;
            // Epoch 0 and revision -1 force a whole view, because the window's old epoch and
            // revision belong to what it showed before.
            Msg m = ViewMessage(sub, t, checks, 0, -1);
            if (m == null)
            {
                _subs.Remove(uid);
                DropQueuedOpens(uid, sub);
                if (_host.IsConnected(uid)) _host.Send(uid, new OpenRefusedMsg { Reason = "$hoard_refuse_unavailable", Vault = sub.Vault, OpenSeq = sub.Seq });
                return Recheck.Gone;
            }
            _host.Log(StoreLog.Debug, string.Format("the window of {0} at {1} now shows {2} (was token {3:x}, store {4})", sub.Who, sub.Vault, c, oldToken, oldId));
            if (_host.IsConnected(uid)) _host.Send(uid, m);
            return Recheck.Changed;
        }

        // A window that was closed takes its queued open with it.
        private void DropQueuedOpens(long uid, Sub sub)
        {
            // Only the open that created this window, sent on this uid, is dropped. A later open,
            // or one from another connection, stays queued.
            Gate.Drop(sub.Who.PlayerId, m => m is OpenMsg && ((OpenMsg)m).Vault.Equals(sub.Vault) && ((OpenMsg)m).Seq == sub.Seq && SentBy(m, uid),
                string.Format("the window of peer {0} at {1} was closed by a refusal", uid, sub.Vault));
        }

        private bool SentBy(Msg m, long uid) { WhoBox b; return _who.TryGetValue(m, out b) && b.Who.Uid == uid; }

        private sealed class WhoBox
        {
            public readonly Requester Who;
            public WhoBox(Requester who) { Who = who; }
        }

        private sealed class Sub
        {
            public Requester Who;
            public PieceRef Vault;
            public uint Seq;
            public ulong Token;
            /// <summary>
            /// -1 means no store and no revision yet.
            /// </summary>
            public long StoreId = -1;
            public ViewKind Kind;
            public string OwnerName = "";
            public bool WardOff;
            public long Rev = -1;
            public int Epoch;
            public int Tier;
            public long HistoryTotal;
            public bool Stale;
        }

        /// <summary>Updates every connected window on a touched store; windows whose connection is gone are dropped.</summary>
        private void Push(HashSet<uint> touched)
        {
            if (touched.Count == 0) return;
            // A copy is walked because refreshing can remove windows. The reference check skips
            // windows that were removed or replaced earlier in this loop.
            foreach (var kv in new List<KeyValuePair<long, Sub>>(_subs))
            {
                Sub s = kv.Value;
                if (!_subs.TryGetValue(kv.Key, out Sub cur) || !ReferenceEquals(cur, s)) continue;
                if (!_host.IsConnected(kv.Key)) { _subs.Remove(kv.Key); continue; }
                if (s.StoreId < 0 || !touched.Contains((uint)s.StoreId)) continue;
                Isolated(kv.Key, s, () => Refresh(kv.Key, s));
            }
        }

        /// <summary>Run one window's update in its own scope: a failure for one peer marks its window stale and is logged, and must not unwind the rest nor the traffic that reported it.</summary>
        private void Isolated(long uid, Sub sub, Action update)
        {
            try { update(); }
            catch (Exception ex)
            {
                sub.Stale = true;
                _host.Log(StoreLog.Error, string.Format("updating the window of {0} (peer {1}) failed: {2}: {3}; retried at the next re-resolution", sub.Who, uid, ex.GetType().Name, ex.Message));
            }
        }

        /// <summary>Brings one window up to its store's committed state: a delta when one can be made, the whole view otherwise, and the window closed when the store cannot be read.</summary>
        private void Refresh(long uid, Sub sub)
        {
            Recheck rc = RecheckSub(uid, sub, out long hold, out StoreTarget target, out ITxnChecks checks);
            // Marked stale so the next re-resolution brings it up to date once the batch is done.
            if (rc == Recheck.Held) { sub.Stale = true; return; }
            // Any other result has already sent the new view or the refusal, and a window with no
            // store has nothing to refresh.
            if (rc != Recheck.Same || sub.StoreId < 0) return;
            StoreSlice slice = _host.Slice((uint)sub.StoreId, sub.Epoch, sub.Rev);
            if (slice == null) return;
            // Nothing changed since what the window holds, so nothing is sent.
            if (!slice.Full && slice.ToRev == sub.Rev && slice.HistoryTotal == sub.HistoryTotal
                && slice.Tier == sub.Tier && (slice.Removed?.Length ?? 0) == 0
                && (slice.Rows?.Length ?? 0) == 0) { sub.Stale = false; return; }
            Msg m = slice.Full
                ? (ViewMessage(sub, target, checks, 0, -1) ?? (Msg)new OpenRefusedMsg { Reason = "$hoard_refuse_unavailable", Vault = sub.Vault, OpenSeq = sub.Seq })
                : Delta(sub, sub.Token, sub.Kind, sub.OwnerName, sub.WardOff, slice);
            if (m is OpenRefusedMsg) _subs.Remove(uid);
            // A whole view already updated the window inside ViewMessage; a delta advances it
            // here.
            if (m is IndexDeltaMsg)
            {
                sub.Epoch = slice.Epoch;
                sub.Rev = slice.ToRev;
                sub.Tier = slice.Tier;
                sub.HistoryTotal = slice.HistoryTotal;
                sub.Stale = false;
            }
            if (_host.IsConnected(uid)) _host.Send(uid, m);
        }

        private void ReresolveAll()
        {
            foreach (var kv in new List<KeyValuePair<long, Sub>>(_subs))
            {
                if (!_subs.TryGetValue(kv.Key, out Sub sub) || !ReferenceEquals(sub, kv.Value)) continue;
                if (!_host.IsConnected(kv.Key)) { _subs.Remove(kv.Key); continue; }
                // a window that missed a push is brought up to its
                // store's committed state
                if (sub.Stale) { Isolated(kv.Key, sub, () => Refresh(kv.Key, sub)); continue; }
                Isolated(kv.Key, sub, () => RecheckSub(kv.Key, sub, out _, out _, out _));
            }
        }

        // ----------------------------------------- the table ---

        public StoresTable TableFor(long uid)
        {
            // The shared store's tier comes from TierOf(0).
            var t = new StoresTable { SharedTier = _store.Committed.TierOf(0) };
            var wards = new List<StoreInfo>();
            foreach (StoreInfo s in _store.Committed.Stores.Values)
                if (s.Binding.Kind == BindingKind.Ward) wards.Add(s);
            // Ward rows sorted by store id.
            wards.Sort((a, b) => a.Id.CompareTo(b.Id));
            foreach (StoreInfo s in wards) t.Wards.Add(new StoresTable.WardStoreRow(s.Binding.Ward.KeyHash, s.Id, s.BoundSeq, s.Tier));
            // Personal fields are filled only for a uid whose player is known; -1 means the player
            // has no personal store.
            if (_playerOfUid.TryGetValue(uid, out long pid))
            {
                t.PersonalKnown = true;
                StoreInfo personal = _store.Committed.StoreFor(StoreBinding.ForPlayer(pid));
                t.PersonalStoreId = personal != null ? personal.Id : -1L;
                t.PersonalTier = personal != null ? personal.Tier : 0;
            }
            return t;
        }

        // The peer's stores table, if it is still connected.
        private void SendTable(long uid) { if (_host.IsConnected(uid)) _host.SendStores(uid, TableFor(uid)); }

        private void SendTables()
        {
            // Each id ReadyPeers gives is used as a connection id.
            foreach (long uid in _host.ReadyPeers()) SendTable(uid);
        }
    }
}
