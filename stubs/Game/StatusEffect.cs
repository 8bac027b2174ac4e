// Stand-in for the game's StatusEffect (only the members the plugins use).
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public bool m_cooldownIcon;
    public EffectList m_startEffects = new EffectList();
    protected Character m_character;
    protected float m_time;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    /// <summary>
    /// This stub only stores the character; m_startEffects is never played, whereas the game's
    /// Setup also triggers the effect's start effects on the character.
    /// </summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void SetAttacker(Character attacker)
    {
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual void ModifyArmor(float baseArmor, ref float armor)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public virtual void Stop()
    {
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    // The whole seconds left while the effect has a lifetime, else nothing.
    public virtual string GetIconText()
    {
        return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    }

    // A copy for one character; it keeps the template's name, so its hash stays the same.
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }
}
