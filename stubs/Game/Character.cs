// Stand-in for the game's Character class (host): only what the plug-in uses, plain working behaviour.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable, IWaterInteractable
{
    public enum Faction { Players = 0, AnimalsVeg = 1, ForestMonsters = 2, Undead = 3, Demon = 4, MistlandsMonsters = 9, TrainingDummy = 12 }

    static readonly List<Character> s_characters = new List<Character>();
    static readonly int s_groundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");

    public string m_name = "";
    public Faction m_faction = Faction.Players;
    public bool m_boss;
    public int m_level = 1;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_swimSpeed = 2f, m_turnSpeed = 300f;
    public bool m_canSwim = true;
    public float m_swimDepth = 1.4f;
    public Transform m_eye, m_head;
    public GameObject m_visual;
    public EffectList m_deathEffects = new EffectList();
    public Action<float, Character> m_onDamaged;
    public HitData.DamageModifiers m_damageModifiers;
    public HitData m_lastHit;
    public Vector3 m_moveDir, m_lookDir = Vector3.forward, m_currentVel;
    public bool m_run, m_walk, m_wallRunning, m_crouching, m_staggering, m_debugFly;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_blocking;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public SEMan m_seman;
    public bool m_dead;
    public float m_stamina = 50f, m_maxStamina = 50f, m_eitr, m_maxEitr;
    public string m_lastMessage;
    protected float m_currentHealth = -1f, m_maxHealth = -1f, m_noiseRange;
    protected bool m_groundContact;
    protected Ship m_standingOnShip;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (!m_eye) m_eye = transform.Find("EyePos") ?? transform;
        if (!m_visual) m_visual = transform.Find("Visual")?.gameObject ?? gameObject;
        m_seman = new SEMan(this, m_nview);
        // Unset (-1) health reads as full; a stored value comes back from the ZDO.
        if (m_nview && m_nview.IsValid()) m_currentHealth = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_currentHealth);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (IsDead() || (m_nview && m_nview.IsValid() && !m_nview.IsOwner())) return;
        float dt = Time.fixedDeltaTime;
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 4f);
        if (m_debugFly) UpdateDebugFly(dt);
        else { UpdateMotion(dt); UnderWorldCheck(dt); }
        UpdateRotation(m_turnSpeed, dt);
        UpdateGroundTilt(dt);
        // A humanoid's running attack lands its hit and ends as time passes.
        if (this is Humanoid humanoid && humanoid.m_currentAttack != null) humanoid.m_currentAttack.Update(dt);
        m_seman.Update(dt);
        CheckDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    // A point is inside an interior when it lies in the box of a live dungeon.
    public static bool InInterior(Vector3 point) => DungeonGenerator.Contains(point);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool InInterior() => InInterior(transform.position);

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public Faction GetFaction() => m_faction;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public HitData.DamageModifiers GetDamageModifiers(object weakSpot = null) => m_damageModifiers;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : m_currentVel;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public bool IsOnGround() => m_groundContact;
    public float GetNoiseRange() => m_noiseRange;

    public Vector3 GetCenterPoint()
    {
        Collider col = GetComponent<Collider>();
        return col ? col.bounds.center : transform.position + Vector3.up;
    }

    public Vector3 GetHeadPoint() => m_head ? m_head.position : m_eye.position;

    // health
    public float GetHealth() => m_currentHealth >= 0f ? m_currentHealth : GetMaxHealth();
    public float GetMaxHealth() => m_maxHealth >= 0f ? m_maxHealth : m_health;

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_currentHealth);
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (GetHealth() > health) SetHealth(health);
    }

    public void Heal(float hp, bool showText = true) => RPC_Heal(0L, hp, showText);

    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (IsDead() || hp <= 0f) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    /// <summary>
    /// This stub applies the hit at once, while the game's Character sends it as an RPC to the
    /// owning peer.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        RPC_Damage(0L, hit);
    }

    /// <summary>
    /// This stub has no ownership check, while the game's Character drops the hit unless this peer
    /// owns the object.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null) return;
        // A humanoid's raised shield takes the hit first; a full block ends it.
        if (this is Humanoid blocker && blocker.BlockAttack(hit, hit.GetAttacker()) && hit.GetTotalDamage() <= 0f) return;
        // Only players' own equipment armor is taken here.
        float armor = !IsPlayer() ? 0f : GetBodyArmor();
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        float total = hit.GetTotalDamage();
        if (armor > 0f && total > 0f) hit.ApplyModifier(Mathf.Max(total * 0.1f, total - armor) / total);
        ApplyDamage(hit, true, true, mod);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        CheckDeath();
    }

    public void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        m_dead = true;
        OnDeath();
    }

    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, null, 1f, -1);
        CharacterDrop drops = GetComponent<CharacterDrop>();
        if (drops) drops.OnDeath();
        if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // stamina and eitr
    public virtual float GetStamina() => m_stamina;
    public virtual float GetMaxStamina() => m_maxStamina;
    public virtual float GetStaminaPercentage() => GetMaxStamina() > 0f ? GetStamina() / GetMaxStamina() : 0f;
    public virtual bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public virtual void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    public virtual void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    public virtual float GetEitr() => m_eitr;
    public virtual float GetMaxEitr() => m_maxEitr;
    public virtual float GetEitrPercentage() => GetMaxEitr() > 0f ? GetEitr() / GetMaxEitr() : 0f;
    public virtual bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public virtual void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public virtual void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());

    // equipment-derived values, summed over what a humanoid has equipped
    IEnumerable<ItemDrop.ItemData> EquippedItems()
    {
        Inventory inventory = this is Humanoid humanoid ? humanoid.GetInventory() : null;
        if (inventory == null) yield break;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (item != null && item.m_equipped) yield return item;
    }

    public virtual float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in EquippedItems()) armor += item.GetArmor();
        return armor;
    }

    public virtual float GetEquipmentAttackStaminaModifier()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in EquippedItems()) total += item.m_shared.m_attackStaminaModifier;
        return total;
    }

    public virtual float GetEquipmentBlockStaminaModifier()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in EquippedItems()) total += item.m_shared.m_blockStaminaModifier;
        return total;
    }

    public virtual bool IsEncumbered() => false;

    // skills come from a Skills component when the body has one
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        Skills skills = GetComponent<Skills>();
        if (skills) skills.RaiseSkill(skill, value);
    }

    public virtual float GetSkillLevel(Skills.SkillType skill)
    {
        Skills skills = GetComponent<Skills>();
        return skills ? skills.GetSkillLevel(skill) : 0f;
    }

    public virtual float GetSkillFactor(Skills.SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);

    public virtual float GetRandomSkillFactor(Skills.SkillType skill)
    {
        Skills skills = GetComponent<Skills>();
        return skills ? skills.GetRandomSkillFactor(skill) : Mathf.Lerp(0.4f, 1f, GetSkillFactor(skill));
    }

    // states
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool InMinorAction() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsSitting() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsDrawingBow() => false;
    public virtual bool IsBlocking() => m_blocking;
    public virtual bool IsCrouching() => m_crouching;
    public bool IsSneaking() => IsCrouching() && m_moveDir.sqrMagnitude > 0.01f;
    public bool IsStaggering() => m_staggering;
    public bool IsRunning() => m_run && !m_walk && m_moveDir.sqrMagnitude > 0.01f && !IsSwimming();
    public bool CanMove() => !IsDead() && !IsStaggering() && !IsAttached();
    public virtual float GetStealthFactor() => IsCrouching() ? 0.5f : 1f;
    public int GetCurrentAnimHash() => this is Humanoid && InAttack() ? Humanoid.s_animatorTagAttack : 0;

    /// <summary>
    /// This stub reads the world's sea level, while the game's Character tracks the level of the
    /// water or tar volume it stands in.
    /// </summary>
    public float GetLiquidLevel() => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
    public bool InWater() => transform.position.y < GetLiquidLevel();
    public bool IsSwimming() => m_canSwim && transform.position.y < GetLiquidLevel() - m_swimDepth;

    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_lastMessage = msg;

    // movement
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;

    public void SetLookDir(Vector3 dir, float turnSpeed = 0f)
    {
        if (dir.sqrMagnitude <= 0.0001f) return;
        m_lookDir = dir.normalized;
        if (turnSpeed > 0f) UpdateRotation(turnSpeed, Time.fixedDeltaTime);
    }

    public virtual float GetJogSpeedFactor() => 1f;
    public virtual float GetRunSpeedFactor() => 1f;

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        m_lookDir = rot * Vector3.forward;
        StopMovement();
        return true;
    }

    public void StopMovement()
    {
        m_currentVel = Vector3.zero;
        if (m_body && !m_body.isKinematic) m_body.linearVelocity = Vector3.zero;
    }

    public void StopMovementXZ()
    {
        m_currentVel.x = m_currentVel.z = 0f;
        if (m_body && !m_body.isKinematic) m_body.linearVelocity = new Vector3(0f, m_body.linearVelocity.y, 0f);
    }

    public void SetVelocity(Vector3 vel)
    {
        m_currentVel = vel;
        if (m_body && !m_body.isKinematic) m_body.linearVelocity = vel;
    }

    public void ForceJump(Vector3 vel) => SetVelocity(m_currentVel + vel);

    public void OnAutoJump(Vector3 dir, float upVel, float forwardVel) => ForceJump(Vector3.up * upVel + dir.normalized * forwardVel);

    public void UpdateMotion(float dt)
    {
        float speed = IsSwimming() ? m_swimSpeed : m_walk ? m_walkSpeed : m_run ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        Vector3 dir = m_moveDir; dir.y = 0f;
        Vector3 vel = CanMove() ? Vector3.ClampMagnitude(dir, 1f) * speed : Vector3.zero;
        vel.y = m_currentVel.y;
        SetVelocity(vel);
        Vector3 pos = transform.position + new Vector3(vel.x, 0f, vel.z) * dt;
        // Stands on whatever solid surface is just below the feet.
        m_groundContact = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1f, s_groundMask, QueryTriggerInteraction.Ignore);
        m_standingOnShip = m_groundContact ? hit.collider.GetComponentInParent<Ship>() : null;
        if (m_groundContact) { pos.y = hit.point.y; m_currentVel.y = 0f; }
        transform.position = pos;
    }

    public void UpdateDebugFly(float dt) => transform.position += m_moveDir * (m_run ? m_runSpeed : m_speed) * dt;

    public void UnderWorldCheck(float dt)
    {
        float floor = GetLiquidLevel() - 1000f;
        if (transform.position.y < floor) { transform.position = new Vector3(transform.position.x, GetLiquidLevel(), transform.position.z); StopMovement(); }
    }

    public void UpdateGroundTilt(float dt)
    {
        if (m_visual && m_visual != gameObject && !m_groundContact) m_visual.transform.localRotation = Quaternion.identity;
    }

    public void UpdateRotation(float turnSpeed, float dt)
    {
        Vector3 look = m_lookDir; look.y = 0f;
        if (look.sqrMagnitude < 0.0001f) return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look), turnSpeed * dt);
    }
}
