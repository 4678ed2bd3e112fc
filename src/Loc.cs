/*
 * Collects every hoard_ English string into one dictionary and registers it with Jotunn's
 * LocalizationManager as the English translation, from Plugin.Awake. Register seeds a few core
 * strings, then passes the same dictionary through six helpers in a fixed order before handing it
 * over. AddStore, AddNet, AddPieces and AddUpgrade assign through the indexer, so a key they set
 * replaces any earlier value. AddRows and AddUi add a key only while it is missing, so for their
 * keys the earlier text wins. Code looks the strings up by key with a leading $, as ClaimBar does
 * with $hoard_claim_title, and $1, $2 and so on are placeholders inside the text.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Hoard;

/// <summary>English strings: every key fallback equals its English text, so a missing translation
/// shows sentences rather than keys. Keeping all injections here makes the adapter surface
/// enumerable and reviewable.</summary>
internal static class Loc
{
    /// <summary>
    /// Plugin.Awake calls this once, before any feature's Init runs.
    /// </summary>
    public static void Register()
    {
        // The hoard_vault_desc and hoard_runecache_desc set here are replaced by AddStore and
        // AddPieces, which assign the same keys later; those later texts are the ones registered.
        var t = new Dictionary<string, string>
        {
            ["hoard_vault"] = "Hoard",
            ["hoard_vault_desc"] = "Opens the world's shared hoard of enchanted gear. " +
                "Every Hoard piece opens the same contents; removing one loses nothing.",
            ["hoard_runecache"] = "Rune Cache",
            ["hoard_runecache_desc"] = "A chest for runestones, shard stones and enchanting materials. Build near an enchanting table.",
            ["hoard_open"] = "Open Hoard",
            ["hoard_refuse_storage"] = "The Hoard couldn't save that change (server storage error). Nothing moved.",
            ["hoard_refuse_unavailable"] = "The Hoard is unavailable right now (the log says why).",
        };
        // The order decides shared keys. An indexer helper replaces whatever came before it.
        // AddRows keeps anything Register, AddStore or AddNet set, and AddUi runs last, so it
        // keeps everything set before it. Moving a helper can change which text a key ends up
        // with.
        AddStore(t);
        AddNet(t);
        AddRows(t);
        AddPieces(t);
        AddUpgrade(t);
        AddUi(t);
        // Jotunn's localization object for this plugin; every string goes in under the one
        // language below.
        var loc = LocalizationManager.Instance.GetLocalization();
        // AddTranslation takes the language by ref, so the name has to sit in a local variable
        // rather than be passed as a literal.
        var english = "English";
        loc.AddTranslation(ref english, t);
    }

    /// <summary>
    /// Strings for the per-ward store choice, claiming kept stores, the history tab and the hover
    /// labels. All of them are assigned through the indexer, so they replace any earlier value.
    /// </summary>
    private static void AddStore(Dictionary<string, string> t)
    {
        // Replaces the single-store description set in Register, so this is the text that gets
        // registered.
        t["hoard_vault_desc"] = "Opens a hoard of enchanted gear. Inside your ward it opens that " +
            "ward's own store, shared with the players on the ward's list; outside every ward it " +
            "opens the server's shared store, or your own if the server is set that way. Removing " +
            "a Hoard piece loses nothing.";
        // The hoard_refuse_ keys are refusal messages; $1 here and in the ward titles is a name
        // the caller fills in.
        t["hoard_refuse_wardstore"] = "Only $1's ward members can open this Hoard.";
        // Same English as hoard_ui_wardoff_owner below, kept under a separate key for the refusal
        // message.
        t["hoard_refuse_wardoff_owner"] = "This ward is off: only $1 can open this Hoard.";
        t["hoard_refuse_storechanged"] = "This Hoard now opens another store. Nothing moved; try again.";
        t["hoard_refuse_claim_notyours"] = "Only this ward's owner can claim a store here.";
        t["hoard_refuse_claim_hasstore"] = "This ward already has a store.";
        t["hoard_refuse_claim_notkept"] = "That store isn't waiting to be claimed any more.";
        t["hoard_refuse_claim_off"] = "Ward stores are turned off on this server.";
        t["hoard_refuse_history_off"] = "History is turned off on this server.";
        // Window titles for the three store kinds; only the ward title takes $1.
        t["hoard_ui_title_shared"] = "Hoard · Shared";
        t["hoard_ui_title_personal"] = "Hoard · Yours";
        t["hoard_ui_title_ward"] = "Hoard · $1's ward";
        t["hoard_ui_wardoff_members"] = "This ward is off: anyone can join it at its stone and open this Hoard.";
        t["hoard_ui_wardoff_owner"] = "This ward is off: only $1 can open this Hoard.";
        t["hoard_ui_footer_shared"] = "The shared store opens at any Hoard outside a ward.";
        t["hoard_ui_viewchanged"] = "This Hoard now opens another store.";
        t["hoard_ui_depositheld"] = "Checking which store this Hoard opens: your deposit goes in a moment.";
        t["hoard_ui_heldnotsent"] = "That deposit wasn't made: this Hoard's store changed or the window closed first. It stays with you.";
        t["hoard_ui_tab_items"] = "Items";
        t["hoard_ui_tab_history"] = "History";
        // The history verbs are fragments with no subject, not whole sentences;
        // hoard_history_upgrade also takes a tier number as $1.
        t["hoard_history_deposit"] = "deposited";
        t["hoard_history_take"] = "took";
        t["hoard_history_restore"] = "was given back (admin)";
        t["hoard_history_upgrade"] = "upgraded it to tier $1";
        t["hoard_history_created"] = "started this store";
        t["hoard_history_claimed"] = "claimed this store here";
        t["hoard_history_reattached"] = "moved this store here (admin)";
        t["hoard_history_unknown"] = "Unknown item";
        t["hoard_history_empty"] = "Nothing has happened here yet.";
        t["hoard_history_loading"] = "Loading the history...";
        // In the other three time keys, $1 is the elapsed amount in the unit the key names;
        // hoard_time_now has no placeholder.
        t["hoard_time_now"] = "just now";
        t["hoard_time_min"] = "$1 min ago";
        t["hoard_time_hours"] = "$1 h ago";
        t["hoard_time_days"] = "$1 d ago";
        t["hoard_claim_title"] = "Your kept stores";
        // Four placeholders in one line: $1 is the item count and $2 the tier of a kept store.
        t["hoard_claim_line"] = "$1 items · tier $2 · last used $3 · $4";
        t["hoard_claim_orphan"] = "its ward is gone";
        t["hoard_claim_off"] = "its ward is off";
        t["hoard_claim_button"] = "Claim";
        t["hoard_claim_note"] = "Depositing here starts a new store instead.";
        t["hoard_claim_done"] = "Store claimed: its items are here now.";
        t["hoard_claim_noanswer"] = "The Hoard didn't answer the claim. Nothing changed; try again.";
        // Short lowercase labels for the hover text; only the ward label takes a name.
        t["hoard_hover_shared"] = "shared";
        t["hoard_hover_personal"] = "yours";
        t["hoard_hover_ward"] = "$1's ward";
        t["hoard_hover_wardoff"] = "ward off";
    }

    /// <summary>
    /// Refusals and client-side failure messages for moving items in and out of the Hoard, plus
    /// connection and save problems. Like AddStore, it assigns through the indexer.
    /// </summary>
    private static void AddNet(Dictionary<string, string> t)
    {
        t["hoard_refuse_taken"] = "Someone else took that item first.";
        t["hoard_refuse_unknownitem"] = "That item comes from a mod that isn't loaded. It stays safe in the Hoard.";
        t["hoard_refuse_full"] = "The Hoard is full. Upgrade it to store more.";
        t["hoard_refuse_notreceived"] = "The Hoard never received that item, so it stays with you.";
        t["hoard_refuse_bad"] = "The Hoard couldn't read that request.";
        t["hoard_refuse_toomany"] = "Too many items at once. Deposit the rest again.";
        t["hoard_refuse_range"] = "You're too far from the Hoard.";
        t["hoard_refuse_ward"] = "A ward protects this Hoard.";
        t["hoard_refuse_novault"] = "That Hoard is gone.";
        t["hoard_upgrade_unavailable"] = "Upgrading isn't available right now.";
        t["hoard_notready"] = "The Hoard is still connecting. Try again in a moment.";
        t["hoard_room"] = "Make room in your inventory first.";
        t["hoard_put_changed"] = "That item changed before it could be deposited. It stays in your inventory.";
        t["hoard_journal_error"] = "The Hoard couldn't write its journal on this computer. Nothing was moved.";
        t["hoard_take_timeout"] = "The Hoard didn't answer. Try again.";
        t["hoard_unbuildable"] = "An item the Hoard owes you comes from a mod that isn't loaded. It's kept for you until it is.";
        t["hoard_put_nosave"] = "This game doesn't save your character, so depositing is off.";
        t["hoard_put_savefailed"] = "Your character couldn't be saved, so that deposit didn't happen. Try it again.";
    }

    /// <summary>
    /// Stat names, item groups and the classification refusals, each kept in its own table.
    /// </summary>
    private static void AddRows(Dictionary<string, string> t)
    {
        // Stat rows and classification labels: per key, never whole tables, and never the
        // displayed sentence as its own translation.
        var rows = new Dictionary<string, string>
        {
            ["hoard_stat_damagetotal"] = "Damage", ["hoard_stat_blunt"] = "Blunt",
            ["hoard_stat_slash"] = "Slash", ["hoard_stat_pierce"] = "Pierce",
            ["hoard_stat_fire"] = "Fire", ["hoard_stat_frost"] = "Frost",
            ["hoard_stat_lightning"] = "Lightning", ["hoard_stat_poison"] = "Poison",
            ["hoard_stat_spirit"] = "Spirit", ["hoard_stat_armor"] = "Armor",
            ["hoard_stat_blockpower"] = "Block", ["hoard_stat_blockforce"] = "Block force",
            ["hoard_stat_parry"] = "Parry ×",
            ["hoard_stat_maxdurability"] = "Max durability", ["hoard_stat_weight"] = "Weight",
            ["hoard_stat_movement"] = "Movement",
            ["hoard_group_weapons"] = "Weapons", ["hoard_group_shields"] = "Shields",
            ["hoard_group_armor"] = "Armor", ["hoard_group_tools"] = "Tools", ["hoard_group_other"] = "Other",
            ["hoard_unclassified"] = "Unclassified", ["hoard_unknown_item"] = "Unknown item",
            ["hoard_refuse_noepicloot"] = "The Hoard needs EpicLoot to recognise enchanted gear.",
            ["hoard_refuse_material"] = "Materials go in a Rune Cache.",
            ["hoard_refuse_unidentified"] = "Unidentified items can't be stored.",
            ["hoard_refuse_plain"] = "Plain gear isn't kept in the Hoard.",
            ["hoard_refuse_notequipment"] = "Only enchanted equipment is kept in the Hoard.",
        };
        // Missing-only copy: a key that Register, AddStore or AddNet already set keeps its text.
        // The later indexer helpers, AddPieces and AddUpgrade, can still replace these rows.
        foreach (var kv in rows)
        {
            if (!t.ContainsKey(kv.Key)) { t[kv.Key] = kv.Value; }
        }
    }

    /// <summary>
    /// Rune Cache placement, shelf and removal messages, assigned through the indexer.
    /// </summary>
    private static void AddPieces(Dictionary<string, string> t)
    {
        // Repeats only the last sentence of the Rune Cache description.
        t["hoard_runecache_needtable"] = "Build near an enchanting table.";
        t["hoard_refuse_runecache"] = "Only runestones, shard stones and enchanting materials go in a Rune Cache.";
        t["hoard_runecache_notempty"] = "Empty the Rune Cache before removing it.";
        t["hoard_open_failed"] = "The Hoard couldn't be opened. See the log for details.";
        // The piece's every-visitor text; the second line lands under the two-line chest
        // description, so the yellow upgrade notice still fits in the tooltip frame.
        t["hoard_runecache_desc"] = "A wardrobe with a shelf slot for every enchanting material " +
            "(one stack each) and loose slots for shard stones and etched runestones. " +
            "Build near an enchanting table.";
        // Shelf layout (ShelfRules' refusal tokens, ShelfSkinView's labels): $1 the material name,
        // $2 the other material's.
        t["hoard_shelf_full"] = "$1: its shelf slot is full.";
        // The only shelf key with both placeholders; the others use $1 alone or none.
        t["hoard_shelf_blocked"] = "$1: its shelf slot holds $2. Move it out first.";
        t["hoard_shelf_otherstack"] = "$1: its shelf slot holds a stack that can't merge with this one.";
        t["hoard_shelf_stays"] = "$1 stays in its shelf slot.";
        t["hoard_shelf_looseonly"] = "Shelf slots are for their own material. Use a loose slot.";
        t["hoard_shelf_nofree"] = "No free loose cell in this Rune Cache.";
        t["hoard_shelf_ownslot"] = "$1 goes in its own shelf slot.";
        t["hoard_shelf_inuse"] = "Someone else is using this Rune Cache.";
        // The + only splits the source line; the registered text is one sentence pair in a single
        // string.
        t["hoard_shelf_busy"] = "The Rune Cache changed while open, so it wasn't tidied. " +
            "Close it and try again.";
        t["hoard_shelf_noreclaim"] = "Reclaim all doesn't work on a Rune Cache.";
        t["hoard_shelf_empty"] = "Empty shelf slot: holds one stack";
        t["hoard_shelf_loose"] = "Loose";
        t["hoard_shelf_divider"] = "Shard stones & etched runestones";
        t["hoard_shelf_incomplete"] = "Some items in this Rune Cache didn't load (a missing mod?), " +
            "so it isn't tidied.";
    }

    /// <summary>
    /// Upgrade results and refusals. hoard_upgrade_max shares its English with hoard_ui_maxtier in
    /// AddUi but not its key.
    /// </summary>
    private static void AddUpgrade(Dictionary<string, string> t)
    {
        t["hoard_upgrade_max"] = "The Hoard is fully upgraded.";
        t["hoard_upgrade_invalid"] = "The next upgrade is misconfigured on the server (see its log).";
        t["hoard_upgrade_gate"] = "Defeat this tier's boss first.";
        t["hoard_upgrade_materials"] = "You don't have all the materials.";
        t["hoard_upgrade_busy"] = "An upgrade is already in progress.";
        t["hoard_upgrade_stale"] = "The Hoard was already upgraded. Check the new cost.";
        t["hoard_upgrade_notopen"] = "Open a Hoard to upgrade it.";
        t["hoard_upgrade_noanswer"] = "The Hoard didn't answer the upgrade. Nothing was consumed.";
        t["hoard_upgrade_done"] = "The Hoard was upgraded.";
        // Lucky spare mismatch; $1 counts the whole stacks taken.
        t["hoard_upgrade_short"] = "The Hoard was upgraded, but only part of its cost was taken " +
            "($1, as far as this game can tell). The rest is free: the materials changed since you " +
            "pressed Upgrade, or an effect such as Lucky Craft spared them.";
    }

    /// <summary>
    /// Window labels plus one type name per item category. Like AddRows, it only fills keys that
    /// nothing earlier has set.
    /// </summary>
    private static void AddUi(Dictionary<string, string> t)
    {
        // In hoard_ui_used, hoard_ui_next and hoard_ui_count, $1 and $2 are two numbers each, such
        // as used and total slots.
        var ui = new Dictionary<string, string>
        {
            ["hoard_ui_tier"] = "Tier $1",
            ["hoard_ui_used"] = "$1 / $2 slots",
            ["hoard_ui_upgrade"] = "Upgrade",
            ["hoard_ui_depositall"] = "Deposit all magic gear",
            ["hoard_ui_next"] = "Next: tier $1 ($2 slots)",
            ["hoard_ui_needs"] = "needs $1 defeated",
            ["hoard_ui_maxtier"] = "The Hoard is fully upgraded.",
            ["hoard_ui_search"] = "Search names and enchantments",
            ["hoard_ui_anytype"] = "Any type",
            ["hoard_ui_anybiome"] = "Any biome",
            ["hoard_ui_more"] = "More",
            ["hoard_ui_clear"] = "Clear",
            ["hoard_ui_minupgrade"] = "Upgrade level at least",
            ["hoard_ui_setonly"] = "Set pieces only",
            ["hoard_ui_enchants"] = "Enchantments",
            ["hoard_ui_pick"] = "Pick",
            ["hoard_ui_picked"] = "$1 picked",
            ["hoard_ui_all"] = "ALL",
            ["hoard_ui_any"] = "ANY",
            ["hoard_ui_all_tip"] = "ALL: items with every picked enchantment. ANY: items with at least one.",
            ["hoard_ui_addstat"] = "+ Stat",
            ["hoard_ui_min"] = "min",
            ["hoard_ui_value"] = "value",
            ["hoard_ui_picker_search"] = "Search enchantments",
            ["hoard_ui_picker_none"] = "No enchantments in the Hoard yet.",
            ["hoard_ui_rarity_tip"] = "Show only this rarity (several can be on)",
            ["hoard_biome_none"] = "Starter",
            ["hoard_ui_col_name"] = "Name",
            ["hoard_ui_col_type"] = "Type · biome",
            ["hoard_ui_col_main"] = "Main stat",
            ["hoard_ui_col_ench"] = "Enchantments",
            ["hoard_ui_col_upg"] = "Level · durability",
            ["hoard_ui_unbreakable"] = "unbreakable",
            ["hoard_ui_taking"] = "taking...",
            ["hoard_ui_level"] = "Lv $1",
            ["hoard_ui_equipped"] = "Equipped",
            ["hoard_ui_held"] = "$1 item(s) waiting: make room",
            ["hoard_ui_depositing"] = "Depositing $1...",
            ["hoard_ui_loading"] = "Loading the Hoard...",
            ["hoard_ui_empty"] = "The Hoard is empty. Drag enchanted gear here, or use Deposit all.",
            ["hoard_ui_nomatch"] = "Nothing matches these filters.",
            ["hoard_ui_count"] = "$1 of $2",
            ["hoard_ui_hint"] = "Click or drag a row to take it. Drag gear here or Ctrl-click it to deposit.",
            ["hoard_ui_pad_take"] = "take",
            ["hoard_ui_pad_deposit"] = "deposit all",
            ["hoard_ui_pad_sort"] = "sort",
            ["hoard_ui_pad_switch"] = "list / inventory",
            ["hoard_ui_pad_close"] = "close",
            ["hoard_ui_pad_list"] = "Hoard list",
            ["hoard_ui_nobytes"] = "This item can't be saved, so it can't be deposited.",
            ["hoard_ui_notsent"] = "That item couldn't be deposited. It stays with you.",
            ["hoard_ui_nothing"] = "No enchanted gear to deposit. The hotbar, equipped items, equipment slots and favourites are skipped.",
            ["hoard_ui_didntfit"] = "$1 item(s) didn't fit. Upgrade the Hoard to store more.",
            ["hoard_ui_unavailable"] = "The Hoard window couldn't open on this computer (see the log).",
        };
        // Keyed by the bare category suffix; the loop below adds the hoard_type_ prefix.
        var types = new Dictionary<string, string>
        {
            ["swords"] = "Sword", ["axes"] = "Axe", ["twohandaxes"] = "Battleaxe",
            ["knives"] = "Knife", ["fists"] = "Fist weapon", ["staffs"] = "Staff",
            ["clubs"] = "Club", ["sledges"] = "Sledge", ["polearms"] = "Atgeir",
            ["spears"] = "Spear", ["bows"] = "Bow", ["bucklers"] = "Buckler",
            ["roundshields"] = "Round shield", ["towershields"] = "Tower shield",
            ["headarmor"] = "Helmet", ["chestarmor"] = "Chest armor", ["legsarmor"] = "Leg armor",
            ["shouldersarmor"] = "Cape", ["pickaxes"] = "Pickaxe", ["torches"] = "Torch",
            ["tools"] = "Tool", ["utility"] = "Utility", ["trinket"] = "Trinket",
        };
        foreach (var kv in types)
        {
            // For example, swords becomes hoard_type_swords with the text Sword.
            ui["hoard_type_" + kv.Key] = kv.Value;
        }
        // The window labels and the prefixed type names both go through this missing-only copy, so
        // any key set by an earlier helper keeps that helper's text.
        foreach (var kv in ui)
        {
            if (!t.ContainsKey(kv.Key)) { t[kv.Key] = kv.Value; }
        }
    }
}
