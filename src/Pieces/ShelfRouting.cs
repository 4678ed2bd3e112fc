/*
 * Connects the game's live inventories to the pure shelf rules. It snapshots an inventory into
 * ShelfItem and ShelfGrid values, asks ShelfRules for a drop decision or an add plan, and then
 * carries out that plan on the real inventory list through bound private members. Bind must run
 * before Apply or RaiseChanged, because both call delegates it fills in. BindMuc decides whether
 * item ownership is asked of MultiUserChest by reflection or answered by a local-player fallback.
 * Whether this game owns a cache's container picks the ShelfMode handed to the rules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Hoard.EpicLoot;
using Hoard.Pure;
using UnityEngine;

namespace Hoard.Pieces
{
    /// <summary>
    /// Everything the shelf rules need from the running game: the inventory's parts lists, the ObjectDB prefabs
    /// and this item's runtime rune values, MultiUserChest's ownership logic, and which cache drag is underway.
    /// </summary>
    internal static class ShelfRouting
    {
        /// <summary>
        /// MucActive reads this only while MultiUserChest is not loaded, and ForceMucOwnerForTest
        /// then supplies the view that EnteringOwned checks for ownership.
        /// </summary>
        internal static bool ForceMucForTest;
        internal static Func<ItemDrop.ItemData, ZNetView> ForceMucOwnerForTest;

        /// <summary>
        /// Matches the private Inventory.AddItem overload with the inventory passed first, so Bind
        /// can make it a delegate that takes the instance as an argument.
        /// </summary>
        private delegate bool PrivateAddFn(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck);

        /// <summary>
        /// Gives access to the inventory's own m_inventory list, which Apply appends to directly
        /// when it places an item in a planned cell.
        /// </summary>
        private static AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> _items;
        private static PrivateAddFn _privateAdd;
        /// <summary>
        /// Bound to Inventory.Changed(bool, bool); Apply passes the add result and the taint flag,
        /// while RaiseChanged passes false for both.
        /// </summary>
        private static Action<Inventory, bool, bool> _changed;
        /// <summary>
        /// Being thread-static, each thread keeps its own nesting depth.
        /// </summary>
        [ThreadStatic] private static int _judged;

        // shared m_name per shelf material prefab, built lazily from ObjectDB
        private static SharedNameMap _sharedNames;

        // MultiUserChest's InventoryOwner members, bound by reflection in BindMuc
        private static MethodInfo _mucGetOwner;
        private static MethodInfo _mucIsValid;
        private static MethodInfo _mucZNetView;
        private static MethodInfo _mucIgnore;
        /// <summary>
        /// The ZDO bool key that Ignored reads, and that EnteringOwned falls back on when
        /// MultiUserChest's IgnoreInventory is not bound.
        /// </summary>
        internal const string MucIgnoreKey = "MUC_Ignore";
        /// <summary>
        /// True only if the plugin is registered and its instance exists; MucPrefixes is true only
        /// if its prefixes sit on both AddItem overloads.
        /// </summary>
        internal static bool MucLoaded { get; private set; }
        internal static bool MucPrefixes { get; private set; }

        /// <summary>
        /// Routing runs only while ElBridge reports its API bound and the test switch has not
        /// turned it off.
        /// </summary>
        internal static bool Active { get { return ElBridge.ApiBound && !RuneCacheRules.ForceApiOffForTest; } }
        // counts the nested scopes in which a drag is being judged
        internal static bool InJudgedScope { get { return _judged > 0; } }
        internal static void EnterJudged() => _judged++;
        /// <summary>
        /// An extra exit leaves the count at zero instead of going negative.
        /// </summary>
        internal static void ExitJudged() { if (_judged > 0) _judged--; }

        /// <summary>
        /// The private AddItem and Changed are looked up by their exact parameter lists and return
        /// types.
        /// </summary>
        internal static void Bind()
        {
            Type item = typeof(ItemDrop.ItemData);
            _items = Hoard.Bind.FieldRef<Inventory, List<ItemDrop.ItemData>>("m_inventory");
            _privateAdd = Hoard.Bind.Delegate<PrivateAddFn>(Hoard.Bind.Method(typeof(Inventory), "AddItem", new[] { item, typeof(int), typeof(int), typeof(int), typeof(bool) }, typeof(bool), false));
            _changed = Hoard.Bind.Delegate<Action<Inventory, bool, bool>>(Hoard.Bind.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }, typeof(void), false));
        }

        internal static string MucBind { get; private set; } = "not bound yet";

        /// <summary>
        /// With MultiUserChest loaded, its prefixes decide; without it, only the test switch can
        /// turn the non-owner MultiUserChest mode on.
        /// </summary>
        internal static bool MucActive { get { return MucLoaded ? MucPrefixes : ForceMucForTest; } }

        // read lazily: until ObjectDB is populated there is nothing to read, and a miss is retried on the next call
        private static SharedNameMap SharedNames()
        {
            if (_sharedNames != null) return _sharedNames;
            // Returning null here, not an empty map, means Classify gets no map this time and
            // nothing is cached, so the next call reads again.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return null;
            var prefabs = new List<KeyValuePair<string, string>>();
            // There are 5 kinds in 6 rarities each, which gives the 30 in the log line below.
            for (int kind = 0; kind < ShelfMap.ShelfColumns; kind++)
                for (int rarity = 0; rarity < ShelfMap.ShelfRows; rarity++)
                {
                    string prefab = ShelfMap.PrefabName(kind, rarity);
                    GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                    ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                    // Prefabs missing from ObjectDB or lacking an ItemDrop are skipped, so the map
                    // can hold fewer entries than the grid has cells.
                    if (item != null) prefabs.Add(new KeyValuePair<string, string>(prefab, item.m_itemData.m_shared.m_name));
                }
            // An all-miss pass caches nothing, so a later call retries.
            if (prefabs.Count == 0) return null;
            // The log reports how many names made it into the map and lists the ambiguous names
            // that were left out.
            _sharedNames = SharedNameMap.Build(prefabs);
            Log.Info("runecache", "shelf shared-name map: " + _sharedNames.Count + " of 30 materials"
                + (_sharedNames.Ambiguous.Count > 0 ? ", ambiguous (left out): " + string.Join(", ", _sharedNames.Ambiguous.ToArray()) : ""));
            return _sharedNames;
        }

        internal static void BindMuc()
        {
            BepInEx.PluginInfo muc;
            MucLoaded = Chainloader.PluginInfos.TryGetValue("com.maxsch.valheim.MultiUserChest", out muc) && muc?.Instance != null;
            if (!MucLoaded)
            {
                MucBind = "absent";
                Log.Info("bind", "MultiUserChest not installed: a Rune Cache open on another player's game refuses changes from here (nothing is lost)");
                return;
            }
            Type item = typeof(ItemDrop.ItemData);
            MethodBase publicAdd = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", new[] { item });
            MethodBase privateAdd = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", new[] { item, typeof(int), typeof(int), typeof(int), typeof(bool) });
            // Both the public AddItem(ItemData) and the private positioned AddItem must carry a
            // prefix from MultiUserChest's Harmony id; one missing prefix makes MucPrefixes false.
            MucPrefixes = HasPrefixBy(publicAdd, "com.maxsch.valheim.MultiUserChest") && HasPrefixBy(privateAdd, "com.maxsch.valheim.MultiUserChest");
            // a failure to bind falls back to 'the item is in the local player's inventory'
            string owner;
            try
            {
                // GetType with true throws when the type is absent, so the catch below handles
                // that like any other missing member.
                Type io = muc.Instance.GetType().Assembly.GetType("MultiUserChest.InventoryOwner", true);
                _mucGetOwner = io.GetMethod("GetOwner", BindingFlags.Public | BindingFlags.Static, null, new[] { item }, null)
                    ?? throw new MissingMethodException("InventoryOwner.GetOwner(ItemData)");
                _mucIsValid = io.GetMethod("IsValid", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("InventoryOwner.IsValid()");
                MethodInfo nv = io.GetProperty("ZNetView", BindingFlags.Public | BindingFlags.Instance)?.GetGetMethod();
                if (nv == null) throw new MissingMethodException("InventoryOwner.ZNetView");
                _mucZNetView = nv;
                // The types are checked because EnteringOwned casts the IsValid result to bool and
                // reads the getter's result as a ZNetView.
                if (_mucIsValid.ReturnType != typeof(bool) || _mucZNetView.ReturnType != typeof(ZNetView))
                {
                    throw new MissingMethodException("InventoryOwner member types changed");
                }
                // IgnoreInventory is optional: GetType with false and the null-conditional leave
                // _mucIgnore null instead of failing the bind.
                _mucIgnore = muc.Instance.GetType().Assembly.GetType("MultiUserChest.InventoryIgnore", false)
                    ?.GetMethod("IgnoreInventory", BindingFlags.Public | BindingFlags.Static, null, new[] { io }, null);
                owner = "InventoryOwner.GetOwner(ItemData) bound" + (_mucIgnore != null ? ", IgnoreInventory bound" : ", IgnoreInventory not found (the MUC_Ignore ZDO bool is read directly)");
            }
            catch (Exception e)
            {
                // All four are cleared together, so EnteringOwned sees _mucGetOwner null and takes
                // the local-player fallback, never a partly bound set.
                _mucIgnore = null;
                _mucZNetView = null;
                _mucIsValid = null;
                _mucGetOwner = null;
                owner = "InventoryOwner.GetOwner(ItemData) NOT bound (" + Log.Innermost(e) + "): the fallback 'the item is in the local player's inventory' is in use";
            }
            // Missing prefixes give "no prefixes" whatever the owner binding did.
            MucBind = MucPrefixes ? "ok " + owner : "no prefixes";
            if (MucPrefixes) Log.Info("bind", "ok MultiUserChest " + (muc.Metadata.Version + "") + ": its AddItem prefixes are installed on both adds; " + owner);
            else Log.Warn("bind", "MultiUserChest " + (muc.Metadata.Version + "") + " is loaded but its prefixes on AddItem(ItemData) and the private AddItem were not found: "
                    + "a Rune Cache open on another player's game refuses changes from here; " + owner);
        }

        /// <summary>
        /// True when any prefix Harmony records on the method has the given owner id; a null method
        /// or no patch info gives false.
        /// </summary>
        private static bool HasPrefixBy(MethodBase m, string owner)
        {
            if (m == null) return false;
            Patches p = Harmony.GetPatchInfo(m);
            if (p == null) return false;
            foreach (HarmonyLib.Patch pr in p.Prefixes) if (pr.owner == owner) return true;
            return false;
        }

        // the snapshot of one item handed to the pure rules
        internal static ShelfItem Describe(ItemDrop.ItemData it, int id = -1)
        {
            AdmissionFacts admission = ElBridge.Admission(it);
            // Keeps the admission facts in line with Active when the test switch turns the API
            // off.
            if (RuneCacheRules.ForceApiOffForTest) admission.ApiAvailable = false;
            // The shared-name map is passed only for items without a drop prefab, so Classify can
            // fall back on m_shared.m_name; prefab-backed items never trigger a map build.
            string prefab = it.m_dropPrefab != null ? Utils.GetPrefabName(it.m_dropPrefab) : null;
            int kind;
            int rarity;
            ShelfClass c = ShelfMap.Classify(prefab, it.m_shared.m_name, in admission, prefab == null ? SharedNames() : null, out kind, out rarity);
            return new ShelfItem
            {
                Id = id, Name = it.m_shared.m_name, Prefab = prefab, WorldLevel = it.m_worldLevel,
                Quality = it.m_quality, MaxQuality = it.m_shared.m_maxQuality,
                Stack = it.m_stack, MaxStack = it.m_shared.m_maxStackSize,
                X = it.m_gridPos.x, Y = it.m_gridPos.y, Class = c, Kind = kind, Rarity = rarity
            };
        }

        // the whole inventory in list order; each item's Id is its list index
        internal static ShelfGrid Snapshot(Inventory inv)
        {
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            var items = new List<ShelfItem>(all.Count);
            for (int i = 0; i < all.Count; i++) items.Add(Describe(all[i], i));
            return new ShelfGrid(inv.GetHeight(), items);
        }

        /// <summary>
        /// An inventory with no container is treated as non-owner without MultiUserChest. The
        /// MultiUserChest non-owner mode needs MucActive and a container view that has an owner and
        /// is not flagged MUC_Ignore; failing any of these gives NonOwnerNoMuc.
        /// </summary>
        internal static ShelfMode ModeOf(Inventory cache)
        {
            Container c = RuneCaches.ContainerOf(cache);
            if (c == null) return ShelfMode.NonOwnerNoMuc;
            if (c.IsOwner()) return ShelfMode.Owner;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (MucActive && nv != null && nv.HasOwner() && !Ignored(nv)) return ShelfMode.NonOwnerMuc;
            return ShelfMode.NonOwnerNoMuc;
        }

        // MultiUserChest's ignore flag in the container's ZDO
        private static bool Ignored(ZNetView nv)
        {
            // A missing or invalid view counts as not ignored.
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z != null && z.GetBool(MucIgnoreKey);
        }

        // whether the item comes from an inventory this game owns, asked the way MultiUserChest asks itself
        internal static bool EnteringOwned(ItemDrop.ItemData item, Inventory cache)
        {
            Container c = RuneCaches.ContainerOf(cache);
            // A missing or ignored cache container refuses before any owner lookup.
            if (c == null || Ignored(c.GetComponent<ZNetView>())) return false;
            if (!MucLoaded)
            {
                // Without MultiUserChest, only the test hook can report ownership; unless both
                // test members are set, the answer is false.
                ZNetView forced = ForceMucForTest && ForceMucOwnerForTest != null ? ForceMucOwnerForTest(item) : null;
                return forced != null && forced.IsValid() && forced.IsOwner() && !Ignored(forced);
            }
            if (_mucGetOwner == null) // not bound: fall back to the local player's inventory
            {
                Player lp = Player.m_localPlayer;
                // The fallback requires the item to be in the local player's inventory and the
                // player's view not to be ignored.
                return lp != null && lp.GetInventory().ContainsItem(item) && !Ignored(lp.GetComponent<ZNetView>());
            }
            try
            {
                // The chain goes owner object, then its IsValid, then its ZNetView ownership, with
                // each failure giving false; the ignore test prefers MultiUserChest's own
                // IgnoreInventory and otherwise reads the ZDO flag.
                object owner = _mucGetOwner.Invoke(null, new object[] { item });
                if (owner == null || !(bool)_mucIsValid.Invoke(owner, null)) return false;
                ZNetView nv = _mucZNetView.Invoke(owner, null) as ZNetView;
                if (nv == null || !nv.IsOwner()) return false;
                return _mucIgnore != null ? !(bool)_mucIgnore.Invoke(null, new object[] { owner }) : !Ignored(nv);
            }
            catch (Exception e)
            {
                // Any reflection error refuses the move rather than allowing it.
                Log.Debug("runecache", "MUC owner test threw " + Log.Innermost(e) + "; refusing");
                return false;
            }
        }

        /// <summary>
        /// A drag within one inventory is judged once as InsideCache, whether or not that inventory
        /// is a cache. Otherwise the into-cache check runs first and may move pos, and the
        /// out-of-cache check then judges the occupant at that cell. When neither side is a cache,
        /// the result is Ok at pos without a swap.
        /// </summary>
        internal static DropDecision JudgeDrop(Inventory target, Inventory from, ItemDrop.ItemData item, int amount, Vector2i pos)
        {
            bool intoRec = RuneCaches.IsRuneCache(target);
            bool outOfRec = RuneCaches.IsRuneCache(from);
            if (target == from)
            {
                ShelfGrid grid = Snapshot(target);
                int at = target.GetAllItems().IndexOf(item);
                // When the item is in the list, the dragged entry is taken from the snapshot so it
                // carries its list Id; otherwise it is described with Id -1.
                ShelfItem dragged = at >= 0 ? grid.Items[at] : Describe(item, -1);
                return ShelfRules.Drop(grid, new DropInput
                {
                    Side = DropSide.InsideCache, Dragged = dragged, Amount = amount,
                    Pos = Cell(pos), Mode = ModeOf(target)
                });
            }
            DropDecision into = DropDecision.Ok(Cell(pos), false);
            if (intoRec)
            {
                // DraggedOwned is asked of MultiUserChest only when the cache is in NonOwnerMuc
                // mode.
                into = ShelfRules.Drop(Snapshot(target), new DropInput
                {
                    Side = DropSide.IntoCache, Dragged = Describe(item, -1),
                    Amount = amount, Pos = Cell(pos),
                    Mode = ModeOf(target), DraggedOwned = ModeOf(target) == ShelfMode.NonOwnerMuc && EnteringOwned(item, target)
                });
                if (!into.Allow) return into;
                // The out-of-cache check below and the returned decision both use the cell the
                // into-cache rules chose.
                pos = new Vector2i(into.Pos.X, into.Pos.Y);
            }
            if (outOfRec)
            {
                ShelfGrid src = Snapshot(from);
                int at = from.GetAllItems().IndexOf(item);
                ItemDrop.ItemData occ = target.GetItemAt(pos.x, pos.y);
                ShelfMode srcMode = ModeOf(from);
                // The occupant is described with Id -2, and it is omitted when the cell is empty
                // or holds the dragged item itself.
                DropDecision outOf = ShelfRules.Drop(src, new DropInput
                {
                    Side = DropSide.OutOfCache, Dragged = at >= 0 ? src.Items[at] : Describe(item, -1),
                    Amount = amount, Pos = Cell(pos), Occupant = occ != null && occ != item ? Describe(occ, -2) : (ShelfItem?)null,
                    Mode = srcMode, OccupantOwned = occ != null && srcMode == ShelfMode.NonOwnerMuc && EnteringOwned(occ, from)
                });
                if (!outOf.Allow) return outOf;
                // Keeps the into-cache cell and swaps if either side asked for a swap.
                into = DropDecision.Ok(into.Pos, into.Swap || outOf.Swap);
            }
            return into;
        }

        internal static ShelfCell Cell(Vector2i v) { return new ShelfCell(v.x, v.y); }

        internal static void RaiseChanged(Inventory inv)
        {
            _changed(inv, false, false);
        }

        // the cell plan for adding up to amount of the item at (x, y)
        internal static AddPlan RouteCell(Inventory cache, ItemDrop.ItemData item, int amount, int x, int y)
        {
            ShelfItem incoming = Describe(item, -1);
            // The planned stack is clamped to at least 1 and at most the smaller of amount and the
            // item's stack; for example, amount 50 on a stack of 20 plans for 20, and amount 0
            // plans for 1.
            incoming.Stack = Math.Max(1, Math.Min(amount, item.m_stack));
            return ShelfRules.RouteCell(Snapshot(cache), in incoming, new ShelfCell(x, y));
        }

        // carries out the plan: tops up the planned stacks, else places the item in the first free planned cell
        internal static bool Apply(Inventory inv, ItemDrop.ItemData item, in ShelfItem incoming, AddPlan plan,
            ShelfGrid grid, out Refusal refusal)
        {
            refusal = Refusal.None;
            List<ItemDrop.ItemData> items = _items(inv);
            ItemDrop.ItemData[] occupants = new ItemDrop.ItemData[plan.Steps.Count];
            // Each top-up Target indexes grid.Items, and that entry's Id indexes the live list; an
            // out-of-range target or Id leaves no occupant, and the step is then skipped.
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                AddStep s = plan.Steps[i];
                if (s.Kind == StepKind.TopUp && s.Target >= 0 && s.Target < grid.Items.Count)
                {
                    int id = grid.Items[s.Target].Id;
                    occupants[i] = id >= 0 && id < items.Count ? items[id] : null;
                }
            }
            AddAccount account = AddAccount.Start(item.m_stack);
            // The add counts as tainted when the item is marked cheated and Achievements reports
            // no cheating at all yet; Changed receives this flag.
            bool taintedAdd = item.m_cheated && !Achievements.IsCheatedAtAll();
            bool sawDenied = false;
            for (int i = 0; i < plan.Steps.Count && item.m_stack > 0; i++)
            {
                AddStep s = plan.Steps[i];
                if (s.Kind == StepKind.TopUp)
                {
                    ItemDrop.ItemData occupant = occupants[i];
                    // A top-up goes ahead only if the occupant still sits on the planned cell, and
                    // only up to the room left in its stack; for example, an occupant at 7 of 10
                    // with 8 incoming takes 3.
                    if (occupant != null && occupant.m_gridPos.x == s.Cell.X && occupant.m_gridPos.y == s.Cell.Y)
                    {
                        int take = Math.Min(item.m_stack, occupant.m_shared.m_maxStackSize - occupant.m_stack);
                        if (take > 0)
                        {
                            int before = item.m_stack;
                            _privateAdd(inv, item, take, s.Cell.X, s.Cell.Y, false);
                            // If the private add moved nothing, the step counts as denied, which
                            // selects the otherstack refusal for shelf items. A successful top-up
                            // from a cheated item marks the occupant cheated unless cheat checks
                            // are bypassed.
                            if (account.TopUp(before, item.m_stack) <= 0) sawDenied = true;
                            else if (item.m_cheated && !PlayerProfile.s_bypassCheatChecks) occupant.m_cheated = true;
                        }
                    }
                }
                else if (inv.GetItemAt(s.Cell.X, s.Cell.Y) == null)
                {
                    item.m_gridPos = new Vector2i(s.Cell.X, s.Cell.Y);
                    // The item is appended to the list itself rather than added through AddItem.
                    items.Add(item);
                    account.Place();
                    break;
                }
            }
            // When nothing moved, Changed is not raised; shelf items are refused as otherstack or
            // full, and other items as having no free cell.
            if (account.Nothing)
            {
                refusal = incoming.Class == ShelfClass.Shelf
                    ? new Refusal(sawDenied ? "$hoard_shelf_otherstack" : "$hoard_shelf_full", incoming.Name)
                    : new Refusal("$hoard_shelf_nofree");
                return false;
            }
            _changed(inv, account.Result, taintedAdd);
            // After Changed is raised, the item's stack is set from the account, which tracked
            // what the top-ups and the placement left.
            item.m_stack = account.FinalStack;
            Log.Debug("runecache", "routed " + (incoming.Prefab ?? incoming.Name) + ": " + account + " via ["
                + string.Join(", ", plan.Steps.ConvertAll(x => x.ToString()).ToArray()) + "]");
            return account.Result;
        }
    }
}
