using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// How an enchantment constrains something: a type and an optional minimum value.
    /// </summary>
    public readonly struct EnchantPick
    {
        public readonly string Type;

        public readonly float? Min;

        public EnchantPick(string type, float? min = null)
        {
            Type = type;
            Min = min;
        }
    }

    /// <summary>
    /// One filter row: a stat, how to compare it, and a value.
    /// </summary>
    public readonly struct StatRow
    {
        public readonly Stat Stat;
        public readonly StatCmp Cmp;
        public readonly float Value;

        public StatRow(Stat stat, StatCmp cmp, float value)
        {
            Stat = stat;
            Cmp = cmp;
            Value = value;
        }
    }

    /// <summary>
    /// By default Group, Type, Biome and SortEffect are null, Text is empty, the collections are
    /// empty, and Sort is Newest.
    /// </summary>
    public sealed class QuerySpec
    {
        /// <summary>Exactly one category, or none.</summary>
        public TypeGroup? Group;

        public string Type;

        public string Biome;

        /// <summary>
        /// This starts as "" rather than null.
        /// </summary>
        public string Text = "";

        public HashSet<int> Rarities = new HashSet<int>();
        public int MinQuality;
        public bool SetOnly;
        public EnchantMode EnchantMode;

        public List<EnchantPick> Enchants = new List<EnchantPick>();

        public List<StatRow> StatRows = new List<StatRow>();

        public SortKey Sort = SortKey.Newest;

        public Stat SortStat;

        public string SortEffect;

        /// <summary>Ascending/descending, orthogonally to the axis.</summary>
        public bool Reverse;
    }

    /// <summary>
    /// Everything the filter needs that differs between versions, gathered in one place.
    /// </summary>
    public sealed class QueryContext
    {
        /// <summary>
        /// Every delegate here can be replaced. By default BaseName returns "" for every row.
        /// </summary>
        public Func<Row, string> Name = r => r.DisplayName;

        public Func<Row, string> BaseName = _ => "";

        public Func<string, string> EffectName = Query.DefaultEffectName;

        public Func<Row, Stat?> MainStat = Query.DefaultMainStat;
        public IReadOnlyList<string> BiomeOrder = Query.DefaultBiomeOrder;
    }

    /// <summary>
    /// What a set of rows collectively contains.
    /// </summary>
    public sealed class Availability
    {
        /// <summary>Indexed by the same byte the rest of the program treats as a stat.</summary>
        public readonly bool[] Stats = new bool[Row.StatCount];

        public List<string> Types = new List<string>();
        public List<string> Biomes = new List<string>();

        public bool Rarity;
        public bool Sets;
        public bool Effects;

        /// <summary>
        /// This indexes by the stat's byte value, so any Stat whose value is Row.StatCount or
        /// higher throws IndexOutOfRangeException.
        /// </summary>
        public bool Has(Stat s) => Stats[(byte)s];
    }
}
