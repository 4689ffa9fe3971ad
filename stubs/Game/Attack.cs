// Stand-in for the game's Attack class (host): one weapon attack (costs, melee hits, projectile launch, bow draw).
using System.Collections.Generic;
using UnityEngine;

public class Attack
{
    public enum AttackType { Horizontal, Projectile, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public string m_drawAnimationState = "";
    public float m_attackStamina = 10f, m_attackEitr, m_attackHealth, m_attackHealthPercentage;
    public float m_attackRange = 1.5f, m_attackHeight = 1f, m_attackOffset, m_attackAngle = 90f;
    public float m_hitTime = 0.3f, m_attackDuration = 0.8f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public bool m_isHomeItem;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_time;
    public bool m_wasInAttack, m_projectileAttackStarted, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt;
        // The hit comes from the timer here, whereas the game triggers it from an animation event.
        if (!m_wasInAttack && m_time >= m_hitTime)
        {
            m_wasInAttack = true;
            if (IsProjectile()) { m_projectileAttackStarted = true; FireProjectile(); }
            else DoMeleeAttack();
        }
        if (m_time >= m_attackDuration) m_done = true;
    }

    public bool IsDone() => m_done;
    public void Stop() => m_done = true;
    public void Abort() { m_done = true; m_wasInAttack = true; }

    bool IsProjectile() => m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile;
    bool NeedsAmmo() => m_weapon != null && !string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType);

    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        return m_bowDraw && character && (!NeedsAmmo() || character.GetAmmoItem() != null);
    }

    // The weapon's cost, lowered by up to a third with the wielder's skill in it.
    public float GetAttackStamina()
    {
        float skill = m_character && m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        return m_attackStamina * (1f - 0.33f * skill);
    }

    public static float GetAttackEitr(Character character, ItemDrop.ItemData item)
    {
        Attack attack = item?.m_shared?.m_attack;
        return attack == null ? 0f : attack.m_attackEitr;
    }

    public float GetAttackHealth() => m_attackHealth + (m_character ? m_character.GetMaxHealth() * m_attackHealthPercentage / 100f : 0f);

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        spawnPoint = t.position + Vector3.up * m_attackHeight + t.forward * m_attackOffset;
        aimDir = m_character.GetAimDir(spawnPoint);
    }

    void FireProjectile()
    {
        if (!m_character) return;
        ItemDrop.ItemData ammo = NeedsAmmo() ? m_character.GetAmmoItem() : null;
        Attack ammoAttack = ammo?.m_shared?.m_attack;
        GameObject prefab = ammoAttack != null && ammoAttack.m_attackProjectile ? ammoAttack.m_attackProjectile : m_attackProjectile;
        if (ammo != null) m_character.GetInventory().RemoveItem(ammo, 1);
        GetProjectileSpawnPoint(out Vector3 spawn, out Vector3 aim);
        if (!prefab) return;
        GameObject shot = Object.Instantiate(prefab, spawn, Quaternion.LookRotation(aim));
        Vector3 velocity = aim * (m_projectileVel + (ammoAttack?.m_projectileVel ?? 0f));
        Rigidbody body = shot.GetComponent<Rigidbody>();
        if (body) body.linearVelocity = velocity;
        // The shot carries its shooter and the weapon's and ammo's damage.
        HitData.DamageTypes damage = m_weapon != null ? m_weapon.GetDamage() : default;
        if (ammo != null) damage.Add(ammo.GetDamage());
        shot.GetComponent<Projectile>()?.Setup(m_character, velocity, damage);
    }

    // Hits every enemy character and every destructible (trees, logs, rocks, pieces) inside the swing's reach and arc.
    public void DoMeleeAttack()
    {
        if (!m_character) return;
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight + t.forward * m_attackOffset;
        bool hitSomething = false;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!target || target == m_character || target.IsDead() || !BaseAI.IsEnemy(m_character, target)) continue;
            if (!InReach(origin, t.forward, target.GetCenterPoint())) continue;
            target.Damage(MakeHit(target.GetCenterPoint(), t.forward));
            hitSomething = true;
        }
        var seen = new HashSet<IDestructible>();
        foreach (Collider col in Physics.OverlapSphere(origin, m_attackRange))
        {
            IDestructible destructible = col ? col.GetComponentInParent<IDestructible>() : null;
            if (destructible == null || destructible is Character || !seen.Add(destructible)) continue;
            Vector3 point = col.ClosestPoint(origin);
            if (!InReach(origin, t.forward, point)) continue;
            destructible.Damage(MakeHit(point, t.forward));
            hitSomething = true;
        }
        if (hitSomething && m_weapon != null) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    bool InReach(Vector3 origin, Vector3 forward, Vector3 point)
    {
        Vector3 delta = point - origin;
        if (delta.magnitude > m_attackRange) return false;
        delta.y = 0f;
        return delta.sqrMagnitude < 0.0001f || Vector3.Angle(forward, delta) <= m_attackAngle * 0.5f;
    }

    HitData MakeHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData { m_point = point, m_dir = dir };
        if (m_weapon != null) { hit.m_damage = m_weapon.GetDamage(); hit.m_toolTier = m_weapon.m_shared.m_toolTier; }
        hit.SetAttacker(m_character);
        return hit;
    }
}
