using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Hoard.Pure;

/// <summary>
/// The wire semantics of the server: one client message in, a decision out.
/// No Unity, no game reads and no clock of its own: identity and time are
/// parameters and store binding is the plugin's adapter. The adapter journals
/// the decision's events in order, applies them to its store, and only then
/// sends decision.OnDurable (or the OnFailed notes when the commit fails).
/// </summary>
public sealed class ServerTxn
{
    /// <summary>Hard cap on one stored item's serialised bytes.</summary>
    public const int MaxBlobBytes = 262144;

    private readonly IStoreView _store;
    private readonly Func<long> _now;
    private readonly Func<ulong> _newReqId;

    public ServerTxn(IStoreView store, Func<long> nowUnixMs, Func<ulong> newReqId = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _now = nowUnixMs ?? throw new ArgumentNullException(nameof(nowUnixMs));
        // Without a supplied generator, request ids come from a cryptographic random source.
        _newReqId = newReqId ?? DefaultReqIds();
    }

    public IStoreView Store => _store;

    /// <summary>Dispatch one decoded client message.</summary>
    public TxnDecision Handle(long playerId, string playerName, Msg msg, ITxnChecks checks) => msg switch
    {
        TakeMsg m    => Take(playerId, playerName, m, checks),
        PutMsg m     => Put(playerId, playerName, m, checks),
        AckMsg m     => Ack(playerId, playerName, m.ReqIds),
        QueryMsg m   => Query(playerId, playerName, m.ReqIds),
        ConfirmMsg m => Confirm(playerId, m.ReqIds),
        ForgetMsg m  => Forget(playerId, playerName, m.ReqIds),
        HelloMsg     => Hello(playerId),
        UpgradeMsg m => Upgrade(playerId, playerName, m, checks, checks as IUpgradeChecks),
        ClaimMsg m   => Claim(playerId, playerName, m, checks),
        _            => new TxnDecision(),
    };

    // ------------------------------------------------------- decision forms

    /// <summary>
    /// A take. Idempotent before anything else: a Pending or Delivered reqId
    /// gets no answer, a settled reqId is answered from what decided it, and
    /// only an unknown reqId is judged afresh.
    /// </summary>
    public TxnDecision Take(long playerId, string playerName, TakeMsg m, ITxnChecks checks)
    {
        var d = new TxnDecision();
        if (m.ReqId == 0)
        {
            d.Immediate.Add(new RefusedMsg { ReqId = 0, Reason = "$hoard_refuse_bad" });
            return d;
        }
        var stateNow = _store.StateOf(playerId, m.ReqId);
        var decided = _store.Committed.GetOutcome(playerId, m.ReqId);
        switch (stateNow)
        {
            // Pending is answered when its commit lands, and Delivered was already acked. Either
            // way, nothing is resent.
            case OutcomeState.Pending:
            case OutcomeState.Delivered: return d;
            case OutcomeState.Granted:
                // Replay: resend the stored bytes verbatim.
                if (decided is { Op: OpKind.Take or OpKind.Restore, Blob: not null })
                    d.Immediate.Add(Grant(decided));
                else
                    d.Immediate.Add(new RefusedMsg { ReqId = m.ReqId, Reason = "$hoard_refuse_bad" });
                return d;
            case OutcomeState.Rejected:
                d.Immediate.Add(new RefusedMsg { ReqId = m.ReqId, Reason = (decided?.Reason is { Length: > 0 } r ? r : "$hoard_refuse_bad") });
                return d;
            // Accepted is never a take's own outcome, so this reqId was already used by another
            // kind of request.
            case OutcomeState.Accepted:
                d.Immediate.Add(new RefusedMsg { ReqId = m.ReqId, Reason = "$hoard_refuse_bad" });
                return d;
        }

        var target = checks.Target(m.Vault);
        // A target behind a pending batch holds before any refusal is judged, so the request is
        // judged again against the state after that batch.
        if (HoldFor(target) is { } hold) return TxnDecision.Hold(hold);
        var refusal = target.Refused ?? ViewRefusal(m.Token, target);
        StoredItem item = null;
        // target.StoreId is tested before the uint cast, so an unbound target never matches
        // item.StoreId. An item reserved by a pending take counts as taken, so two takes cannot
        // both win it.
        if (refusal == null &&
            (!_store.Committed.Items.TryGetValue(m.ItemId, out item) ||
             _store.Pending.IsItemReserved(m.ItemId) ||
             target.StoreId < 0 || item.StoreId != (uint)target.StoreId))
            refusal = "$hoard_refuse_taken";
        // Takeable runs only when no refusal has been found yet, so it always gets a non-null
        // item.
        refusal ??= checks.Takeable(item);
        if (refusal != null)
        {
            d.Immediate.Add(new RefusedMsg { ReqId = m.ReqId, Reason = refusal });
            return d;
        }

        var now = _now();
        // The item's bytes go into the event and the outcome, which lets a later replay resend
        // them without reading the item again.
        d.Events.Add(new JournalEvent
        {
            Kind = EventKind.Take, Time = now, PlayerId = playerId,
            PlayerName = playerName ?? "", ReqId = m.ReqId, ItemId = m.ItemId,
            Blob = item.Blob, StoreId = item.StoreId,
        });
        d.OnDurable.Add(new GrantedMsg
        {
            ReqId = m.ReqId, ItemId = m.ItemId, Op = OpKind.Take, Blob = item.Blob,
        });
        d.OnFailed.Add(new RefusedMsg { ReqId = m.ReqId, Reason = "$hoard_refuse_storage" });
        return d;
    }

    /// <summary>
    /// A deposit batch: every accepted entry commits with the same journal
    /// write, the result is emitted once at the end, and a failed commit
    /// answers the fresh entries as storage rejections. Entries are judged in
    /// order against the store's free slots. An entry already decided is
    /// answered from its stored outcome.
    /// </summary>
    public TxnDecision Put(long playerId, string playerName, PutMsg m, ITxnChecks checks)
    {
        var d = new TxnDecision();
        var results = new List<PutResult>();
        var failure = new List<PutResult>();
        var seen = new HashSet<ulong>();
        // At least one entry is always judged, even when MaxEntries is zero or negative.
        var cap = Math.Max(1, checks.MaxEntries);
        int fresh = 0, judged = 0;
        var targetAsked = false;
        string refusal = null;
        StoreTarget target = null;
        uint store = 0, bindStore = 0;
        var bind = false;
        JournalEvent bindEvent = null;
        int slots = 0, usedNow = 0;
        var now = _now();

        foreach (var e in m.Entries ?? Array.Empty<PutEntry>())
        {
            // A duplicate reqId within one batch is skipped, so only its first occurrence gets a
            // result.
            if (e == null || e.ReqId == 0 || !seen.Add(e.ReqId)) continue;
            var stateNow = _store.StateOf(playerId, e.ReqId);
            // A Pending entry gets no result here. The decision already in flight will answer it.
            if (stateNow == OutcomeState.Pending) continue;
            if (stateNow != OutcomeState.Unknown)
            {
                // Replay needs no view, no proximity and no capacity: the
                // evidence is the stored reqId outcome.
                var o = _store.Committed.GetOutcome(playerId, e.ReqId);
                PutResult replay;
                if (stateNow == OutcomeState.Accepted && o is { Op: OpKind.Put })
                    replay = new PutResult { ReqId = e.ReqId, Accepted = true, ItemId = o.ItemId };
                else
                    replay = new PutResult
                    {
                        ReqId = e.ReqId,
                        Accepted = false,
                        Reason = stateNow == OutcomeState.Rejected
                            ? (o?.Reason is { Length: > 0 } r ? r : "$hoard_refuse_bad")
                            : "$hoard_refuse_bad",
                    };
                results.Add(replay);
                // A replayed answer does not depend on this commit, so the failure reply repeats
                // it unchanged.
                failure.Add(replay);
                continue;
            }

            // Fresh: the target is judged once for every still-unknown entry.
            var blob = e.Blob;
            string reason;
            // judged counts every fresh entry, accepted or not, and the target is never asked past
            // the cap. With a cap of 3, the fourth and later fresh entries are refused as too
            // many, and each still journals a Reject.
            if (judged++ >= cap) reason = "$hoard_refuse_toomany";
            else
            {
                if (!targetAsked)
                {
                    targetAsked = true;
                    target = checks.Target(m.Vault);
                    // A hold returns a fresh decision. Any replay results gathered so far are
                    // dropped with it, and no events exist yet, because the target is only asked
                    // on the first fresh entry.
                    if (HoldFor(target) is { } hold) return TxnDecision.Hold(hold);
                    refusal = target.Refused ?? ViewRefusal(m.Token, target);
                    // An unbound target stays unbound until an accepted entry
                    // creates its store below, so a rejected batch stores nothing.
                    if (refusal == null && target.StoreId >= 0)
                    {
                        store = bindStore = (uint)target.StoreId;
                        slots = checks.SlotsFor(_store.Committed.TierOf(store));
                        usedNow = _store.UsedSlots(store);
                    }
                    else if (refusal == null)
                    {
                        bind = true;
                        slots = checks.SlotsFor(0);
                    }
                }
                reason = refusal;
                if (reason == null && (blob == null || blob.Length == 0 || blob.Length > MaxBlobBytes))
                    reason = "$hoard_refuse_bad";
                if (reason == null)
                {
                    var v = checks.Admit(e);
                    if (!v.Accept) reason = string.IsNullOrEmpty(v.Reason) ? "$hoard_refuse_bad" : v.Reason;
                }
                // fresh counts only the entries accepted earlier in this batch, so capacity is
                // judged against committed use plus this batch. With 10 slots and 8 used, the
                // first two fresh entries fit and the third is full.
                if (reason == null && usedNow + fresh >= slots) reason = "$hoard_refuse_full";
            }

            if (reason == null)
            {
                // The new store's bind goes first, ahead of every item placed in it.
                if (bind && bindEvent == null)
                {
                    store = _store.AllocateStoreId();
                    bindEvent = NewBind(store, target.Choice, playerId, playerName, now);
                    d.Events.Insert(0, bindEvent);
                }
                var itemId = _store.AllocateItemId();
                d.Events.Add(new JournalEvent
                {
                    Kind = EventKind.Put, Time = now, PlayerId = playerId, PlayerName = playerName ?? "",
                    ReqId = e.ReqId, ItemId = itemId, Blob = blob,
                    HintRow = e.HintRow is { Length: > 0 } ? e.HintRow : null, StoreId = store,
                });
                fresh++;
                results.Add(new PutResult { ReqId = e.ReqId, Accepted = true, ItemId = itemId });
            }
            else
            {
                // bindStore stays 0 for an unbound target even after a store is allocated, so
                // rejections in the batch that created a store record store 0.
                d.Events.Add(new JournalEvent
                {
                    Kind = EventKind.Reject, Op = OpKind.Put, Time = now, PlayerId = playerId,
                    PlayerName = playerName ?? "", ReqId = e.ReqId, Reason = reason, StoreId = bindStore,
                });
                results.Add(new PutResult { ReqId = e.ReqId, Accepted = false, Reason = reason });
            }
            // Every fresh entry, accepted or refused, is answered as a storage rejection if the
            // journal write fails, because none of its events became durable.
            failure.Add(new PutResult { ReqId = e.ReqId, Accepted = false, Reason = "$hoard_refuse_storage" });
        }

        if (results.Count == 0) return d;
        var msg = new PutResultMsg { Results = results.ToArray() };
        // Events are empty only when every entry was a replay. Any fresh entry, even a refused
        // one, journals an event and waits for durability.
        if (d.Events.Count == 0) d.Immediate.Add(msg);
        else
        {
            d.OnDurable.Add(msg);
            d.OnFailed.Add(new PutResultMsg { Results = failure.ToArray() });
        }
        return d;
    }

    /// <summary>
    /// Confirm-receipt: every named granted request is acked (ItemId taken
    /// from the outcome), except those whose Ack event is already pending.
    /// </summary>
    public TxnDecision Ack(long playerId, string playerName, ulong[] reqIds)
    {
        var d = new TxnDecision();
        // Acks already in flight are gathered once. Together with Distinct, each granted reqId
        // journals at most one Ack.
        var pendingAck = PendingOf(playerId, EventKind.Ack);
        var now = _now();
        foreach (var rid in Distinct(reqIds))
        {
            var o = _store.Committed.GetOutcome(playerId, rid);
            // Only a Granted outcome is acked. A Delivered one has been acked already.
            if (o is not { State: OutcomeState.Granted }) continue;
            if (pendingAck.Contains(rid)) continue;
            d.Events.Add(new JournalEvent
            {
                Kind = EventKind.Ack, Time = now, PlayerId = playerId, PlayerName = playerName ?? "",
                ReqId = rid, ItemId = o.ItemId,
            });
        }
        return d;
    }

    /// <summary>
    /// A state question: a request unknown to this server is answered with a
    /// journaled rejection, so its sender never waits on a decision that can
    /// never arrive.
    /// </summary>
    public TxnDecision Query(long playerId, string playerName, ulong[] reqIds)
    {
        var d = new TxnDecision();
        var results = new List<QueryResult>();
        var failure = new List<QueryResult>();
        var now = _now();
        foreach (var rid in Distinct(reqIds))
        {
            var stateNow = _store.StateOf(playerId, rid);
            if (stateNow == OutcomeState.Pending)
            {
                // In flight: keep the holder holding.
                var p = new QueryResult { ReqId = rid, State = OutcomeState.Pending };
                results.Add(p);
                failure.Add(p);
                continue;
            }
            // The durable rejection also settles the reqId. If the original request arrives later,
            // it is answered from this Rejected outcome instead of being judged afresh.
            if (stateNow == OutcomeState.Unknown)
            {
                // A request this server cannot account for gets a durable
                // rejection.
                d.Events.Add(new JournalEvent
                {
                    Kind = EventKind.Reject, Op = OpKind.None, Time = now,
                    PlayerId = playerId, PlayerName = playerName ?? "", ReqId = rid,
                    Reason = "$hoard_refuse_notreceived",
                });
                results.Add(new QueryResult { ReqId = rid, State = OutcomeState.Rejected, Reason = "$hoard_refuse_notreceived" });
                // Until the rejection is durable the request is still unaccounted for. A failed
                // commit reports it as Pending, so the client asks again rather than giving up.
                failure.Add(new QueryResult { ReqId = rid, State = OutcomeState.Pending });
                continue;
            }
            // Any other state is a settled one, which has a committed outcome to read.
            var o = _store.Committed.GetOutcome(playerId, rid);
            var r = new QueryResult { ReqId = rid, Op = o.Op, State = o.State, ItemId = o.ItemId, Reason = o.Reason ?? "" };
            results.Add(r);
            failure.Add(r);
        }
        if (results.Count == 0) return d;
        var msg = new QueryRespMsg { Results = results.ToArray() };
        if (d.Events.Count == 0) d.Immediate.Add(msg);
        else
        {
            // The rejections go out only once their events are durable; a
            // failed commit answers those requests as still Pending.
            d.OnDurable.Add(msg);
            d.OnFailed.Add(new QueryRespMsg { Results = failure.ToArray() });
        }
        return d;
    }

    /// <summary>
    /// Confirm take and restore grants: a Granted or Delivered outcome
    /// confirms, anything else does not.
    /// </summary>
    public TxnDecision Confirm(long playerId, ulong[] reqIds)
    {
        var d = new TxnDecision();
        var results = new List<ConfirmResult>();
        foreach (var rid in Distinct(reqIds))
        {
            var o = _store.Committed.GetOutcome(playerId, rid);
            bool ok = o is { Op: OpKind.Take or OpKind.Restore }
                      && (o.State == OutcomeState.Granted || o.State == OutcomeState.Delivered);
            results.Add(new ConfirmResult { ReqId = rid, Ok = ok });
        }
        if (results.Count > 0) d.Immediate.Add(new ConfirmRespMsg { Results = results.ToArray() });
        return d;
    }

    /// <summary>
    /// The explicit manual drop: forgets settled server state only. Every
    /// named request with an outcome journals one Forget event; still-Pending
    /// ones are skipped, and the reply is Unknown per settled request.
    /// </summary>
    public TxnDecision Forget(long playerId, string playerName, ulong[] reqIds)
    {
        var d = new TxnDecision();
        var results = new List<QueryResult>();
        var now = _now();
        foreach (var rid in Distinct(reqIds))
        {
            // A Pending request is skipped with no reply entry. Its decision must still land.
            if (_store.StateOf(playerId, rid) == OutcomeState.Pending) continue;
            var o = _store.Committed.GetOutcome(playerId, rid);
            if (o != null)
                d.Events.Add(new JournalEvent
                {
                    Kind = EventKind.Forget, Time = now, PlayerId = playerId,
                    PlayerName = playerName ?? "", ReqId = rid, ItemId = o.ItemId,
                });
            // The reply is Unknown even for a reqId with no outcome, which matches what the server
            // knows after the forget.
            results.Add(new QueryResult { ReqId = rid, State = OutcomeState.Unknown });
        }
        if (results.Count == 0) return d;
        var msg = new QueryRespMsg { Results = results.ToArray() };
        if (d.Events.Count == 0) d.Immediate.Add(msg);
        else d.OnDurable.Add(msg);   // forgetting manifests nothing: nothing fails
        return d;
    }

    /// <summary>
    /// The reconnect sync: every committed take or restore grant recorded for
    /// the requester and still unacknowledged, oldest first, in one reply.
    /// </summary>
    public TxnDecision Hello(long playerId)
    {
        var d = new TxnDecision();
        var pending = new List<Outcome>();
        foreach (var o in _store.Committed.Outcomes.Values)
            if (o.PlayerId == playerId && o.State == OutcomeState.Granted &&
                o.Op is OpKind.Take or OpKind.Restore && o.Blob != null)
                pending.Add(o);
        // Outcomes are gathered from a dictionary, whose order is not fixed. Seq restores the
        // commit order.
        pending.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        foreach (var o in pending) d.Immediate.Add(Grant(o));
        return d;
    }

    /// <summary>
    /// A tier upgrade: every step is re-derived from the server's own table
    /// and holdings. A repeated request is answered from its stored outcome;
    /// a tier that moved since the client looked means refused.
    /// </summary>
    public TxnDecision Upgrade(long playerId, string playerName, UpgradeMsg m,
                               ITxnChecks checks, IUpgradeChecks up)
    {
        var d = new TxnDecision();
        // Replay is only possible when upgrades are available and the reqId is non-zero. Otherwise
        // the request falls through to the refusals below.
        if (up != null && m.ReqId != 0)
        {
            var o = _store.Committed.GetOutcome(playerId, m.ReqId);
            // With no outcome this reads the tier of store 0. That value is only used in a
            // refusal.
            int tier0 = _store.Committed.TierOf(o != null ? o.StoreId : 0);
            switch (_store.StateOf(playerId, m.ReqId))
            {
                case OutcomeState.Pending: return d;
                case OutcomeState.Accepted:
                    d.Immediate.Add(o is { Op: OpKind.Upgrade }
                        ? new UpgradeRespMsg { ReqId = m.ReqId, Ok = true, NewTier = tier0 }
                        : UpgradeRefused(m.ReqId, tier0, "$hoard_refuse_bad"));
                    return d;
                case OutcomeState.Rejected:
                    d.Immediate.Add(UpgradeRefused(m.ReqId, tier0,
                        o?.Reason is { Length: > 0 } r ? r : "$hoard_refuse_bad"));
                    return d;
                case OutcomeState.Granted:        // an upgrade is answered at commit
                case OutcomeState.Delivered:
                    d.Immediate.Add(UpgradeRefused(m.ReqId, tier0, "$hoard_refuse_bad"));
                    return d;
            }
        }

        var target = checks.Target(m.Vault);
        if (HoldFor(target) is { } hold) return TxnDecision.Hold(hold);
        // An unbound target's first upgrade binds its store first, journaled
        // ahead of the tier event; a refused upgrade creates nothing.
        bool bindNew = target.Refused == null && target.StoreId < 0;
        // An unbound target uses store 0 and tier 0 until a store is allocated below.
        uint store = (uint)(target.StoreId >= 0 ? target.StoreId : 0);
        int tier = target.StoreId >= 0 ? _store.Committed.TierOf(store) : 0;
        if (up == null)
        {
            d.Immediate.Add(UpgradeRefused(m.ReqId, tier, "$hoard_upgrade_unavailable"));
            return d;
        }
        if (m.ReqId == 0)
        {
            d.Immediate.Add(UpgradeRefused(0, tier, "$hoard_refuse_bad"));
            return d;
        }

        var refusal = UpgradeRefusal(m, tier, target, up);
        if (refusal != null)
        {
            d.Immediate.Add(UpgradeRefused(m.ReqId, tier, refusal));
            return d;
        }

        var now = _now();
        // The bind is added ahead of the Tier event, so the store exists when its tier is set.
        if (bindNew)
        {
            store = _store.AllocateStoreId();
            d.Events.Add(NewBind(store, target.Choice, playerId, playerName, now));
        }
        int newTier = tier + 1;
        d.Events.Add(new JournalEvent
        {
            Kind = EventKind.Tier, Time = now, PlayerId = playerId, PlayerName = playerName ?? "",
            ReqId = m.ReqId, Tier = newTier, StoreId = store,
        });
        d.OnDurable.Add(new UpgradeRespMsg { ReqId = m.ReqId, Ok = true, NewTier = newTier });
        // A failed commit reports the unchanged tier.
        d.OnFailed.Add(UpgradeRefused(m.ReqId, tier, "$hoard_refuse_storage"));
        return d;
    }

    /// <summary>The upgrade checks against live server state, per target.</summary>
    private string UpgradeRefusal(UpgradeMsg m, int tier, StoreTarget target, IUpgradeChecks up)
    {
        if (target.Refused != null) return target.Refused;
        var viewRefusal = ViewRefusal(m.Token, target);
        if (viewRefusal != null) return viewRefusal;
        // One tier event at a time per store: a second upgrade while one is pending is busy, so
        // two requests can never both move from the same tier.
        if (target.StoreId >= 0 && _store.Pending.TierPending((uint)target.StoreId))
            return "$hoard_upgrade_busy";
        // The client's tier must match the committed one, so an upgrade cannot be applied twice.
        if (m.FromTier != tier) return "$hoard_upgrade_stale";
        // The tier is capped at 7, so newTier below never exceeds 7.
        if (tier >= 7) return "$hoard_upgrade_max";
        int newTier = tier + 1;
        var table = up.Tiers;
        if (table == null || !table.CanReach(newTier)) return "$hoard_upgrade_invalid";
        var cost = table.Cost(newTier) ?? Array.Empty<Cost>();
        // Any cost item the server cannot resolve invalidates the whole step.
        if (up.UnknownItem(cost) != null) return "$hoard_upgrade_invalid";
        var gate = table.Gate(newTier) ?? "";
        if (gate.Length > 0 && !up.HasGlobalKey(gate)) return "$hoard_upgrade_gate";
        return null;
    }

    private static UpgradeRespMsg UpgradeRefused(ulong reqId, int tier, string reason) =>
        new() { ReqId = reqId, Ok = false, NewTier = tier, Reason = reason };

    /// <summary>
    /// One ward-store claim: the player's own store from a ward that is no
    /// longer live moves to the player's storeless ward. Ownership is
    /// re-judged here rather than trusted from the client's list.
    /// </summary>
    public TxnDecision Claim(long playerId, string playerName, ClaimMsg m, ITxnChecks checks)
    {
        var d = new TxnDecision();
        if (m.ReqId == 0)
        {
            d.Immediate.Add(ClaimRefused(0, "$hoard_refuse_bad"));
            return d;
        }
        switch (_store.StateOf(playerId, m.ReqId))
        {
            case OutcomeState.Pending: return d;
            case OutcomeState.Accepted:
                var okd = _store.Committed.GetOutcome(playerId, m.ReqId);
                d.Immediate.Add(okd is { Op: OpKind.Claim }
                    ? new ClaimRespMsg { ReqId = m.ReqId, Ok = true }
                    : ClaimRefused(m.ReqId, "$hoard_refuse_bad"));
                return d;
            case OutcomeState.Rejected:
                var rj = _store.Committed.GetOutcome(playerId, m.ReqId);
                d.Immediate.Add(ClaimRefused(m.ReqId,
                    rj?.Reason is { Length: > 0 } r ? r : "$hoard_refuse_bad"));
                return d;
            case OutcomeState.Granted:
            case OutcomeState.Delivered:
                d.Immediate.Add(ClaimRefused(m.ReqId, "$hoard_refuse_bad"));
                return d;
        }

        var target = checks.Target(m.Vault);
        if (HoldFor(target) is { } hold) return TxnDecision.Hold(hold);
        var refusal = ClaimRefusal(playerId, m, target, checks,
            out var source, out long moving);
        // The hold is checked before the refusal. ClaimRefusal sets moving only when it returns no
        // refusal.
        if (moving != 0) return TxnDecision.Hold(moving);
        if (refusal != null)
        {
            d.Immediate.Add(ClaimRefused(m.ReqId, refusal));
            return d;
        }
        var c = target.Choice;
        // This moves the existing source store rather than creating one. The owner stays the
        // source's owner, and PrevTag keeps its old binding for the record.
        d.Events.Add(new JournalEvent
        {
            Kind = EventKind.Bind, BindKind = BindKind.Claim, Time = _now(),
            PlayerId = playerId, PlayerName = playerName ?? "", ReqId = m.ReqId,
            StoreId = source.Id, Binding = c.Binding, WardX = c.WardX,
            WardY = c.WardY, WardZ = c.WardZ, Owner = source.Owner,
            OwnerName = OwnerNameOf(c, playerId, playerName, source.OwnerName),
            PrevTag = source.Binding.Tag,
        });
        d.OnDurable.Add(new ClaimRespMsg { ReqId = m.ReqId, Ok = true });
        d.OnFailed.Add(ClaimRefused(m.ReqId, "$hoard_refuse_storage"));
        return d;
    }

    /// <summary>
    /// The claim gates, in the same order as a deposit. A source store with a
    /// bind of its own in flight holds instead of refusing.
    /// </summary>
    private string ClaimRefusal(long playerId, ClaimMsg m, StoreTarget target,
                                ITxnChecks checks, out StoreInfo source, out long moving)
    {
        source = null;
        moving = 0;
        if (target.Refused != null) return target.Refused;
        // Missing settings count as ward stores enabled.
        if (!(checks.Settings?.WardStores ?? true)) return "$hoard_refuse_claim_off";
        var viewRefusal = ViewRefusal(m.Token, target);
        if (viewRefusal != null) return viewRefusal;
        var choice = target.Choice;
        if (choice.Kind != ViewKind.Ward || choice.Binding.Kind != BindingKind.Ward ||
            choice.Owner != playerId)
            return "$hoard_refuse_claim_notyours";
        if (choice.StoreId >= 0) return "$hoard_refuse_claim_hasstore";
        source = _store.Committed.Store(m.StoreId);
        // Store 0 is never a claim source.
        if (source == null || source.Id == 0 || source.Binding.Kind != BindingKind.Ward ||
            source.Owner != playerId)
            return "$hoard_refuse_claim_notkept";
        if (_store.Pending.BindOf(source.Id) is { } pend)
        {       // the source is mid-settle: park behind it
            moving = pend.Batch;
            return null;
        }
        WardState state;
        // A ward whose state cannot be read refuses the claim instead of failing the whole
        // request.
        try { state = checks.StateOf(source.Binding.Ward); }
        catch (Exception) { return "$hoard_refuse_unavailable"; }
        // Only a Live ward keeps its store. Every other state lets the store be claimed.
        return state == WardState.Live ? "$hoard_refuse_claim_notkept" : null;
    }

    private static ClaimRespMsg ClaimRefused(ulong reqId, string reason) =>
        new() { ReqId = reqId, Ok = false, Reason = reason };

    /// <summary>
    /// Admin-command rebind: one store to one target. Every gate is re-judged
    /// here; a stale line, a live ward or a concurrent bind is a refused
    /// command, answered with a reason the caller prints verbatim.
    /// </summary>
    public TxnDecision AdminBind(long adminId, string adminName, AdminBindRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        var d = new TxnDecision();
        var refusal = AdminBindRefusal(request, out var store, out var owner);
        JournalEvent ev = null;
        if (refusal == null)
        {
            var target = request.Target;
            bool ward = target.Kind == BindingKind.Ward;
            // A name given with the command is used first, capped at 128 characters.
            var ownerKnown = HistoryFacts.Clean(request.TargetName, 128);
            ev = new JournalEvent
            {
                Kind = EventKind.Bind, BindKind = BindKind.Reattach, Time = _now(),
                PlayerId = adminId, PlayerName = adminName ?? "", ReqId = 0,
                StoreId = store.Id, Binding = target,
                WardX = ward ? request.WardX : 0, WardY = ward ? request.WardY : 0,
                WardZ = ward ? request.WardZ : 0, Owner = owner,
                OwnerName = ownerKnown.Length > 0 ? ownerKnown
                          : owner == store.Owner && store.OwnerName.Length > 0
                                ? store.OwnerName : "player " + owner,
                PrevTag = store.Binding.Tag,
            };
            // The committed map plus this one event must still satisfy the
            // bind rule for the store and whatever now resolves the target.
            var refused = StoreModel.BindRule(ev, store, _store.Committed.StoreFor(target));
            // The "refused: " prefix marks a verdict of the bind rule, as distinct from the gates
            // in AdminBindRefusal.
            if (refused != null) refusal = "refused: " + refused;
        }
        if (refusal != null)
        {
            // Admin refusals carry ReqId 0, since the command has no client request id.
            d.Immediate.Add(new RefusedMsg { ReqId = 0, Reason = refusal });
            return d;
        }
        d.Events.Add(ev);
        return d;
    }

    /// <summary>
    /// Every refusal of an admin rebind, none of them silently repaired: the
    /// shared store, unknown or moving stores, liveness and ownership
    /// verdicts and a target that already has or is getting a store.
    /// </summary>
    private string AdminBindRefusal(AdminBindRequest r, out StoreInfo store, out long owner)
    {
        store = null;
        owner = 0;
        var target = r.Target;
        if (r.StoreId == 0) return "store 0 is the shared store: it is never rebound";
        store = _store.Committed.Store(r.StoreId);
        if (store == null)
        {
            // A missing committed store may still be an in-flight first bind.
            if (_store.Pending.BindOf(r.StoreId) is { })
                return $"store {r.StoreId} is still being created; try again in a moment";
            return $"there is no store {r.StoreId}";
        }
        // A store in the middle of another bind is refused before any ownership rule is judged
        // against a binding that is about to change.
        if (_store.Pending.BindOf(store.Id) is { })
            return $"store {store.Id} is being moved right now; try again in a moment";
        if (!target.Bindable)
            return "a store can only be reattached to a player ward or to a player";
        var was = store.Binding.Kind;
        bool wasWard = was == BindingKind.Ward;
        if (r.Force && !wasWard)
            return "force applies to ward stores only: store " + store.Id +
                   " is " + (was == BindingKind.None ? "a placeholder" : "a personal store") +
                   ", which has no ward to check (usage: hoard reattach <storeId> [transfer [<player name|player ID>]] [force])";
        // Ward stores go only to a ward.
        if (wasWard && target.Kind == BindingKind.Player)
            return "store " + store.Id + " is a ward store: it goes to a ward, never to a player";
        if (wasWard && !r.Force && r.SourceState == WardState.Live)
            return "store " + store.Id + "'s ward is still standing and on" +
                   " (add force to move it anyway)";
        // The new owner always comes from the target: the ward's creator, or the player.
        owner = target.Kind == BindingKind.Ward ? target.Ward.Creator : target.PlayerId;
        if (owner == 0) return "the target has no owner (a ward without a creator is never a player ward)";
        if (!r.Transfer)
        {
            if (was == BindingKind.None)
                return "store " + store.Id + " is a placeholder (owner 0): " +
                       "reattach it with transfer";
            // Without transfer a store never changes hands.
            if (was == BindingKind.Player)
                return $"store {store.Id} is a personal store: it changes hands only with transfer";
            // Without transfer, a ward store may only move to a ward with the same creator.
            if (owner != store.Owner)
                return $"that ward's creator ({owner}) isn't store {store.Id}'s owner ({store.Owner}): add transfer to hand it over";
        }
        var existing = _store.Committed.StoreFor(target);
        if (existing != null && existing.Id != store.Id)
            return target.Kind == BindingKind.Ward
                ? $"that ward already has store {existing.Id}"
                : $"player {target.PlayerId} already has a personal store (store {existing.Id})";
        // The target already resolves to this same store, so nothing would change.
        if (existing != null) return $"store {store.Id} is already bound there";
        // A target with a first bind still pending is refused, so two stores cannot both claim it.
        var reserved = _store.Pending.BindingFor(target);
        if (reserved is { } pb)
            return target.Kind == BindingKind.Ward
                ? $"that ward is getting store {pb.StoreId} right now; try again in a moment"
                : $"player {target.PlayerId} is getting a personal store (store {pb.StoreId}) right now; try again in a moment";
        return null;
    }

    /// <summary>
    /// An admin item grant: a fresh request id journals a Restore event and
    /// the player is sent the item once it is durable.
    /// </summary>
    public TxnDecision AdminGrant(long playerId, string playerName, byte[] blob,
                                  ulong sourceItemId, uint storeId = 0)
    {
        if (playerId == 0) throw new ArgumentException("player ID 0", nameof(playerId));
        if (blob == null || blob.Length == 0) throw new ArgumentException("no item bytes", nameof(blob));
        ulong reqId;
        // A fresh id is drawn until it is non-zero and unknown for this player, so a grant never
        // replays or overwrites an earlier outcome.
        do
        {
            reqId = _newReqId();
        }
        while (reqId == 0 || _store.StateOf(playerId, reqId) != OutcomeState.Unknown);
        var d = new TxnDecision();
        d.Events.Add(new JournalEvent
        {
            Kind = EventKind.Restore, Time = _now(), PlayerId = playerId,
            PlayerName = playerName ?? "", ReqId = reqId, ItemId = sourceItemId,
            Blob = blob, StoreId = storeId,
        });
        // No failure message is sent: the player hears only about a grant that became durable.
        d.OnDurable.Add(new GrantedMsg
        {
            ReqId = reqId, ItemId = sourceItemId, Op = OpKind.Restore, Blob = blob,
        });
        return d;
    }

    // ------------------------------------------------------------- helpers

    /// <summary>The pending batch a request on this target must wait behind, if any.</summary>
    public long? HoldFor(StoreTarget t)
    {
        // A target that resolved to no choice is never held.
        if (t.Choice == null) return null;
        // A batch named by the target itself takes precedence over a pending bind of its store.
        if (t.PendingBatch != 0) return t.PendingBatch;
        // Store 0 is never checked for a pending bind.
        if (t.StoreId > 0 && _store.Pending.BindOf((uint)t.StoreId) is { } pend)
            return pend.Batch;
        return null;
    }

    /// <summary>Refuses a request made against a view the store has since changed.</summary>
    public static string ViewRefusal(ulong token, StoreTarget t) =>
        token == t.Token ? null : "$hoard_refuse_storechanged";

    /// <summary>The bind event that creates a new store for the chosen target.</summary>
    private static JournalEvent NewBind(uint storeId, StoreChoice.Choice c,
        long requester, string requesterName, long now)
    {
        bool ward = c.Binding.Kind == BindingKind.Ward;
        // A new bind has no earlier owner name, so known is empty here.
        var ownerKnown = OwnerNameOf(c, requester, requesterName, "");
        return new JournalEvent
        {
            Kind = EventKind.Bind, BindKind = BindKind.New, Time = now,
            PlayerId = requester, PlayerName = requesterName ?? "", ReqId = 0,
            StoreId = storeId, Binding = c.Binding,
            WardX = ward ? c.WardX : 0f, WardY = ward ? c.WardY : 0f, WardZ = ward ? c.WardZ : 0f,
            Owner = ward ? c.Binding.Ward.Creator : c.Binding.PlayerId,
            OwnerName = ownerKnown,
        };
    }

    /// <summary>
    /// The owner's name for a bind. For a ward: the ward's stored owner name,
    /// then the known name, then the requester only when they are the
    /// creator, else "player" and the creator's id. For a player target: the
    /// requester's name, else "player" and their id.
    /// </summary>
    internal static string OwnerNameOf(StoreChoice.Choice c, long requester,
        string requesterName, string known)
        => HistoryFacts.Clean(c.Binding.Kind == BindingKind.Ward
               ? (string.IsNullOrEmpty(c.OwnerName)
                      ? (!string.IsNullOrEmpty(known) ? known
                         : requester == c.Binding.Ward.Creator &&
                             !string.IsNullOrEmpty(requesterName) ? requesterName
                         : "player " + c.Binding.Ward.Creator)
                      : c.OwnerName)
               : (!string.IsNullOrEmpty(requesterName) ? requesterName
                  : "player " + requester), 128);

    private static GrantedMsg Grant(Outcome o) => new()
    {
        ReqId = o.ReqId, ItemId = o.ItemId, Op = o.Op, Blob = o.Blob ?? Array.Empty<byte>(),
    };

    /// <summary>Reqids of the given pending events belonging to one player.</summary>
    private HashSet<ulong> PendingOf(long playerId, EventKind kind)
    {
        var set = new HashSet<ulong>();
        foreach (var e in _store.Pending.All())
            if (e.Kind == kind && e.PlayerId == playerId) set.Add(e.ReqId);
        return set;
    }

    private static IEnumerable<ulong> Distinct(ulong[] ids)
    {
        // A null id list yields nothing. Zero ids and repeats are dropped, and the first-seen
        // order is kept.
        if (ids == null) yield break;
        var seen = new HashSet<ulong>();
        foreach (var id in ids)
            if (id != 0 && seen.Add(id)) yield return id;
    }

    public static Func<ulong> DefaultReqIds()
    {
        var rng = RandomNumberGenerator.Create();
        var buf = new byte[8];
        return () =>
        {
            // The generator and the buffer are shared by every call of the returned function, so
            // draws are serialised.
            lock (buf)
            {
                ulong v;
                do
                {
                    rng.GetBytes(buf);
                    v = BitConverter.ToUInt64(buf, 0);
                }
                while (v == 0);
                return v;
            }
        };
    }
}
