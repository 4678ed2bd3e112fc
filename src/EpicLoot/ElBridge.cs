/*
 * Connects by reflection to the EpicLoot plugin and turns what it reports into admission facts and
 * display rows for items. BindApi finds the plugin through the BepInEx chainloader, records its
 * Assembly and API type, and binds the public boolean predicates as one group. BindInternals must
 * run after it because it needs Assembly; it binds each internal member on its own through One,
 * which records success in BoundSet, so one failed member disables only its own column. ComputeRow
 * and its helpers check Bound and the cached delegates before each call, and on a missing binding
 * or a throwing call they write NaN and pass a note to the optional RowFailures. All state is
 * static and shared by every caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Hoard.Items;
using Hoard.Pure;
using UnityEngine;

namespace Hoard.EpicLoot
{
    internal static class ElBridge
    {
        /// <summary>
        /// Predicates from EpicLoot.API, all bound together by BindApi; Admission reads them only
        /// while ApiBound is true.
        /// </summary>
        private static Func<ItemDrop.ItemData, bool> _isMagic;
        private static Func<ItemDrop.ItemData, bool> _isUnidentified;
        private static Func<ItemDrop.ItemData, bool> _isRunestone;
        private static Func<ItemDrop.ItemData, bool> _isShardStone;
        private static Func<ItemDrop.ItemData, bool> _isMaterial;
        /// <summary>
        /// Takes a filter id and a predicate and returns EpicLoot's bool result; it stays null if
        /// BindApi never reached it.
        /// </summary>
        private static Func<string, Func<ItemDrop.ItemData, bool>, bool> _registerSacrificeFilter;
        private static Func<ItemDrop.ItemData, bool> _sacrificeAllowed;
        /// <summary>
        /// Set on the first exception from any EpicLoot call so the warning is logged once; nothing
        /// shown resets it.
        /// </summary>
        private static bool _reportedCallFailure;

        /// <summary>
        /// These labels are the keys passed to RowFailures.Note; stat failures use the Stat name
        /// instead.
        /// </summary>
        internal const string LabelEnchantments = "Enchantments";
        internal const string LabelRarity = "Rarity";
        internal const string LabelType = "Type";
        internal const string LabelBiome = "BiomeTier";
        internal const string LabelDamage = "Damage";
        /// <summary>
        /// The item type EpicLoot returns for an unclassified item; Classify stores it as an empty
        /// string.
        /// </summary>
        private const string UnknownType = "Unknown";
        private const string EitrImbueAttack = "EitrImbueAttack";
        private const string IndestructibleEffect = "Indestructible";

        /// <summary>
        /// Internal members bound by BindInternals; each one stays null whenever its ElBind is not
        /// marked bound.
        /// </summary>
        private static Func<ItemDrop.ItemData, HitData.DamageTypes> _damage;
        private static MethodInfo _blockPower;
        private static MethodInfo _blockForce;
        private static MethodInfo _parry;
        private static MethodInfo _movement;
        private static MethodInfo _spiritBonus;
        private static Func<ItemDrop.ItemData, string> _itemType;
        private static FieldInfo _allItems;
        private static PropertyInfo _requiredBosses;
        private static Func<ItemDrop.ItemData, object> _getMagicItem;
        /// <summary>
        /// A MagicItem built with its parameterless constructor and passed to the tooltip helpers
        /// when an item has no magic data of its own.
        /// </summary>
        private static object _emptyMagicItem;
        /// <summary>
        /// Bound as a custom delegate because TryGetRarity takes its rarity by ref, which Func
        /// cannot express.
        /// </summary>
        private static TryGetRarityFn _tryGetRarity;
        private static Func<ItemDrop.ItemData, string> _magicJson;

        /// <summary>
        /// Assembly is set as soon as the plugin is found, even if the API type is then missing, so
        /// BindInternals can still run.
        /// </summary>
        internal static Type ApiType { get; private set; }
        internal static Assembly Assembly { get; private set; }
        public static bool ApiBound { get; private set; }

        /// <summary>
        /// SacrificeCheck follows ApiBound and not BoundSet, even though One also records it in
        /// BoundSet.
        /// </summary>
        public static bool Bound(ElBind b) { return b == ElBind.SacrificeCheck ? ApiBound : BoundSet.Contains(b); }

        /// <summary>
        /// Removing on failure matters when binding is repeated: a member that bound before and now
        /// fails stops being reported as bound.
        /// </summary>
        internal static void MarkBound(ElBind b, bool ok)
        {
            if (ok) BoundSet.Add(b);
            else BoundSet.Remove(b);
        }

        /// <summary>
        /// Safe to call more than once: after a success it returns at once, and this also skips
        /// rebinding SacrificeAllowed.
        /// </summary>
        public static void BindApi()
        {
            if (ApiBound) return;
            try
            {
                // A plugin entry with no live Instance counts as not installed, because its
                // assembly is reached through that instance.
                if (!Chainloader.PluginInfos.TryGetValue(Plugin.EpicLootGuid, out BepInEx.PluginInfo plugin) || plugin?.Instance == null)
                {
                    Status = "EpicLoot is not installed";
                    Log.Warn("bind", Status + ": nothing can be stored in the Hoard, and the Rune Cache accepts anything");
                    return;
                }
                Assembly = plugin.Instance.GetType().Assembly;
                // GetType is asked not to throw, so a missing type is turned into an exception
                // here to reach the catch block and set Status.
                ApiType = Assembly.GetType("EpicLoot.API", false) ?? throw new MissingMemberException("type EpicLoot.API not found in " + Assembly.GetName().Name);

                Type item = typeof(ItemDrop.ItemData);
                Type[] itemArg = { item };
                _isMagic = Api<Func<ItemDrop.ItemData, bool>>("IsMagicItem", itemArg);
                _isUnidentified = Api<Func<ItemDrop.ItemData, bool>>("IsUnidentified", itemArg);
                _isRunestone = Api<Func<ItemDrop.ItemData, bool>>("IsRunestone", itemArg);
                _isShardStone = Api<Func<ItemDrop.ItemData, bool>>("IsShardStone", itemArg);
                _isMaterial = Api<Func<ItemDrop.ItemData, bool>>("IsMagicCraftingMaterial", itemArg);
                _registerSacrificeFilter = Api<Func<string, Func<ItemDrop.ItemData, bool>, bool>>("RegisterSacrificeFilter", new[] { typeof(string), typeof(Func<ItemDrop.ItemData, bool>) });
                // Reached only if all six predicates bound; any failure above jumps to the catch
                // block with ApiBound still false.
                ApiBound = true;
                Status = "";
                Log.Info("bind", "ok EpicLoot " + plugin.Metadata.Version + " API (" + ApiType.FullName + "): IsMagicItem, IsUnidentified, IsRunestone, IsShardStone, IsMagicCraftingMaterial, RegisterSacrificeFilter");
            }
            catch (Exception ex)
            {
                // Delegates bound before the failing one keep their values. Admission ignores
                // them, but IsRunestone, IsShardStone, IsMaterial and RegisterSacrificeFilter
                // check only their own delegate.
                ApiBound = false;
                Status = "EpicLoot API not bindable: " + Log.Innermost(ex);
                Log.Warn("bind", "failed EpicLoot.API: " + Status + ". Nothing can be stored in the Hoard, and the Rune Cache accepts anything.");
            }
            // SacrificeAllowed is bound apart from the group, so it can succeed even when the main
            // predicates failed, as long as the API type was found.
            if (ApiType == null) return;
            One(ElBind.SacrificeCheck, () => { _sacrificeAllowed = null; _sacrificeAllowed = Api<Func<ItemDrop.ItemData, bool>>("SacrificeAllowed", new[] { typeof(ItemDrop.ItemData) }); });
        }

        /// <summary>
        /// Every API member bound this way is looked up with a bool return type.
        /// </summary>
        private static T Api<T>(string name, Type[] args) where T : Delegate { return Bind.Delegate<T>(Bind.Method(ApiType, name, args, typeof(bool), true)); }

        /// <summary>
        /// IsEquipable is filled in even without the API. Every EpicLoot fact defaults to false
        /// when the API is unbound, the item is null or a call throws.
        /// </summary>
        public static AdmissionFacts Admission(ItemDrop.ItemData item)
        {
            var f = new AdmissionFacts { ApiAvailable = ApiBound, IsEquipable = item?.IsEquipable() == true };
            if (!ApiBound || item == null) return f;
            f.IsMagic = Call(_isMagic, item);
            f.IsUnidentified = Call(_isUnidentified, item);
            f.IsRunestone = Call(_isRunestone, item);
            f.IsShardStone = Call(_isShardStone, item);
            f.IsMaterial = Call(_isMaterial, item);
            return f;
        }

        /// <summary>
        /// These call their delegate even if ApiBound is false. A null delegate, a null item or a
        /// throw gives false.
        /// </summary>
        public static bool IsRunestone(ItemDrop.ItemData item) { return Call(_isRunestone, item); }

        public static bool IsShardStone(ItemDrop.ItemData item) { return Call(_isShardStone, item); }

        public static bool IsMaterial(ItemDrop.ItemData item) { return Call(_isMaterial, item); }

        /// <summary>
        /// Returns false when the API is unbound or the call throws, so callers cannot tell the two
        /// apart.
        /// </summary>
        public static bool RegisterSacrificeFilter(string id, Func<ItemDrop.ItemData, bool> canSacrifice)
        {
            if (_registerSacrificeFilter == null) return false;
            try { return _registerSacrificeFilter(id, canSacrifice); }
            catch (Exception ex) { ReportCallFailure(ex); return false; }
        }

        /// <summary>
        /// Null means no answer, either because the member is unbound or because the call threw.
        /// This is separate from EpicLoot answering false.
        /// </summary>
        public static bool? SacrificeAllowed(ItemDrop.ItemData item)
        {
            if (_sacrificeAllowed == null) return null;
            try { return _sacrificeAllowed(item); }
            catch (Exception ex) { ReportCallFailure(ex); return null; }
        }

        /// <summary>
        /// Every predicate call goes through here, so an EpicLoot exception never reaches the
        /// caller and the item is treated as failing the check.
        /// </summary>
        private static bool Call(Func<ItemDrop.ItemData, bool> f, ItemDrop.ItemData item)
        {
            if (f == null || item == null) return false;
            try { return f(item); }
            catch (Exception ex) { ReportCallFailure(ex); return false; }
        }

        internal static void ReportCallFailure(Exception ex)
        {
            if (_reportedCallFailure) return;
            _reportedCallFailure = true;
            Log.Warn("bind", "an EpicLoot call threw " + Log.Innermost(ex) + " (reported once; that item counts as not magic)");
        }

        /// <summary>
        /// Yields every key of Members except SacrificeCheck, which BindApi binds, so the two lists
        /// do not overlap.
        /// </summary>
        internal static IEnumerable<ElBind> Internals
        {
            get { foreach (ElBind b in Members.Keys) if (b != ElBind.SacrificeCheck) yield return b; }
        }

        /// <summary>
        /// Falls back to the enum name for any ElBind with no entry in Members.
        /// </summary>
        internal static string MemberOf(ElBind b) { return Members.TryGetValue(b, out string m) ? m : b.ToString(); }

        /// <summary>
        /// When breakMember is given, N renames that member so its lookup fails, which exercises
        /// the failure path for one binding.
        /// </summary>
        public static void BindInternals(string breakMember = null)
        {
            // Cleared in the finally block, so a forced failure never carries into later binding
            // calls.
            _break = breakMember;
            try
            {
                // Without the assembly every internal is marked unbound, which also clears
                // bindings from an earlier successful call.
                if (Assembly == null)
                {
                    foreach (ElBind b in Internals) MarkBound(b, false);
                    Log.Warn("bind", "failed EpicLoot internals: " + (Status.Length > 0 ? Status : "EpicLoot's assembly was not found") + ". The Hoard list shows no EpicLoot stats, types or biome tiers.");
                    return;
                }
                Type item = typeof(ItemDrop.ItemData);
                Type floatType = typeof(float);
                Type outBool = typeof(bool).MakeByRefType();
                Type magicItem = Assembly.GetType("EpicLoot.MagicItem", false);
                // Reset before each attempt so a failed construction never leaves an instance from
                // a previous call.
                _emptyMagicItem = null;
                if (magicItem != null) try { _emptyMagicItem = Activator.CreateInstance(magicItem); } catch { _emptyMagicItem = null; }

                // Each lambda nulls its field before binding, so a failed rebind leaves null and
                // not a stale delegate. Missing MagicItem is thrown inside the lambda, so it fails
                // only the bindings that need that type.
                One(ElBind.MagicItem, () => { _getMagicItem = null; _getMagicItem = Bind.Delegate<Func<ItemDrop.ItemData, object>>(Bind.Method(Need("EpicLoot.ItemDataExtensions"), N("GetMagicItem"), new[] { item }, magicItem ?? throw new MissingMemberException("type EpicLoot.MagicItem not found"), true)); });
                One(ElBind.Damage, () => { _damage = null; _damage = Bind.Delegate<Func<ItemDrop.ItemData, HitData.DamageTypes>>(Bind.Method(Need("EpicLoot.MagicItemEffects.ModifyDamage"), N("GetDamageWithMagicEffects"), new[] { item }, typeof(HitData.DamageTypes), true)); });
                // The block, parry and movement helpers stay MethodInfo and are called through
                // Invoke, because they take a ref or out bool that a Func cannot carry.
                One(ElBind.BlockPower, () => { _blockPower = null; _blockPower = Bind.Method(Need("EpicLoot.MagicTooltip"), N("GetBlockPowerValue"), new[] { item, magicItem ?? throw new MissingMemberException("type EpicLoot.MagicItem not found"), typeof(int), outBool }, floatType, true); });
                One(ElBind.BlockForce, () => { _blockForce = null; _blockForce = Bind.Method(Need("EpicLoot.MagicTooltip"), N("GetDeflectionForceValue"), new[] { item, magicItem ?? throw new MissingMemberException("type EpicLoot.MagicItem not found"), typeof(int), outBool }, floatType, true); });
                One(ElBind.Parry, () => { _parry = null; _parry = Bind.Method(Need("EpicLoot.MagicTooltip"), N("GetParryBonusValue"), new[] { item, magicItem ?? throw new MissingMemberException("type EpicLoot.MagicItem not found"), typeof(int), outBool }, floatType, true); });
                One(ElBind.Movement, () => { _movement = null; _movement = Bind.Method(Need("EpicLoot.MagicTooltip"), N("GetMovementModifierValue"), new[] { item, magicItem ?? throw new MissingMemberException("type EpicLoot.MagicItem not found"), outBool }, floatType, true); });
                // ItemType needs no MagicItem, so it can bind when that type is absent.
                One(ElBind.ItemType, () => { _itemType = null; _itemType = Bind.Delegate<Func<ItemDrop.ItemData, string>>(Bind.Method(Need("EpicLoot.GatedItemType.ItemTypeClassifier"), N("GetItemInfoType"), new[] { item }, typeof(string), true)); });
                One(ElBind.BiomeTier, () =>
                {
                    _allItems = null; _requiredBosses = null;
                    // DeclaredField finds only fields declared on that type itself, not inherited
                    // ones.
                    FieldInfo allItems = AccessTools.DeclaredField(Need("EpicLoot.GatedItemType.GatedItemTypeHelper"), N("AllItemsWithDetails")) ?? throw new MissingFieldException("GatedItemTypeHelper.AllItemsWithDetails not found");
                    Type dict = allItems.FieldType;
                    // The dictionary must be static with string keys, because Classify reads it
                    // with a null instance and looks it up by prefab name.
                    if (!allItems.IsStatic || !dict.IsGenericType || dict.GetGenericTypeDefinition() != typeof(Dictionary<,>) || dict.GetGenericArguments()[0] != typeof(string))
                        throw new MissingFieldException("GatedItemTypeHelper.AllItemsWithDetails is " + (allItems.IsStatic ? "" : "an instance ") + dict.Name + ", expected static Dictionary<string, GatedItemDetails>");
                    // The value type is taken from the dictionary's second generic argument, so
                    // RequiredBosses is found without naming that type.
                    PropertyInfo requiredBosses = dict.GetGenericArguments()[1].GetProperty("RequiredBosses", BindingFlags.Public | BindingFlags.Instance) ?? throw new MissingMemberException("GatedItemDetails.RequiredBosses not found");
                    if (requiredBosses.PropertyType != typeof(List<string>))
                        throw new MissingMemberException("GatedItemDetails.RequiredBosses is " + requiredBosses.PropertyType.Name + ", expected List<string>");
                    // Both fields are set only after every check has passed, so Classify never
                    // sees one bound without the other.
                    _allItems = allItems; _requiredBosses = requiredBosses;
                });
                // ApiType is null when BindApi could not find EpicLoot.API, and this throw then
                // fails the binding through One.
                One(ElBind.RowApi, () => { _magicJson = null; _magicJson = Bind.Delegate<Func<ItemDrop.ItemData, string>>(Bind.Method(ApiType ?? throw new MissingMemberException("type EpicLoot.API not found"), N("GetMagicItemJson"), new[] { item }, typeof(string), true)); });
                One(ElBind.Rarity, () => { _tryGetRarity = null; _tryGetRarity = Bind.Delegate<TryGetRarityFn>(Bind.Method(ApiType ?? throw new MissingMemberException("type EpicLoot.API not found"), N("TryGetRarity"), new[] { item, typeof(int).MakeByRefType() }, typeof(bool), true)); });
                One(ElBind.SpiritBonus, () => { _spiritBonus = null; _spiritBonus = Bind.Method(Need("EpicLoot.MagicItemEffects.Shards.EitrImbueAttack"), N("GetSpiritBonus"), new[] { magicItem ?? throw new MissingMemberException("type EpicLoot.MagicItem not found"), typeof(HitData.DamageTypes) }, floatType, true); });
            }
            finally { _break = null; }
        }

        /// <summary>
        /// Empty after a successful BindApi; otherwise it holds the reason, and BindInternals
        /// reuses it in its warning.
        /// </summary>
        public static string Status { get; private set; } = "not bound yet";

        private static readonly HashSet<ElBind> BoundSet = new HashSet<ElBind>();

        /// <summary>
        /// Readable member names used in log lines and in the notes passed to RowFailures.
        /// </summary>
        private static readonly Dictionary<ElBind, string> Members = new Dictionary<ElBind, string>
        {
            [ElBind.Damage] = "ModifyDamage.GetDamageWithMagicEffects",
            [ElBind.BlockPower] = "MagicTooltip.GetBlockPowerValue",
            [ElBind.BlockForce] = "MagicTooltip.GetDeflectionForceValue",
            [ElBind.Parry] = "MagicTooltip.GetParryBonusValue",
            [ElBind.Movement] = "MagicTooltip.GetMovementModifierValue",
            [ElBind.ItemType] = "ItemTypeClassifier.GetItemInfoType",
            [ElBind.BiomeTier] = "GatedItemTypeHelper.AllItemsWithDetails",
            [ElBind.MagicItem] = "ItemDataExtensions.GetMagicItem",
            [ElBind.RowApi] = "EpicLoot.API.GetMagicItemJson",
            [ElBind.Rarity] = "EpicLoot.API.TryGetRarity",
            [ElBind.SpiritBonus] = "EitrImbueAttack.GetSpiritBonus",
            [ElBind.SacrificeCheck] = "EpicLoot.API.SacrificeAllowed"
        };

        /// <summary>
        /// One reads this with the indexer, so every ElBind passed to One needs an entry here or
        /// the failure log itself throws.
        /// </summary>
        private static readonly Dictionary<ElBind, string> Consequences = new Dictionary<ElBind, string>
        {
            [ElBind.Damage] = "The Hoard list shows no damage (total or per type).",
            [ElBind.BlockPower] = "The Hoard list shows no block power.",
            [ElBind.BlockForce] = "The Hoard list shows no block force.",
            [ElBind.Parry] = "The Hoard list shows no Parry ×.",
            [ElBind.Movement] = "The Hoard list shows no movement modifier.",
            [ElBind.ItemType] = "The Hoard list has no type filter or type column.",
            [ElBind.BiomeTier] = "The Hoard list has no biome tier filter or column.",
            [ElBind.MagicItem] = "Items with the Eitr Imbue enchantment show no spirit damage.",
            [ElBind.RowApi] = "The Hoard list shows no enchantments, EpicLoot names or set pieces.",
            [ElBind.Rarity] = "Rarity is read from the item's EpicLoot data instead.",
            [ElBind.SpiritBonus] = "Items with the Eitr Imbue enchantment show no spirit damage.",
            [ElBind.SacrificeCheck] = "Only the harness's sacrifice-filter check needs it."
        };

        /// <summary>
        /// With no forced member, _break is null and every name is returned unchanged.
        /// </summary>
        private static string N(string member) { return member == _break ? member + "_forced_missing" : member; }

        /// <summary>
        /// Needs Assembly to be non-null; BindInternals checks this before calling any lambda that
        /// uses it.
        /// </summary>
        private static Type Need(string fullName) { return Assembly.GetType(fullName, false) ?? throw new MissingMemberException("type " + fullName + " not found in " + Assembly.GetName().Name); }

        private delegate bool TryGetRarityFn(ItemDrop.ItemData item, ref int rarity);

        private static string _break;

        /// <summary>
        /// Runs one binding. The try block catches any lookup failure, so a missing or changed
        /// member never stops the other bindings.
        /// </summary>
        private static void One(ElBind b, Action bind)
        {
            try
            {
                bind();
                // Marked only after bind() returns, so a throw anywhere in the lambda leaves the
                // member unbound.
                MarkBound(b, true);
                Log.Info("bind", "ok " + MemberOf(b));
            }
            catch (Exception ex)
            {
                MarkBound(b, false);
                Log.Warn("bind", "failed " + MemberOf(b) + ": " + Log.Innermost(ex) + ". " + Consequences[b] + " Storing, taking and admission are unaffected.");
            }
        }

        /// <summary>
        /// Uses EpicLoot's localized effect name when one exists, and otherwise the default from
        /// Query. A null or empty type gives an empty string.
        /// </summary>
        public static string EffectName(string type)
        {
            if (string.IsNullOrEmpty(type)) return "";
            // For example, type "Indestructible" becomes the key
            // mod_epicloot_me_indestructible_name, which is looked up as
            // $mod_epicloot_me_indestructible_name.
            string key = "mod_epicloot_me_" + type.ToLowerInvariant() + "_name";
            try
            {
                if (Localization.instance != null)
                {
                    string s = Localization.instance.Localize("$" + key);
                    // A missing token comes back wrapped in brackets, so that form is treated as
                    // not found.
                    if (!string.IsNullOrEmpty(s) && s != "[" + key + "]") return s;
                }
            }
            catch { }
            // Also reached when localization is not loaded yet or Localize throws.
            return Query.DefaultEffectName(type);
        }

        /// <summary>
        /// These three sets decide which stat columns an item type gets: ammo gets damage but not
        /// block, shields get block only, torches get both.
        /// </summary>
        internal static bool ShowsDamage(ItemDrop.ItemData.ItemType t) { return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable; }

        internal static bool ShowsBlock(ItemDrop.ItemData.ItemType t) { return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft; }

        internal static bool ShowsArmor(ItemDrop.ItemData.ItemType t) { return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder; }

        /// <summary>
        /// Reads m_useDurability from the drop prefab's ItemDrop when there is one, so it reflects
        /// the base item even if this item's shared data says otherwise; without a prefab it uses
        /// the item's own flag.
        /// </summary>
        private static bool OriginallyUsesDurability(ItemDrop.ItemData item)
        {
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.GetComponent<ItemDrop>() : null;
            return prefab != null && prefab.m_itemData?.m_shared != null ? prefab.m_itemData.m_shared.m_useDurability : item.m_shared.m_useDurability;
        }

        public static Row ComputeRow(ItemDrop.ItemData item) { return ComputeRow(item, null, out _); }

        /// <summary>
        /// Fills one Row for the item and sets shown to a bitmask of the stat columns that apply to
        /// it. The item must not be null. Identity must run before Damage and the durability check,
        /// because both read the effects it stores on the row.
        /// </summary>
        internal static Row ComputeRow(ItemDrop.ItemData item, RowFailures fail, out ulong shown)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            fail?.BeginItem();
            // Later steps may use a different instance than the caller's when the item is
            // equipped.
            item = NotEquipped(item);
            int quality = item.m_quality;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            var row = new Row { Quality = quality, Durability = item.m_durability };
            if (item.m_dropPrefab != null) row.PrefabHash = item.m_dropPrefab.name.GetStableHashCode();
            // The MagicItem object is kept for the spirit bonus and the tooltip helpers, and may
            // be null.
            object magic = Identity(item, row, fail);
            Classify(item, row, fail);
            // Weight and movement apply to every item; the other bits are added by item type
            // below.
            shown = Bit(Stat.Weight) | Bit(Stat.Movement);
            if (ShowsDamage(type))
            {
                shown |= Bit(Stat.DamageTotal) | Bit(Stat.Blunt) | Bit(Stat.Slash) | Bit(Stat.Pierce) | Bit(Stat.Fire) | Bit(Stat.Frost) | Bit(Stat.Lightning) | Bit(Stat.Poison) | Bit(Stat.Spirit);
                Damage(item, magic, row, fail);
            }
            if (ShowsArmor(type))
            {
                shown |= Bit(Stat.Armor);
                Vanilla(row, Stat.Armor, fail, () => item.GetArmor(quality, Game.m_worldLevel));
            }
            // Indestructible if the row has the effect, or, when enchantments could not be read,
            // if the item no longer uses durability but its prefab does. The && terms group first,
            // so the prefab test applies only to that fallback.
            bool indestructible = row.HasEffect(IndestructibleEffect) || !Bound(ElBind.RowApi) && !item.m_shared.m_useDurability && OriginallyUsesDurability(item);
            // An indestructible item shows durability only if its prefab uses it, and then as
            // infinity. For example, with the effect on a prefab that uses durability, the column
            // shows with Indestructible set.
            if (indestructible ? OriginallyUsesDurability(item) : item.m_shared.m_useDurability)
            {
                shown |= Bit(Stat.MaxDurability);
                if (indestructible)
                {
                    row.Flags |= RowFlags.Indestructible;
                    row[Stat.MaxDurability] = float.PositiveInfinity;
                }
                else
                {
                    Vanilla(row, Stat.MaxDurability, fail, () => item.GetMaxDurability(quality));
                }
            }
            Vanilla(row, Stat.Weight, fail, () => item.GetWeight(-1));
            // Plain items get the empty MagicItem here. If that also could not be built, the
            // helper stats are noted as not bound.
            object helperMagic = magic ?? _emptyMagicItem;
            if (ShowsBlock(type))
            {
                shown |= Bit(Stat.BlockPower) | Bit(Stat.BlockForce);
                Helper(row, Stat.BlockPower, ElBind.BlockPower, _blockPower, helperMagic, fail, item, helperMagic, quality, false);
                // Block values of 1 or less are hidden, so a weapon with no real block shows no
                // column.
                HideAtMostOne(row, Stat.BlockPower, ref shown);
                Helper(row, Stat.BlockForce, ElBind.BlockForce, _blockForce, helperMagic, fail, item, helperMagic, quality, false);
                HideAtMostOne(row, Stat.BlockForce, ref shown);
                // Parry is shown only when the timed block bonus is above 1, which is the case
                // that makes a parry multiplier meaningful.
                if (item.m_shared.m_timedBlockBonus > 1f)
                {
                    shown |= Bit(Stat.Parry);
                    Helper(row, Stat.Parry, ElBind.Parry, _parry, helperMagic, fail, item, helperMagic, quality, false);
                }
            }
            // Movement takes no quality argument, matching the three-parameter signature it was
            // bound with; the trailing false fills its out bool.
            Helper(row, Stat.Movement, ElBind.Movement, _movement, helperMagic, fail, item, helperMagic, false);
            return row;
        }

        /// <summary>
        /// Each Stat maps to one bit, so Stat values must stay below 64 to stay distinct.
        /// </summary>
        private static ulong Bit(Stat s) { return 1ul << (byte)s; }

        private static void HideAtMostOne(Row r, Stat s, ref ulong shown)
        {
            // NaN fails the <= test, so a failed value stays NaN and its bit stays set. For
            // example, 0.5 becomes NaN and its bit is cleared.
            if (!(r[s] <= 1f)) return;
            r[s] = float.NaN;
            shown &= ~Bit(s);
        }

        /// <summary>
        /// For an item the local player has equipped, returns a copy made by encoding and decoding
        /// it, so the row is computed from an instance that is not equipped. If decoding returns
        /// null or throws, the original item is used.
        /// </summary>
        private static ItemDrop.ItemData NotEquipped(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsItemEquiped(item)) return item;
            try { return ItemCodec.FromBlob(ItemCodec.ToBlob(item)) ?? item; }
            catch { return item; }
        }

        /// <summary>
        /// Fetches the MagicItem object whatever the API state. For identified magic items it also
        /// fills display name, set id, effects and rarity.
        /// </summary>
        private static object Identity(ItemDrop.ItemData item, Row r, RowFailures fail)
        {
            object magic = null;
            // A throw here is not noted: magic just stays null, and later steps note the missing
            // spirit bonus or helper stats.
            if (Bound(ElBind.MagicItem) && _getMagicItem != null)
            {
                try { magic = _getMagicItem(item); }
                catch { magic = null; }
            }
            // Without the API, no enchantments or rarity are read and only a note is left.
            if (!ApiBound)
            {
                fail?.Note(LabelEnchantments, "not bound: EpicLoot.API");
                return magic;
            }
            // Non-magic and unidentified items leave enchantments and rarity unset, with no note.
            if (!Call(_isMagic, item) || Call(_isUnidentified, item)) return magic;
            MagicInfo info = null;
            if (!Bound(ElBind.RowApi) || _magicJson == null)
            {
                fail?.Note(LabelEnchantments, "not bound: " + MemberOf(ElBind.RowApi));
            }
            else
            {
                try
                {
                    string json = _magicJson(item);
                    if (!string.IsNullOrEmpty(json))
                    {
                        // Values from the JSON are copied onto the row only after it parses. A
                        // parse failure is noted under Enchantments and leaves info null, so
                        // rarity cannot fall back to it.
                        info = RowJson.ParseMagicItem(json);
                        r.DisplayName = info.DisplayName;
                        r.SetId = info.SetId;
                        r.Effects = info.Effects.ToArray();
                        if (r.SetId.Length > 0) r.Flags |= RowFlags.SetPiece;
                    }
                }
                catch (Exception ex)
                {
                    info = null;
                    fail?.Note(LabelEnchantments, ex);
                }
            }
            // The TryGetRarity binding wins over the JSON; the JSON rarity is used only when that
            // binding is missing.
            if (Bound(ElBind.Rarity) && _tryGetRarity != null)
            {
                try
                {
                    int rarity = -1;
                    // Rarity is written only when the call returns true; the -1 start value is
                    // never stored.
                    if (_tryGetRarity(item, ref rarity)) r.Rarity = rarity;
                }
                catch (Exception ex) { fail?.Note(LabelRarity, ex); }
            }
            else if (info != null)
            {
                r.Rarity = info.Rarity;
            }
            else
            {
                fail?.Note(LabelRarity, "not bound: " + MemberOf(ElBind.Rarity));
            }
            return magic;
        }

        /// <summary>
        /// Sets Type and Biome on their own. A failure in one is noted and does not stop the other.
        /// </summary>
        private static void Classify(ItemDrop.ItemData item, Row r, RowFailures fail)
        {
            if (!Bound(ElBind.ItemType) || _itemType == null)
            {
                fail?.Note(LabelType, "not bound: " + MemberOf(ElBind.ItemType));
            }
            else
            {
                try
                {
                    string type = _itemType(item) ?? "";
                    r.Type = type == UnknownType ? "" : type;
                }
                catch (Exception ex) { fail?.Note(LabelType, ex); }
            }
            if (!Bound(ElBind.BiomeTier) || _allItems == null || _requiredBosses == null)
            {
                fail?.Note(LabelBiome, "not bound: " + MemberOf(ElBind.BiomeTier));
                return;
            }
            try
            {
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (prefab == null) return;
                // Items without a drop prefab, or whose prefab name is not in EpicLoot's table,
                // keep their default Biome with no note.
                if (_allItems.GetValue(null) is IDictionary all && all.Contains(prefab))
                {
                    // The first required boss is used as the biome tier; an empty list leaves
                    // Biome unchanged.
                    if (_requiredBosses.GetValue(all[prefab], null) is List<string> bosses && bosses.Count > 0)
                        r.Biome = bosses[0] ?? "";
                }
            }
            catch (Exception ex) { fail?.Note(LabelBiome, ex); }
        }

        /// <summary>
        /// Gets the damage already adjusted by EpicLoot's magic effects, then adds the spirit bonus
        /// for an Eitr Imbue enchantment when that can be computed.
        /// </summary>
        private static void Damage(ItemDrop.ItemData item, object magicItem, Row r, RowFailures fail)
        {
            if (!Bound(ElBind.Damage) || _damage == null)
            {
                fail?.Note(LabelDamage, "not bound: " + MemberOf(ElBind.Damage));
                return;
            }
            HitData.DamageTypes d;
            try { d = _damage(item); }
            catch (Exception ex)
            {
                fail?.Note(LabelDamage, ex);
                return;
            }
            string spiritFailure = null;
            // The bonus is computed only when the item has MagicItem data and the helper is bound.
            // The DamageTypes struct is boxed as a copy, so the helper cannot change d.
            if (magicItem != null && Bound(ElBind.SpiritBonus) && _spiritBonus != null)
            {
                try { d.m_spirit += (float)_spiritBonus.Invoke(null, new object[] { magicItem, d }); }
                catch (Exception ex) { spiritFailure = "EitrImbueAttack bonus: " + Log.Innermost(ex); }
            }
            else if (r.HasEffect(EitrImbueAttack))
            {
                // A failure is recorded only when the row shows the enchantment, so plain items
                // without the bonus are not flagged.
                spiritFailure = "not bound: " + MemberOf(magicItem == null ? ElBind.MagicItem : ElBind.SpiritBonus);
            }
            r[Stat.Blunt] = d.m_blunt;
            r[Stat.Slash] = d.m_slash;
            r[Stat.Pierce] = d.m_pierce;
            r[Stat.Fire] = d.m_fire;
            r[Stat.Frost] = d.m_frost;
            r[Stat.Lightning] = d.m_lightning;
            r[Stat.Poison] = d.m_poison;
            r[Stat.Spirit] = d.m_spirit;
            // The total adds the untyped m_damage to every typed part. For example, 10 slash plus
            // 5 fire gives 15.
            r[Stat.DamageTotal] = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            // The other damage types stay valid; only spirit and the total depend on the bonus, so
            // those two are blanked.
            if (spiritFailure != null)
            {
                r[Stat.Spirit] = float.NaN;
                r[Stat.DamageTotal] = float.NaN;
                fail?.Note(LabelDamage, spiritFailure);
            }
        }

        /// <summary>
        /// Runs a vanilla stat getter. A throw stores NaN and is noted under the stat's name.
        /// </summary>
        private static void Vanilla(Row r, Stat s, RowFailures fail, Func<float> get)
        {
            try { r[s] = get(); }
            catch (Exception ex)
            {
                r[s] = float.NaN;
                fail?.Note(s.ToString(), ex);
            }
        }

        /// <summary>
        /// Calls a static tooltip helper with args passed in its parameter order. The result is
        /// unboxed as float, matching the float return type it was bound with.
        /// </summary>
        private static void Helper(Row r, Stat s, ElBind b, MethodInfo method, object magicItem, RowFailures fail, params object[] args)
        {
            // Notes not bound and leaves the stat unset without NaN, so the column keeps its
            // default value.
            if (!Bound(b) || method == null || magicItem == null)
            {
                fail?.Note(s.ToString(), "not bound: " + MemberOf(b));
                return;
            }
            try { r[s] = (float)method.Invoke(null, args); }
            catch (Exception ex)
            {
                r[s] = float.NaN;
                fail?.Note(s.ToString(), ex);
            }
        }
    }
}
