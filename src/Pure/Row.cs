using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    [Flags]
    public enum RowFlags : byte
    {
        None = 0,
        /// <summary>The item's prefab isn't known here: the row has only what the blob's header says.</summary>
        Unknown = 1,
        SetPiece = 2,
        Indestructible = 4,
    }

    /// <summary>
    /// One stored item as the list shows it. A stat with no value is NaN; Rarity below 0 means
    /// not magic; "" means no type, biome, set or display name.
    /// </summary>
    public sealed class Row
    {
        /// <summary>The length of Stats: one entry per Stat.</summary>
        public const int StatCount = 16;

        public ulong ItemId;
        public RowFlags Flags;
        public int PrefabHash;
        public int Quality;
        public float Durability;
        public string DisplayName = "";
        public string SetId = "";
        public string Type = "";
        public string Biome = "";
        public int Rarity = -1;
        public Effect[] Effects = Array.Empty<Effect>();
        public float[] Stats = NoStats();

        public float this[Stat s]
        {
            get { return Stats[(byte)s]; }
            set { Stats[(byte)s] = value; }
        }

        public bool Has(Stat s) => !float.IsNaN(Stats[(byte)s]);

        public bool HasEffect(string type)
        {
            foreach (var e in Effects) if (e.Type == type) return true;
            return false;
        }

        /// <summary>The sum of the values of every effect of this type (0 when there is none).</summary>
        public float EffectTotal(string type)
        {
            float sum = 0f;
            foreach (var e in Effects) if (e.Type == type) sum += e.Value;
            return sum;
        }

        /// <summary>A copy whose arrays are its own.</summary>
        public Row Clone()
        {
            var r = (Row)MemberwiseClone();
            r.Effects = (Effect[])Effects.Clone();
            r.Stats = (float[])Stats.Clone();
            return r;
        }

        /// <summary>
        /// Takes other's value for each stat this row has none of (NaN) and whose bit is set in
        /// <paramref name="shown"/> (bit i = stat i).
        /// </summary>
        public void FillMissingFrom(Row other, ulong shown)
        {
            if (other?.Stats == null) return;
            int n = Math.Min(Math.Min(Stats.Length, other.Stats.Length), 64);
            for (int i = 0; i < n; i++)
                if (float.IsNaN(Stats[i]) && (shown & (1UL << i)) != 0) Stats[i] = other.Stats[i];
        }

        public static float[] NoStats()
        {
            var s = new float[StatCount];
            for (int i = 0; i < s.Length; i++) s[i] = float.NaN;
            return s;
        }
    }

    /// <summary>What an item's EpicLoot data says (RowJson.ParseMagicItem).</summary>
    public sealed class MagicInfo
    {
        public string DisplayName = "";
        public string SetId = "";
        public int Rarity = -1;
        public List<Effect> Effects = new List<Effect>();
    }
}
