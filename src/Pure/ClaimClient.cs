using System;

namespace Hoard.Pure
{
    /// <summary>
    /// The one claim a client sends for a store, tracked until the server
    /// answers it. A claim is resent under the same request id until it is
    /// answered or given up.
    /// </summary>
    public sealed class ClaimClient
    {
        public const string Done = "$hoard_claim_done";
        /// <summary>The claim went out but nothing answered it</summary>
        public const string NoAnswer = "$hoard_claim_noanswer";

        readonly Func<Msg, bool> _send;
        readonly Func<long> _now;
        readonly Func<ulong> _newReqId;
        Flight _flight;

        /// <summary>The gap between sends of the same claim, in milliseconds</summary>
        public long RetryMs = 5000;
        /// <summary>After this many sends with no answer the claim is reported as unanswered, not retried forever</summary>
        public int MaxAttempts = 6;

        /// <summary>Whether it succeeded, the localization key to show (Done on success), then the store id</summary>
        public event Action<bool, string, uint> Answered;

        /// <summary>
        /// All three delegates are required. nowUnixMs must count in Unix milliseconds, because
        /// RetryMs is compared against its differences.
        /// </summary>
        public ClaimClient(Func<Msg, bool> send, Func<long> nowUnixMs, Func<ulong> newReqId)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _now = nowUnixMs ?? throw new ArgumentNullException(nameof(nowUnixMs));
            _newReqId = newReqId ?? throw new ArgumentNullException(nameof(newReqId));
        }

        /// <summary>A claim is outstanding: the panel must not start another one</summary>
        public bool Busy { get { return _flight != null; } }

        /// <summary>
        /// Start a claim. Returns null when it is on its way and nothing more
        /// needs doing, or the reason it could not be started.
        /// </summary>
        public string Request(uint storeId, PieceRef vault, ulong token)
        {
            if (_flight != null) return "$hoard_upgrade_busy";
            ulong id;
            // Zero is reserved for "no claim" (InFlight reports 0 when idle), so ids are drawn
            // until one is nonzero.
            do { id = _newReqId(); }
            while (id == 0);

            // SentAt is stamped before the send, so the first retry is measured from the moment
            // the claim started.
            var f = new Flight { ReqId = id, StoreId = storeId, Vault = vault, Token = token, SentAt = _now(), Attempts = 1 };
            _flight = f;
            // A send that throws or fails leaves no flight behind.
            bool ok;
            // Sends is counted before the call, so a send that throws still shows in the count.
            try { Sends++; ok = _send(Message(f)); }
            catch { if (_flight == f) _flight = null; throw; }
            if (ok) return null;
            if (_flight == f) _flight = null;
            return "$hoard_refuse_unavailable";
        }

        /// <summary>Feed a claim response in; the ids keep it from being applied to a different claim than this one.</summary>
        public void OnResponse(ClaimRespMsg m)
        {
            Flight f = _flight;
            // A late response is counted in Ignored and changes nothing. This covers a response
            // after Reset or after NoAnswer, and one for an older request id.
            if (m == null || f == null || m.ReqId != f.ReqId) { Ignored++; return; }
            // The flight is cleared before Answered runs, so a handler sees Busy false and may
            // start the next claim.
            _flight = null;
            Answered?.Invoke(m.Ok, m.Ok ? Done : (string.IsNullOrEmpty(m.Reason) ? "$hoard_refuse_bad" : m.Reason), f.StoreId);
        }

        public void Tick()
        {
            Flight f = _flight;
            if (f == null) return;
            long now = _now();
            // With RetryMs 5000 and MaxAttempts 6, sends go out at 0, 5, 10, 15, 20 and 25 s. The
            // sixth send then waits 15000 ms, and the claim is declared unanswered at 40 s.
            long wait = RetryMs + (f.Attempts >= MaxAttempts ? 10000 : 0);
            if (now - f.SentAt < wait) return;
            // The last send gets a longer wait before the claim is declared unanswered
            if (f.Attempts >= MaxAttempts) { _flight = null; Answered?.Invoke(false, NoAnswer, f.StoreId); return; }
            f.Attempts++;
            f.SentAt = now;
            Sends++;
            // The result of a resend is not checked. A failed resend still uses up an attempt.
            _send(Message(f));
        }

        /// <summary>Drop the outstanding claim with no answer: a new session must not inherit one the last could not finish.</summary>
        public void Reset()
        {
            _flight = null;
        }

        public ulong InFlight { get { return _flight?.ReqId ?? 0; } }
        public int Ignored { get; private set; }
        public int Sends { get; private set; }

        static ClaimMsg Message(Flight f)
        {
            return new ClaimMsg { ReqId = f.ReqId, Vault = f.Vault, Token = f.Token, StoreId = f.StoreId };
        }

        sealed class Flight
        {
            public ulong ReqId;
            public uint StoreId;
            public PieceRef Vault;
            public ulong Token;
            public long SentAt;
            public int Attempts;
        }
    }
}
