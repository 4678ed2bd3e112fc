/*
 * Builds five fixed rows (sword, bow, helm, shield, and an untyped "Mystery" with rarity -1) and
 * checks Query.Run's result as comma-joined item ids. The filter theory supplies one QuerySpec per
 * case. The sort theory fixes SortStat to Armor and SortEffect to FireDamage, and varies only the
 * key and the direction.
 */
using System.Collections.Generic;
using System.Linq;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>The Hoard list's filter and sort (Query.Run with a QuerySpec).</summary>
    public class QueryTests
    {
        /// <summary>
        /// Sets only identity, name, type, rarity, quality and effects. Stats, biome and flags are
        /// set afterwards through the indexer and properties.
        /// </summary>
        static Row R(ulong id, string name, string type, int rarity, int quality, params Effect[] effects) =>
            new Row { ItemId = id, DisplayName = name, Type = type, Rarity = rarity, Quality = quality, Effects = effects };

        static List<Row> Rows()
        {
            var sword = R(1, "Fiery Sword", "Swords", 2, 3, new Effect("FireDamage", 10));
            // The AtLeast 50 case keeps this row, so the comparison uses the shown, rounded 50 and
            // not the raw 49.6.
            sword[Stat.DamageTotal] = 49.6f; // shown as 50
            sword.Biome = "defeated_gdking";
            var bow = R(2, "Frost Bow", "Bows", 1, 2, new Effect("FrostDamage", 5), new Effect("FireDamage", 2));
            bow[Stat.DamageTotal] = 40;
            var helm = R(3, "Iron Helm", "HeadArmor", 3, 4);
            helm[Stat.Armor] = 20;
            helm.Flags = RowFlags.SetPiece;
            var shield = R(4, "Old Shield", "RoundShields", 0, 1);
            shield[Stat.BlockPower] = 30;
            shield.Biome = "none";
            // An empty type and rarity -1 give this row no value for several keys. The rarity rows
            // expect it last in both directions.
            var unknown = R(5, "Mystery", "", -1, 1);
            return new List<Row> { sword, bow, helm, shield, unknown };
        }

        static string Ids(QuerySpec spec) => string.Join(",", Query.Run(Rows(), spec).Select(r => r.ItemId));

        /// <summary>
        /// Filtered ids come back in the default sort, which the Newest row shows is descending id,
        /// hence "2,1". The "all" case is empty because the bow's FireDamage 2 is below 5 and the
        /// sword has no FrostDamage. The "any" case keeps the bow through Frost and the sword
        /// through Fire 10.
        /// </summary>
        public static TheoryData<string, QuerySpec, string> Filters => new TheoryData<string, QuerySpec, string>
        {
            { "every word, in the name or an effect", new QuerySpec { Text = "fire  SWORD" }, "1" },
            { "rarity", new QuerySpec { Rarities = { 1, 2 } }, "2,1" },
            { "group", new QuerySpec { Group = TypeGroup.Weapons }, "2,1" },
            { "type", new QuerySpec { Type = "HeadArmor" }, "3" },
            { "biome", new QuerySpec { Biome = "none" }, "4" },
            { "quality", new QuerySpec { MinQuality = 3 }, "3,1" },
            { "set pieces", new QuerySpec { SetOnly = true }, "3" },
            { "stat at least, on the shown value", new QuerySpec { StatRows = { new StatRow(Stat.DamageTotal, StatCmp.AtLeast, 50) } }, "1" },
            { "stat at most, no value never passes", new QuerySpec { StatRows = { new StatRow(Stat.DamageTotal, StatCmp.AtMost, 45) } }, "2" },
            { "all enchantments with a minimum", new QuerySpec { Enchants = { new EnchantPick("FireDamage", 5), new EnchantPick("FrostDamage") } }, "" },
            { "any enchantment with a minimum", new QuerySpec { EnchantMode = EnchantMode.Any, Enchants = { new EnchantPick("FireDamage", 5), new EnchantPick("FrostDamage") } }, "2,1" },
        };

        [Theory]
        [MemberData(nameof(Filters))]
        public void The_filter_keeps_only_matching_rows(string what, QuerySpec spec, string expected)
        {
            // Assert.True with a message so a failing case reports its label and the ids it
            // actually got.
            Assert.True(expected == Ids(spec), what + ": got " + Ids(spec));
        }

        /// <summary>
        /// Ties fall back to ascending item id. MainStat uses each row's own stat: sword damage
        /// 49.6, bow 40, shield block 30, helm armor 20, then Mystery. Under Stat only the helm has
        /// armor, so the rest follow by id. Under Enchantments the sword's Fire 10 beats the bow's
        /// Fire 2.
        /// </summary>
        [Theory]
        [InlineData(SortKey.Newest, false, "5,4,3,2,1")]
        [InlineData(SortKey.Name, false, "1,2,3,5,4")]
        [InlineData(SortKey.Rarity, false, "3,1,2,4,5")]
        [InlineData(SortKey.Rarity, true, "4,2,1,3,5")]    // rows without a value stay last
        [InlineData(SortKey.MainStat, false, "1,2,4,3,5")] // each type's own main stat
        [InlineData(SortKey.Stat, false, "3,1,2,4,5")]     // armor; the rest by item id
        [InlineData(SortKey.Enchantments, false, "1,2,3,4,5")]
        public void The_sort_orders_by_its_key_then_item_id(SortKey key, bool reverse, string expected)
        {
            // SortStat and SortEffect are set for every row and are read by the Stat and
            // Enchantments keys.
            var spec = new QuerySpec { Sort = key, Reverse = reverse, SortStat = Stat.Armor, SortEffect = "FireDamage" };
            Assert.Equal(expected, Ids(spec));
        }
    }
}
