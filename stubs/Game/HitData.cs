// Stand-in for the game's HitData class (one hit: its damage by type, attacker and modifiers; only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
public DamageTypes m_damage;
public Vector3 m_point;
public Vector3 m_dir;
public HitType m_hitType;
public ZDOID m_attacker;
public Skills.SkillType m_skill;
public bool m_ranged;
public int m_statusEffectHash;
public int m_itemLevel;
public float m_pushForce;
public float m_backstabBonus = 1f;
public float m_staggerMultiplier = 1f;
public bool m_blockable = true;

public enum HitType
{
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean
}

    [System.Flags]
public enum DamageType
{
        Damage = 1,
        Blunt = 2,
        Slash = 4,
        Pierce = 8,
        Chop = 16,
        Pickaxe = 32,
        Fire = 64,
        Frost = 128,
        Lightning = 256,
        Poison = 512,
        Spirit = 1024,
        Physical = Blunt | Slash | Pierce | Chop | Pickaxe,
        Elemental = Fire | Frost | Lightning
}

public enum DamageModifier
{
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
}

public struct DamageModPair
{
        public DamageType m_type;
        public DamageModifier m_modifier;
}

    // The modifier of each damage type for one creature, and their merge with status effect lists.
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

        // A stronger modifier replaces a weaker one; Ignore and Immune win over the rest.
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
            {
                foreach (DamageType t in new[] { DamageType.Blunt, DamageType.Slash, DamageType.Pierce, DamageType.Chop, DamageType.Pickaxe,
                    DamageType.Fire, DamageType.Frost, DamageType.Lightning, DamageType.Poison, DamageType.Spirit })
                {
                    if ((pair.m_type & t) == 0)
                    {
                        continue;
                    }
                    DamageModifier cur = GetModifier(t);
                    if (Rank(pair.m_modifier) > Rank(cur))
                    {
                        SetModifier(t, pair.m_modifier);
                    }
                }
            }
        }

        private static int Rank(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Ignore: return 8;
                case DamageModifier.Immune: return 7;
                case DamageModifier.VeryResistant: return 6;
                case DamageModifier.Resistant: return 5;
                case DamageModifier.SlightlyResistant: return 4;
                case DamageModifier.VeryWeak: return 3;
                case DamageModifier.Weak: return 2;
                case DamageModifier.SlightlyWeak: return 1;
                default: return 0;
            }
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        private void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }
}

    // The damage of one hit by type.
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

        // Chop and pickaxe damage only hurt trees and rocks, so a creature's total leaves them out.
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalBlockableDamage()
        {
            return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        // Each type is scaled by its modifier: resistant halves, weak adds half, immune removes it.
        public void ApplyResistance(DamageModifiers mods, out DamageModifier significant)
        {
            significant = DamageModifier.Normal;
            m_blunt = ApplyOne(m_blunt, mods.m_blunt, ref significant);
            m_slash = ApplyOne(m_slash, mods.m_slash, ref significant);
            m_pierce = ApplyOne(m_pierce, mods.m_pierce, ref significant);
            m_chop = ApplyOne(m_chop, mods.m_chop, ref significant);
            m_pickaxe = ApplyOne(m_pickaxe, mods.m_pickaxe, ref significant);
            m_fire = ApplyOne(m_fire, mods.m_fire, ref significant);
            m_frost = ApplyOne(m_frost, mods.m_frost, ref significant);
            m_lightning = ApplyOne(m_lightning, mods.m_lightning, ref significant);
            m_poison = ApplyOne(m_poison, mods.m_poison, ref significant);
            m_spirit = ApplyOne(m_spirit, mods.m_spirit, ref significant);
        }

        private static float ApplyOne(float dmg, DamageModifier mod, ref DamageModifier significant)
        {
            if (dmg <= 0f)
            {
                return dmg;
            }
            if (mod != DamageModifier.Normal && mod != DamageModifier.Ignore)
            {
                significant = mod;
            }
            switch (mod)
            {
                case DamageModifier.Resistant: return dmg * 0.5f;
                case DamageModifier.VeryResistant: return dmg * 0.25f;
                case DamageModifier.SlightlyResistant: return dmg * 0.75f;
                case DamageModifier.Weak: return dmg * 1.5f;
                case DamageModifier.VeryWeak: return dmg * 2f;
                case DamageModifier.SlightlyWeak: return dmg * 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return dmg;
            }
        }
}

public float GetTotalDamage()
{
        return m_damage.GetTotalDamage();
}

public float GetTotalBlockableDamage()
{
        return m_damage.GetTotalBlockableDamage();
}

public HitData Clone()
{
        return (HitData)MemberwiseClone();
}

public void SetAttacker(Character attacker)
{
        m_attacker = attacker != null ? attacker.GetZDOID() : default(ZDOID);
}

    // The attacker is the live character whose network id the hit carries.
public Character GetAttacker()
{
        if (m_attacker == default(ZDOID))
        {
            return null;
        }
        // The game finds the attacker by looking its id up in the network scene. This stub instead
        // scans Character.GetAllCharacters() and returns the first character whose id matches.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && c.GetZDOID() == m_attacker)
            {
                return c;
            }
        }
        return null;
}
}
