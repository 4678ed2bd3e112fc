/*
 * Counts the crafting materials a player can reach through AzuCraftyBoxes, which it reads by
 * reflection and binds at most once per client. BindOnce finds the plugin, resolves its API
 * methods, ward check and config entries, and stores them only after every lookup succeeds. It
 * then tries the optional item-drawer internals. View uses those bindings for each craft build: it
 * returns a GameView that wraps the nearby containers in Box objects, or an inventory-only view
 * when the mod is absent, the bind failed or a call threw. Every later reflection failure is
 * logged once through ReportOnce and gives a fallback value instead of a partial count.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Hoard.Pure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Hoard.Compat
{
    // Reads AzuCraftyBoxes' nearby containers for a Hoard upgrade. Only what
    // that mod publishes is used: API.GetNearbyContainers<T>(source, range)
    // with IContainer.ItemCount, GetPrefabName, GetInventory,
    // API.CanItemBePulled, the mRange and leaveOne configuration, and
    // MiscFunctions.ShouldPrevent.
    //
    // An item-drawer box (kgDrawer) is counted from its drawer's ZDO instead
    // of an inventory.
    //
    // Any type or member the loaded copy doesn't carry fails the bind, and the
    // Upgrade button then counts the inventory only instead of inventing
    // numbers.
    internal static class AcbBridge
    {
        /// <summary>
        /// This is the BepInEx plugin GUID looked up in the Chainloader.
        /// </summary>
        private const string Guid = "Azumatt.AzuCraftyBoxes";
        private const string ApiTypeName = "AzuCraftyBoxes.API";
        private const string MiscTypeName = "AzuCraftyBoxes.Util.Functions.MiscFunctions";
        private const string ContainerTypeName = "AzuCraftyBoxes.IContainers.IContainer";
        private const string KgDrawerTypeName = "AzuCraftyBoxes.IContainers.kgDrawer";
        private const string KgApiDrawerTypeName = "AzuCraftyBoxes.APIs.ItemDrawers_API+Drawer";
        private const string KgAmountKey = "Amount";               // kgDrawer.Amount, the drawer's ZDO counter

        /// <summary>
        /// The bind is attempted once, so a failed bind is not retried for the rest of the session.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// This separates "not installed" from "installed but unbound", and it becomes the unseen
        /// flag of the inventory-only view.
        /// </summary>
        private static bool _installed;
        private static MethodInfo? _nearby;              // API.GetNearbyContainers<Player>(Player, float)
        private static Func<string, string, bool>? _canPull;
        /// <summary>
        /// A true result means pulling is prevented here, and View negates it into ownWard.
        /// </summary>
        private static Func<bool>? _shouldPrevent;
        private static MethodInfo? _itemCount;           // IContainer.ItemCount(string)
        private static MethodInfo? _prefabName;          // IContainer.GetPrefabName()
        private static MethodInfo? _getInventory;        // IContainer.GetInventory()
        private static ConfigEntry<float>? _range;       // AzuCraftyBoxes' mRange
        private static ConfigEntryBase? _leaveOne;       // AzuCraftyBoxes' leaveOne (a Toggle)
        private static object? _toggleOn;                // AzuCraftyBoxes.Toggle.On
        /// <summary>
        /// This stays null unless the drawer bind fully succeeded, and Box checks it before
        /// touching the three drawer fields below.
        /// </summary>
        private static Type? _kgType;                    // AzuCraftyBoxes.IContainers.kgDrawer
        private static FieldInfo? _kgDrawer;             // the kgDrawer's ItemDrawers_API.Drawer field
        private static FieldInfo? _kgPrefab;             // Drawer.Prefab, the drawer's item by prefab
        private static PropertyInfo? _kgView;            // Drawer.m_nview, the drawer's ZNetView
        private static bool _reported;

        // One resolve for a craft build: the player's inventory, whether
        // pulling is allowed, the leave-one setting, and the nearby containers.
        // Inventory only when AzuCraftyBoxes is absent or its bind failed.
        internal static IAcbView View(Player p)
        {
            Inventory? pinv = p == null ? null : p.GetInventory();
            if (p == null || pinv == null)
            {
                // With no player or inventory, every count is 0 and nothing is flagged unseen.
                return new AcbInventoryView(_ => 0, _ => 0, false);
            }
            BindOnce();
            // _nearby is set last in BindOnce, so it is null both when the mod is absent and when
            // any step of the bind failed.
            if (_nearby == null)
            {
                return InventoryOnly(pinv, _installed);
            }
            try
            {
                // When ShouldPrevent returns true, no containers are gathered and the view reports
                // Pulling as false.
                bool ownWard = !_shouldPrevent!();
                // Boxed enum values compare by value, so this is true only when the leaveOne entry
                // holds Toggle.On.
                bool leaveOne = Equals(_leaveOne!.BoxedValue, _toggleOn);
                List<IAcbBox> boxes = new();
                if (ownWard)
                {
                    // The range is read on every call, so a change to the config applies to the
                    // next build. A result that is not an IList leaves the box list empty.
                    if (_nearby.Invoke(null, new object[] { p, _range!.Value }) is IList all)
                    {
                        foreach (object c in all)
                        {
                            if (c != null)
                            {
                                boxes.Add(new Box(c));
                            }
                        }
                    }
                }
                return new GameView(pinv, ownWard, leaveOne, boxes);
            }
            catch (Exception e)    // all or nothing: partial counts would lie
            {
                ReportOnce(e);
                // A throw drops every box already gathered and marks the counts unseen, since the
                // mod is installed.
                return InventoryOnly(pinv, true);
            }
        }

        private static IAcbView InventoryOnly(Inventory inv, bool unseen)
        {
            // The two counters differ only in CountItems' third argument, true and then false,
            // matching GameView's Inventory and InventoryAll.
            return new AcbInventoryView(
                n => inv.CountItems(n, -1, true),
                n => inv.CountItems(n, -1, false), unseen);
        }

        // once per client: the counts are rebuilt often, and a call that
        // keeps throwing would otherwise log every time
        private static void ReportOnce(Exception ex)
        {
            if (_reported)
            {
                return;
            }
            _reported = true;
            Log.Warn("bind", "an AzuCraftyBoxes call threw " + Log.Innermost(ex)
                + " (reported once); that count used the inventory only, and a payment then is reported as not measured");
        }

        private static void BindOnce()
        {
            if (_tried)
            {
                return;
            }
            _tried = true;
            // The mod counts as absent when no plugin info exists under the GUID or it has no
            // instance.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo? info) || info?.Instance == null)
            {
                Status = "absent";
                Log.Info("bind", "AzuCraftyBoxes not installed: a Hoard upgrade counts and takes its materials from the inventory only");
                return;
            }
            _installed = true;
            string ver = info!.Metadata.Version.ToString();
            // Every type is looked up in the plugin's own assembly.
            Assembly asm = info.Instance.GetType().Assembly;
            // step names the lookup in progress, so a failure message says which member was
            // missing.
            string step = "";
            try
            {
                step = ContainerTypeName;
                Type container = TypeIn(asm, ContainerTypeName);
                step = "IContainer.ItemCount/GetPrefabName/GetInventory";
                MethodInfo itemCount = Bind.Method(container, "ItemCount", new[] { typeof(string) }, typeof(int), false);
                MethodInfo prefabName = Bind.Method(container, "GetPrefabName", Type.EmptyTypes, typeof(string), false);
                MethodInfo getInventory = Bind.Method(container, "GetInventory", Type.EmptyTypes, typeof(Inventory), false);

                step = "API.GetNearbyContainers";
                Type api = TypeIn(asm, ApiTypeName);
                MethodInfo nearby = Nearby(api, container);

                step = "API.CanItemBePulled";
                Func<string, string, bool> canPull = Bind.Delegate<Func<string, string, bool>>(
                    Bind.Method(api, "CanItemBePulled", new[] { typeof(string), typeof(string) }, typeof(bool), true));

                step = "MiscFunctions.ShouldPrevent";
                Func<bool> shouldPrevent = Bind.Delegate<Func<bool>>(
                    Bind.Method(TypeIn(asm, MiscTypeName), "ShouldPrevent", Type.EmptyTypes, typeof(bool), true));

                Type pluginType = info!.Instance.GetType();
                step = "AzuCraftyBoxesPlugin.mRange";
                // mRange is read as a static field, and a null value fails the bind like a missing
                // field.
                ConfigEntry<float> range = (Bind.Field(pluginType, "mRange", typeof(ConfigEntry<float>)).GetValue(null)
                    as ConfigEntry<float>) ?? throw new MissingFieldException("mRange is not set");
                step = "AzuCraftyBoxesPlugin.leaveOne";
                Type toggle = pluginType.GetNestedType("Toggle", BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingMemberException("AzuCraftyBoxesPlugin.Toggle not found");
                // The field type is ConfigEntry<Toggle> built from the plugin's nested Toggle
                // enum, so a field of any other type is not matched.
                ConfigEntryBase leaveOne = (Bind.Field(pluginType, "leaveOne",
                    typeof(ConfigEntry<>).MakeGenericType(toggle)).GetValue(null) as ConfigEntryBase)
                    ?? throw new MissingFieldException("leaveOne is not set");
                // Enum.Parse throws if Toggle has no On member, which fails the bind.
                object toggleOn = Enum.Parse(toggle, "On");

                // Nothing is stored until every lookup above has succeeded, so a failure leaves
                // all fields null rather than half bound.
                _itemCount = itemCount;
                _prefabName = prefabName;
                _getInventory = getInventory;
                _canPull = canPull;
                _shouldPrevent = shouldPrevent;
                _range = range;
                _leaveOne = leaveOne;
                _toggleOn = toggleOn;
                _nearby = nearby;
                Status = "ok";
                Log.Info("bind", "ok AzuCraftyBoxes " + ver + " API.GetNearbyContainers, API.CanItemBePulled, IContainer.ItemCount/GetPrefabName/GetInventory, mRange, leaveOne, MiscFunctions.ShouldPrevent: a Hoard upgrade counts and takes materials from nearby containers as crafting does");
            }
            catch (Exception ex)   // optional mod: refusing is the whole point
            {
                // Status becomes, for example, "API.CanItemBePulled: " followed by the innermost
                // error.
                Status = step + ": " + Log.Innermost(ex);
                Log.Warn("bind", "failed AzuCraftyBoxes " + ver + " " + step + ": " + Log.Innermost(ex)
                    + ". The Upgrade button counts the inventory only; a payment AzuCraftyBoxes still takes partly from containers is reported as not measured");
                // A failed core bind skips the drawer bind too.
                return;
            }
            // optional: the rest of the bind stands if none of this matches
            BindKgDrawer(asm, ver);
        }

        // the generic GetNearbyContainers<T>(T, float), closed over Player and
        // checked to return List<IContainer>
        private static MethodInfo Nearby(Type api, Type container)
        {
            foreach (MethodInfo m in api.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "GetNearbyContainers" || !m.IsGenericMethodDefinition
                    || m.GetGenericArguments().Length != 1)
                {
                    continue;
                }
                ParameterInfo[] ps = m.GetParameters();
                // Only the shape (T, float) qualifies, with the first parameter being the method's
                // own type argument.
                if (ps.Length != 2 || ps[0].ParameterType != m.GetGenericArguments()[0] || ps[1].ParameterType != typeof(float))
                {
                    continue;
                }
                MethodInfo closed = m.MakeGenericMethod(typeof(Player));
                Type boxed = typeof(List<>).MakeGenericType(container);
                // The exact List<IContainer> return type is required, because each element is
                // later called through IContainer's bound methods.
                if (closed.ReturnType != boxed)
                {
                    // The first method with the right shape decides the bind: a wrong return type
                    // fails it rather than continuing the search.
                    throw new MissingMethodException("API.GetNearbyContainers returns "
                        + closed.ReturnType.Name + ", expected List<IContainer>");
                }
                return closed;
            }
            throw new MissingMethodException("API.GetNearbyContainers<T>(T, float) not found");
        }

        // binds the kgDrawer internals the drawer count reads: its Drawer
        // field, the drawer's Prefab, and its ZNetView. Any miss leaves item
        // drawers reported as not measured.
        private static void BindKgDrawer(Assembly asm, string ver)
        {
            try
            {
                Type kgType = TypeIn(asm, KgDrawerTypeName);
                Type drawerType = TypeIn(asm, KgApiDrawerTypeName);

                // exactly one field of the Drawer type
                FieldInfo? drawerField = null;
                // Both public and non-public instance fields are searched, and the field is found
                // by its type, not its name.
                foreach (FieldInfo f in kgType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.FieldType != drawerType)
                    {
                        continue;
                    }
                    if (drawerField != null)
                    {
                        // Two fields of the Drawer type make the choice ambiguous, so the bind is
                        // refused.
                        throw new MissingFieldException("kgDrawer has more than one Drawer field");
                    }
                    drawerField = f;
                }
                if (drawerField == null)
                {
                    throw new MissingFieldException("kgDrawer's Drawer field not found");
                }
                FieldInfo prefabField = Bind.Field(drawerType, "Prefab", typeof(string));
                PropertyInfo nviewProp = AccessTools.Property(drawerType, "m_nview")
                    ?? throw new MissingMemberException("Drawer.m_nview not found");
                // Box reads this property with an `as ZNetView` cast, so any other type is refused
                // here instead of quietly giving null later.
                if (nviewProp.PropertyType != typeof(ZNetView))
                {
                    throw new MissingMemberException("Drawer.m_nview is " + nviewProp.PropertyType.Name + ", expected ZNetView");
                }
                // _kgType is assigned last because Box treats a non-null _kgType as proof that the
                // other three are bound.
                _kgDrawer = drawerField;
                _kgPrefab = prefabField;
                _kgView = nviewProp;
                _kgType = kgType;
                Log.Info("bind", "ok AzuCraftyBoxes " + ver + " kgDrawer." + drawerField.Name
                    + ", Drawer.Prefab, Drawer.m_nview: an item drawer that pays is measured from its ZDO");
            }
            catch (Exception e)   // optional: only item drawers lose measurement
            {
                // With _kgType null, Box no longer recognises drawers and sends every container
                // down the inventory path.
                _kgType = null;
                Log.Warn("bind", "failed AzuCraftyBoxes " + ver + " kgDrawer internals: " + Log.Innermost(e)
                    + ". An item drawer that pays an upgrade is reported as not measured");
            }
        }

        private static Type TypeIn(Assembly asm, string name)
        {
            return asm.GetType(name, false) ?? throw new TypeLoadException("type " + name + " not found");
        }

        // the shared item name of a prefab from ObjectDB; null when the
        // prefab isn't loaded
        private static string? SharedName(string? prefab)
        {
            // This returns null with no prefab name or no ObjectDB, so the drawer's item then
            // matches no requested name.
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null)
            {
                return null;
            }
            GameObject? go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop? drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// The value is "not bound yet", "absent", "ok", or the failed step followed by its error.
        /// </summary>
        internal static string Status { get; private set; } = "not bound yet";

        private sealed class GameView : IAcbView
        {
            private readonly Inventory _inv;

            public GameView(Inventory inv, bool pulling, bool leaveOne, IReadOnlyList<IAcbBox> boxes)
            {
                _inv = inv;
                Pulling = pulling;
                LeaveOne = leaveOne;
                Boxes = boxes;
            }

            public bool Pulling { get; }
            public bool LeaveOne { get; }
            public IReadOnlyList<IAcbBox> Boxes { get; }
            /// <summary>
            /// Every count in this view comes from the game or the mod, so nothing is flagged
            /// unseen.
            /// </summary>
            public bool Unseen => false;

            public int Inventory(string name) => _inv.CountItems(name, -1);
            public int InventoryAll(string name) => _inv.CountItems(name, -1, false);

            public bool CanPull(string boxPrefab, string itemPrefab)
            {
                try
                {
                    // A GameView exists only after a full bind, so _canPull is set whenever this
                    // runs.
                    return _canPull!(boxPrefab, itemPrefab);
                }
                catch (Exception ex)   // a failed peek refuses pulling, it doesn't invent it
                {
                    ReportOnce(ex);
                    return false;
                }
            }
        }

        private sealed class Box : IAcbBox
        {
            private readonly object _c;
            private readonly ZNetView? _drawerView;    // kgDrawer only: the drawer's ZDO
            private readonly string? _drawerItem;      // kgDrawer only: which item the drawer holds

            public Box(object c)
            {
                _c = c;
                // A failed GetPrefabName call leaves the prefab as "".
                Prefab = Call(_prefabName!, null) as string ?? "";
                // an item drawer is counted from its drawer's ZDO, so its view
                // and item ride along for CountAll
                if (_kgType == null || !_kgType.IsInstanceOfType(c))
                {
                    return;
                }
                // Deferred is set before the drawer fields are read, so the box stays a drawer
                // even if reading them throws.
                Deferred = true;
                try
                {
                    object? drawer = _kgDrawer!.GetValue(c);
                    if (drawer == null)
                    {
                        return;
                    }
                    _drawerView = _kgView!.GetValue(drawer) as ZNetView;
                    _drawerItem = SharedName(_kgPrefab!.GetValue(drawer) as string);
                }
                catch (Exception e)
                {
                    ReportOnce(e);
                }
            }

            public string Prefab { get; }
            public bool Deferred { get; }

            public int Count(string name)
            {
                // A throw inside Call gives null, and any non-int result counts as 0.
                return Call(_itemCount!, name) is int n ? n : 0;
            }

            public int? CountAll(string name)
            {
                if (Deferred)
                {
                    // one item kind per drawer, held in its Amount ZDO int;
                    // any other name is 0. Without an owned view the count is
                    // not known yet, which is not a zero.
                    if (_drawerItem != name)
                    {
                        return 0;
                    }
                    // Only the ZNetView's owner is trusted to give a current Amount here, so a
                    // drawer owned by another client reads as unknown.
                    if (_drawerView == null || !_drawerView.IsOwner())
                    {
                        return null;
                    }
                    // The Amount value defaults to 0 when the ZDO has no entry.
                    return _drawerView.GetZDO().GetInt(KgAmountKey, 0);
                }
                // a container's items sit in its inventory
                try
                {
                    // A container whose GetInventory returns null gives null, meaning unknown
                    // rather than 0.
                    return (_getInventory!.Invoke(_c, null) as Inventory)?.CountItems(name, -1, false);
                }
                catch (Exception e)
                {
                    ReportOnce(e);
                    return null;
                }
            }

            private object? Call(MethodInfo m, string? arg)
            {
                try
                {
                    // A null argument calls the method with no parameters, as GetPrefabName needs,
                    // while a string is passed as ItemCount's single parameter.
                    return m.Invoke(_c, arg == null ? null : new object[] { arg });
                }
                catch (Exception ex)
                {
                    ReportOnce(ex);
                    return null;
                }
            }
        }
    }
}
