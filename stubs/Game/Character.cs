// Stand-in for the game's Character class (a living creature or player: health, damage, death, status effects; only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
public enum Faction
{
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned
}

    private static readonly List<Character> s_characters = new List<Character>();

public string m_name = "";
public Faction m_faction = Faction.AnimalsVeg;
public bool m_boss;
public float m_health = 10f;
public HitData.DamageModifiers m_damageModifiers;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected HitData m_lastHit;
    protected bool m_iceShoes;
    protected bool m_tamed;
    protected int m_level = 1;
    protected float m_currentHealth = -1f;
    protected float m_maxHealth = -1f;
    protected bool m_dead;
    protected float m_staggerDamage;

    protected virtual void Awake()
{
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        if (m_maxHealth < 0f)
        {
            m_maxHealth = m_health;
        }
        if (m_currentHealth < 0f)
        {
            m_currentHealth = m_maxHealth;
        }
}

    protected virtual void OnDestroy()
{
        s_characters.Remove(this);
}

    protected virtual void Update()
{
        if (!m_dead)
        {
            m_staggerTimer -= Time.deltaTime;
            m_seman.Update(Time.deltaTime);
        }
}

public static List<Character> GetAllCharacters()
{
        return s_characters;
}

public SEMan GetSEMan()
{
        return m_seman;
}

public virtual bool IsPlayer()
{
        return false;
}

public bool IsTamed()
{
        return m_tamed;
}

public void SetTamed(bool tamed)
{
        m_tamed = tamed;
}

public bool IsBoss()
{
        return m_boss;
}

public int GetLevel()
{
        return m_level;
}

public void SetLevel(int level)
{
        m_level = level;
}

public ZDOID GetZDOID()
{
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : default(ZDOID);
}

public float GetHealth()
{
        return m_currentHealth;
}

public void SetHealth(float health)
{
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_currentHealth <= 0f)
        {
            CheckDeath();
        }
}

public float GetMaxHealth()
{
        return m_maxHealth;
}

public virtual void SetMaxHealth(float health)
{
        m_maxHealth = health;
        if (m_currentHealth > m_maxHealth)
        {
            m_currentHealth = m_maxHealth;
        }
}

public float GetHealthPercentage()
{
        return m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f;
}

/// <summary>
/// showText is ignored in this stub; in the game, healing shows a floating heal number when it is
/// true.
/// </summary>
public void Heal(float hp, bool showText = true)
{
        if (m_dead || hp <= 0f)
        {
            return;
        }
        m_currentHealth = Mathf.Min(m_currentHealth + hp, GetMaxHealth());
}

public bool IsDead()
{
        return m_dead;
}

public Vector3 GetCenterPoint()
{
        // A fixed point one unit above the position in this stub, while the game takes the centre
        // of the creature's collider bounds.
        return transform.position + Vector3.up;
}

    // A hit: the routed call runs here at once (one process is server and client).
    [MethodImpl(MethodImplOptions.NoInlining)]
public void Damage(HitData hit)
{
        RPC_Damage(0L, hit);
}

    // The owner applies the hit: status effects and the creature's own modifiers scale it by type, then health drops.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
{
        if (m_dead || hit == null)
        {
            return;
        }
        m_lastHit = hit;
        Character attacker = hit.GetAttacker();
        if (BlockAttack(hit, attacker))
        {
            hit.m_blockable = false;
        }
        m_seman.OnDamaged(hit, attacker);
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.m_damage.ApplyResistance(mods, out HitData.DamageModifier significant);
        float stagger = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_lightning;
        if (stagger > 0f && AddStaggerDamage(stagger * hit.m_staggerMultiplier, hit.m_dir))
        {
            Stagger(hit.m_dir);
        }
        float fire = hit.m_damage.m_fire;
        ApplyDamage(hit, true, true, significant);
        if (m_dead)
        {
            return;
        }
        if (fire > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true, hit.m_itemLevel) is SE_Burning burning)
        {
            burning.AddFireDamage(fire);
        }
        if (hit.m_statusEffectHash != 0)
        {
            StatusEffect se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel);
            if (se != null)
            {
                se.SetAttacker(attacker);
            }
        }
}

    // Only humanoids block.
    protected virtual bool BlockAttack(HitData hit, Character attacker)
{
        return false;
}

public HitData.DamageModifiers GetDamageModifiers()
{
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
}

    [MethodImpl(MethodImplOptions.NoInlining)]
public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
{
        if (m_dead)
        {
            return;
        }
        // showDamageText, triggerEffects and mod are ignored in this stub, so no damage text or
        // hit effects appear; in the game, these arguments drive exactly those.
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        m_currentHealth -= total;
        if (m_currentHealth <= 0f)
        {
            CheckDeath();
        }
}

    // Stagger builds up with the hit's physical damage; a third of max health worth of it staggers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool AddStaggerDamage(float damage, Vector3 forceDirection)
{
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() / 3f)
        {
            m_staggerDamage = 0f;
            return true;
        }
        return false;
}

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Stagger(Vector3 forceDirection)
{
        m_staggerTimer = 1f;
}

    // A stagger lasts one second.
    protected float m_staggerTimer;

public bool IsStaggering()
{
        return m_staggerTimer > 0f;
}

    [MethodImpl(MethodImplOptions.NoInlining)]
public void CheckDeath()
{
        if (m_dead || m_currentHealth > 0f)
        {
            return;
        }
        m_dead = true;
        OnDeath();
}

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
{
        s_characters.Remove(this);
        if (IsPlayer() || gameObject == null)
        {
            return;
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.DropItems(transform.position);
        }
        Destroy(gameObject);
}

public virtual float GetSkillFactor(Skills.SkillType skill)
{
        return 0f;
}

public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
{
}

public virtual bool HaveStamina(float amount = 0f)
{
        return true;
}

public virtual void UseStamina(float stamina)
{
}

public virtual void AddStamina(float stamina)
{
}

public virtual bool HaveEitr(float amount = 0f)
{
        return true;
}

public virtual void UseEitr(float eitr)
{
}

public virtual void AddEitr(float eitr)
{
}

public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool playSound = true)
{
}

public bool InInterior()
{
        return m_inInterior;
}

public Vector3 GetHeadPoint()
{
        // A fixed 1.8 units above the position in this stub; the game reads the position of the
        // creature's head transform instead.
        return transform.position + Vector3.up * 1.8f;
}

public Vector3 GetVelocity()
{
        return m_velocity;
}

public bool IsOnGround()
{
        // Here simply "not swimming", whereas the game checks actual ground contact.
        return !m_swimming;
}

public bool InWater()
{
        return m_swimming;
}

public bool IsSwimming()
{
        return m_swimming;
}

public virtual bool IsCrouching()
{
        return m_crouching;
}

public virtual bool IsTeleporting()
{
        return false;
}

public virtual bool IsRiding()
{
        return false;
}

    protected Vector3 m_velocity;
    protected bool m_swimming;
    protected bool m_crouching;
    protected bool m_inInterior;
}
