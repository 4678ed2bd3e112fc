/*
 * Picks the player's inventory items that "Deposit all" would move. It walks the grid in order and
 * hands each item's row, equipped state, extra-cell test and favourite test to
 * UiLogic.DepositAllSkips, then asks the admission rules whether Hoard accepts what is left. The
 * two optional mods are bound lazily and at most once, through reflection on their plugin
 * assemblies, and each binding can fail on its own and leave only its check off. When a bound call
 * throws later, the item is kept and only the first such failure is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;

namespace Hoard.UI;

// "Deposit all" moves what Hoard would keep, but never the player's hotbar,
// equipped items, favourites or extra equipment cells. Quick Stack Store's
// config is per player: it is looked up by the player's id and can be null,
// in which case nothing counts as a favourite. AzuExtendedPlayerInventory's
// equipment and quickslot cells are found through its API and skipped.
static class DepositAll
{
    // AzuEPI.API.TryGetSlotIndexAtGridPos(Inventory, Vector2i, out int)
    delegate bool SlotAtFn(Inventory inv, Vector2i pos, out int slot);

    /// <summary>
    /// Set before any binding is tried, so a failed bind is never retried for the rest of the
    /// process.
    /// </summary>
    static bool _bound;
    static MethodInfo? _qssGetConfig;
    static MethodInfo? _qssIsFavourite;
    static SlotAtFn? _epiSlotAt;

    /// <summary>
    /// Cache of the Quick Stack Store config, keyed by player id; a null result isn't cached, so it
    /// is asked for again on the next item.
    /// </summary>
    static long _qssPlayer;
    static object? _qssConfig;

    /// <summary>
    /// One flag shared by both mods: only the first failure of either one is logged.
    /// </summary>
    static bool _reportedCall;

    internal static void EnsureBound()
    {
        if (_bound)
        {
            return;
        }

        // Flipped first, so the bind steps below run once even if a later call comes in while they
        // run.
        _bound = true;

        BindQss();
        BindAzuEpi();

        // This mod is only noted; nothing is bound for it, and its slots go through the same
        // equipped and hotbar tests as any other item.
        if (Chainloader.PluginInfos.ContainsKey("randyknapp.mods.equipmentandquickslots"))
        {
            Log.Info("bind", "Equipment and Quick Slots is installed: Deposit all relies on its hotbar and equipped checks for its slots");
        }
    }

    static System.Reflection.Assembly? PluginAssembly(string guid)
    {
        // Absent plugins and plugins without a live instance both give null; the assembly comes
        // from the instance's type.
        if (!Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo? info) || info?.Instance == null)
        {
            return null;
        }

        return info.Instance.GetType().Assembly;
    }

    static void BindQss()
    {
        Assembly? asm = PluginAssembly("goldenrevolver.quick_stack_store");
        if (asm == null)
        {
            Log.Info("bind", "Quick Stack Store isn't installed: Deposit all has no favourites to skip");
            return;
        }

        try
        {
            // GetType without throwing returns null, which is turned into an exception so the
            // catch below logs a missing type the same way as a missing method.
            Type config = (asm.GetType("QuickStackStore.UserConfig", false))
                ?? throw new MissingMemberException("type QuickStackStore.UserConfig not found");
            _qssGetConfig = Bind.Method(config, "GetPlayerConfig", new[] { typeof(long) }, config, true);
            _qssIsFavourite = Bind.Method(config, "IsItemNameOrSlotFavorited", new[] { typeof(ItemDrop.ItemData) }, typeof(bool), false);
            Log.Info("bind", "ok Quick Stack Store favourites (UserConfig.GetPlayerConfig, IsItemNameOrSlotFavorited): Deposit all skips them");
        }
        catch (Exception ex)
        {
            // Both are cleared together, so a half-finished bind leaves Favourite reporting
            // nothing as a favourite.
            _qssIsFavourite = null;
            _qssGetConfig = null;
            Log.Warn("bind", "failed Quick Stack Store favourites: " + Log.Innermost(ex) + ". Deposit all can't see favourites (it still skips the hotbar and equipped items)");
        }
    }

    static void BindAzuEpi()
    {
        Assembly? asm = PluginAssembly("Azumatt.AzuExtendedPlayerInventory");
        if (asm == null)
        {
            Log.Info("bind", "AzuExtendedPlayerInventory isn't installed: no equipment-slot cells to skip");
            return;
        }

        try
        {
            Type api = (asm.GetType("AzuEPI.API", false))
                ?? throw new MissingMemberException("type AzuEPI.API not found");
            // The out int is matched with MakeByRefType, so the method fits SlotAtFn directly; the
            // delegate has no target, so it is bound as a static method.
            MethodInfo m = Bind.Method(api, "TryGetSlotIndexAtGridPos", new[] { typeof(Inventory), typeof(Vector2i), typeof(int).MakeByRefType() }, typeof(bool), true);
            _epiSlotAt = (SlotAtFn)Delegate.CreateDelegate(typeof(SlotAtFn), m);
            Log.Info("bind", "ok AzuExtendedPlayerInventory API.TryGetSlotIndexAtGridPos: Deposit all skips its equipment and quick slots");
        }
        catch (Exception ex)
        {
            _epiSlotAt = null;
            Log.Warn("bind", "failed AzuExtendedPlayerInventory slots: " + Log.Innermost(ex) + ". Deposit all relies on the equipped check for those cells");
        }
    }

    // The items Deposit all would move, in grid order
    internal static List<ItemDrop.ItemData> Candidates(Player player)
    {
        // Bound here so that callers never have to bind first.
        EnsureBound();

        List<ItemDrop.ItemData> picks = new List<ItemDrop.ItemData>();
        Inventory? inv = player.GetInventory();
        if (inv == null)
        {
            return picks;
        }

        long playerId = player.GetPlayerID();
        foreach (ItemDrop.ItemData item in inv.GetAllItemsInGridOrder())
        {
            if (item == null)
            {
                continue;
            }

            // An item counts as equipped if any of the three tests says so, sheathed items
            // included.
            bool equipped = item.m_equipped || player.IsItemEquiped(item) || GuiBinds.IsSheathed(player, item);
            if (Hoard.Pure.UiLogic.DepositAllSkips(item.m_gridPos.y, equipped, EpiSlot(inv, item), Favourite(playerId, item)))
            {
                continue;
            }

            // Items that pass the skips are kept only if the admission rules accept them for
            // Hoard.
            Hoard.Pure.AdmissionFacts facts = Hoard.EpicLoot.ElBridge.Admission(item);
            if (Hoard.Pure.Admission.ForHoard(in facts).Accept)
            {
                picks.Add(item);
            }
        }

        return picks;
    }

    static bool EpiSlot(Inventory inv, ItemDrop.ItemData item)
    {
        if (_epiSlotAt == null)
        {
            return false;
        }

        try
        {
            // The slot index is discarded; only whether the cell belongs to one of the mod's slots
            // matters.
            return _epiSlotAt(inv, item.m_gridPos, out _);
        }
        catch (Exception ex)
        {
            ReportCall("AzuExtendedPlayerInventory", ex);
            return true; // never move what can't be proven not to be an equipment or quick slot
        }
    }

    static bool Favourite(long playerId, ItemDrop.ItemData item)
    {
        if (_qssGetConfig == null || _qssIsFavourite == null)
        {
            return false;
        }

        try
        {
            // Fetched again when nothing is cached or a different player asks, e.g. after a
            // character switch the first item reloads the config.
            if (_qssConfig == null || _qssPlayer != playerId)
            {
                _qssConfig = _qssGetConfig.Invoke(null, new object[] { playerId });
                _qssPlayer = playerId;
            }

            // A null config means the player has none, so nothing is a favourite.
            return _qssConfig != null && (bool)_qssIsFavourite.Invoke(_qssConfig, new object[] { item });
        }
        catch (Exception ex)
        {
            ReportCall("Quick Stack Store", ex);
            return true; // never move what can't be proven not to be a favourite
        }
    }

    static void ReportCall(string mod, Exception ex)
    {
        if (_reportedCall)
        {
            return;
        }

        // Set before logging, so only the first failure is written.
        _reportedCall = true;
        Log.Warn("ui", "Deposit all: a " + mod + " check threw " + Log.Innermost(ex) + "; such items are kept (reported once)");
    }
}
