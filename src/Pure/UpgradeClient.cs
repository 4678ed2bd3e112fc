using System;
using System.Collections.Generic;

// Upgrade client state, and the two decisions about how the vault looks.
namespace Hoard.Pure
{
// ----------------------------------------------------------------------------------------
// Upgrade requests from this client.
//
// One request is in flight at a time; it is resent every RetryMs until MaxAttempts, and the
// materials are consumed only once the server has accepted it.
// ----------------------------------------------------------------------------------------
public sealed class UpgradeClient
{
    private readonly Func<Msg, bool> _send;
    private readonly Func<long> _now;
    private readonly Func<ulong> _newReqId;
    private readonly Func<IReadOnlyList<Cost>, string> _consume;
    private Flight _flight;

    public long RetryMs = 5000;
    public int MaxAttempts = 6;

    public UpgradeClient(Func<Msg, bool> send, Func<long> nowUnixMs, Func<ulong> newReqId,
        Func<IReadOnlyList<Cost>, string> consume)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _now = nowUnixMs ?? throw new ArgumentNullException(nameof(nowUnixMs));
        _newReqId = newReqId ?? throw new ArgumentNullException(nameof(newReqId));
        _consume = consume ?? throw new ArgumentNullException(nameof(consume));
    }

    public event Action<string> Notice;
    public event Action<int, string, ulong> Upgraded;

    public bool Busy => _flight != null;
    public ulong InFlight => _flight?.ReqId ?? 0;
    public int Consumed { get; private set; }
    public int Ignored { get; private set; }

    public string Request(int fromTier, PieceRef vault, ulong token, IReadOnlyList<Cost> costs)
    {
        if (_flight != null) return "$hoard_upgrade_busy";
        ulong id;
        // Zero means "no request" in InFlight, so a generated id of zero is drawn again.
        do id = _newReqId(); while (id == 0);
        var flight = new Flight
        {
            ReqId = id, FromTier = fromTier, Vault = vault, Token = token,
            Costs = Copy(costs), SentAt = _now(), Attempts = 1,
        };
        // The flight is recorded before sending so Busy is already true during the send. The
        // checks below clear it only if it is still this flight, since a response or Reset during
        // the send may have replaced it.
        _flight = flight;
        bool sent;
        try
        {
            sent = _send(Message(flight));
        }
        catch
        {
            if (_flight == flight) _flight = null;
            throw;
        }
        if (sent) return null;
        if (_flight == flight) _flight = null;
        return "$hoard_refuse_unavailable";
    }

    public void OnResponse(UpgradeRespMsg m)
    {
        var flight = _flight;
        // A resend can draw two answers for one id. Only the first is acted on, and later,
        // duplicate or unmatched ones are counted and dropped.
        if (m == null || flight == null || m.ReqId != flight.ReqId) { Ignored++; return; }
        // Cleared before raising events, so a handler may start a new request.
        _flight = null;
        if (!m.Ok)
        {
            Notice?.Invoke(string.IsNullOrEmpty(m.Reason) ? "$hoard_refuse_bad" : m.Reason);
            return;
        }
        // Materials are taken only here, after acceptance. A refusal or a timeout consumes
        // nothing.
        Consumed++;
        var consumed = _consume(flight.Costs);
        Upgraded?.Invoke(m.NewTier, consumed, flight.Token);
    }

    public void Tick()
    {
        var flight = _flight;
        if (flight == null) return;
        long now = _now();
        // With the defaults, resends go out about every 5 s, and the no-answer notice comes about
        // 30 s after the first send, once attempt 6 has waited its full interval.
        if (now - flight.SentAt < RetryMs) return;
        if (flight.Attempts >= MaxAttempts)
        {
            _flight = null;
            Notice?.Invoke("$hoard_upgrade_noanswer");
            return;
        }
        flight.Attempts++;
        flight.SentAt = now;
        _send(Message(flight));
    }

    /// <summary>
    /// Drops the pending request without a notice. A later response for it is counted as ignored.
    /// </summary>
    public void Reset() => _flight = null;

    private static UpgradeMsg Message(Flight f)
        => new UpgradeMsg { ReqId = f.ReqId, FromTier = f.FromTier, Vault = f.Vault, Token = f.Token };

    private static Cost[] Copy(IReadOnlyList<Cost> costs)
    {
        if (costs == null) return Array.Empty<Cost>();
        var copy = new Cost[costs.Count];
        for (int i = 0; i < copy.Length; i++) copy[i] = costs[i];
        return copy;
    }

    private sealed class Flight
    {
        public ulong ReqId;
        public int FromTier;
        public PieceRef Vault;
        public ulong Token;
        public long SentAt;
        public int Attempts;
        public Cost[] Costs = Array.Empty<Cost>();
    }
}

// ----------------------------------------------------------------------------------------
// The appearance of a placed vault.
// ----------------------------------------------------------------------------------------
public readonly struct TierLook : IEquatable<TierLook>
{
    public const int Groups = 5;

    public readonly int Group;
    public readonly int Stacks;
    public readonly bool Pile;

    public TierLook(int group, int stacks, bool pile)
    {
        Group = group;
        Stacks = stacks;
        Pile = pile;
    }

    /// <summary>
    /// The tier a vault shows: the higher of its own stored tier and the cluster's known
    /// tier, clamped to 0–7.
    ///
    /// The broadcast is the authoritative knowledge for everyone else in the cluster, so it
    /// raises the display even though the ZDO may be stale — which is how a vault that
    /// appeared while this client was out of range shows the right tier.
    /// </summary>
    public static int Shown(int zdoTier, int broadcastTier)
        => Math.Max(0, Math.Min(7, Math.Max(zdoTier, broadcastTier)));

    /// <summary>
    /// Whether a client that knows the cluster is at <paramref name="knownTier"/> must write
    /// its local ZDO up.
    ///
    /// The broadcast never changes the ZDO, so the next client to load this vault reads the
    /// old tier again. The owner writes when it learns of an advance.
    /// </summary>
    /// <returns>
    /// The tier to write — the known tier capped at 7 — or -1 when the ZDO is already at least
    /// as new. Capping matters: a known tier above 7 must never persist an upgraded vault
    /// under a tier number no client recognises as a gate position.
    /// </returns>
    public static int OwnerWrite(int zdoTier, int knownTier)
    {
        // Example: ZDO 3 and known 9 gives 7, ZDO 7 and known 9 gives -1, and a negative known
        // tier gives -1.
        var clamped = Math.Min(knownTier, 7);
        return clamped < 0 || zdoTier >= clamped ? -1 : clamped;
    }

    /// <summary>The first tier of a group.</summary>
    public static int FirstTierOf(int group) => group switch
    {
        0 => 0,
        1 => 2,
        2 => 4,
        3 => 6,
        _ => 7,
    };

    /// <summary>
    /// Tiers group {0–1, 2–3, 4–5, 6, 7}; stacked planks show min(tier, 3), and the base
    /// pile appears at tier 5.
    ///
    /// Tier 7 is its own group rather than joining 6.
    /// </summary>
    public static TierLook For(int tier)
    {
        var t = Math.Max(0, Math.Min(7, tier));
        int g = t <= 1 ? 0 : t <= 3 ? 1 : t <= 5 ? 2 : t == 6 ? 3 : 4;
        return new TierLook(g, Math.Min(t, 3), t >= 5);
    }

    public bool Equals(TierLook o)
        => Group == o.Group && Stacks == o.Stacks && Pile == o.Pile;
    public override bool Equals(object obj) => obj is TierLook o && Equals(o);
    /// <summary>
    /// Stacks never exceeds 3, so multiplying Group by 8 keeps the fields apart, and every look For
    /// produces has its own hash.
    /// </summary>
    public override int GetHashCode() => (Group * 8 + Stacks) * 2 + (Pile ? 1 : 0);
    public override string ToString() => $"group {Group}, {Stacks} stack(s){(Pile ? " + pile" : "")}";
}

// ----------------------------------------------------------------------------------------
// Who a gate opening was for: the requester's peer, player id, recorded name and position.
// ----------------------------------------------------------------------------------------
public readonly struct Requester
{
    public readonly long Uid;
    public readonly long PlayerId;
    public readonly string Name;
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public Requester(long uid, long playerId, string name, float x = 0f, float y = 0f, float z = 0f)
    {
        Uid = uid;
        PlayerId = playerId;
        // Name is never null after construction, so ToString and readers need no null check.
        Name = name ?? "";
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString() => $"{Name} ({PlayerId}, peer {Uid})";
}

public sealed class StoreSlice
{
    public bool Full;
    public int Epoch;
    public long FromRev;
    public long ToRev;
    public int Tier;
    public uint StoreId;
    public long HistoryTotal;
    public byte[] Rows = Array.Empty<byte>();
    public ulong[] Removed = Array.Empty<ulong>();
}
}
