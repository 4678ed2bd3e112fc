using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>The client's durable ledger of in-flight txns. Owns records, journal I/O, timing,
    /// retransmission.</summary>
    public sealed class ClientTxn<TItem> where TItem : class
    {
        private readonly IClientInventory<TItem> _inv;
        private readonly IClientJournalIO _io;
        private readonly Action<Msg> _send;
        private readonly Func<long> _now;
        private readonly Func<ulong> _newReqId;
        private readonly Func<byte[], byte[], bool> _same;
        private readonly Func<byte[], byte[], bool> _loose;

        public long RetryMs = 5000;
        public int TakeTries = 6;

        public long PlayerId { get; }
        public long WorldUid { get; }
        public string MarkerKey { get; }
        public bool Started { get; private set; }
        public int Held { get; private set; }
        public int Unsaved => _unsaved.Count;
        public int Unbuildable => _unbuildable.Count;

        public int MaxPerPut = 10;
        public int CompactAfter = 64;
        public long HeldRetryMs = 1000;
        public readonly ClientTxnStats Stats = new ClientTxnStats();

        private readonly Dictionary<ulong, JRecord> _records = new Dictionary<ulong, JRecord>();
        private readonly HashSet<ulong> _writing = new HashSet<ulong>();
        private readonly HashSet<ulong> _confirmed = new HashSet<ulong>();
        private readonly HashSet<ulong> _fromDisk = new HashSet<ulong>();
        private readonly HashSet<ulong> _verify = new HashSet<ulong>();
        private readonly HashSet<ulong> _noMatch = new HashSet<ulong>();
        private readonly HashSet<ulong> _reclaimed = new HashSet<ulong>();
        public long UnbuildableRetryMs = 60000;
        private readonly Dictionary<ulong, long> _unbuildable = new Dictionary<ulong, long>();

        // Items above their log record, and what was merged into each on the way in.
        private readonly Dictionary<ulong, TItem> _unsaved = new Dictionary<ulong, TItem>();
        private readonly Dictionary<ulong, List<ulong>> _carried = new Dictionary<ulong, List<ulong>>();
        private readonly HashSet<ulong> _lastCapture = new HashSet<ulong>();
        private readonly HashSet<ulong> _releasing = new HashSet<ulong>();
        private readonly Dictionary<ulong, long> _releaseRetry = new Dictionary<ulong, long>();

        public event Action<string> Notice;
        public event Action Changed;
        public event Action<TItem, ulong> DepositRemoved;
        public event Action<TItem, ulong> ReturnedReadded;
        private readonly HashSet<ulong> _markerDrops = new HashSet<ulong>();
        private readonly Dictionary<ulong, TakeReq> _takes = new Dictionary<ulong, TakeReq>();
        private readonly Dictionary<ulong, PutWait> _putWait = new Dictionary<ulong, PutWait>();
        private readonly Dictionary<ulong, long> _inflight = new Dictionary<ulong, long>();
        private readonly Dictionary<ulong, long> _query = new Dictionary<ulong, long>();
        private readonly Dictionary<ulong, long> _confirm = new Dictionary<ulong, long>();

        private readonly Dictionary<ulong, long> _forgetting = new Dictionary<ulong, long>();
        private readonly List<GrantedMsg> _queued = new List<GrantedMsg>();
        private HashSet<ulong> _loaded = new HashSet<ulong>();
        private bool _deferred, _appended;
        private long _helloAt, _helloDelay = 0;
        private long _lastHeldTry;
        private int _pendingIo, _appendsSinceCompact;
        private long _seq = 1;

        public ClientTxn(long playerId, long worldUid, string markerKey, IClientInventory<TItem> inventory,
                         IClientJournalIO io, Action<Msg> send, Func<long> nowMs, Func<ulong> newReqId,
                         Func<byte[], byte[], bool> same, Func<byte[], byte[], bool> loose = null)
        {
            if (markerKey == null) throw new ArgumentNullException("markerKey");
            if (inventory == null) throw new ArgumentNullException("inventory");
            if (io == null) throw new ArgumentNullException("io");
            if (send == null) throw new ArgumentNullException("send");
            if (nowMs == null) throw new ArgumentNullException("nowMs");
            if (newReqId == null) throw new ArgumentNullException("newReqId");
            if (same == null) throw new ArgumentNullException("same");
            PlayerId = playerId;
            WorldUid = worldUid;
            MarkerKey = markerKey;
            _inv = inventory;
            _io = io;
            _send = send;
            _now = nowMs;
            _newReqId = newReqId;
            _same = same;
            _loose = loose;
        }

        public IReadOnlyDictionary<ulong, JRecord> Records => _records;

        public int Depositing
        {
            get
            {
                int n = 0;
                foreach (var r in _records.Values) if (r.IsPut && r.State == ClientState.Sending) n++;
                return n;
            }
        }

        public bool IsDepositing(ulong reqId)
        {
            JRecord r;
            return _records.TryGetValue(reqId, out r) && r.IsPut && r.State == ClientState.Sending;
        }

        public bool IsTaking(ulong itemId)
        {
            foreach (var t in _takes.Values) if (t.ItemId == itemId) return true;
            return false;
        }

        public bool Idle =>
            _pendingIo == 0 && _takes.Count == 0 && _putWait.Count == 0 && _inflight.Count == 0 &&
            _query.Count == 0 && _confirm.Count == 0 && _forgetting.Count == 0 && _markerDrops.Count == 0 && _unbuildable.Count == 0 && Held == 0 && !_deferred && _helloAt == 0;

        /// <summary>Reopen from the journal file: re-arm deposits, request takes, hello.</summary>
        public void Start(IEnumerable<JRecord> fileRecords)
        {
            if (Started) throw new InvalidOperationException("already started");
            if (!_inv.Alive) throw new InvalidOperationException("no live player to reconcile");
            int foreign;
            // The fold keeps only this player's and this world's records. Anything else is counted
            // as foreign and ignored.
            var fold = ClientJournal.Fold(fileRecords, PlayerId, WorldUid, out foreign);
            Stats.ForeignRecords += foreign;
            foreach (var rec in fold.Values)
            {
                _records[rec.ReqId] = rec;
                _fromDisk.Add(rec.ReqId);
                // New records must sort after everything already on disk. For example, if the
                // highest folded Seq is 41, the next record written gets 42.
                if (rec.Seq >= _seq) _seq = rec.Seq + 1;
            }
            // This is the marker as it stood at load time. Later replies are judged against this
            // snapshot, not against the live marker.
            _loaded = MarkerGet();
            Started = true;
            Stats.Reconciles++;
            foreach (var r in Ordered())
            {
                ulong reqId = r.ReqId;
                bool marked = _loaded.Contains(reqId);
                switch (r.State)
                {
                    case ClientState.Sending:
                        _query[reqId] = 0; // maybe delivered; ask, or re-send
                        break;
                    case ClientState.Accepted:
                        _verify.Add(reqId); // the ack was lost or the server restarted mid-ack
                        _query[reqId] = 0;
                        break;
                    case ClientState.Returned:
                        if (!marked) Forget(r);
                        break;
                    case ClientState.Received: // the server had this item and has handed it on
                    case ClientState.Applied:
                        if (marked) BeginPrune(r); else _confirm[reqId] = 0; // committed, but don't know the server agreed
                        break;
                    case ClientState.Pruning:
                        if (marked) DropFromMarkerLater(reqId);
                        else if (r.IsPut) Forget(r); // pruning is only entered once the server is told
                        else _query[reqId] = 0; // a grant may not have been told: ask the server
                        break;
                    case ClientState.Released:
                        if (marked) BeginPrune(r);
                        else if (r.IsPut) Forget(r); else _query[reqId] = 0;
                        break;
                }
            }
            // Settle runs first so that items already decided can be placed before any reply
            // arrives. Flush then sends the queries queued above, Hello follows, and grants that
            // arrived before Start are replayed last, now that Started is true.
            Settle();
            Flush();
            _send(new HelloMsg());
            // The queue is copied and cleared before replay. Each grant is handled once, and a
            // grant that arrives during the replay goes through the started path instead of the
            // queue.
            var queued = new List<GrantedMsg>(_queued);
            _queued.Clear();
            foreach (var g in queued) OnGranted(g);
            RaiseChanged();
        }

        /// <summary>Exactly-once transfer for a world that is NOT being loaded: take back the
        /// deposits the server has confirmed out of that world's marker, and nothing else — no
        /// queries, no adoption, no marker repair. Returns how many were settled. Safe only under
        /// the guarantee that the world opening next is the one that queried them.</summary>
        public static int SettleOtherWorld(IEnumerable<JRecord> fileRecords, long playerId, long otherWorldUid,
            string otherMarkerKey, IClientInventory<TItem> inv, Func<byte[], byte[], bool> same,
            Func<byte[], byte[], bool> loose = null, Action<string> fault = null,
            Action<TItem, ulong> removed = null)
        {
            // With no live player there is nothing to compare against. Returning 0 leaves both the
            // journal and the marker as they were.
            if (!inv.Alive) return 0; // nothing to settle with; the marker survives untouched
            int foreign;
            var folded = ClientJournal.Fold(fileRecords, playerId, otherWorldUid, out foreign);
            var marker = SaveMarker.Decode(inv.GetCustom(otherMarkerKey));
            int settled = 0;
            var order = new List<JRecord>(folded.Values);
            order.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            foreach (var r in order)
            {
                if (!r.IsPut) continue;
                // Only deposits whose outcome could be "stored" are candidates. A deposit already
                // in the marker had its item removed before, so it is skipped.
                if (r.State != ClientState.Accepted && r.State != ClientState.Sending) continue;
                if (marker.Contains(r.ReqId)) continue;
                var match = FindMatch(inv, r.Blob, same, loose);
                if (match == null || !RemoveSafely(inv, match, fault)) continue;
                if (removed != null) removed(match, r.ReqId);
                marker.Add(r.ReqId);
                // The marker is persisted after each item. A failure partway through then leaves
                // every item removed so far recorded, and a later settle skips it.
                inv.SetCustom(otherMarkerKey, SaveMarker.Encode(marker)); // after every item, like the host's convention
                settled++;
            }
            return settled;
        }

        public void Resync()
        {
            if (Started) _send(new HelloMsg());
        }

        // ---- take

        public TakeStart Take(ulong itemId, PieceRef vault, ulong token)
        {
            if (!Started || !_inv.Alive) { RaiseNotice("$hoard_notready"); return TakeStart.NotReady; }
            if (IsTaking(itemId)) return TakeStart.AlreadyTaking;
            // Claims counts held re-adds, open takes and grants still being journaled. For
            // example, with 3 free slots, 2 held items and 1 open take, the take is refused.
            if (_inv.FreeSlots <= Claims()) { RaiseNotice("$hoard_room"); return TakeStart.NoRoom; }
            var req = NewId();
            _takes[req] = new TakeReq { ItemId = itemId, Vault = vault, Token = token,
                LastSent = _now(), Tries = 1 };
            _send(new TakeMsg { ReqId = req, ItemId = itemId, Vault = vault, Token = token });
            RaiseChanged();
            return TakeStart.Sent;
        }

        // ---- deposits

        /// <summary>Accept items for deposit. Returns the reqIds of the items taken on; empty if the
        /// client isn't running. Items that can't go (missing, equipped, unreadable now) are skipped
        /// and stay where they are.</summary>
        public List<ulong> Put(IList<TItem> items, PieceRef vault, ulong token)
        {
            var ids = new List<ulong>();
            if (!Started || !_inv.Alive) { RaiseNotice("$hoard_notready"); return ids; }
            // Items already waiting on a journal write are pre-seeded, so a second Put of the same
            // item before the first write finishes is skipped.
            var already = new HashSet<TItem>(ReferenceComparer.Instance);
            foreach (var w in _putWait.Values) already.Add(w.Item);
            var chunk = new List<JRecord>();
            foreach (var item in items)
            {
                if (item == null || !already.Add(item)) continue; // the same item listed twice becomes one deposit
                if (!_inv.Contains(item) || _inv.IsEquipped(item)) continue;
                var blob = _inv.Blob(item);
                // An empty blob could never be re-added or matched later, so such an item is not
                // deposited.
                if (blob == null || blob.Length == 0) continue;
                var req = NewId();
                var rec = new JRecord { Seq = _seq++, ReqId = req, PlayerId = PlayerId, WorldUid = WorldUid,
                    Op = OpKind.Put, State = ClientState.Sending, Time = _now(), Blob = blob };
                _records[req] = rec;
                // The record sits in _writing until its append reports durable. Replies and settle
                // passes ignore ids in _writing.
                _writing.Add(req); // not sendable until the record is on disk
                _putWait[req] = new PutWait { Item = item, Blob = rec.Blob,
                    Hint = SafeHint(item), Vault = vault, Token = token };
                ids.Add(req);
                chunk.Add(rec);
                // Math.Max guards a MaxPerPut of zero or less. For example, 25 items with
                // MaxPerPut 10 become three appends of 10, 10 and 5, each sent only once it is
                // durable.
                if (chunk.Count >= Math.Max(1, MaxPerPut)) { JournalChunk(chunk); chunk = new List<JRecord>(); }
            }
            if (chunk.Count > 0) JournalChunk(chunk);
            if (ids.Count > 0) RaiseChanged();
            return ids;
        }

        private void JournalChunk(List<JRecord> chunk)
        {
            Append(chunk, delegate () { SendChunk(chunk); },
                delegate (string error) {
                    // The items were never removed from the inventory, because removal happens
                    // only after the write succeeds. Dropping the in-memory records is all the
                    // undo that is needed.
                    foreach (var r in chunk) { _writing.Remove(r.ReqId); _records.Remove(r.ReqId); _putWait.Remove(r.ReqId); }
                    RaiseNotice("$hoard_journal_error");
                    RaiseChanged();
                });
        }

        /// <summary>
        /// Order matters here: the chunk is journaled first, then each item is removed, then the
        /// marker is written, and only then is the deposit sent. A reload therefore finds either a
        /// journal record with the item still present, or the item gone and its reqId in the
        /// marker. It never finds the item gone with no record of where it went.
        /// </summary>
        private void SendChunk(List<JRecord> chunk)
        {
            // Tracked identities are re-pointed first, so TransferLineage below finds the item's
            // current reference.
            RepointAll();
            var entries = new List<PutEntry>();
            PieceRef v = default(PieceRef);
            ulong token = 0;
            var marker = MarkerGet();
            bool removed = false;
            foreach (var rec in chunk)
            {
                ulong req = rec.ReqId;
                _writing.Remove(req); // the record is on disk now: sendable from here on
                PutWait pw;
                if (!_putWait.TryGetValue(req, out pw)) continue;
                _putWait.Remove(req); // from here on one path or the other resolves it
                // Vault and token are taken from the last entry. All entries in one chunk come
                // from a single Put call, so they share both values.
                v = pw.Vault;
                token = pw.Token;
                // The disk write ran asynchronously, so the item may have moved, been equipped or
                // changed since Put. If its bytes no longer match what was journaled, the record
                // is closed as Returned and nothing is removed or sent.
                if (pw.Blob.Length == 0 || !_inv.Alive || !_inv.Contains(pw.Item) ||
                    _inv.IsEquipped(pw.Item) || !SameSafe(_inv.Blob(pw.Item), pw.Blob))
                {
                    Stats.NotSent++;
                    Tombstone(rec.Next(ClientState.Returned, _seq++, _now())); // changed while waiting: nothing to replay
                    RaiseNotice("$hoard_put_changed");
                    continue;
                }
                // Removal is judged by the item being absent afterwards, not by whether the call
                // threw. If the item is still there, the deposit is aborted rather than sent
                // alongside a copy that is still held.
                if (!RemoveSafely(_inv, pw.Item, ReportFault))
                {
                    Stats.NotSent++;
                    Tombstone(rec.Next(ClientState.Returned, _seq++, _now())); // the game refused the removal: abort, never duplicate
                    RaiseNotice("$hoard_put_changed");
                    continue;
                }
                // Any tracked identities riding on this item move under the new deposit's reqId,
                // so their data travels with it.
                TransferLineage(pw.Item, req);
                RaiseDepositRemoved(pw.Item, req);
                // The marker is written after every single removal, not once per chunk, so the
                // reqIds of items already taken out survive a crash in the middle of the chunk.
                marker.Add(req);
                _inv.SetCustom(MarkerKey, SaveMarker.Encode(marker));
                removed = true;
                entries.Add(new PutEntry { ReqId = req, Blob = pw.Blob, HintRow = pw.Hint });
                // This timestamp lets Tick turn a result that never arrives into a query after
                // RetryMs.
                _inflight[req] = _now();
            }
            if (entries.Count > 0) _send(new PutMsg { Vault = v, Entries = entries.ToArray(), Token = token });
            if (removed || entries.Count > 0) RaiseChanged();
        }

        // ---- capture and save
        //
        // The client's half of a clean save: carry custom data over to the reload, and release a
        // tracked item only in a save that recorded its removal.

        /// <summary>Call first thing in SavePlayerData, then save, then call OnSavedToDisk. Only what
        /// the save that follows will actually write is carried over, so the caller must not change the
        /// inventory in between; a refused save just carries again on the next save.</summary>
        public void OnCaptured()
        {
            // The capture is rebuilt on every call. With no player present it stays empty, so the
            // next OnSavedToDisk releases nothing.
            _lastCapture.Clear();
            if (!_inv.Present) return;
            foreach (var id in new List<ulong>(_unsaved.Keys))
                if (!_releasing.Contains(id) && Repoint(id)) _lastCapture.Add(id);
        }

        /// <summary>Release what the save it was called after just recorded as removed.</summary>
        public void OnSavedToDisk()
        {
            foreach (var id in _lastCapture)
                if (!_releasing.Contains(id))
                { _unsaved.Remove(id); _carried.Remove(id); _releaseRetry.Remove(id); }
        }

        /// <summary>Call when a capture was refused, and when load-time follow has not run since the save
        /// that recorded the item as removed. A save this long overwrote the item on disk, so it has to
        /// be back on the character before the game's own save writes.</summary>
        public void OnRespawned()
        {
            foreach (var id in new List<ulong>(_unsaved.Keys))
            {
                if (_releasing.Contains(id)) continue;
                var found = default(TItem);
                // Only items that were captured are searched for after the respawn. Anything else
                // cannot be followed and is released.
                if (_lastCapture.Contains(id))
                {
                    try { found = _inv.FindReloaded(_unsaved[id]); }
                    catch (Exception ex) { ReportFault("following an item across the respawn threw " + ex.GetType().Name + ": " + ex.Message); }
                }
                if (found != null) Track(id, found);
                else Release(id);
            }
        }

        /// <summary>The item's custom data is settled after an OnSavedToDisk release: true once a save that
        /// recorded its removal has proof on disk, or once there is nothing left to carry.</summary>
        public bool ReleaseSettled(TItem item) { return UnsavedId(item) == 0; }

        /// <summary>True while a save still en route could rewrite this item on disk. The host waits only
        /// while this holds, so an item that never or no longer needs protection cannot stall a shutdown.
        /// Unknown items count as settled.</summary>
        public bool ReleaseAttempted(TItem item)
        {
            ulong id = UnsavedId(item);
            return id != 0 && (_releasing.Contains(id) || _releaseRetry.ContainsKey(id));
        }

        private ulong UnsavedId(TItem item)
        {
            // Zero can serve as "not tracked" because NewId never returns 0 and grants with ReqId
            // 0 are discarded.
            foreach (var kv in _unsaved) if (ReferenceEquals(kv.Value, item)) return kv.Key;
            return 0;
        }

        private void CheckReleases(long now)
        {
            if (_unsaved.Count == 0 || !_inv.Present) return;
            foreach (var id in new List<ulong>(_unsaved.Keys))
            {
                // The key list is a snapshot, so an entry may already be gone when it is reached.
                if (_releasing.Contains(id) || !_unsaved.ContainsKey(id)) continue;
                if (Repoint(id)) _releaseRetry.Remove(id);
                else { long due; if (!_releaseRetry.TryGetValue(id, out due) || now >= due) Release(id); }
            }
        }

        /// <summary>Put an item and its journal identity back in step: record the item and set up to
        /// carry its custom data, including data an earlier in-game merge left hidden on this item.</summary>
        private void Track(ulong r, TItem item)
        {
            _unsaved[r] = item;
            try { _inv.Follow(item); }
            catch (Exception ex) { ReportFault("following an added item threw " + ex.GetType().Name + ": " + ex.Message); }
        }

        private bool Repoint(ulong r)
        {
            var tracked = _unsaved[r];
            if (ContainsSafely(tracked)) return true;
            TItem next;
            try { next = _inv.FindSuccessor(tracked); }
            catch (Exception ex) { ReportFault("following a moved item threw " + ex.GetType().Name + ": " + ex.Message); return true; }
            if (next == null) return false; // may be back after a load this instance has not opened yet
            // A successor is accepted only if it is a different object that is actually in the
            // inventory.
            if (ReferenceEquals(next, tracked) || !ContainsSafely(next)) return false;
            foreach (var o in _unsaved)
                if (o.Key != r && ReferenceEquals(o.Value, next)) return false; // two records must not claim one item
            Track(r, next);
            return true;
        }

        private void RepointAll()
        {
            if (_unsaved.Count == 0 || !_inv.Present) return;
            foreach (var id in new List<ulong>(_unsaved.Keys))
                if (!_releasing.Contains(id)) Repoint(id);
        }

        private void Release(ulong r)
        {
            var lineage = new List<ulong> { r };
            List<ulong> absorbed;
            if (_carried.TryGetValue(r, out absorbed)) lineage.AddRange(absorbed);
            var next = new List<JRecord>();
            var before = new List<JRecord>();
            foreach (var id in lineage)
            {
                JRecord rec;
                // Absorbed records are released together with their host record, in a single
                // append.
                if (!_records.TryGetValue(id, out rec) || _writing.Contains(id)) continue; // an absorber in flight keeps the data until it is decided
                // Only states whose item is already in the player's hands advance to Released.
                // Grants qualify when Received or Applied, and deposits when Returned.
                if (rec.IsGrant ? (rec.State == ClientState.Received || rec.State == ClientState.Applied)
                                : rec.State == ClientState.Returned)
                {
                    before.Add(rec);
                    next.Add(rec.Next(ClientState.Released, _seq++, _now()));
                    _records[id] = next[next.Count - 1];
                    _writing.Add(id);
                }
            }
            _releasing.Add(r); // the item may still be in the world until its SaveInventory happens
            // With nothing to journal, the release completes at once.
            if (next.Count == 0) { Released(r, lineage); return; }
            Append(next, delegate () { foreach (var rec in next) _writing.Remove(rec.ReqId); Stats.Released += next.Count; Released(r, lineage); RaiseChanged(); },
                delegate (string error) { for (int i = 0; i < next.Count; i++) { _writing.Remove(next[i].ReqId);
                                                                                 JRecord now;
                                                                                 // A record is rolled back only if nothing has
                                                                                 // replaced it since. The release is then retried
                                                                                 // after RetryMs through CheckReleases.
                                                                                 if (_records.TryGetValue(next[i].ReqId, out now) && ReferenceEquals(now, next[i])) _records[next[i].ReqId] = before[i]; }
                                          _releasing.Remove(r); _releaseRetry[r] = _now() + RetryMs; });
        }

        private void Released(ulong r, List<ulong> lineage)
        {
            _releasing.Remove(r);
            _releaseRetry.Remove(r);
            _unsaved.Remove(r);
            // What was absorbed into this item was released with it: its record reports it, and keeping
            // the list would merge the same data into whatever this item becomes next time.
            foreach (var id in lineage) _carried.Remove(id);
        }

        private void TransferLineage(TItem item, ulong toPut)
        {
            List<ulong> moving = null;
            // The iteration runs over a copy because matching entries are removed from _unsaved as the
            // loop goes.
            foreach (var kv in new List<KeyValuePair<ulong, TItem>>(_unsaved))
            {
                if (!ReferenceEquals(kv.Value, item) || _releasing.Contains(kv.Key)) continue;
                _unsaved.Remove(kv.Key);
                _releaseRetry.Remove(kv.Key);
                (moving ?? (moving = new List<ulong>())).Add(kv.Key);
                List<ulong> grandparents;
                if (_carried.TryGetValue(kv.Key, out grandparents))
                { (moving ?? (moving = new List<ulong>())).AddRange(grandparents); _carried.Remove(kv.Key); }
            }
            if (moving == null) return;
            List<ulong> mine;
            if (!_carried.TryGetValue(toPut, out mine)) _carried[toPut] = mine = new List<ulong>();
            mine.AddRange(moving);
        }

        /// <summary>Asking whether an item is tracked must never take the notification off its game path.</summary>
        private bool ContainsSafely(TItem item)
        {
            try { return _inv.Contains(item); }
            catch (Exception ex) { ReportFault("checking an item threw " + ex.GetType().Name + ": " + ex.Message); return true; }
        }

        // ---- messages (may arrive in any order, repeated, or never)

        public void OnMessage(Msg m)
        {
            if (m is GrantedMsg) OnGranted((GrantedMsg)m);
            else if (m is RefusedMsg) OnRefused((RefusedMsg)m);
            else if (m is PutResultMsg) OnPutResult((PutResultMsg)m);
            else if (m is QueryRespMsg) OnQueryResp((QueryRespMsg)m);
            else if (m is ConfirmRespMsg) OnConfirmResp((ConfirmRespMsg)m);
        }

        private void OnGranted(GrantedMsg g)
        {
            // Without an id or bytes, a grant cannot be journaled or rebuilt.
            if (g.ReqId == 0 || g.Blob == null || g.Blob.Length == 0) return;
            if (!Started)
            {
                // Grants that arrive before Start are queued once per ReqId. Repeats of the same
                // grant are dropped.
                foreach (var q in _queued) if (q.ReqId == g.ReqId) return;
                _queued.Add(g);
                return;
            }
            ulong r = g.ReqId;
            _takes.Remove(r);
            JRecord rec;
            if (_records.TryGetValue(r, out rec))
            {
                // A deposit that shares this id, or a grant whose first record is still being
                // written, is left alone. A repeat of that grant will come back through here.
                if (!rec.IsGrant || _writing.Contains(r)) return;
                if (rec.State == ClientState.Pruning || rec.State == ClientState.Released)
                {
                    SendAck(r); // already on disk and perhaps already gone; just make sure the server knows
                    return;
                }
                _confirmed.Add(r); // a Granted is itself proof the server charged the vault: the Confirm was only ever belt and braces
                _confirm.Remove(r);
                Settle();
                if (MarkerGet().Contains(r)) SendAck(r);
                RaiseChanged();
                return;
            }
            // The item is already recorded as delivered and its record is gone, so the grant is
            // only acknowledged again.
            if (MarkerGet().Contains(r)) { SendAck(r); return; } // already have it; make sure the server knows
            // Everything needed to hand the item to the player is one record; commit it,
            // then acknowledge — repeats just re-trigger this path.
            var grant = new JRecord { Seq = _seq++, ReqId = r, PlayerId = PlayerId, WorldUid = WorldUid,
                Op = g.Op == OpKind.Restore ? OpKind.Restore : OpKind.Take,
                State = ClientState.Received, Time = _now(), ItemId = g.ItemId, Blob = g.Blob };
            _records[r] = grant;
            _writing.Add(r);
            _confirmed.Add(r); // a Granted is itself proof the server charged the vault: the Confirm was only ever belt and braces
            Append(new[] { grant }, delegate () { _writing.Remove(r); _helloDelay = 0; Settle(); RaiseChanged(); },
                delegate (string error) {
                    _writing.Remove(r); _records.Remove(r); _confirmed.Remove(r);
                    // The retry delay starts at RetryMs, doubles on each failure and is capped at
                    // one minute, for example 5000, 10000, 20000, 40000 and then 60000 ms. A
                    // success resets it to 0.
                    _helloDelay = Math.Min(Math.Max(RetryMs, _helloDelay * 2), 60000);
                    // A pending Hello keeps its earlier due time. Tick sends it so the server can
                    // report the grant again.
                    if (_helloAt == 0) _helloAt = _now() + _helloDelay;
                    RaiseNotice("$hoard_journal_error"); RaiseChanged();
                });
            RaiseChanged();
        }

        private void OnRefused(RefusedMsg f)
        {
            if (!_takes.Remove(f.ReqId)) return;
            RaiseNotice(f.Reason);
            RaiseChanged();
        }

        private void OnPutResult(PutResultMsg p)
        {
            foreach (var res in p.Results)
            {
                JRecord rec;
                // Only a deposit still in Sending is resolved. A repeated or late result finds the
                // state already moved on and is skipped.
                if (!_records.TryGetValue(res.ReqId, out rec) || !rec.IsPut || rec.State != ClientState.Sending ||
                    _writing.Contains(res.ReqId)) continue;
                _inflight.Remove(res.ReqId);
                if (res.Accepted) Resolve(rec, ClientState.Accepted, res.ItemId);
                else if (res.Reason == "$hoard_refuse_storage")
                    _query[res.ReqId] = 0; // a lost response may hide an applied deposit: ask, never guess
                else
                {
                    // A refusal applied exactly once is a terminal fact: transport may repeat it,
                    // but it can never mean "try again" (that would duplicate reserved space).
                    Resolve(rec, ClientState.Returned, 0ul);
                    RaiseNotice(res.Reason);
                }
            }
            Settle(); Flush(); RaiseChanged();
        }

        private void OnQueryResp(QueryRespMsg q)
        {
            long now = _now();
            foreach (var r in q.Results)
            {
                ulong reqId = r.ReqId;
                if (_forgetting.ContainsKey(reqId)) // a server that finds no match now can never find one
                {
                    if (r.State == OutcomeState.Unknown)
                    { _forgetting.Remove(reqId); JRecord fr; if (_records.TryGetValue(reqId, out fr) && !_writing.Contains(reqId)) Tombstone(fr); }
                    continue;
                }
                JRecord rec;
                // An answer for an unknown id, or for one whose write is in flight, just stops the
                // query.
                if (!_records.TryGetValue(reqId, out rec) || _writing.Contains(reqId)) { _query.Remove(reqId); continue; }
                if (rec.IsPut && (rec.State == ClientState.Sending || (rec.State == ClientState.Accepted && _verify.Contains(reqId))))
                {
                    _inflight.Remove(reqId);
                    if (r.State == OutcomeState.Accepted)
                    {
                        _query.Remove(reqId); _verify.Remove(reqId);
                        var accepted = rec.State == ClientState.Sending ? Resolve(rec, ClientState.Accepted, r.ItemId) : rec;
                        // Only deposits reloaded from disk are settled this way. If the item was
                        // in the load-time marker it was removed, so its record is pruned. If no
                        // matching item was ever found, the server is told to forget it.
                        if (_fromDisk.Contains(reqId))
                        {
                            if (_loaded.Contains(reqId)) BeginPrune(accepted);
                            else if (_noMatch.Contains(reqId)) Forget(accepted);
                        }
                    }
                    else if (r.State == OutcomeState.Rejected)
                    {
                        _query.Remove(reqId); _verify.Remove(reqId);
                        var returned = Resolve(rec, ClientState.Returned, 0ul);
                        // The record is forgotten only if the item was in neither the load-time
                        // marker nor the live marker, which means nothing was taken out of the
                        // world for it.
                        if (_fromDisk.Contains(reqId) && !_loaded.Contains(reqId) && !MarkerGet().Contains(reqId))
                            Forget(returned); // a refusal with nothing of ours in the world: nothing to recover either way
                    }
                    else if (r.State == OutcomeState.Pending || r.State == OutcomeState.Unknown) _query[reqId] = now;
                    else { _query.Remove(reqId); _verify.Remove(reqId); }
                    continue;
                }
                if (rec.IsGrant && (rec.State == ClientState.Pruning || rec.State == ClientState.Released))
                {
                    // A queued or repeated answer from before our ack landed must not undo the ack:
                    // while the server still reports the grant, acknowledge it again.
                    if (r.State == OutcomeState.Granted) { SendAck(reqId); _query[reqId] = now; }
                    else if (r.State == OutcomeState.Pending || r.State == OutcomeState.Unknown) _query[reqId] = now;
                    else { _query.Remove(reqId); Forget(rec); }
                    continue;
                }
                _query.Remove(reqId);
            }
            Settle(); Flush(); RaiseChanged();
        }

        private void OnConfirmResp(ConfirmRespMsg c)
        {
            foreach (var r in c.Results)
            {
                // Only replies to confirms still outstanding are handled. Repeats find nothing to
                // remove and are skipped.
                if (!_confirm.Remove(r.ReqId)) continue;
                JRecord rec;
                if (!_records.TryGetValue(r.ReqId, out rec) || !rec.IsGrant || _writing.Contains(r.ReqId)) continue;
                if (rec.State != ClientState.Received && rec.State != ClientState.Applied) continue;
                if (r.Ok) _confirmed.Add(r.ReqId);
                else Tombstone(rec); // the balance went missing in the meantime: the server rolled the take back
            }
            Settle(); RaiseChanged();
        }

        // ---- time

        public void Tick()
        {
            if (!Started) return;
            long now = _now();
            // takes
            List<ulong> gone = null;
            foreach (var kv in new List<KeyValuePair<ulong, TakeReq>>(_takes))
            {
                var t = kv.Value;
                if (now - t.LastSent < RetryMs) continue;
                // Tries starts at 1, so with TakeTries 6 a take is sent six times, RetryMs apart,
                // before it is dropped. A single notice covers all the takes dropped in one tick.
                if (t.Tries >= TakeTries) (gone ?? (gone = new List<ulong>())).Add(kv.Key);
                else { t.Tries++; t.LastSent = now; _send(new TakeMsg { ReqId = kv.Key, ItemId = t.ItemId, Vault = t.Vault, Token = t.Token }); }
            }
            if (gone != null) { foreach (var id in gone) _takes.Remove(id); RaiseNotice("$hoard_take_timeout"); }
            // deposit results that never came
            List<ulong> stale = null;
            foreach (var kv in _inflight) if (now - kv.Value >= RetryMs)
            { (stale ?? (stale = new List<ulong>())).Add(kv.Key); }
            // A stamp of zero makes Flush send the query on this same tick.
            if (stale != null) { foreach (var id in stale) { _inflight.Remove(id); _query[id] = 0; } }
            CheckReleases(now);
            // a server we haven't heard from: ask (this is also the lost-Hello recovery)
            if (_helloAt != 0 && now >= _helloAt) { _helloAt = 0; _send(new HelloMsg()); }
            Flush();
            int heldBefore = Held;
            // A settle pass is due when it was deferred for a dead player, when marker drops are
            // waiting, or when an unbuildable item's wait has run out.
            bool due = _deferred || _markerDrops.Count > 0;
            foreach (long when in _unbuildable.Values) if (now >= when) { due = true; break; }
            // Held items are retried at most every HeldRetryMs, so a full inventory does not
            // rescan on every tick.
            bool retryHeld = heldBefore > 0 && now - _lastHeldTry >= HeldRetryMs;
            if (retryHeld || due)
            {
                if (retryHeld) _lastHeldTry = now;
                Settle();
            }
            if ((Held != heldBefore) || due) RaiseChanged();
            MaybeCompact();
        }

        /// <summary>Re-add returned items and confirm grants with room again. Safe to call whenever
        /// room may have appeared (a tick, the player becoming usable).</summary>
        private void Settle()
        {
            if (!Started) return;
            if (!_inv.Alive)
            { _deferred = true; Held = CountNeedingRoom(); return; }
            _deferred = false;
            RepointAll(); // found again across a logout or in-game reload: carry identity, not reference
            var marker = MarkerGet();
            int held = 0;
            long now = _now();
            // Queued marker drops are applied before the scan and written once, so this pass
            // already sees the pruned marker.
            if (_markerDrops.Count > 0)
            {
                foreach (ulong k in _markerDrops) marker.Remove(k);
                _markerDrops.Clear();
                _inv.SetCustom(MarkerKey, SaveMarker.Encode(marker));
            }
            foreach (var rec in Ordered())
            {
                ulong reqId = rec.ReqId;
                if (_writing.Contains(reqId)) continue;
                bool present = marker.Contains(reqId);
                if (rec.IsPut)
                {
                    // This handles a deposit read from disk whose item is not in the marker. It is
                    // taken back at most once, and _reclaimed stops repeated searches.
                    if (rec.State == ClientState.Sending && !present && _fromDisk.Contains(reqId) && !_reclaimed.Contains(reqId))
                    {
                        // Sent, world closed before the result: the server may have applied it.
                        // Ask it (via Accepted state) — finding the item ourselves is not proof.
                        // If it wasn't applied we may take it back here; the server either stored
                        // it now (we cancelled a normal Put) or is about to.
                        var match = FindMatch(_inv, rec.Blob, SameSafe, _loose == null ? null : (Func<byte[], byte[], bool>)LooseSafe);
                        if (match != null && RemoveSafely(_inv, match, ReportFault))
                        {
                            TransferLineage(match, reqId);
                            RaiseDepositRemoved(match, reqId);
                            Stats.Removed++;
                            _reclaimed.Add(reqId);
                            marker.Add(reqId);
                            _inv.SetCustom(MarkerKey, SaveMarker.Encode(marker));
                        }
                        else if (!AddStillPossible(rec, marker)) _reclaimed.Add(reqId); // nothing left to take back; stop looking for it
                    }
                    else if (rec.State == ClientState.Returned && present)
                    {
                        if (WaitingToBuild(reqId, now)) continue;
                        var any = default(TItem); // what the add put down, whichever way the outcome is judged
                        // No add is attempted without a free slot. The record counts as held and
                        // is retried later.
                        var addOut = _inv.FreeSlots > 0 ? AddSafely(_inv, rec.Blob, ReportFault, out any) : AddOutcome.NoRoom;
                        if (addOut == AddOutcome.Added)
                        {
                            // The reqId leaves the marker only after the item is back, so a crash
                            // before that point retries the add rather than losing the item.
                            marker.Remove(reqId);
                            _inv.SetCustom(MarkerKey, SaveMarker.Encode(marker));
                            Stats.Readded++;
                            _unbuildable.Remove(reqId);
                            if (any != null)
                            {
                                Track(reqId, any);
                                try { if (ReturnedReadded != null) ReturnedReadded(any, reqId); } catch { /* the caller's problem, not ours */ }
                            }
                        }
                        else if (addOut == AddOutcome.Unbuildable) CantBuild(reqId, now);
                        else held++;
                    }
                    else if (rec.State == ClientState.Accepted && !present && !_noMatch.Contains(reqId))
                    {
                        var match = FindMatch(_inv, rec.Blob, SameSafe, _loose == null ? null : (Func<byte[], byte[], bool>)LooseSafe);
                        if (match != null && RemoveSafely(_inv, match, ReportFault))
                        {
                            TransferLineage(match, reqId);
                            RaiseDepositRemoved(match, reqId);
                            Stats.Removed++;
                            marker.Add(reqId);
                            _inv.SetCustom(MarkerKey, SaveMarker.Encode(marker));
                        }
                        else if (!AddStillPossible(rec, marker))
                        {
                            _noMatch.Add(reqId);
                            // While the server's answer is still being verified, forgetting waits
                            // for that answer.
                            if (!_verify.Contains(reqId)) Forget(rec); // nothing of ours, nothing to get back
                        }
                    }
                }
                else if (rec.IsGrant)
                {
                    if ((rec.State == ClientState.Received || rec.State == ClientState.Applied) && !present)
                    {
                        // The proof: token + charge + marker. A counted but unconfirmed grant
                        // is held (not materialized) until the Confirm round trip succeeds.
                        if (!_confirmed.Contains(reqId) || WaitingToBuild(reqId, now)) continue;
                        var any = default(TItem); // what the add put down, whichever way the outcome is judged
                        var addOut = _inv.FreeSlots > 0 ? AddSafely(_inv, rec.Blob, ReportFault, out any) : AddOutcome.NoRoom;
                        if (addOut == AddOutcome.Added)
                        {
                            // The marker entry is written right after the add. A reload then sees
                            // the grant as delivered and will not add it a second time.
                            marker.Add(reqId);
                            _inv.SetCustom(MarkerKey, SaveMarker.Encode(marker));
                            _unbuildable.Remove(reqId);
                            if (any != null) Track(reqId, any);
                            if (rec.State != ClientState.Applied)
                                Record(rec.Next(ClientState.Applied, _seq++, _now()));
                            // Only grants reloaded from disk count as re-added. Fresh grants are
                            // ordinary takes.
                            Stats.Readded += _fromDisk.Contains(reqId) ? 1 : 0;
                            SendAck(reqId);
                        }
                        else if (addOut == AddOutcome.Unbuildable) CantBuild(reqId, now);
                        else held++;
                    }
                    else if (rec.State == ClientState.Received && present)
                    {
                        // Marker durable but prune record missing (crash window):
                        // acknowledge if the server may still be waiting, then advance.
                        Record(rec.Next(ClientState.Applied, _seq++, _now()));
                        SendAck(reqId);
                    }
                }
            }
            Held = held;
        }

        /// <summary>If an identical Put is one crash short of being adopted, taking its item now would double it.</summary>
        private bool AddStillPossible(JRecord removal, HashSet<ulong> marker)
        {
            foreach (var r in _records.Values)
            {
                if (r.ReqId == removal.ReqId || r.State == ClientState.Forgotten || r.State == ClientState.Pruning) continue;
                bool inUse = marker.Contains(r.ReqId);
                // A grant counts while its item is not yet delivered. A deposit counts while its
                // item is out of the inventory and may still come back.
                bool stillNeeded = r.IsGrant
                    ? (r.State == ClientState.Received || r.State == ClientState.Applied) && !inUse
                    : inUse && (r.State == ClientState.Returned || r.State == ClientState.Sending
                                || (r.State == ClientState.Accepted && _verify.Contains(r.ReqId)));
                if (stillNeeded && SameSafe(r.Blob, removal.Blob)) return true;
            }
            return false;
        }

        /// <summary>
        /// This mirrors the add branches of Settle without touching the inventory, for use while
        /// the player is not alive. Items waiting out an unbuildable delay are excluded.
        /// </summary>
        private int CountNeedingRoom()
        {
            var marker = MarkerGet();
            int n = 0;
            foreach (var rec in _records.Values)
            {
                if (_writing.Contains(rec.ReqId) || _unbuildable.ContainsKey(rec.ReqId)) continue;
                bool present = marker.Contains(rec.ReqId);
                if (rec.IsPut && rec.State == ClientState.Returned && present) n++;
                else if (rec.IsGrant && (rec.State == ClientState.Received || rec.State == ClientState.Applied)
                         && !present && _confirmed.Contains(rec.ReqId)) n++;
            }
            return n;
        }

        private void BeginPrune(JRecord rec)
        {
            ulong r = rec.ReqId;
            // The ack goes out before the Pruning record is durable. A failed write leaves the
            // record in its old state, and a later pass acks again.
            if (rec.IsGrant) SendAck(r); // keep it until the server confirms release
            var pruning = rec.Next(ClientState.Pruning, _seq++, _now());
            _records[r] = pruning;
            _writing.Add(r);
            // The marker entry is dropped only after Pruning is on disk, and the drop is applied
            // by the Settle that follows.
            Append(new[] { pruning }, delegate () { _writing.Remove(r); DropFromMarkerLater(r); Settle(); },
                delegate (string error) { _writing.Remove(r); JRecord now;
                                          if (_records.TryGetValue(r, out now) && ReferenceEquals(now, pruning)) _records[r] = rec; });
        }

        private void DropFromMarkerLater(ulong r)
        {
            _markerDrops.Add(r);
        }

        private void Forget(JRecord rec)
        {
            // This only queues a Forget for the server. The record is tombstoned once a query
            // answers Unknown.
            if (!_forgetting.ContainsKey(rec.ReqId)) _forgetting[rec.ReqId] = 0;
        }

        private void Tombstone(JRecord rec)
        {
            ulong r = rec.ReqId;
            var dead = rec.Next(ClientState.Forgotten, _seq++, _now());
            _records[r] = dead;
            _writing.Add(r);
            Append(new[] { dead }, delegate () { _writing.Remove(r);
                                  // The record leaves memory only once its tombstone is durable,
                                  // and only if nothing has replaced it since.
                                  JRecord now; if (_records.TryGetValue(r, out now) && ReferenceEquals(now, dead)) _records.Remove(r);
                                  _confirmed.Remove(r);
                                  _fromDisk.Remove(r); _noMatch.Remove(r); _reclaimed.Remove(r); _unbuildable.Remove(r); Stats.Pruned++;
                                  RaiseChanged(); },
                delegate (string error) { _writing.Remove(r); JRecord now; if (_records.TryGetValue(r, out now) && ReferenceEquals(now, dead)) _records[r] = rec; });
        }

        /// <summary>A deposit's fate is decided. The absorbed items carried into it go with it.</summary>
        private JRecord Resolve(JRecord rec, ClientState state, ulong itemId)
        {
            // Once accepted, the absorbed identities are in the server's hands with the deposit. A
            // Returned deposit keeps them so the re-added item carries them back.
            if (state == ClientState.Accepted) _carried.Remove(rec.ReqId);
            var next = rec.Next(state, _seq++, _now(), itemId);
            Record(next);
            return next;
        }

        private void Record(JRecord rec)
        {
            _records[rec.ReqId] = rec;
            // A failed write here only raises a notice. The in-memory record stays advanced.
            Append(new[] { rec }, delegate () { }, delegate (string error) { RaiseNotice("$hoard_journal_error"); });
        }

        private void Append(IReadOnlyList<JRecord> records, Action onDurable, Action<string> onFailed)
        {
            // Outstanding appends block compaction and keep Idle false until every callback has
            // run.
            _pendingIo++; _appendsSinceCompact += records.Count;
            _io.Append(records,
                delegate () { _pendingIo--; onDurable(); },
                delegate (string error) { _pendingIo--; onFailed(error); });
        }

        private void MaybeCompact()
        {
            // Compaction waits for all outstanding writes, so the snapshot never races an append.
            if (_pendingIo > 0 || _writing.Count > 0) return;
            // Both limits must be met. For example, with 40 live records compaction needs 80
            // appends, while with 10 records it needs 64 (CompactAfter).
            if (_appendsSinceCompact < CompactAfter || _appendsSinceCompact < 2 * _records.Count) return;
            var snapshot = new List<JRecord>(Ordered());
            _io.Compact(snapshot);
            _appendsSinceCompact = 0;
        }

        private void SendAck(ulong r) { _send(new AckMsg { ReqIds = new[] { r } }); Stats.AcksSent++; }

        private void Flush()
        {
            long now = _now();
            var q = Due(_query, now);
            if (q.Count > 0) { _send(new QueryMsg { ReqIds = q.ToArray() }); Stats.QueriesSent++; }
            var c = Due(_confirm, now);
            if (c.Count > 0) { _send(new ConfirmMsg { ReqIds = c.ToArray() }); Stats.ConfirmsSent++; }
            var f = Due(_forgetting, now);
            if (f.Count > 0) { _send(new ForgetMsg { ReqIds = f.ToArray() }); Stats.ForgetsSent++; }
        }

        private List<ulong> Due(Dictionary<ulong, long> table, long now)
        {
            var due = new List<ulong>();
            foreach (var kv in table)
                if (kv.Value == 0 || now - kv.Value >= RetryMs) due.Add(kv.Key);
            // A clock reading of 0 is stored as 1, so a sent entry is never mistaken for "send
            // now".
            foreach (var id in due) table[id] = now == 0 ? 1 : now;
            return due;
        }

        private int Claims()
        {
            int n = Held + _takes.Count;
            foreach (var id in _writing)
            {
                JRecord r;
                if (_records.TryGetValue(id, out r) && r.IsGrant) n++;
            }
            return n;
        }

        private IEnumerable<JRecord> Ordered()
        {
            var l = new List<JRecord>(_records.Values);
            l.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            return l;
        }

        private HashSet<ulong> MarkerGet() { return SaveMarker.Decode(_inv.GetCustom(MarkerKey)); }

        private ulong NewId()
        {
            ulong id;
            // Zero is reserved for "none", and an id must not collide with a live record or an
            // open take.
            do { id = _newReqId(); } while (id == 0 || _records.ContainsKey(id) || _takes.ContainsKey(id));
            return id;
        }

        private byte[] SafeHint(TItem item)
        {
            // A missing or failed hint becomes an empty row instead of blocking the deposit.
            try { return _inv.HintRow(item) ?? Array.Empty<byte>(); }
            catch { return Array.Empty<byte>(); }
        }

        private bool SameSafe(byte[] a, byte[] b)
        {
            // A seam that throws (game version drift, odd inventory state) must not poison the
            // sweep: fall back to a plain byte comparison and keep looking.
            try { return _same(a, b); }
            catch { return ByteEqual(a, b); }
        }

        private bool LooseSafe(byte[] a, byte[] b)
        {
            try { return _loose != null && _loose(a, b); }
            catch { return false; }
        }

        /// <summary>A throwing inventory or observer seam must not escape into the game's own frame:
        /// run under it (input, a tick, a patched callback), the exception would drop the rest of that
        /// frame. Removal reports the exception and lets the identity check decide what is left.</summary>
        private static bool RemoveSafely(IClientInventory<TItem> inv, TItem item, Action<string> fault)
        {
            try { inv.Remove(item); }
            catch (Exception ex) { if (fault != null) fault("removing an item threw " + ex.GetType().Name + ": " + ex.Message); }
            // If the presence check throws, the removal counts as failed, so the caller never acts
            // on an unconfirmed removal.
            try { return !inv.Contains(item); }
            catch (Exception ex) { if (fault != null) fault("checking a removal threw " + ex.GetType().Name + ": " + ex.Message); return false; }
        }

        private AddOutcome AddSafely(IClientInventory<TItem> inv, byte[] blob, Action<string> fault, out TItem added)
        {
            added = default(TItem);
            // The count and the listing wrap separately: a seam that lists but throws on the
            // count, or either of them angry, must not abort the add that would otherwise run.
            int before = CountSafely(inv, blob, fault);
            HashSet<TItem> had = null;
            try { had = new HashSet<TItem>(inv.Items, ReferenceComparer.Instance); }
            catch (Exception ex) { if (fault != null) fault("listing the inventory threw " + ex.GetType().Name + ": " + ex.Message); }
            var outcome = AddOutcome.NoRoom;
            try { outcome = inv.Add(blob, out added); }
            catch (Exception ex) { if (fault != null) fault("adding an item threw " + ex.GetType().Name + ": " + ex.Message); }
            int after = CountSafely(inv, blob, fault);
            // A count that fell was something else going: that the add then failed cannot undo it.
            if (before >= 0 && after > before)
            {
                try
                {
                    // The item the add reports is trusted only if the inventory actually contains
                    // it. Otherwise the new object is found by diffing against the prior listing.
                    if (added != null && !inv.Contains(added)) added = default(TItem); // an add's word is never proof on its own
                    if (added == null && had != null) added = NewObject(inv, had, blob);
                }
                catch (Exception ex) { if (fault != null) fault("finding the added item threw " + ex.GetType().Name + ": " + ex.Message); added = default(TItem); }
                return AddOutcome.Added; // landed, even if our search for it could not say which item it is
            }
            added = default(TItem);
            // Without a rise in the count, a reported Added is treated as NoRoom. Only Unbuildable
            // is passed through.
            return outcome == AddOutcome.Unbuildable ? AddOutcome.Unbuildable : AddOutcome.NoRoom;
        }

        /// <summary>The item an add just put down: the one the inventory gained that was not there before.</summary>
        private TItem NewObject(IClientInventory<TItem> inv, HashSet<TItem> had, byte[] blob)
        {
            var fresh = new List<TItem>();
            foreach (var it in inv.Items) if (it != null && !had.Contains(it)) fresh.Add(it);
            // If exactly one new object appeared, it is the added item. Otherwise one with
            // matching bytes is needed, and any ambiguity yields none.
            if (fresh.Count == 1) return fresh[0];
            TItem same = default(TItem);
            foreach (var it in fresh)
            {
                if (!SameSafe(inv.Blob(it), blob)) continue;
                if (same != null) { ReportFault("an add left several new items with the same bytes; Hoard can't tell which one to follow"); return default(TItem); }
                same = it;
            }
            if (same == null && fresh.Count > 1) ReportFault("an add left " + fresh.Count + " new items, none with its bytes; Hoard can't tell which one to follow");
            return same;
        }

        private static int CountSafely(IClientInventory<TItem> inv, byte[] blob, Action<string> fault)
        {
            try { return inv.CountLike(blob); }
            catch (Exception ex) { if (fault != null) fault("counting an item threw " + ex.GetType().Name + ": " + ex.Message); return -1; }
        }

        private void RaiseDepositRemoved(TItem item, ulong r)
        {
            try { if (DepositRemoved != null) DepositRemoved(item, r); } catch { }
        }

        private void ReportFault(string what)
        {
            try { if (Fault != null) Fault(what); } catch { /* the caller's observer, not ours */ }
        }
        public event Action<string> Fault;

        private bool WaitingToBuild(ulong r, long now)
        {
            long until;
            return _unbuildable.TryGetValue(r, out until) && now < until;
        }

        private void CantBuild(ulong r, long now)
        {
            bool first = !_unbuildable.ContainsKey(r);
            // Each failure restarts the wait, so an unbuildable item is retried every
            // UnbuildableRetryMs.
            _unbuildable[r] = now + UnbuildableRetryMs;
            if (first) RaiseNotice("$hoard_unbuildable"); // once, not on every drain pass
        }

        // ---- small helpers (static-ish, no game deps)

        private static TItem FindMatch(IClientInventory<TItem> inv, byte[] blob,
            Func<byte[], byte[], bool> same, Func<byte[], byte[], bool> loose)
        {
            // Every item is tried for an exact match before any loose match, so a loose comparison
            // never beats an exact one further down the list.
            var items = new List<TItem>(inv.Items);
            foreach (var it in items) if (same(inv.Blob(it), blob)) return it;
            if (loose != null) foreach (var it in items) if (loose(inv.Blob(it), blob)) return it;
            return default(TItem);
        }

        public static bool ByteEqual(byte[] a, byte[] b)
        {
            // Two nulls compare equal. One null against a non-null array does not.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Identity comparison keeps two distinct items with equal values as two separate entries.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<TItem>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(TItem x, TItem y) { return ReferenceEquals(x, y); }
            public int GetHashCode(TItem obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }

        private void RaiseChanged() { try { if (Changed != null) Changed(); } catch { /* observers must not break the core */ } }
        private void RaiseNotice(string text) { try { if (Notice != null) Notice(text); } catch { } }

        private sealed class TakeReq
        {
            public ulong ItemId;
            public PieceRef Vault;
            public ulong Token;
            public long LastSent;
            public int Tries;
        }

        private sealed class PutWait
        {
            public TItem Item;
            public byte[] Blob = Array.Empty<byte>();
            public byte[] Hint = Array.Empty<byte>();
            public PieceRef Vault;
            public ulong Token;
        }
    }
}
