// Stand-in for the game's HitData class (host): one hit's damage by type, point, attacker and tool tier, with resistances applied for real.
using System;
using UnityEngine;

/// <summary>
/// Carries one hit's damage split by type, which callers scale with ApplyModifier or cut with
/// ApplyResistance. ApplyResistance multiplies each type's value by the factor of its modifier and
/// reports the modifier of the largest incoming type, with the first type winning a tie and Normal
/// when all are zero. GetAttacker finds the attacker by matching its ZDOID against every live
/// character, and falls back to the stored reference only when no ZDOID was set.
/// </summary>
public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall, Drowning, Burning, Freezing, Poisoned, Impact, Self, Structural }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public DamageTypes Clone() => this;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost, DamageType.Lightning => m_lightning,
            DamageType.Poison => m_poison, DamageType.Spirit => m_spirit, _ => DamageModifier.Normal
        };

        public static float Multiplier(DamageModifier modifier) => modifier switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f, DamageModifier.Immune => 0f, DamageModifier.Ignore => 0f, _ => 1f
        };
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public bool m_ranged;
    public int m_toolTier;
    public HitType m_hitType = HitType.Undefined;
    public ZDOID m_attacker = ZDOID.None;
    public Character m_attackerCharacter;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public bool CheckToolTier(int minToolTier) => m_toolTier >= minToolTier;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
        m_attackerCharacter = attacker;
    }

    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None) return m_attackerCharacter ? m_attackerCharacter : null;
        foreach (Character character in Character.GetAllCharacters())
            if (character && character.GetZDOID() == m_attacker) return character;
        return null;
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        DamageModifier significant = DamageModifier.Normal;
        float largest = 0f;
        void Apply(ref float value, DamageType type)
        {
            DamageModifier modifier = modifiers.GetModifier(type);
            if (value > largest) { largest = value; significant = modifier; }
            value *= DamageModifiers.Multiplier(modifier);
        }
        Apply(ref m_damage.m_blunt, DamageType.Blunt); Apply(ref m_damage.m_slash, DamageType.Slash); Apply(ref m_damage.m_pierce, DamageType.Pierce);
        Apply(ref m_damage.m_chop, DamageType.Chop); Apply(ref m_damage.m_pickaxe, DamageType.Pickaxe); Apply(ref m_damage.m_fire, DamageType.Fire);
        Apply(ref m_damage.m_frost, DamageType.Frost); Apply(ref m_damage.m_lightning, DamageType.Lightning); Apply(ref m_damage.m_poison, DamageType.Poison);
        Apply(ref m_damage.m_spirit, DamageType.Spirit);
        significantModifier = significant;
    }
}
