using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// Per-player admission gate for messages while a store change is pending.
    /// Offer decides per player:
    ///   Decided   - run now;
    ///   Held      - wait for the pending batch the decide named;
    ///   Queued    - queue behind the player's waiting messages;
    ///   Duplicate - the same request already waits: drop (the waiting copy answers);
    ///   Overflow  - bounded per-player queue full: drop unanswered (client retries).
    /// Close drops that player's queued Opens. Pump is guarded against re-entry for the
    /// same player, so a decide that triggers another release or poll cannot wipe what the
    /// enclosing pump is deciding.
    /// </summary>
    public sealed class HoldGate
    {
        /// <summary>What to do with one message: return the id of the pending batch it has
        /// to wait for, or 0 to let it run. Called again for a held message until its head
        /// clears, so it must stay a pure read.</summary>
        public delegate long Decide(long playerId, Msg msg);

        public const int MaxHeldPerPlayer = 32;
        /// <summary>
        /// A held head blocked this long is dropped: the client retries, and one stuck store
        /// must not starve its player for the rest of the session.
        /// </summary>
        public const double MaxHoldSeconds = 10.0;

        sealed class Entry { public Msg Msg; public long Batch; public double Since; }

        readonly Func<double> _clock;
        readonly Action<StoreLog, string> _log;
        readonly Dictionary<long, List<Entry>> _queues = new Dictionary<long, List<Entry>>();
        readonly HashSet<long> _pumping = new HashSet<long>();

        public HoldGate(Func<double> clock, Action<StoreLog, string> log = null)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _log = log ?? ((_, __) => { });
        }

        /// <summary>Messages dropped unanswered by duplicates, overflow or bounds.</summary>
        public int Dropped { get; private set; }

        public int Players => _queues.Count;
        public int QueuedFor(long playerId)
        {
            return _queues.TryGetValue(playerId, out var q) ? q.Count : 0;
        }

        /// <summary>The pending batch the player's head waits for, 0 when the player keeps
        /// no queue.</summary>
        public long HeadBatch(long playerId)
        {
            return _queues.TryGetValue(playerId, out var q) && q.Count > 0 ? q[0].Batch : 0;
        }

        /// <summary>Admit one message of a player. A Close is never offered: apply it and
        /// call Close.</summary>
        public HoldResult Offer(long playerId, Msg msg, Decide decide)
        {
            if (msg == null) throw new ArgumentNullException(nameof(msg));
            if (decide == null) throw new ArgumentNullException(nameof(decide));
            if (msg is CloseMsg)
                throw new ArgumentException("a Close is never held: apply it and call HoldGate.Close", nameof(msg));
            // Once a player has a queue, new messages never reach decide: they wait behind it so
            // the player's order is kept.
            if (_queues.TryGetValue(playerId, out var q) && q.Count > 0)
            {
                // The repeat check comes before the size check, so a repeat on a full queue is
                // reported as Duplicate, not Overflow.
                if (IsRepeat(q, msg))
                {
                    Dropped++;
                    _log(StoreLog.Debug, $"held: player {playerId} repeated {Describe(msg)} while it waits; the waiting copy will be answered");
                    return HoldResult.Duplicate;
                }
                if (q.Count >= MaxHeldPerPlayer)
                {
                    Dropped++;
                    _log(StoreLog.Warn, $"held: player {playerId} has {q.Count} messages waiting for a pending store change; {Describe(msg)} dropped unanswered (the client retries)");
                    return HoldResult.Overflow;
                }
                // Batch stays 0: a queued message has not been decided yet, and a pump will decide
                // it when it reaches the head.
                q.Add(new Entry { Msg = msg, Since = _clock() });
                _log(StoreLog.Debug, $"held: {Describe(msg)} of player {playerId} queued behind {q.Count - 1} waiting message(s)");
                return HoldResult.Queued;
            }
            var batch = decide(playerId, msg);
            if (batch == 0) return HoldResult.Decided;
            // A single held message opens the queue, and its Batch names what it waits for.
            _queues[playerId] = new List<Entry> { new Entry { Msg = msg, Batch = batch, Since = _clock() } };
            _log(StoreLog.Debug, $"held: {Describe(msg)} of player {playerId} waits for pending batch {batch}");
            return HoldResult.Held;
        }

        /// <summary>The player closed the window: drop their queued Opens. Returns how many
        /// were dropped.</summary>
        public int Close(long playerId)
        {
            if (!_queues.TryGetValue(playerId, out var q)) return 0;
            var n = 0;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (var i = q.Count - 1; i >= 0; i--)
            {
                if (q[i].Msg is OpenMsg)
                {
                    q.RemoveAt(i);
                    n++;
                }
            }
            if (n > 0)
            {
                Dropped += n;
                _log(StoreLog.Debug, $"held: player {playerId} closed the window; {n} queued Open(s) dropped");
            }
            // An emptied queue is removed, so Players counts only players that actually wait.
            if (q.Count == 0) _queues.Remove(playerId);
            return n;
        }

        /// <summary>The player's client went away: drop its queue unanswered.</summary>
        public int Disconnected(long playerId)
        {
            if (!_queues.TryGetValue(playerId, out var q)) return 0;
            _queues.Remove(playerId);
            Dropped += q.Count;
            _log(StoreLog.Debug, $"held: player {playerId} left with {q.Count} waiting message(s), dropped unanswered");
            return q.Count;
        }

        /// <summary>Drop every queued message of the player that matches, for state changes
        /// that contradict it while it waits.</summary>
        public int Drop(long playerId, Func<Msg, bool> which, string why)
        {
            if (which == null) throw new ArgumentNullException(nameof(which));
            if (!_queues.TryGetValue(playerId, out var q)) return 0;
            var n = q.RemoveAll(e => which(e.Msg));
            if (q.Count == 0) _queues.Remove(playerId);
            if (n > 0)
            {
                Dropped += n;
                _log(StoreLog.Debug, $"held: {n} waiting message(s) of player {playerId} dropped unanswered ({why})");
            }
            return n;
        }

        /// <summary>A batch cleared: pump every player whose head waited for it (or for
        /// nothing).</summary>
        public void Released(long batch, Decide decide)
        {
            // The keys are copied because Pump removes dictionary entries, and changing a
            // Dictionary while enumerating it throws.
            foreach (var player in new List<long>(_queues.Keys))
            {
                if (!_queues.TryGetValue(player, out var q) || q.Count == 0) continue;
                // A head with Batch 0 was queued but never decided, so any release pumps it too.
                if (q[0].Batch != batch && q[0].Batch != 0) continue;
                // Pending is reported false for every batch here, so the pump runs until decide
                // names a new batch or the queue empties.
                Pump(player, decide, _ => false /* called from the release path: clear */);
            }
        }

        /// <summary>
        /// Periodic check: pump every player whose head no longer waits on a pending batch,
        /// and drop queues whose head waited longer than MaxHoldSeconds.
        /// </summary>
        public void Poll(Func<long, bool> isPending, Decide decide)
        {
            if (isPending == null) throw new ArgumentNullException(nameof(isPending));
            if (_queues.Count == 0) return;
            var now = _clock();
            foreach (var player in new List<long>(_queues.Keys))
            {
                if (!_queues.TryGetValue(player, out var q) || q.Count == 0) continue;
                // Only re-decide a head whose batch is no longer pending.
                if (q[0].Batch <= 0 || !isPending(q[0].Batch)) Pump(player, decide, isPending);
                // Fetched again because Pump may have removed the queue.
                if (!_queues.TryGetValue(player, out q) || q.Count == 0) continue;
                // Since is when the head entry was queued, not when it became the head. An entry
                // queued at 100.0 is dropped by a poll at 110.0 or later, together with the whole
                // queue.
                if (now - q[0].Since >= MaxHoldSeconds)
                {
                    _queues.Remove(player);
                    Dropped += q.Count;
                    _log(StoreLog.Warn,
                        $"held: player {player}'s {q.Count} message(s) waited {now - q[0].Since:0.#} s for pending batch {q[0].Batch} (a store change whose write is stuck); dropped unanswered, the client retries");
                }
            }
        }

        void Pump(long player, Decide decide, Func<long, bool> isPending)
        {
            // Re-entrancy guard (see the class comment): a call that lands mid-decide must
            // not wipe whatever that in-flight decide decided for this player.
            if (!_pumping.Add(player)) return;
            try
            {
                while (_queues.TryGetValue(player, out var q) && q.Count > 0)
                {
                    var e = q[0];
                    // The return runs the finally block, so the guard is always released.
                    if (e.Batch > 0 && isPending(e.Batch)) return;   // still gated
                    var batch = decide(player, e.Msg);
                    // Re-check: the decide may have reshaped the queue - never dequeue what
                    // is no longer the same head.
                    if (!_queues.TryGetValue(player, out q) || q.Count == 0 || !ReferenceEquals(q[0], e)) return;
                    if (batch != 0)
                    {
                        // The entry stays at the head with its new batch. Everything queued behind
                        // it keeps waiting.
                        e.Batch = batch;     // still gated behind a newer batch: keep it
                        _log(StoreLog.Debug, $"held: {Describe(e.Msg)} of player {player} waits again, for pending batch {batch}");
                        return;
                    }
                    // A zero batch means the message ran, so the loop goes on to decide the next
                    // entry.
                    q.RemoveAt(0);
                    if (q.Count == 0) _queues.Remove(player);
                }
            }
            finally
            {
                _pumping.Remove(player);
            }
        }

        static bool IsRepeat(List<Entry> q, Msg msg)
        {
            var id = ReqIdOf(msg);
            // Request id 0 never counts as a repeat. Only Take, Upgrade and Claim carry an id, so
            // other types are never duplicates.
            if (id == 0) return false;
            foreach (var e in q)
                if (e.Msg.Type == msg.Type && ReqIdOf(e.Msg) == id) return true;
            return false;
        }

        static ulong ReqIdOf(Msg m)
        {
            return m is TakeMsg t ? t.ReqId : m is UpgradeMsg u ? u.ReqId : m is ClaimMsg c ? c.ReqId : 0;
        }

        static string Describe(Msg m)
        {
            var id = ReqIdOf(m);
            return id == 0 ? m.Type.ToString() : $"{m.Type} req {id:x}";
        }
    }
}
