using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Hoard.Access;
using Hoard.Pure;
using Hoard.UI;
using UnityEngine;

namespace Hoard.Net
{
    /// <summary>
    /// The client's side of the protocol: keeps one open Hoard window, caches its index
    /// and item details, re-opens on a stale answer, and runs the character's
    /// deposit/withdraw transaction.
    /// </summary>
    internal static class ClientSession
    {
        /// <summary>Shown when held deposits are dropped instead of sent: the items stay
        /// in the inventory.</summary>
        public const string HeldNotSent = "$hoard_ui_heldnotsent";

        /// <summary>The character's saving is off for this session, so deposits are off.</summary>
        public const string PutNoSave = "$hoard_put_nosave";

        /// <summary>The character couldn't be saved before a deposit, so the deposit is
        /// refused.</summary>
        public const string PutSaveFailed = "$hoard_put_savefailed";

        public static event Action IndexChanged;
        public static event Action TierChanged;

        /// <summary>
        /// A line to show the player (a refusal reason, an upgrade's outcome), the
        /// localization key or the literal text.
        /// </summary>
        public static event Action<string> Notice;

        /// <summary>
        /// The open window's view changed; the listing isn't this event's business.
        /// </summary>
        public static event Action ViewChanged;

        /// <summary>
        /// The open Hoard's history arrived.
        /// </summary>
        public static event Action HistoryChanged;

        private static ClientTxn<ItemDrop.ItemData> _txn;
        private static WriterJournal _journal;
        private static ClientWriter _writer;
        // The profile the character screen loaded; spawning with it starts the session.
        private static PlayerProfile _diskLoaded;

        /// <summary>
        /// The piece the open window is about, or null.
        /// </summary>
        public static ZNetView Vault { get; private set; }

        /// <summary>
        /// True while a Hoard window is open.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private static PieceRef _vaultRef;
        private static int _epoch;
        private static long _rev = -1;
        private static ulong _cacheToken;
        private static long _cacheStore = -1;

        /// <summary>
        /// The open window's view: its token, store, owner and tier.
        /// </summary>
        public static HoardView View { get; private set; } = new HoardView();

        /// <summary>
        /// What this player could claim there.
        /// </summary>
        public static IReadOnlyList<ClaimableStore> Claimable {
            get;
            private set;
        } = Array.Empty<ClaimableStore>();

        /// <summary>
        /// The open Hoard's transfers, for the history tab.
        /// </summary>
        public static IReadOnlyList<HistoryEntry> History {
            get;
            private set;
        } = Array.Empty<HistoryEntry>();

        private static bool _reportedRows;

        /// <summary>
        /// Decodes an index's rows.
        /// </summary>
        internal static Func<byte[], List<Row>> RowDecoder = RowCodec.Decode;
        private static readonly Dictionary<ulong, Row> RowsById = new Dictionary<ulong, Row>();

        /// <summary>
        /// Current rows. The window reads this; the dictionary is the working store.
        /// </summary>
        public static IReadOnlyList<Row> Rows { get; private set; } = Array.Empty<Row>();

        /// <summary>
        /// The open window's tier.
        /// </summary>
        public static int Tier { get; private set; }

        /// <summary>
        /// The open window's capacity at its current tier; zero while nothing is open.
        /// </summary>
        public static int Capacity { get; private set; }

        /// <summary>
        /// How many rows the open window holds; zero while nothing is open.
        /// </summary>
        public static int Used => Rows.Count;

        private static readonly DetailCache Details = new DetailCache(2048);
        private static readonly Dictionary<ulong, List<Action<ulong, ItemDrop.ItemData>>> DetailWaiters = new Dictionary<ulong, List<Action<ulong, ItemDrop.ItemData>>>();
        private static readonly Dictionary<ulong, long> DetailAskedAt = new Dictionary<ulong, long>();
        // Ids already re-asked once after their first wait expired: a second wait
        // for the same id is abandoned instead of re-asked, so an id the server
        // never holds doesn't keep ItemDetail going out, unanswered, forever.
        private static readonly HashSet<ulong> DetailAskedAgain = new HashSet<ulong>();
        private static long _openSentAt;
        // The id of the most recent open; a reply carries it, so a reply to an
        // earlier open is ignored. 0 before any open.
        private static uint _openSeq;
        // An open, detail or history request unanswered this long is sent again.
        private const long AnswerTimeoutMs = 10000;

        private static long _historyAskedAt;
        private static ulong _historyToken;
        private static ulong _standView;
        private static ulong _standLocal;
        private static ClaimClient _claims;

        private static readonly List<Msg> Early = new List<Msg>();
        private static int _faults;

        // Which items the character's last save holds as they are now.
        private static readonly SaveCoverage<ItemDrop.ItemData> Coverage = new SaveCoverage<ItemDrop.ItemData>();
        private static readonly SaveWriteCheck Writes = new SaveWriteCheck();
        private static bool _reportedSave;

        private static string _journalPath = "";
        private static string _journalDir = "";

        // The character the transaction reads and edits.
        private static LocalCharacter _inv;
        private static JournalLoad _pendingStart;
        private static List<(long, List<JRecord>)> _pendingOthers;
        private static bool _loadRetry;
        private static long _loadRetryAt;
        private static bool _loadFailedLogged;
        private static bool _writerWaitLogged;

        private static readonly DepositHold<ItemDrop.ItemData> Hold = new DepositHold<ItemDrop.ItemData>();

        /// <summary>
        /// Grants and returned deposits waiting for room in the inventory.
        /// </summary>
        public static int HeldGrants => _txn?.Held ?? 0;

        /// <summary>
        /// Stacks the server is taking (and the character has lost) until its
        /// Grant says each one's.
        /// </summary>
        public static int Depositing => _txn?.Depositing ?? 0;

        /// <summary>
        /// Whether a take of this row's item is still waiting for its answer.
        /// </summary>
        public static bool IsTaking(ulong itemId)
        {
            return _txn != null && _txn.IsTaking(itemId);
        }

        /// <summary>
        /// True once the character's transaction has started.
        /// </summary>
        public static bool Ready => _txn != null && _txn.Started;

        /// <summary>
        /// True while a window is open and deposits are allowed this session.
        /// </summary>
        public static bool PutsAllowed => IsOpen && _putsAllowed;

        /// <summary>
        /// This client's own view token for the open Hoard, or 0 when it has none.
        /// </summary>
        static ulong OwnToken()
        {
            // Any failure of the ward check counts as no token (0).
            try
            {
                if (Vault == null || !Vault.IsValid() || Player.m_localPlayer == null)
                {
                    return 0;
                }

                return Wards.ClientPreCheck(Vault.transform.position, Player.m_localPlayer.GetPlayerID()).Item1.Token;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static bool DepositHeld => Hold.Active;

        // A deposit held past this long goes out even if the client still has not seen the
        // server's view move.
        private const long DepositHoldMs = 2000;

        public static PutStart Put(IList<ItemDrop.ItemData> items)
        {
            return Put(items, false);
        }

        public static PutStart Put(IList<ItemDrop.ItemData> items, bool depositAll)
        {
            if (_txn == null || !IsOpen)
            {
                RaiseNotice("$hoard_notready");
                return PutStart.Skipped;
            }

            if (!_putsAllowed)
            {
                RaiseNotice(PutNoSave);
                return PutStart.Skipped;
            }

            // Until the window holds its Hoard's own data there is no token to send,
            // so nothing goes out under the empty one.
            if (View.Token == 0)
            {
                RaiseNotice("$hoard_notready");
                return PutStart.Skipped;
            }

            ulong token = OwnToken();
            ulong viewToken = View.Token;

            // Held while this client's view differs from the server's.
            PutStart? held = Hold.Offer(items, HoldKey, viewToken, token, _standView, _standLocal, NowMs(),
                stale => ReportDropped(stale, "the Hoard's view changed"),
                () =>
                {
                    Log.Debug("txn", $"deposit held: this client sees view {token:x} here, the server's Index is {viewToken:x}; re-opening");
                    // Re-opened only when no open is outstanding, so repeated deposits while held
                    // don't send an open each time.
                    if (_openSentAt == 0)
                    {
                        SendOpen(_epoch, _rev);
                    }
                });

            // The held stacks change what the window shows, so the listing is redrawn although
            // nothing was sent.
            if (held.HasValue)
            {
                RaiseIndexChanged();
            }
            else
            {
                return Deposit(items, View.Token);
            }

            return held.GetValueOrDefault();
        }

        // Dropped, not made: the held stacks stay in the inventory.
        static void DropHold(string why)
        {
            ReportDropped(Hold.Drop(), why);
        }

        static void ReportDropped(int n, string why)
        {
            if (n == 0)
            {
                return;
            }

            Log.Info("txn", $"{n} held deposit(s) not made ({why}): they stay in the inventory");
            RaiseNotice(HeldNotSent);
            RaiseIndexChanged();
        }

        static PutStart Deposit(IList<ItemDrop.ItemData> items, ulong token)
        {
            if (_txn == null || !IsOpen || !_putsAllowed)
            {
                return PutStart.Skipped;
            }

            // Only items with a drop prefab and a save key can go.
            List<ItemDrop.ItemData> going = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in items)
            {
                // A null SaveKey means the item can't be serialized; such items never go.
                if (item != null && item.m_dropPrefab != null && SaveKey(item) != null)
                {
                    going.Add(item);
                }
            }

            if (going.Count == 0)
            {
                return PutStart.Skipped;
            }

            // Every deposited item must already be in the last save as it is now; otherwise
            // the character is saved first, and the deposit is refused if that save
            // doesn't cover it.
            if (!SavedAsIs(going))
            {
                // SavedAsIs is checked again after the save. The save can return without the last
                // capture covering these items, and then the deposit is still refused.
                if (!SaveBeforeDeposits("before a deposit (an item isn't in the last save as it is now)", out string saveError)
                    || !SavedAsIs(going))
                {
                    // saveError stays empty when the save itself ran but did not cover the items.
                    Log.Warn("txn", "the character couldn't be saved before a deposit of an item changed since the last save (" + (saveError != "" ? saveError : "the save didn't reach the character file") + "): this deposit is refused");
                    RaiseNotice(PutSaveFailed);
                    return PutStart.Skipped;
                }
            }

            // Read from the config on every deposit, so a changed limit applies without a new
            // session.
            _txn.MaxPerPut = Cfg.MaxItemsPerPut.Value;
            // A count of zero means the transaction sent nothing.
            if (_txn.Put(going, _vaultRef, token).Count <= 0)
            {
                return PutStart.Skipped;
            }

            return PutStart.Sent;
        }

        /// <summary>
        /// The key the held deposits match against: the item's canonical identity
        /// and its position, so a held stack that has moved doesn't match any more.
        /// </summary>
        static string HoldKey(ItemDrop.ItemData it)
        {
            return DepositHold<ItemDrop.ItemData>.KeyAt(SaveKey(it), it.m_gridPos.x, it.m_gridPos.y);
        }

        static bool InUse(Player p, ItemDrop.ItemData it)
        {
            return it.m_equipped
                || (p != null && (p.IsItemEquiped(it) || GuiBinds.IsSheathed(p, it)));
        }

        /// <summary>
        /// The item's key in the character's save. Null when the item can't be serialized.
        /// </summary>
        internal static string SaveKey(ItemDrop.ItemData item)
        {
            try
            {
                return ItemBlob.CanonicalKey(Items.ItemCodec.ToBlob(item));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True when every item is in the character's save as it is now.
        /// </summary>
        static bool SavedAsIs(List<ItemDrop.ItemData> items)
        {
            foreach (ItemDrop.ItemData item in items)
            {
                // One item not covered is enough to fail the whole list.
                if (!Coverage.Covers(item, SaveKey(item)))
                {
                    return false;
                }
            }

            return true;
        }

        // Saves the character now, so the character file carries the items' state as it is
        // at this point. False when the save can't be started, or when saving is switched off
        // for this session.
        static bool SaveBeforeDeposits(string when, out string error)
        {
            error = "";
            if (Game.instance == null || Player.m_localPlayer == null)
            {
                error = "no local player";
                return false;
            }

            if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableChanges))
            {
                error = "character saving is disabled for this session";
                return false;
            }

            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                // Directly, not through a request: the deposit waits on this save.
                Game.instance.SavePlayerProfile(false, false);
            }
            catch (Exception ex)
            {
                error = Log.Innermost(ex);
                return false;
            }

            timer.Stop();

            // The first save in a session gets a line of its own; later ones log at Debug.
            if (!_reportedSave)
            {
                _reportedSave = true;
                Log.Info("txn", $"character saved {when} in {timer.Elapsed.TotalMilliseconds:0} ms (later saves log at Debug)");
            }
            else
            {
                Log.Debug("txn", $"character saved {when} in {timer.Elapsed.TotalMilliseconds:0} ms");
            }

            return true;
        }

        public static void Open(ZNetView vault)
        {
            if (vault == null || !vault.IsValid())
            {
                return;
            }

            if (!Rpc.Ready || ZNet.instance == null)
            {
                RaiseNotice("$hoard_refuse_unavailable");
                return;
            }

            ZDOID uid = vault.GetZDO().m_uid;
            // Worked out on every open, so a session flag set meanwhile takes effect at the next
            // open.
            _putsAllowed = !SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableChanges);
            if (!_putsAllowed)
            {
                // Logged when the window opens, not per deposit.
                Log.Warn("txn", "character saving is disabled for this session: deposits are off");
            }

            Vault = vault;
            var piece = new PieceRef(uid.UserID, uid.ID);
            // The first open compares against default(PieceRef).
            bool changed = !piece.Equals(_vaultRef);
            _vaultRef = piece;
            IsOpen = true;
            if (changed)
            {
                // A view with token 0 shows nothing of another Hoard, so there is nothing to
                // clear.
                if (View.Token != 0)
                {
                    View = new HoardView();
                    Claimable = Array.Empty<ClaimableStore>();
                    History = Array.Empty<HistoryEntry>();
                    Rows = Array.Empty<Row>();
                    Raise(ViewChanged, nameof(ViewChanged));
                }
            }

            if (changed)
            {
                // A window moved to another piece leaves nothing the holds rode on.
                DropHold("the window moved to another Hoard");
            }
            SendOpen(_epoch, _rev);
            RaiseIndexChanged();
        }

        static void SendOpen(int epoch, long rev)
        {
            _openSentAt = NowMs();
            // Every send gets a new sequence number, resends included. A reply to any earlier send
            // then fails ForWindow and is ignored.
            _openSeq++;
            Rpc.ToServer(new OpenMsg
            {
                Vault = _vaultRef,
                CachedEpoch = epoch,
                CachedRev = rev,
                CachedToken = epoch == 0 ? 0ul : _cacheToken,
                CachedStoreId = epoch == 0 ? -1L : _cacheStore,
                Seq = _openSeq,
            });
        }

        /// <summary>
        /// The server's store table, or null before it arrives.
        /// </summary>
        public static StoresTable StoreTable {
            get;
            private set;
        }

        /// <summary>
        /// Made on first use and only reset between connections and sessions, never replaced.
        /// </summary>
        static ClaimClient Claims => _claims ?? (_claims = CreateClaims());

        static ClaimClient CreateClaims()
        {
            var claims = new ClaimClient(m => Rpc.ToServer(m), NowMs, ServerTxn.DefaultReqIds())
            {
                RetryMs = 5000,
                MaxAttempts = 6,
            };
            claims.Answered += (ok, reason, store) =>
            {
                if (ok)
                {
                    Log.Info("txn", $"claimed store {store} for this ward (the server sends its index)");
                }
                else
                {
                    Log.Info("txn", $"claim of store {store}: {reason}");
                }

                // Shown for both outcomes, localized by RaiseNotice.
                RaiseNotice(reason);
            };
            return claims;
        }

        public static bool Claiming => Claims.Busy;

        /// <summary>
        /// Asks the open Hoard's server to give this player the store.
        /// </summary>
        /// <remarks>
        /// Carries the window's current token, so a claim made on a view the server has
        /// moved past is refused as stale.
        /// </remarks>
        public static void Claim(uint storeId)
        {
            if (!IsOpen)
            {
                RaiseNotice("$hoard_upgrade_notopen");
                return;
            }

            if (View.Token == 0)
            {
                RaiseNotice("$hoard_notready");
                return;
            }

            // Null means the request went out; anything else is a reason shown to the player.
            var error = Claims.Request(storeId, _vaultRef, View.Token);
            if (error != null)
            {
                RaiseNotice(error);
            }
        }

        /// <summary>
        /// The open Hoard's history, for the history tab.
        /// </summary>
        public static void RequestHistory()
        {
            if (!IsOpen || View.Token == 0)
            {
                return;
            }

            // The token is kept so a timed-out request is retried only for the same view.
            _historyToken = View.Token;
            _historyAskedAt = NowMs();
            Rpc.ToServer(new HistoryMsg { Vault = _vaultRef, Token = View.Token });
        }

        internal static void OnStores(StoresTable table)
        {
            StoreTable = table;
            Raise(StoresChanged, nameof(StoresChanged));
        }

        public static event Action StoresChanged;

        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            _putsAllowed = false;
            Vault = null;
            DropHold("the window closed");
            // Stops history retries. The history and rows stay until the next index or session.
            _historyAskedAt = 0;
            Rpc.ToServer(new CloseMsg());
            RaiseIndexChanged();
        }

        // Asks the server for a row's item; refused with a notice while nothing is open
        // or the window has no data yet.
        public static void Take(ulong itemId)
        {
            if (_txn == null || !IsOpen || View.Token == 0)
            {
                RaiseNotice("$hoard_notready");
                return;
            }

            _txn.Take(itemId, _vaultRef, View.Token);
        }

        /// <summary>
        /// Asks for a row's item when it isn't cached yet; callback gets the id and the
        /// decoded item or null.
        /// </summary>
        public static void Detail(IList<ulong> ids, Action<ulong, ItemDrop.ItemData> callback)
        {
            var unanswered = new List<ulong>();
            foreach (ulong id in ids)
            {
                // Cached ids are answered synchronously, before this returns. An empty cached blob
                // gives the callback null.
                if (Details.TryGet(id, NowMs(), out byte[] blob))
                {
                    callback(id, blob.Length == 0 ? null : Items.ItemCodec.FromBlob(blob));
                    continue;
                }

                // An id already waiting is not asked again; the callback just joins its waiters.
                if (!DetailWaiters.TryGetValue(id, out var list))
                {
                    DetailWaiters[id] = list = new List<Action<ulong, ItemDrop.ItemData>>();
                    DetailAskedAt[id] = NowMs();
                    unanswered.Add(id);
                }
                list.Add(callback);
            }

            // Ids go out at most 64 per message. For example, 150 ids send 64, 64 and 22.
            for (int i = 0; i < unanswered.Count; i += ViewServer.MaxDetailIds)
            {
                var part = unanswered.GetRange(i, Math.Min(ViewServer.MaxDetailIds, unanswered.Count - i));
                Rpc.ToServer(new DetailMsg { ItemIds = part.ToArray() });
            }
        }

        /// <summary>
        /// Shows a line to the player: a reason with parameters is localized with them first.
        /// </summary>
        internal static void RaiseNotice(string text)
        {
            try
            {
                // Only a reason carrying parameters is localized here. Without localization the
                // visible key is shown unchanged.
                string visible = StoreChoice.Refusal.Split(text, out string[] pars);
                if (pars.Length > 0)
                {
                    text = Localization.instance != null ? Localization.instance.Localize(visible, pars) : visible;
                }

                Notice?.Invoke(text);
            }
            catch (Exception ex)
            {
                // A localization or formatting edge case must not become an exception
                // that kills the path that called this.
                Log.Warn("ui", "a Notice listener threw " + Log.Innermost(ex));
            }
        }

        // A subscriber that throws isn't allowed to unwind the step that raised this.
        private static void Raise(Action handler, string name)
        {
            try
            {
                handler?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Warn("ui", "a " + name + " listener threw " + Log.Innermost(ex));
            }
        }

        /// <summary>
        /// Handles a message from the server; anything the window doesn't handle goes to
        /// the transaction, or waits for it to start.
        /// </summary>
        internal static void Receive(Msg msg)
        {
            switch (msg)
            {
                case IndexMsg m:
                    if (ForWindow(m.Vault, m.OpenSeq))
                    {
                        ApplyIndex(m);
                    }
                    break;
                case IndexDeltaMsg m:
                    if (ForWindow(m.Vault, m.OpenSeq))
                    {
                        ApplyDelta(m);
                    }
                    break;
                case OpenRefusedMsg m:
                    if (!ForWindow(m.Vault, m.OpenSeq))
                    {
                        break;
                    }
                    // A refusal stops the open being resent and ends the window and its held
                    // deposits.
                    _openSentAt = 0;
                    IsOpen = false;
                    Vault = null;
                    DropHold("the Hoard refused the window");
                    _historyAskedAt = 0;
                    if (View.Token != 0)
                    {
                        View = new HoardView();
                        Claimable = Array.Empty<ClaimableStore>();
                        Raise(ViewChanged, nameof(ViewChanged));
                    }
                    RaiseNotice(m.Reason);
                    RaiseIndexChanged();
                    break;
                case DetailRespMsg m:
                    ApplyDetails(m);
                    break;
                case UpgradeRespMsg m:
                    ClientUpgrade.OnResponse(m);
                    break;
                case HistoryRespMsg m:
                    if (IsOpen && m.Token == View.Token)
                    {
                        _historyAskedAt = 0;
                        History = m.Entries ?? Array.Empty<HistoryEntry>();
                        Raise(HistoryChanged, nameof(HistoryChanged));
                    }
                    break;
                case ClaimRespMsg m:
                    Claims.OnResponse(m);
                    break;
                default:
                    if (_txn != null)
                    {
                        _txn.OnMessage(msg);
                    }
                    else if (Early.Count < 256)
                    {
                        Early.Add(msg);
                    }
                    break;
            }
        }

        static bool ForWindow(PieceRef vault, uint openSeq)
        {
            // A reply counts only for the window still open, on the same piece, and for the latest
            // open sent.
            return IsOpen && openSeq == _openSeq && vault.Equals(_vaultRef);
        }

        static bool _putsAllowed; // set by Open()

        internal static void OnTier(int tier)
        {
            if (tier == Tier)
            {
                return;
            }

            Tier = tier;
            RaiseTierChanged();
        }

        internal static void RaiseIndexChanged()
        {
            Raise(IndexChanged, nameof(IndexChanged));
        }

        internal static void RaiseTierChanged()
        {
            Raise(TierChanged, nameof(TierChanged));
        }

        // Forgets what belonged to the connection: the claim in flight, the store table
        // and the tier.
        internal static void ForgetConnection()
        {
            // Window state is left alone; only the claim, the store table and the tier are tied to
            // the connection.
            _claims?.Reset();
            if (StoreTable != null)
            {
                StoreTable = null;
                Raise(StoresChanged, nameof(StoresChanged));
            }

            if (Tier == 0)
            {
                return;
            }

            Tier = 0;
            RaiseTierChanged();
        }

        static void ExpireWaits()
        {
            long now = NowMs();
            if (DetailAskedAt.Count > 0)
            {
                List<ulong> stale = null;
                foreach (var kv in DetailAskedAt)
                {
                    if (now - kv.Value > AnswerTimeoutMs)
                    {
                        (stale ?? (stale = new List<ulong>())).Add(kv.Key);
                    }
                }

                if (stale != null)
                {
                    // First expiry: ask once more rather than answering a missing item.
                    var again = new List<ulong>();
                    foreach (ulong id in stale)
                    {
                        // While no window is open, the Add is never tried, so an expired id skips
                        // the second ask and its waiters get null at once.
                        if (IsOpen && DetailAskedAgain.Add(id))
                        {
                            DetailAskedAt[id] = now;
                            again.Add(id);
                        }
                    }
                    for (int i = 0; i < again.Count; i += ViewServer.MaxDetailIds)
                    {
                        var part = again.GetRange(i, Math.Min(ViewServer.MaxDetailIds, again.Count - i));
                        Rpc.ToServer(new DetailMsg { ItemIds = part.ToArray() });
                    }

                    // Second expiry: the id was re-asked once already and never answered,
                    // so its waiters get null instead of waiting forever.
                    stale.RemoveAll(again.Contains);
                    foreach (ulong id in stale)
                    {
                        DetailAskedAt.Remove(id);
                        DetailAskedAgain.Remove(id);
                        if (DetailWaiters.TryGetValue(id, out var waiting))
                        {
                            DetailWaiters.Remove(id);
                            foreach (var cb in waiting)
                            {
                                try
                                {
                                    cb(id, null);
                                }
                                catch (Exception ex)
                                {
                                    Log.Warn("ui", "a detail callback threw " + Log.Innermost(ex));
                                }
                            }
                        }
                    }
                }
            }

            // The reply to the last open may have been lost: once no reply has come back
            // within the timeout, send another open.
            if (IsOpen && _openSentAt != 0 && now - _openSentAt > AnswerTimeoutMs)
            {
                SendOpen(_epoch, _rev);
            }

            // Same rule for the history, asked again only for the view it was asked for.
            if (_historyAskedAt != 0 && now - _historyAskedAt > AnswerTimeoutMs)
            {
                // A history reply is matched by token. Once the view has changed, the old request
                // is dropped instead of retried.
                if (IsOpen && View.Token == _historyToken)
                {
                    RequestHistory();
                    return;
                }

                _historyAskedAt = 0;
            }
        }

        /// <summary>
        /// A full index replaces every cached row and the cache identity (epoch, rev, token, store)
        /// that later deltas are checked against.
        /// </summary>
        static void ApplyIndex(IndexMsg m)
        {
            _openSentAt = 0;
            Details.ForgetEmpty();
            _epoch = m.Epoch;
            _rev = m.Rev;
            _cacheToken = m.Token;
            _cacheStore = m.StoreId;
            Capacity = m.Capacity;
            RowsById.Clear();
            foreach (Row row in DecodeRows(m.Rows))
            {
                RowsById[row.ItemId] = row;
            }

            var view = new HoardView { Token = m.Token, StoreId = m.StoreId, Kind = m.Kind };
            view.OwnerName = m.OwnerName ?? "";
            view.WardOff = m.WardOff;
            view.Tier = m.Tier; view.Capacity = m.Capacity; view.HistoryTotal = m.HistoryTotal;
            // Compared before View is replaced. Only a real view change clears the history and
            // raises ViewChanged.
            bool viewChanged = !view.SameView(View);
            View = view;
            // Claimable is refreshed only by a full index; deltas leave it as it was.
            Claimable = m.Claimable ?? Array.Empty<ClaimableStore>();
            if (viewChanged)
            {
                // The history belongs to the old view.
                History = Array.Empty<HistoryEntry>();
            }

            // Rows and tier are published before ViewChanged, so its listeners already see the new
            // rows.
            PublishRows(m.Tier);
            if (viewChanged)
            {
                Raise(ViewChanged, nameof(ViewChanged));
            }
        }

        static void ApplyDelta(IndexDeltaMsg m)
        {
            // A delta applies only when it continues exactly from what is cached: same epoch,
            // token and store, and its FromRev equals the cached rev. For example, cached rev 7
            // takes a delta from 7 to 9 and ends at rev 9. A delta from 8 means one was missed, so
            // the client asks for a full index instead.
            if (m.Epoch != _epoch || m.FromRev != _rev || m.Token != _cacheToken || m.StoreId != _cacheStore)
            {
                // Missed something: forget what is cached and re-open for a full index.
                _epoch = 0;
                _rev = -1;
                if (IsOpen && _openSentAt == 0)
                {
                    // Epoch 0 and rev -1 tell the server nothing is cached, so it answers with a
                    // full index rather than another delta. The open is sent only when none is
                    // outstanding; otherwise the pending open's reply will carry the full state.
                    SendOpen(0, -1);
                }
                return;
            }

            _openSentAt = 0;
            Details.ForgetEmpty();

            // Removals go before additions, so a row removed and re-added in the same delta
            // survives.
            foreach (ulong id in m.Removed)
            {
                RowsById.Remove(id);
            }

            if (m.Added.Length > 0)
            {
                foreach (Row row in DecodeRows(m.Added))
                {
                    RowsById[row.ItemId] = row;
                }
            }

            _rev = m.ToRev;
            Capacity = m.Capacity;
            var view = new HoardView { Token = m.Token, StoreId = m.StoreId, Kind = m.Kind };
            view.OwnerName = m.OwnerName ?? "";
            view.WardOff = m.WardOff;
            view.Tier = m.Tier; view.Capacity = m.Capacity; view.HistoryTotal = m.HistoryTotal;
            bool viewChanged = !view.SameView(View);
            View = view;
            PublishRows(m.Tier);
            if (viewChanged)
            {
                Raise(ViewChanged, nameof(ViewChanged));
            }
        }

        static void PublishRows(int tier)
        {
            // A fresh list every time, so a reader holding the previous Rows isn't changed under
            // it. The order follows the dictionary, not any sort.
            Rows = new List<Row>(RowsById.Values);
            bool tierChanged = tier != Tier;
            Tier = tier;
            RaiseIndexChanged();
            if (tierChanged)
            {
                RaiseTierChanged();
            }
        }

        static List<Row> DecodeRows(byte[] blob)
        {
            // An absent or empty blob is an empty listing, not an error.
            if (blob == null || blob.Length == 0)
            {
                return new List<Row>();
            }

            try
            {
                return RowDecoder(blob);
            }
            catch (Exception ex)
            {
                // Logged once per process; EndSession doesn't reset the flag. A failed decode
                // shows an empty listing.
                if (!_reportedRows)
                {
                    _reportedRows = true;
                    Log.Warn("row", "index rows couldn't be decoded (" + Log.Innermost(ex) + "); showing none (reported once)");
                }

                return new List<Row>();
            }
        }

        static void ApplyDetails(DetailRespMsg m)
        {
            foreach (DetailItem d in m.Items)
            {
                Details.Store(d.ItemId, d.Blob, NowMs());
                if (!DetailWaiters.TryGetValue(d.ItemId, out var list))
                {
                    continue;
                }

                DetailWaiters.Remove(d.ItemId);
                DetailAskedAt.Remove(d.ItemId);
                DetailAskedAgain.Remove(d.ItemId);
                // An absent or empty blob reaches the waiters as null. Items nobody waited for are
                // still cached.
                var item = d.Blob == null || d.Blob.Length == 0 ? null : Items.ItemCodec.FromBlob(d.Blob);
                foreach (var cb in list)
                {
                    try
                    {
                        cb(d.ItemId, item);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("ui", "a detail callback threw " + Log.Innermost(ex));
                    }
                }
            }
        }

        /// <summary>
        /// Wall-clock time, so a change of the system clock shortens or stretches every timeout.
        /// </summary>
        static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // The profile the character screen just loaded.
        internal static void OnProfileLoaded(PlayerProfile profile)
        {
            _diskLoaded = profile;
        }

        // Called when a character save returns; a save that reached disk covers the
        // items as they are now.
        internal static void OnSaveReturned(PlayerProfile profile, bool returned)
        {
            // Counted before the profile check, so every save return advances the write check,
            // whichever profile it was for.
            bool wrote = Writes.Reached(returned);
            if (Game.instance == null || profile != Game.instance.GetPlayerProfile())
            {
                return;
            }

            // Coverage only moves on a write that reached disk. A failed one leaves the old
            // coverage, so changed items still need a save before they can be deposited.
            if (!wrote)
            {
                // Say so, because a character whose writes keep failing leaves every next
                // deposit asking for another save.
                if (returned)
                {
                    Log.Warn("txn", "the character save returned but its cloud write failed (the game kept a local backup): Hoard counts nothing as saved by it, so the next deposit of a changed item saves again");
                }
                return;
            }

            Coverage.SavedToDisk();

            if (_txn == null || !_txn.Started)
            {
                return;
            }

            _txn.OnSavedToDisk();
        }

        // A pending cloud write was replaced by another and doesn't count.
        internal static void OnCloudWriteDumped()
        {
            Writes.WrittenElsewhere();
        }

        internal static void OnCaptured(PlayerProfile profile, Player player)
        {
            // Like Reached, counted for every capture before the profile check.
            Writes.Captured();

            // The character's inventory at this moment is what the save carries.
            if (Game.instance == null || profile != Game.instance.GetPlayerProfile())
            {
                return;
            }

            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            var inventory = player.GetInventory();
            if (inventory != null)
            {
                var live = new List<(ItemDrop.ItemData, string)>();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // The key is null for an item that can't be serialized; it is passed on as
                    // such.
                    live.Add((item, SaveKey(item)));
                }
                Coverage.Captured(live);
            }

            if (_txn == null || !_txn.Started)
            {
                return;
            }

            _txn.OnCaptured();
        }

        internal static void OnSpawned(Game game)
        {
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || game == null)
            {
                return;
            }

            PlayerProfile profile = game.GetPlayerProfile();
            if (profile == null)
            {
                return;
            }

            // Only a spawn with the exact profile object the character screen loaded starts a
            // session. Any other spawn only tells a started transaction about the respawn.
            if (profile != _diskLoaded)
            {
                // A spawn with a profile the character screen didn't load starts nothing.
                if (_txn != null && _txn.Started)
                {
                    _txn.OnRespawned();
                }
                return;
            }

            // The same profile never re-runs the flow, including after a death respawn.
            _diskLoaded = null;

            StartSession(profile.GetPlayerID(), ZNet.instance.GetWorldUID());
        }

        /// <summary>
        /// Resets everything belonging to one character session. The writer, the fault count, the
        /// once-only log flags and the open sequence survive it. No close message is sent here.
        /// </summary>
        static void EndSession()
        {
            // Flushed first so a fast retry of the same key reads back this
            // session's records.
            _journal?.Close();
            _journal = null;
            _txn = null;
            Coverage.Clear();
            IsOpen = false;
            Vault = null;
            _epoch = 0;
            _rev = -1;
            _cacheToken = 0;
            _cacheStore = -1;
            _vaultRef = default(PieceRef);
            _openSentAt = 0;
            Tier = 0;
            Capacity = 0;
            View = new HoardView();
            Claimable = Array.Empty<ClaimableStore>();
            History = Array.Empty<HistoryEntry>();
            StoreTable = null;
            RowsById.Clear();
            Rows = Array.Empty<Row>();
            Details.Clear();
            DetailWaiters.Clear();
            DetailAskedAt.Clear();
            DetailAskedAgain.Clear();
            _historyAskedAt = 0;
            Hold.Drop();
            _standLocal = _standView = 0;
            _claims?.Reset();
            Early.Clear();
            _inv = null;
            _pendingStart = null;
            _pendingOthers = null;
            _loadRetry = false;
            _loadRetryAt = 0;
            _loadFailedLogged = false;
            _writerWaitLogged = false;
        }

        static void StartSession(long playerId, long worldUid)
        {
            // Messages that arrived early and the store table outlive the reset.
            var earlyKeep = new List<Msg>(Early);
            StoresTable tableKeep = StoreTable;
            EndSession();
            Early.AddRange(earlyKeep);
            StoreTable = tableKeep;

            // The writer outlives sessions.
            if (_writer == null)
            {
                _writer = new ClientWriter();
            }

            // One journal file per character and world under the game's save folder.
            string dir = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "Hoard");
            // For example, player 42 in world 7 uses "42_7.hjl" in the "Hoard" folder.
            string path = Path.Combine(dir, $"{playerId}_{worldUid}" + ".hjl");

            var inventory = new LocalCharacter();
            Func<ulong> ids = ServerTxn.DefaultReqIds();
            var journal = new WriterJournal(_writer, path);
            ClientTxn<ItemDrop.ItemData> txn = new ClientTxn<ItemDrop.ItemData>(
                playerId, worldUid, "helix.hoard." + worldUid, inventory, journal,
                m => Rpc.ToServer(m), NowMs, ids,
                (a, b) => ItemBlob.SameItem(a, b),
                (a, b) => SameIgnoringDurability(a, b))
            {
                RetryMs = 5000,
                MaxPerPut = Cfg.MaxItemsPerPut.Value,
            };
            txn.Notice += RaiseNotice;
            txn.Changed += RaiseIndexChanged;
            txn.Fault += OnFault;
            _txn = txn;
            _journal = journal;
            _inv = inventory;
            _journalPath = path;
            _journalDir = dir;

            Log.Debug("txn", $"session for player {playerId} in world {worldUid}: loading {Path.GetFileName(path)}");
            // The first load blocks the game thread up to 3 s for the writer. Later retries from
            // Tick don't block.
            LoadAndStart(txn, true);
        }

        static void LoadAndStart(ClientTxn<ItemDrop.ItemData> txn, bool block)
        {
            _loadRetry = false;
            // The previous session's writes must be done before the journal is read;
            // without blocking, the load is retried on the next tick.
            if (!_writer.WaitIdle(block ? TimeSpan.FromSeconds(3) : TimeSpan.Zero))
            {
                if (!_writerWaitLogged)
                {
                    Log.Info("txn", $"journal {Path.GetFileName(_journalPath)}: waiting for the previous session's writes before reading it");
                }

                _writerWaitLogged = true;
                _loadRetry = true;
                return;
            }

            // Logged only on a non-blocking retry that follows a logged wait.
            if (_writerWaitLogged && !block)
            {
                Log.Info("txn", $"journal {Path.GetFileName(_journalPath)}: the previous session's writes are done");
            }

            _writerWaitLogged = false;

            OnLoaded(txn, _writer.LoadNow(_journalPath));
        }

        // An inventory call threw during a step: logged, thinned out after the first ten.
        static void OnFault(string what)
        {
            _faults++;
            if (_faults <= 10 || _faults % 100 == 0)
            {
                Log.Warn("txn", "an inventory call threw during a Hoard step (another mod's listener or patch?): " + what + (_faults == 10 ? " (further ones every 100th)" : ""));
            }
        }

        static void OnLoaded(ClientTxn<ItemDrop.ItemData> txn, JournalLoad r)
        {
            // A load finishing for a transaction that has since been replaced is ignored.
            if (_txn != txn)
            {
                return;
            }

            string file = Path.GetFileName(_journalPath);
            if (r.Failed)
            {
                if (!_loadFailedLogged)
                {
                    Log.Warn("txn", $"journal {file} can't be read ({r.Note}); the Hoard stays unavailable to this character until it can; retrying every {5:0.#} s");
                }

                _loadFailedLogged = true;
                // Tick retries the load once this time has passed; the warning above is logged
                // once until the journal reads again.
                _loadRetryAt = NowMs() + 5000;
                return;
            }

            if (_loadFailedLogged)
            {
                Log.Info("txn", $"journal {file} readable again");
            }

            if (r.Note != "")
            {
                Log.Warn("txn", $"journal {file}: {r.Note}");
            }

            _pendingStart = r;
            TryStart();
        }

        static void TryStart()
        {
            var txn = _txn;
            JournalLoad load = _pendingStart;
            // Starting waits for a live character. Tick retries while _pendingStart is set.
            if (txn == null || load == null || _inv == null || !_inv.Alive)
            {
                return;
            }

            _pendingStart = null;
            txn.Start(load.Records);
            var s = txn.Stats;
            Log.Info("txn", $"reconciled {txn.Records.Count} journal record(s) for this character (removed {s.Removed}, re-added {s.Readded}, confirms {s.ConfirmsSent}, queries {s.QueriesSent}{(s.ForeignRecords > 0 ? $", {s.ForeignRecords} foreign record(s) ignored" : "")})");

            // Messages that arrived while the journal loaded go to the transaction now.
            var early = new List<Msg>(Early);
            Early.Clear();
            foreach (Msg m in early)
            {
                txn.OnMessage(m);
            }

            _pendingOthers = _writer.LoadOthersNow(_journalDir, txn.PlayerId, txn.WorldUid);
            TryOthers();
        }

        static void TryOthers()
        {
            var others = _pendingOthers;
            var txn = _txn;
            // Needs a live character too; Tick calls this every frame until it runs once.
            if (others == null || txn == null || _inv == null || !_inv.Alive)
            {
                return;
            }

            _pendingOthers = null;
            foreach (var (foreignWid, recs) in others)
            {
                int n = ClientTxn<ItemDrop.ItemData>.SettleOtherWorld(recs, txn.PlayerId, foreignWid, "helix.hoard." + foreignWid, _inv, (a, b) => ItemBlob.SameItem(a, b), (a, b) => SameIgnoringDurability(a, b), OnFault, null);
                if (n > 0)
                {
                    Log.Info("txn", $"removed {n} item(s) this character still held that are stored in another world's Hoard (world {foreignWid})");
                }
            }
        }

        static bool SameIgnoringDurability(byte[] a, byte[] b)
        {
            return ItemBlob.CanonicalKey(a) == ItemBlob.CanonicalKey(b);
        }

        internal static void Tick()
        {
            // A dead game ends the session.
            if (_txn != null)
            {
                // With either game instance gone, the session ends on this tick.
                if (ZNet.instance == null || Game.instance == null)
                {
                    EndSession();
                }
            }

            // Results that finished on the writer's thread land on the game thread here.
            _writer?.Pump();
            if (_txn == null)
            {
                return;
            }

            if (!_txn.Started)
            {
                if (_pendingStart != null)
                {
                    TryStart();
                }
                else if (_loadRetry)
                {
                    LoadAndStart(_txn, false);
                }
                else if (_loadRetryAt != 0 && NowMs() >= _loadRetryAt)
                {
                    _loadRetryAt = 0;
                    LoadAndStart(_txn, false);
                }
                // Until the transaction starts, nothing below runs: no detail or open retries, no
                // held deposits, no claim retries.
                return;
            }

            TryOthers();
            ExpireWaits();
            TickDepositHold();

            _claims?.Tick();
            _txn.Tick();
        }

        // Held deposits go out once the client's view catches up with the server's, or
        // after DepositHoldMs; they are dropped if the window moved away.
        static void TickDepositHold()
        {
            if (!Hold.Active)
            {
                return;
            }

            // A hold is tied to the token it was offered under. A closed window or a new view
            // drops it, and the stacks stay in the inventory.
            if (!IsOpen || View.Token != Hold.Token)
            {
                DropHold("the Hoard's view changed");
                return;
            }

            ulong own = OwnToken();

            // A hold becomes due DepositHoldMs after it started. For example, held at t=1000 ms,
            // it goes out at the first tick at or after t=3000 ms.
            bool give_up = NowMs() - Hold.Since >= DepositHoldMs;

            // Wait only while this client knows its own token and it still differs. An unknown own
            // token (0) does not keep the hold waiting.
            if (own != 0 && own != View.Token && !give_up)
            {
                return;
            }

            if (give_up && own != View.Token)
            {
                // The server's view stands until the client sees it too.
                _standView = View.Token;
                _standLocal = own;
                Log.Info("txn", $"deposit hold ran out: the server's view {View.Token:x} stands (this client sees {own:x})");
            }

            // Read before Release, which ends the hold. Equal to View.Token, because a mismatch
            // was dropped above.
            ulong heldToken = Hold.Token;
            Player p = Player.m_localPlayer;
            // Only held stacks still in the inventory and not equipped or sheathed are due. The
            // rest are counted as vanished and stay with the character.
            var due = Hold.Release(
                it =>
                {
                    if (p != null)
                    {
                        Inventory inventory = p.GetInventory();
                        if (inventory != null)
                        {
                            return inventory.ContainsItem(it);
                        }
                    }
                    return false;
                },
                it => InUse(p, it),
                HoldKey, out int vanished);
            if (vanished > 0)
            {
                Log.Info("txn", $"{vanished} held deposit(s) not made: the item moved, was equipped again or changed while it waited; it stays in the inventory");
                RaiseNotice("$hoard_put_changed");
            }

            if (due.Count > 0)
            {
                Deposit(due, heldToken);
            }

            // Raised even when nothing is due, so the window drops its held markers.
            RaiseIndexChanged();
        }

        public static void Upgrade()
        {
            if (!IsOpen)
            {
                RaiseNotice("$hoard_upgrade_notopen");
                return;
            }

            if (View.Token == 0)
            {
                RaiseNotice("$hoard_notready");
                return;
            }

            ClientUpgrade.Request(Tier, _vaultRef, Vault, View.Token);
        }

        public static UpgradeInfo GetUpgradeInfo()
        {
            // The vault is passed only while a window is open; otherwise null.
            var s = ClientUpgrade.Evaluate(Tier, IsOpen ? Vault : null);
            return new UpgradeInfo
            {
                CanUpgrade = s.CanUpgrade, NextTier = s.NextTier, NextSlots = s.NextSlots,
                Gate = s.Gate, GateName = ClientUpgrade.GateName(s.Gate), GateMet = s.GateMet,
                Cost = s.Cost, Have = s.Have,
                Busy = ClientUpgrade.Client.Busy,
                Reason = s.Reason
            };
        }
    }
}
