// Stand-in for the game's HitData: one hit (its damage by type, where, what tool tier, from whom) with the
// nested DamageTypes (damage per type), DamageModifier (how a target takes a type) and DamageModifiers
// (a target's modifier per type).
using System;
using UnityEngine;

/// <summary>One hit.</summary>
public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public int m_toolTier;
    /// <summary>Whether a player dealt the hit (otherwise the target's m_nonPlayer modifier applies too).</summary>
    public bool m_fromPlayer;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Scales each damage type by the target's modifier for it.</summary>
    public void ApplyResistance(DamageModifiers mods)
    {
        m_damage.m_blunt *= Factor(mods.m_blunt);
        m_damage.m_slash *= Factor(mods.m_slash);
        m_damage.m_pierce *= Factor(mods.m_pierce);
        m_damage.m_chop *= Factor(mods.m_chop);
        m_damage.m_pickaxe *= Factor(mods.m_pickaxe);
        m_damage.m_fire *= Factor(mods.m_fire);
        m_damage.m_frost *= Factor(mods.m_frost);
        m_damage.m_lightning *= Factor(mods.m_lightning);
        m_damage.m_poison *= Factor(mods.m_poison);
        m_damage.m_spirit *= Factor(mods.m_spirit);
        if (!m_fromPlayer) m_damage.Modify(Factor(mods.m_nonPlayer));
    }

    public static float Factor(DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }

    /// <summary>Damage per type.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>The damage that hurts creatures (chop and pickaxe only hit trees and rocks).</summary>
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>Adds <paramref name="other"/> <paramref name="times"/> times.</summary>
        public void Add(DamageTypes other, int times = 1)
        {
            m_damage += other.m_damage * times; m_blunt += other.m_blunt * times; m_slash += other.m_slash * times;
            m_pierce += other.m_pierce * times; m_chop += other.m_chop * times; m_pickaxe += other.m_pickaxe * times;
            m_fire += other.m_fire * times; m_frost += other.m_frost * times; m_lightning += other.m_lightning * times;
            m_poison += other.m_poison * times; m_spirit += other.m_spirit * times;
        }

        public string GetTooltipString()
        {
            string s = "";
            void Line(string token, float v) { if (v > 0f) s += "\n" + token + ": <color=orange>" + v.ToString("0.#") + "</color>"; }
            Line("$inventory_damage", m_damage); Line("$inventory_blunt", m_blunt); Line("$inventory_slash", m_slash);
            Line("$inventory_pierce", m_pierce); Line("$inventory_fire", m_fire); Line("$inventory_frost", m_frost);
            Line("$inventory_lightning", m_lightning); Line("$inventory_poison", m_poison); Line("$inventory_spirit", m_spirit);
            Line("$inventory_chop", m_chop); Line("$inventory_pickaxe", m_pickaxe);
            return s;
        }
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    /// <summary>A target's modifier per damage type.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
        public DamageModifier m_nonPlayer;
    }
}
