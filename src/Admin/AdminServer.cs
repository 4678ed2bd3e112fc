/*
 * Handles the 'hoard' admin commands on the server. It checks the caller against the server's
 * admin list, then parses the line and hands the work to the store or the request handler.
 * BindGate has to run first: it fills the reflection handles that IsAdmin reads, and until it
 * succeeds every caller is refused with the reason kept in _bindError. Handle is the checked entry
 * point and Run the dispatcher. Each verb replies through the caller's callback, and every message
 * passes through Reply, which clips it and catches any failure. Refusals are logged through a
 * per-host ledger in Refusals.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Hoard.Access;
using Hoard.Net;
using Hoard.Pure;
using Hoard.Store;

namespace Hoard.Admin
{
    /// <summary>
    /// The 'hoard' admin commands on the server. Each command first passes the server's
    /// admin list check; a refusal replies to the caller and is logged at most once a
    /// minute per host (see Refused). The store work runs through the WorldStore and the
    /// ServerHandler, whose answers come back through the reply callback.
    /// </summary>
    internal static class AdminServer
    {
        /// <summary>
        /// The reason IsAdmin gives while the gate is unbound. It starts out non-empty so a refusal
        /// before BindGate has run still explains itself. BindGate sets it to empty on success, or
        /// to the innermost exception message on failure.
        /// </summary>
        private static string _bindError = "not bound yet";

        /// <summary>
        /// Reflection handles into ZNet's admin list check. Both stay null until BindGate succeeds.
        /// </summary>
        private static System.Reflection.MethodInfo _listContainsId;
        private static System.Reflection.FieldInfo _adminList;

        /// <summary>
        /// True only when both handles are set. IsAdmin refuses every command while this is false.
        /// </summary>
        public static bool GateBound => _listContainsId != null && _adminList != null;

        /// <summary>
        /// Returns null on success, or an "admin check: ..." message on failure. Both handles are
        /// resolved into locals before either field is assigned, so a failed lookup leaves the
        /// fields as they were instead of half-bound.
        /// </summary>
        public static string BindGate()
        {
            try
            {
                System.Reflection.FieldInfo adminList = Bind.Field(typeof(ZNet), "m_adminList", typeof(SyncedList));
                System.Reflection.MethodInfo listContainsId = Bind.Method(typeof(ZNet), "ListContainsId", new Type[] { typeof(SyncedList), typeof(string) }, typeof(bool), false);
                _adminList = adminList;
                _listContainsId = listContainsId;
                _bindError = "";
                Log.Info("bind", "ok ZNet.ListContainsId + ZNet.m_adminList (hoard admin commands)");
                return null;
            }
            catch (Exception e)
            {
                _bindError = Log.Innermost(e);
                Log.Warn("bind", "failed ZNet admin list (" + _bindError + "): every hoard admin command from a client is refused");
                return "admin check: " + _bindError;
            }
        }

        /// <summary>
        /// The checks run in order: a running server, a bound gate, a host name, an admin list,
        /// then membership. The first one that fails sets 'why' and returns false, so 'why' is
        /// empty only when the result is true. For example, a connection with an empty host name
        /// gets "the connection has no host name".
        /// </summary>
        public static bool IsAdmin(string hostName, out string why)
        {
            why = "";
            ZNet instance = ZNet.instance;
            if (instance == null || !instance.IsServer())
            {
                why = "not a server";
                return false;
            }
            if (!GateBound)
            {
                why = "the admin check isn't available (" + _bindError + ")";
                return false;
            }
            if (string.IsNullOrEmpty(hostName))
            {
                why = "the connection has no host name";
                return false;
            }
            try
            {
                // The list is read from the ZNet instance on each call rather than cached at bind
                // time.
                object list = _adminList.GetValue(instance);
                if (list == null)
                {
                    why = "the server has no admin list";
                    return false;
                }
                // ListContainsId is called on the instance with the list and the host name, and
                // its boxed bool result is unboxed.
                if ((bool)_listContainsId.Invoke(instance, new object[] { list, hostName }))
                {
                    return true;
                }
                why = "not in the server's admin list";
                return false;
            }
            catch (Exception e)
            {
                why = "the admin check threw " + Log.Innermost(e);
                return false;
            }
        }

        // The 'hoard' command. A refusal replies to the connection that asked, so it
        // never reaches the other players. 'admin' is the caller's identity, when known.
        public static void Handle(string hostName, string who, string line, Action<string> reply, ServerHandler handler = null, Sender? admin = null)
        {
            string why;
            if (!IsAdmin(hostName, out why))
            {
                // The log throttle is keyed by host name, but the reply below is sent on every
                // refusal.
                Refused(hostName, who, line, why);
                Reply(reply, "hoard: only server admins can use these commands (" + why + ")");
                return;
            }
            // Run does no admin check of its own, so this call is what keeps the check in front of
            // it.
            Run(line, who, reply, handler, admin);
        }

        // One log line a minute per host, so a refused command that spams the chat
        // channel cannot fill the log. The suppressed count rides the next line, so a
        // flood stays countable, and the map is cleared past 256 hosts.
        internal static void Refused(string key, string who, string line, string why)
        {
            // A null key becomes "", so all refusals without a host name share one ledger entry.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (key == null)
            {
                key = "";
            }
            RefusalLog entry;
            if (!Refusals.TryGetValue(key, out entry))
            {
                // The map is cleared only when a new host is added while it holds more than 256
                // entries. Clearing drops every host's window, so each host's next refusal logs at
                // once.
                if (Refusals.Count > 256)
                {
                    Refusals.Clear();
                }
                Refusals[key] = entry = new RefusalLog();
            }
            // For example, refusals at 0 s, 10 s, 30 s and 65 s: the first logs, since Last starts
            // at negative infinity. The next two raise Skipped to 2, and the one at 65 s logs with
            // "(2 more refused since the last line)" and resets the count.
            if (now - entry.Last < 60f)
            {
                entry.Skipped++;
                return;
            }
            string skipped = entry.Skipped > 0 ? string.Format(" ({0} more refused since the last line)", entry.Skipped) : "";
            entry.Last = now;
            entry.Skipped = 0;
            // Only the verb from CommandWord and the caller name, clipped to 80 characters, reach
            // the log, never the raw line.
            Log.Warn("admin", "refused " + CommandWord(line) + " from " + Clip(who, 80) + ": " + why + skipped);
        }

        // The half of a refused line that is safe to print: the verb, never the
        // player name or item ID the admin typed.
        private static string CommandWord(string line)
        {
            // The same parser Run uses, so the logged verb matches what would have run. A line
            // that has an error but still parsed a verb prints that verb.
            AdminRequest req = AdminCmd.Parse(line);
            if (req.Verb == AdminVerb.None && req.Error != null)
            {
                return "a hoard command it didn't recognize";
            }
            // A Stats verb prints as "'hoard stats'". A None verb with no error prints as "'hoard
            // none'".
            return "'hoard " + req.Verb.ToString().ToLowerInvariant() + "'";
        }

        /// <summary>
        /// Null or empty gives "?". Anything longer than max keeps its first max characters plus
        /// "...", so a 100-character name at max 80 becomes 83 characters.
        /// </summary>
        private static string Clip(string s, int max)
        {
            return string.IsNullOrEmpty(s) ? "?" : (s.Length <= max ? s : s.Substring(0, max) + "...");
        }

        // The command and its reply, after the admin check; replies through 'reply'.
        public static void Run(string line, string who, Action<string> reply, ServerHandler handler = null, Sender? admin = null)
        {
            // A parse error gets its message plus the usage text, and None or Help gets the usage
            // alone. Both return before the store is looked up, so they answer even when no store
            // is loaded.
            AdminRequest req = AdminCmd.Parse(line);
            if (req.Error != null)
            {
                Reply(reply, "hoard: " + req.Error + "\nusage: hoard stats | hoard journal <player name|player ID|item ID|request ID> [store:<store ID>] | hoard restore <item ID|request ID> [player ID] | hoard export | hoard verify | hoard stores [orphans|<player name|player ID>] | hoard reattach <store ID> [transfer [<player name|player ID>]] [force]");
                return;
            }
            if (req.Verb == AdminVerb.None || req.Verb == AdminVerb.Help)
            {
                Reply(reply, "usage: hoard stats | hoard journal <player name|player ID|item ID|request ID> [store:<store ID>] | hoard restore <item ID|request ID> [player ID] | hoard export | hoard verify | hoard stores [orphans|<player name|player ID>] | hoard reattach <store ID> [transfer [<player name|player ID>]] [force]");
                return;
            }
            // A null handler is allowed. The store then comes from WorldStore.Instance, and only
            // Restore and Reattach go on to require a handler.
            ServerHandler h = handler ?? ServerHandler.Instance;
            WorldStore st = h?.Store ?? WorldStore.Instance;
            if (st == null)
            {
                Reply(reply, "hoard: the Hoard store isn't loaded (see the server log)");
                return;
            }
            // Logged only once parsing and the store check pass. Trim drops the leading "hoard "
            // and caps the line at 200 characters.
            Log.Info("admin", who + " ran 'hoard " + Trim(line) + "'");
            switch (req.Verb)
            {
                case AdminVerb.Stats:
                    // Each store operation answers through a callback, so Run returns without
                    // waiting for the reply text.
                    st.Stats(delegate(string text) { Reply(reply, "hoard stats: " + text); });
                    break;
                case AdminVerb.Journal:
                    st.JournalLines(req.Arg, delegate(List<string> lines)
                    {
                        Reply(reply, JournalText(req.Arg, lines));
                    }, delegate(string err) { Reply(reply, "hoard journal failed: " + err); });
                    break;
                case AdminVerb.Export:
                {
                    // The count is read before the export is started.
                    int count = st.Committed.Items.Count;
                    st.Export(delegate(string path)
                    {
                        Log.Info("admin", string.Format("{0}: export of {1} item(s) written to {2}", who, count, path));
                        Reply(reply, string.Format("hoard export: {0} item(s) written to {1} (one line per item: store ID, item ID, base64 item, tab-separated)", count, path));
                    }, delegate(string err) { Reply(reply, "hoard export failed: " + err); });
                    break;
                }
                case AdminVerb.Verify:
                    st.Verify(delegate(string report)
                    {
                        // Newlines become " | " so a multi-line report stays on one log line,
                        // while the reply keeps them.
                        Log.Info("admin", who + ": " + report.Replace("\n", " | "));
                        Reply(reply, "hoard " + report);
                    });
                    break;
                case AdminVerb.Restore:
                    Restore(req, who, reply, h, st);
                    break;
                case AdminVerb.Stores:
                    Stores(req, who, reply, st);
                    break;
                case AdminVerb.Reattach:
                    Reattach(req, who, reply, h, st, admin);
                    break;
            }
        }

        // Every store, with its ward's state for the ward-bound ones.
        private static void Stores(AdminRequest req, string who, Action<string> reply, WorldStore st)
        {
            // Ward state is looked up only for ward-bound stores; the others carry null. Filtering
            // and layout are left to AdminCmd.StoresText, which also receives the connected
            // players.
            List<AdminCmd.StoreLine> lines = new List<AdminCmd.StoreLine>();
            foreach (StoreInfo s in st.Stores())
            {
                lines.Add(new AdminCmd.StoreLine
                {
                    Store = s,
                    State = s.Binding.Kind == BindingKind.Ward
                        ? (WardState?)Wards.FreshStateOf(s.Binding.Ward)
                        : null
                });
            }
            string text = AdminCmd.StoresText(lines, req.StoresFilter, OnlinePlayers());
            Log.Info("admin", who + ": " + text.Replace("\n", " | "));
            Reply(reply, text);
        }

        private static void Reattach(AdminRequest req, string who, Action<string> reply, ServerHandler h, WorldStore st, Sender? admin)
        {
            // The steps run in order: handler, store plus precheck, spawned admin, then target.
            // Every refusal replies and returns before anything is logged or handed on; only the
            // AdminBind call below acts.
            if (h == null)
            {
                Reply(reply, "hoard reattach: the Hoard isn't serving requests yet; try again in a moment");
                return;
            }
            StoreInfo store = req.StoreId.HasValue ? st.Committed.Store(req.StoreId.Value) : null;
            string block = AdminCmd.ReattachPrecheck(req, store);
            // An absent or unknown store ID leaves store null, and this also stops here.
            if (block != null || store == null)
            {
                Reply(reply, "hoard reattach: " + block);
                return;
            }
            // A player ID of 0 counts as no character in the world. The ward search below needs
            // the admin's position, and AdminBind needs the admin's ID and name.
            if (!admin.HasValue || admin.Value.PlayerId == 0)
            {
                Reply(reply, "hoard reattach: your character isn't in the world yet; spawn first (the store's new ward is found where you stand, and you are recorded as the one who moved it)");
                return;
            }
            // A ward-sourced store takes its ward's current state, a placeholder-sourced one is
            // Orphan, and any other source counts as Live.
            AdminCmd.ReattachSource source = AdminCmd.SourceOf(store);
            AdminBindRequest bind = new AdminBindRequest
            {
                StoreId = store.Id,
                Transfer = req.Transfer,
                Force = req.Force,
                SourceState = source == AdminCmd.ReattachSource.Ward
                    ? Wards.FreshStateOf(store.Binding.Ward)
                    : source == AdminCmd.ReattachSource.Placeholder ? WardState.Orphan : WardState.Live
            };
            string echo;
            if (req.TransferTo != null)
            {
                // Resolved against the connected players: a name, otherwise a player ID.
                AdminCmd.PlayerPick to = AdminCmd.ResolvePlayer(req.TransferTo, OnlinePlayers());
                if (to.Error != null)
                {
                    Reply(reply, "hoard reattach: " + to.Error);
                    return;
                }
                // ReattachToPlayer is told whether the target player already has a store bound to
                // them.
                string recheck = AdminCmd.ReattachToPlayer(store, to.Id, to.Name, st.StoreFor(StoreBinding.ForPlayer(to.Id)).HasValue);
                if (recheck != null)
                {
                    Reply(reply, "hoard reattach: " + recheck);
                    return;
                }
                bind.Target = StoreBinding.ForPlayer(to.Id);
                bind.TargetName = to.Name;
                echo = AdminCmd.TargetEcho(to.Name, to.Id);
            }
            else
            {
                // The nearest ward without a store where the admin stands.
                WardInfo? found;
                try
                {
                    // st.StoreFor is passed as the store lookup, and the ward settings are read at
                    // the moment of the call. A throw here replies and leaves everything
                    // unchanged.
                    found = Wards.NearestStorelessAt(admin.Value.Pos, st.StoreFor, Cfg.WardSettingsNow());
                }
                catch (Exception e)
                {
                    Reply(reply, "hoard reattach: the wards where you stand couldn't be read (" + Log.Innermost(e) + "); nothing changed");
                    return;
                }
                if (!found.HasValue)
                {
                    Reply(reply, "hoard reattach: no player ward without a store covers where you stand; stand inside the ward the store should go to");
                    return;
                }
                WardInfo ward = found.Value;
                // The ward's creator is passed in so the ward recheck can weigh it against the
                // request and the source state.
                string recheck = AdminCmd.ReattachToWard(req, store, bind.SourceState, ward.Creator);
                if (recheck != null)
                {
                    Reply(reply, "hoard reattach: " + recheck);
                    return;
                }
                bind.Target = StoreBinding.ForWard(ward.Key);
                bind.WardX = ward.X;
                bind.WardY = ward.Y;
                bind.WardZ = ward.Z;
                // Without a creator name, this falls back to "player" plus the ID in invariant
                // culture, for example "player 12345".
                bind.TargetName = !string.IsNullOrEmpty(ward.CreatorName)
                    ? ward.CreatorName
                    : "player " + ward.Creator.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The echo adds the ward's X and Z at one decimal in invariant culture, for
                // example ", the ward at 10.0, -4.5".
                echo = AdminCmd.TargetEcho(bind.TargetName, ward.Creator)
                    + FormattableString.Invariant($", the ward at {ward.X:0.0}, {ward.Z:0.0}");
            }
            // Logged before AdminBind runs, so the attempt appears in the log whatever the handler
            // later answers.
            Log.Info("admin", string.Format("{0}: reattach store {1} ({2}, state {3}){4}{5} {6}",
                who, store.Id, store.Binding, bind.SourceState, req.Transfer ? " transfer" : "", req.Force ? " force" : "", echo));
            h.AdminBind(admin.Value.PlayerId, admin.Value.Name, bind, delegate(string text)
            {
                // Handler text that already begins with "hoard " isn't prefixed again, and the
                // target echo follows on its own line.
                Reply(reply, (text.StartsWith("hoard ", StringComparison.Ordinal) ? "" : "hoard ") + text + "\n" + echo);
            });
        }

        // The connected players as (player ID, name) pairs, the host first.
        internal static List<KeyValuePair<long, string>> OnlinePlayers()
        {
            // The host is identified by its own session ID and each peer by its uid. A peer whose
            // player ID is already listed is skipped, so the host isn't listed twice. Connections
            // that TryIdentify can't identify are left out, and after an exception the list
            // gathered so far is returned.
            List<KeyValuePair<long, string>> found = new List<KeyValuePair<long, string>>();
            try
            {
                if (ZNet.instance == null || ZDOMan.instance == null)
                {
                    return found;
                }
                Sender host;
                if (Rpc.TryIdentify(ZDOMan.GetSessionID(), out host))
                {
                    found.Add(new KeyValuePair<long, string>(host.PlayerId, host.Name));
                }
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    Sender s;
                    if (peer != null && Rpc.TryIdentify(peer.m_uid, out s) && !found.Exists(delegate(KeyValuePair<long, string> p) { return p.Key == s.PlayerId; }))
                    {
                        found.Add(new KeyValuePair<long, string>(s.PlayerId, s.Name));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("admin", "listing the connected players failed: " + Log.Innermost(e));
            }
            return found;
        }

        // The journal records are read by the store, then the chosen item is granted
        // through the handler.
        private static void Restore(AdminRequest req, string who, Action<string> reply, ServerHandler h, WorldStore st)
        {
            if (h == null)
            {
                Reply(reply, "hoard restore: the Hoard isn't serving requests yet; try again in a moment");
                return;
            }
            // The records matching the typed argument are read first, then PickRestore chooses the
            // one to grant.
            st.JournalRecords(req.Arg, delegate(List<JournalEvent> records)
            {
                // The record matching the line the admin typed.
                RestorePick pick = AdminCmd.PickRestore(req.Arg, records);
                if (pick.Record == null)
                {
                    Reply(reply, "hoard restore: " + pick.Error);
                    return;
                }
                JournalEvent chosen = pick.Record;
                // The grant defaults to the player in the record, and an explicit player ID
                // overrides it. For another player the name comes from OnlineName and may be
                // empty, in which case the log says "player".
                long to = req.Player ?? chosen.PlayerId;
                string toName = to == chosen.PlayerId ? chosen.PlayerName : OnlineName(to);
                // A request ID is printed in lowercase hex, so ReqId 31 shows as "request 1f".
                // Otherwise the item ID is shown.
                string source = string.Format("journal #{0} {1} by {2} ({3}), {4}",
                    chosen.Seq, chosen.Kind.ToString().ToUpperInvariant(), chosen.PlayerName, chosen.PlayerId,
                    pick.ByRequest
                        ? "request " + chosen.ReqId.ToString("x", System.Globalization.CultureInfo.InvariantCulture)
                        : "item " + chosen.ItemId);
                // The notes are computed against the committed store. Each is logged and then
                // appended to the reply on its own "note: " line.
                List<string> notes = AdminCmd.RestoreNotes(chosen, records, st.Committed);
                StringBuilder extra = new StringBuilder();
                foreach (string note in notes)
                {
                    extra.Append("\nnote: ").Append(note);
                }
                Log.Info("admin", string.Format("{0}: restore from {1} to {2} ({3}){4}",
                    who, source, toName.Length > 0 ? toName : "player", to, notes.Count > 0 ? "; " + string.Join("; ", notes.ToArray()) : ""));
                // The record's blob, item ID and store ID go to AdminGrant. The handler's answer
                // is then followed by the source line and the notes.
                h.AdminGrant(to, toName, chosen.Blob, chosen.ItemId, chosen.StoreId, delegate(string text)
                {
                    Reply(reply, string.Format("hoard {0}\nfrom {1}{2}", text, source, extra));
                });
            }, delegate(string err) { Reply(reply, "hoard restore failed: " + err); });
        }

        // A filtered output can be long; Newest keeps the reply readable (the rest
        // named) and the Reply clip below still caps what one message carries.
        private static string JournalText(string filter, List<string> lines)
        {
            // With 55 matching lines and Newest keeping 40, for example, the header says "55
            // line(s)" and then how many of the newest were shown.
            if (lines.Count == 0)
            {
                return "hoard journal '" + filter + "': no matching line";
            }
            int skipped;
            List<string> shown = AdminCmd.Newest(lines, 40, out skipped);
            StringBuilder sb = new StringBuilder();
            sb.Append("hoard journal '").Append(filter).Append("': ").Append(lines.Count).Append(" line(s)");
            if (skipped > 0)
            {
                sb.Append(", the newest ").Append(shown.Count).Append(" shown (a narrower filter shows older ones: an item ID or request ID)");
            }
            foreach (string line in shown)
            {
                sb.Append('\n').Append(line);
            }
            return sb.ToString();
        }

        // The name of a player in the world: the local player, or a peer's character,
        // else empty.
        private static string OnlineName(long playerId)
        {
            try
            {
                // The local player is checked first, which covers a host that is also playing.
                // Then each peer's character ZDO is matched by player ID, with the peer's player
                // name as the fallback. Any exception gives "".
                if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                {
                    return Player.m_localPlayer.GetPlayerName();
                }
                if (ZNet.instance == null || ZDOMan.instance == null)
                {
                    return "";
                }
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer != null && !peer.m_characterID.IsNone())
                    {
                        ZDO charZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                        if (charZdo != null && charZdo.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                        {
                            return charZdo.GetString(ZDOVars.s_playerName, peer.m_playerName ?? "");
                        }
                    }
                }
            }
            catch (Exception) { }
            return "";
        }

        private static void Reply(Action<string> reply, string text)
        {
            // Every reply passes through AdminCmd.Clip. A throwing callback is logged here rather
            // than escaping, so a failed send can't break the command that produced it.
            try { reply(AdminCmd.Clip(text, 60, 12000)); }
            catch (Exception e) { Log.Warn("admin", "sending a reply failed: " + Log.Innermost(e)); }
        }

        private static string Trim(string line)
        {
            // For example, "  HOARD stats " becomes "stats". The prefix matches
            // case-insensitively, and only when a space follows, so a bare "hoard" stays as it is.
            string t = (line == null ? "" : line.Trim());
            if (t.StartsWith("hoard ", StringComparison.OrdinalIgnoreCase))
            {
                t = t.Substring("hoard".Length + 1).Trim();
            }
            return t.Length <= 200 ? t : t.Substring(0, 200) + "...";
        }

        // The refused-line log's per-host ledger; past 256 hosts the map is cleared whole.
        private sealed class RefusalLog
        {
            /// <summary>
            /// Starts at negative infinity so a new host's first refusal always logs.
            /// </summary>
            public float Last = float.NegativeInfinity;
            public int Skipped;
        }

        /// <summary>
        /// Keyed by host name, or "" when the name is null, with each host's last log time and
        /// suppressed count.
        /// </summary>
        private static readonly Dictionary<string, RefusalLog> Refusals = new Dictionary<string, RefusalLog>();
    }
}
