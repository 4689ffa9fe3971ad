/*
 * Drives a humanoid's bow or projectile attack against a character or a structure, through a
 * component that Tick or TickStructure adds on first use. Each step records lastTick, and
 * Controlled lapses 0.25 seconds after the last step, so Update stops the agent once ticks cease.
 * Step tries these branches in turn: wait on a running native shot, retreat through RangedSpacing,
 * defend at close range, reposition for range or line of sight, and finally Fire. Fire charges a
 * BowCycle and releases through Humanoid.StartAttack. While Controlled, two patches skip the
 * player's native bow-draw update and replace GetAimDir with Aim's ballistic direction.
 * RangedRules holds the pure range, draw-time and arc formulas.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public sealed class RangedCombat : MonoBehaviour
{
    /// <summary>
    /// Reflection handles into private fields: Draw receives the cycle's accumulated draw so the
    /// native release sees it, and CurrentAttack is read to detect an unfinished native attack.
    /// </summary>
    private static readonly FieldInfo Draw = AccessTools.Field(typeof(Humanoid), "m_attackDrawTime");
    private static readonly FieldInfo CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
    private static readonly FieldInfo ShotTime = AccessTools.Field(typeof(Attack), "m_time");
    private static readonly FieldInfo ShotEntered = AccessTools.Field(typeof(Attack), "m_wasInAttack");
    private static readonly FieldInfo ProjectileStarted = AccessTools.Field(typeof(Attack), "m_projectileAttackStarted");
    /// <summary>
    /// Reused buffer for line-of-sight rays; when it fills, ClearShot falls back to RaycastAll.
    /// </summary>
    private readonly RaycastHit[] rayHits = new RaycastHit[32];
    /// <summary>
    /// Yaw offsets in degrees tried in order when backing off: straight away, then 45 degrees to
    /// either side.
    /// </summary>
    private static readonly float[] EscapeAngles = { 0f, 45f, -45f };
    private Humanoid body;
    private Character target;
    private Component structure;
    private Collider structureCollider;
    private ItemDrop.ItemData weapon;
    private readonly BowCycle cycle = new();
    private float lastTick;
    private float repath;
    private float retry;
    private readonly RangedSpacing spacing = new();
    private float nextRefusalLog;
    private string drawAnimation;
    private bool releasing;
    /// <summary>
    /// Line-of-sight cache for CurrentShot, valid until sightUntil and only for sightTarget
    /// measured between sightFrom and sightTo.
    /// </summary>
    private float sightUntil;
    private Character sightTarget;
    private Vector3 sightFrom;
    private Vector3 sightTo;
    private bool sight;
    private string sightBlocker;
    /// <summary>
    /// Marks when the current target and status pair began, so Observe reports only a state that
    /// has persisted.
    /// </summary>
    private string observedStatus;
    private Character observedTarget;
    private float observedAt;
    /// <summary>
    /// Shared throttle for state notices from AwaitNativeShot and Observe, at most one per 12
    /// seconds.
    /// </summary>
    private float nextStateLog;

    /// <summary>
    /// False when the body is missing or holds no Attack; true while its current Attack reports it
    /// is not done.
    /// </summary>
    private bool NativeShotActive
    {
        get
        {
            Attack attack = body && CurrentAttack.GetValue(body) is Attack current ? current : null;
            return attack != null && !attack.IsDone();
        }
    }

    /// <summary>
    /// Returns true while an unfinished native attack exists, so callers hold position. When
    /// BowCycle.UnstartedTimedOut judges that the attack never got going, it aborts and stops it,
    /// clears it, resets the draw and delays the next try by 0.5 seconds, but still returns true
    /// for this tick. Returns false only when no unfinished attack exists.
    /// </summary>
    private bool AwaitNativeShot()
    {
        if (CurrentAttack.GetValue(body) is not Attack attack || attack.IsDone()) return false;
        if (!BowCycle.UnstartedTimedOut((float)ShotTime.GetValue(attack), (bool)ShotEntered.GetValue(attack), (bool)ProjectileStarted.GetValue(attack), body.InAttack()))
            return true;

        // Without this, a ranged unit keeps issuing new animations and
        // therefore never departs from its assigned firing position.
        attack.Abort();
        attack.Stop();
        // Clears the field only if it still holds the aborted attack, so any newer attack set in
        // the meantime is kept.
        if (CurrentAttack.GetValue(body) == attack) CurrentAttack.SetValue(body, null);
        ResetDraw(true);
        retry = Time.time + 0.5f;
        Status = "Retomando preparação do disparo";
        if (Time.time >= nextStateLog)
        {
            nextStateLog = Time.time + 12f;
            Plugin.Instance?.RangedStateNotice(body, target, weapon, Status, "");
        }
        return true;
    }

    /// <summary>
    /// Delegates to BowCycle.AimingIsNotAShot with four inputs: whether Fire is inside StartAttack,
    /// whether the weapon draws, whether the cycle holds any draw, and whether a native shot is
    /// running.
    /// </summary>
    public bool ReleaseFromAim => BowCycle.AimingIsNotAShot(releasing, weapon?.m_shared?.m_attack?.m_bowDraw == true,
        cycle.Drawn > 0f, NativeShotActive);

    /// <summary>
    /// Example: if the cached result is under 0.2 s old and the shooter has moved 1.5 m (2.25
    /// squared, within 4), it is reused. A move of 2.5 m (6.25) or a new target forces a fresh
    /// ClearShot and restarts the window.
    /// </summary>
    private bool CurrentShot(Character enemy)
    {
        // Reuse the last line-of-sight result briefly while shooter and
        // target stay close to where it was measured.
        Vector3 shooter = CharacterAnchor.Head(body), point = enemy.GetCenterPoint();
        bool same = sightTarget == enemy && Time.time < sightUntil && (shooter - sightFrom).sqrMagnitude <= 4f && (point - sightTo).sqrMagnitude <= 4f;

        if (!same)
        {
            sightTarget = enemy;
            sightUntil = Time.time + 0.2f;
            sightFrom = shooter;
            sightTo = point;
            sight = ClearShot(shooter, enemy, out sightBlocker);
        }

        return sight;
    }

    public string Status { get; private set; }
    /// <summary>
    /// True only when all of these hold: strategic mode is on, there is a structure or a live,
    /// capable, unheld target, the body is not incapacitated, and a step ran within the last 0.25
    /// seconds.
    /// </summary>
    public bool Controlled => Plugin.Ready && Plugin.Strategic && (structure || (target && !target.IsDead() && !BodyHealth.Incapacitated(target) && !PrisonerCustody.Held(target))) &&
        Time.time - lastTick < 0.25f && !BodyHealth.Incapacitated(body);

    public static bool IsRanged(Humanoid actor) =>
        actor && IsRangedWeapon(actor.GetCurrentWeapon());

    /// <summary>
    /// A weapon counts as ranged if it is a Bow item or its attack is of Projectile type; an item
    /// without an attack never counts.
    /// </summary>
    internal static bool IsRangedWeapon(ItemDrop.ItemData item) =>
        item?.m_shared?.m_attack != null &&
        (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || item.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile);

    /// <summary>
    /// Clears the draw, the retreat timing and both target kinds; does nothing for a null actor or
    /// one without the component. Navigation is left to the caller.
    /// </summary>
    public static void Stop(Humanoid actor)
    {
        RangedCombat agent = actor ? actor.GetComponent<RangedCombat>() : null;
        if (!agent) return;
        agent.ResetDraw(true);
        agent.spacing.Reset();
        agent.target = null;
        agent.structure = null;
        agent.structureCollider = null;
    }

    /// <summary>
    /// Per-tick entry for fighting a character: it rebinds the body each time, steps, then lets
    /// Observe log a lingering state. The returned status text is for the caller.
    /// </summary>
    public static string Tick(Humanoid actor, Character enemy, Navigation nav, float dt)
    {
        RangedCombat agent = actor.GetComponent<RangedCombat>();
        if (!agent) agent = actor.gameObject.AddComponent<RangedCombat>();
        agent.body = actor;
        agent.Step(enemy, nav, dt);
        agent.Observe();
        return agent.Status;
    }

    /// <summary>
    /// Structure counterpart of Tick; Observe is not called here.
    /// </summary>
    public static string TickStructure(Humanoid actor, Component victim, Collider collider, Navigation nav, float dt)
    {
        RangedCombat agent = actor.GetComponent<RangedCombat>();
        if (!agent) agent = actor.gameObject.AddComponent<RangedCombat>();
        agent.body = actor;
        agent.StepStructure(victim, collider, nav, dt);
        return agent.Status;
    }

    /// <summary>
    /// Reports the outcome to BowCycle. With accepted, which is the default, it also zeroes the
    /// native draw time and clears the draw animation flag. A refused shot leaves both untouched.
    /// </summary>
    private void ResetDraw(bool accepted = true)
    {
        cycle.Result(accepted);
        if (!accepted) return;
        if (body)
        {
            Draw.SetValue(body, 0f);
            ZSyncAnimation anim = body.GetComponent<ZSyncAnimation>();
            if (anim && !string.IsNullOrEmpty(drawAnimation)) anim.SetBool(drawAnimation, false);
        }
        drawAnimation = null;
    }

    /// <summary>
    /// Logs a state only after the same target and status have lasted 4 seconds, never for the
    /// firing states, and at most every 12 seconds. For the line-of-sight search the notice names
    /// the blocking collider.
    /// </summary>
    private void Observe()
    {
        if (!body || !target || string.IsNullOrEmpty(Status)) return;

        if (observedTarget != target || observedStatus != Status)
        {
            observedTarget = target;
            observedStatus = Status;
            observedAt = Time.time;
        }

        if (Status is "Atirando" or "Preparando disparo" or "Aguardando liberação do disparo") return;
        if (Time.time - observedAt < 4f || Time.time < nextStateLog) return;

        nextStateLog = Time.time + 12f;
        Plugin.Instance?.RangedStateNotice(body, target, weapon, Status,
            Status == "Buscando linha de tiro" ? sightBlocker : "");
    }

    private bool ClearShot(Vector3 origin, Character enemy) => ClearShot(origin, enemy, out _);

    /// <summary>
    /// Returns true when this tick is spent moving away. A running retreat continues while
    /// RangedSpacing allows it and navigation is active; otherwise navigation stops. A new retreat
    /// may start only for bow-type weapons not mid-draw, with the enemy under 4.5 m and the
    /// cooldown passed.
    /// </summary>
    private bool Retreat(Character enemy, Navigation nav, float dt, float distance)
    {
        if (spacing.Retreating)
        {
            if (spacing.Continue(Time.time, distance) && nav.Active)
            {
                nav.Tick(dt);
                Status = "Recuando para atirar";
                return true;
            }

            nav.Stop("Parado");
        }

        bool bow = weapon.m_shared.m_attack.m_bowDraw || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        if (!spacing.MayStart(Time.time, distance, bow, cycle.Drawn > 0f)) return false;

        Vector3 away = SteeringMath.HorizontalUnit(body.transform.position - enemy.transform.position);
        // An enemy on the shooter's spot gives no direction, so back off opposite the facing.
        if (away.sqrMagnitude < 0.1f) away = -body.transform.forward;

        // Each candidate lies 3.5 m out. It must hit ground within 5 m below a point 2 m up, with
        // a normal y of at least 0.6 (slopes up to about 53 degrees), and have a humanoid path.
        foreach (float angle in EscapeAngles)
        {
            Vector3 candidate = body.transform.position + Quaternion.Euler(0f, angle, 0f) * away * 3.5f;
            if (!Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 5f,
                    LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore)
                || hit.normal.y < 0.6f) continue;

            candidate = hit.point;
            if (!Pathfinding.instance || !Pathfinding.instance.HavePath(body.transform.position, candidate,
                    Pathfinding.AgentType.Humanoid))
                continue;

            // Begin gets the skill-adjusted draw time, so the cooldown before another retreat
            // covers a full draw; the draw is reset because the shooter is moving.
            spacing.Begin(Time.time, RangedRules.DrawTime(
                weapon.m_shared.m_attack.m_drawDurationMin, body.GetSkillFactor(weapon.m_shared.m_skillType)));
            ResetDraw(true);
            nav.Move(candidate);
            nav.Tick(dt);
            Status = "Recuando para atirar";
            return true;
        }

        // All three directions failed, so the spacing cooldown delays the next attempt by one
        // second.
        spacing.Failed(Time.time);
        return false;
    }

    private bool ClearShot(Vector3 origin, Character enemy, out string blocker)
    {
        return ClearShot(origin, enemy.GetCenterPoint(), enemy, null, out blocker);
    }

    /// <summary>
    /// Checks every hit along the segment, skipping the shooter, the enemy (including colliders
    /// that resolve to either) and anything under the surface transform. The first other hit blocks
    /// and is reported by name and layer. Water, UI and trigger colliders are never considered.
    /// </summary>
    private bool ClearShot(Vector3 origin, Vector3 point, Character enemy, Component surface, out string blocker)
    {
        blocker = "";
        Vector3 path = point - origin;
        int mask = ~LayerMask.GetMask("water", "UI");

        // Fall back to a full query when the fixed buffer fills up.
        int count = Physics.RaycastNonAlloc(origin, path.normalized, rayHits, path.magnitude, mask, QueryTriggerInteraction.Ignore);
        RaycastHit[] hits = rayHits;
        // A full buffer may have dropped hits, so the query repeats without a limit; hit order
        // does not matter because any non-skipped hit blocks.
        if (count == rayHits.Length)
        {
            hits = Physics.RaycastAll(origin, path.normalized, path.magnitude, mask, QueryTriggerInteraction.Ignore);
            count = hits.Length;
        }
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            if (DownedBodyProxy.Resolve(hit.collider) == body || enemy && DownedBodyProxy.Resolve(hit.collider) == enemy) continue;
            if (surface && hit.collider.transform.IsChildOf(surface.transform)) continue;

            blocker = hit.collider.name + " (" + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Aims at the collider's bounds centre when one is known, else at the structure's pivot.
    /// </summary>
    private Vector3 StructurePoint() =>
        structureCollider ? structureCollider.bounds.center : structure.transform.position;

    /// <summary>
    /// Fires when within range with a clear line from the head, ignoring the structure's own
    /// colliders. Otherwise it reissues a move once per second to a spot 3 m short of the point and
    /// 3 m to the side, snapped to ground found within 25 m below.
    /// </summary>
    private void StepStructure(Component victim, Collider collider, Navigation nav, float dt)
    {
        lastTick = Time.time;
        ItemDrop.ItemData currentWeapon = body.GetCurrentWeapon();
        // A new structure or weapon discards the partial draw and forces an immediate repath.
        if (structure != victim || weapon != currentWeapon) { ResetDraw(); repath = 0f; }
        structure = victim;
        structureCollider = collider;
        target = null;
        weapon = currentWeapon;
        Vector3 point = StructurePoint(), delta = point - body.transform.position;
        Vector3 unit = SteeringMath.HorizontalUnit(delta);
        if (AwaitNativeShot()) { nav.Stop("Parado"); return; }
        float range = RangedRules.Range(weapon.m_shared.m_aiAttackRange);
        if (Vector3.Distance(body.transform.position, point) <= range && ClearShot(CharacterAnchor.Head(body), point, null, structure, out _))
        {
            nav.Stop("Parado");
            if (unit.sqrMagnitude > 0f) body.SetLookDir(unit);
            Fire(null, weapon.m_shared.m_attack, dt);
            return;
        }
        ResetDraw();
        Status = "Buscando linha de tiro para a colmeia";
        if (Time.time >= repath)
        {
            repath = Time.time + 1f;
            Vector3 side = Vector3.Cross(Vector3.up, unit);
            // Example: for unit (1,0,0) the cross product gives side (0,0,-1), so the destination
            // is the point shifted by (-3,0,-3).
            Vector3 destination = point - unit * 3f + side * 3f;
            if (Physics.Raycast(destination + Vector3.up, Vector3.down, out RaycastHit hit, 25f,
                    LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore))
                destination = hit.point;
            else destination.y = body.transform.position.y;
            nav.Move(destination);
        }
        nav.Tick(dt);
    }

    /// <summary>
    /// Each earlier branch returns after handling navigation itself, so Fire is reached only with
    /// the target valid, no native shot pending, no retreat, no defense, and the enemy in range and
    /// in sight.
    /// </summary>
    private void Step(Character enemy, Navigation nav, float dt)
    {
        lastTick = Time.time;
        ItemDrop.ItemData currentWeapon = body.GetCurrentWeapon();
        // Coming from a structure, or switching enemy or weapon, invalidates the partial draw.
        if (structure || target != enemy || weapon != currentWeapon) ResetDraw();
        structure = null;
        structureCollider = null;
        target = enemy;
        weapon = currentWeapon;
        // An invalid target or a non-ranged weapon drops all state through Stop.
        if (!enemy || enemy.IsDead() || BodyHealth.Incapacitated(enemy) || PrisonerCustody.Held(enemy) || !IsRanged(body))
        {
            Stop(body);
            nav.Stop("Parado");
            return;
        }

        Attack attack = weapon.m_shared.m_attack;
        Status = "Disparando";
        if (AwaitNativeShot())
        {
            nav.Stop("Parado");
            body.SetLookDir(SteeringMath.HorizontalUnit(enemy.transform.position - body.transform.position));
            return;
        }
        float distance = Vector3.Distance(body.transform.position, enemy.transform.position), range = RangedRules.Range(weapon.m_shared.m_aiAttackRange);
        if (Retreat(enemy, nav, dt, distance)) return;
        // Within 5 m, Defense.Try may take the tick; the draw is then discarded.
        if (distance < 5f && Defense.Try(body, enemy))
        {
            ResetDraw();
            nav.Stop("Parado");
            Status = "Defendendo";
            return;
        }
        // Out of range, the move goes to the enemy's position. In range but blocked, it steps 4 m
        // to one side, or to the opposite side if an eye point 1.5 m up there is also blocked. The
        // result is snapped to ground within 10 m below a point 4 m up.
        if (distance > range || !CurrentShot(enemy))
        {
            ResetDraw();
            Status = distance > range ? "Buscando alcance de tiro" : "Buscando linha de tiro";
            if (Time.time >= repath)
            {
                repath = Time.time + 1f;
                Vector3 position = enemy.transform.position;
                if (distance <= range)
                {
                    Vector3 toward = SteeringMath.HorizontalUnit(position - body.transform.position);
                    Vector3 side = Vector3.Cross(Vector3.up, toward);
                    position = body.transform.position + side * 4f;
                    if (!ClearShot(position + Vector3.up * 1.5f, enemy)) position = body.transform.position - side * 4f;
                    if (Physics.Raycast(position + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 10f,
                            LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore))
                        position = hit.point;
                }
                nav.Move(position);
            }
            nav.Tick(dt);
            return;
        }

        nav.Stop("Parado");
        body.SetLookDir(SteeringMath.HorizontalUnit(enemy.transform.position - body.transform.position));
        Status = "Atirando";
        Fire(enemy, attack, dt);
    }

    /// <summary>
    /// For draw weapons it charges the cycle each tick and returns until the skill-scaled draw time
    /// is reached; other weapons go straight to release. Release writes the accumulated draw into
    /// the native field and calls StartAttack with releasing set, which ReleaseFromAim sees during
    /// the call.
    /// </summary>
    private void Fire(Character enemy, Attack attack, float dt)
    {
        Status = "Atirando";
        if (Time.time < retry) return;
        if (attack.m_bowDraw)
        {
            // CombatDirector gates only the start of a draw; a draw in progress keeps charging.
            if (cycle.Drawn == 0f && !CombatDirector.CanAttack(body, enemy)) { Status = "Mirando"; return; }
            if (cycle.Drawn == 0f)
            {
                // The up-front check is: drain, adjusted by equipment and status effects, times
                // draw time, plus attack cost, all times the game's stamina rate. Example: drain
                // 10/s, draw 1 s, attack cost 5 and rate 1 need 15 stamina.
                float setup = weapon.GetDrawStaminaDrain();
                setup += setup * body.GetEquipmentAttackStaminaModifier();
                body.GetSEMan()?.ModifyAttackStaminaUsage(setup, ref setup, true);
                // Before starting, check that the stamina for a full draw
                // plus the attack itself is available; while drawing only
                // the per-frame drain is charged.
                float required = (Mathf.Max(0f, setup) * RangedRules.DrawTime(attack.m_drawDurationMin,
                    body.GetSkillFactor(weapon.m_shared.m_skillType)) + CombatEquipment.AttackCost(body, weapon)) * Game.m_staminaRate;
                // A full draw needing at least the maximum stamina can never be afforded, so this
                // is reported rather than waited on.
                if (required > 0f && required >= body.GetMaxStamina()) { retry = Time.time + .5f; Status = "Estamina máxima insuficiente para a puxada completa"; return; }
                if (required > 0f && !body.HaveStamina(required)) { retry = Time.time + .5f; Status = "Recuperando estamina"; return; }
            }
            if (cycle.Drawn == 0f && !attack.StartDraw(body, weapon)) { retry = Time.time + 1f; Status = "Sem munição ou recursos para atirar"; return; }

            float stamina = weapon.GetDrawStaminaDrain();
            // Once fully drawn, holding costs half the drain.
            if (body.GetAttackDrawPercentage() >= 1f) stamina *= 0.5f;
            stamina += stamina * body.GetEquipmentAttackStaminaModifier();
            body.GetSEMan()?.ModifyAttackStaminaUsage(stamina, ref stamina, true);
            float eitr = weapon.GetDrawEitrDrain();
            // The per-tick cost is scaled by dt; if stamina or eitr runs short mid-draw, the draw
            // is dropped.
            if (stamina > 0f && !body.HaveStamina(stamina * dt) || eitr > 0f && !body.HaveEitr(eitr * dt))
            {
                ResetDraw();
                retry = Time.time + 0.5f;
                Status = "Recuperando recursos";
                return;
            }

            body.UseStamina(Mathf.Max(0f, stamina) * dt);
            if (eitr > 0f) body.UseEitr(eitr * dt);
            cycle.Charge(dt);
            Draw.SetValue(body, cycle.Drawn);
            drawAnimation = attack.m_drawAnimationState;
            ZSyncAnimation anim = body.GetComponent<ZSyncAnimation>();
            if (anim && !string.IsNullOrEmpty(drawAnimation))
            {
                anim.SetBool(drawAnimation, true);
                anim.SetFloat("drawpercent", body.GetAttackDrawPercentage());
            }
            Status = "Preparando disparo";
            if (!cycle.Ready(RangedRules.DrawTime(attack.m_drawDurationMin, body.GetSkillFactor(weapon.m_shared.m_skillType))))
                return;
        }

        // Checked again at release for non-draw weapons and for a completed draw.
        if (!CombatDirector.CanAttack(body, enemy)) { Status = "Mirando"; return; }
        // Short pause before the next attempt, whether or not StartAttack accepts.
        retry = Time.time + 0.2f;
        Draw.SetValue(body, cycle.Drawn);
        releasing = true;
        bool accepted;
        // The finally block restores releasing even if StartAttack throws.
        try { accepted = body.StartAttack(enemy, false); }
        finally { releasing = false; }
        // A refused attack goes to ResetDraw(false), keeping the native draw state; refusals are
        // logged at most every 8 seconds.
        ResetDraw(accepted);
        if (accepted) { Status = "Disparando"; return; }
        Status = "Aguardando liberação do disparo";
        if (Time.time >= nextRefusalLog)
        {
            nextRefusalLog = Time.time + 8f;
            Plugin.Instance?.RangedNotice(body, weapon, cycle.Drawn);
        }
    }

    /// <summary>
    /// For draw weapons it raises the aim point to the arc height from RangedRules.Rise. Speed is
    /// bow plus ammo velocity. Gravity comes from the ammo's projectile prefab, else the weapon's,
    /// and is 0 when neither has a Projectile. Other weapons aim straight at the point.
    /// </summary>
    public Vector3 Aim(Vector3 origin)
    {
        Vector3 destination = structure ? StructurePoint() : target.GetCenterPoint();
        Attack attack = weapon?.m_shared?.m_attack;
        if (attack is { m_bowDraw: true })
        {
            Attack ammoAttack = body.GetAmmoItem()?.m_shared?.m_attack;
            float speed = attack.m_projectileVel + (ammoAttack?.m_projectileVel ?? 0f),
                  gravity = ammoAttack?.m_attackProjectile ? ammoAttack.m_attackProjectile.TryGetComponent(out Projectile p) ? p.m_gravity : 0f :
                  attack.m_attackProjectile ? attack.m_attackProjectile.TryGetComponent(out p) ? p.m_gravity : 0f : 0f;
            Vector3 offset = destination - origin;
            float horizontal = new Vector2(offset.x, offset.z).magnitude;
            destination.y = origin.y + RangedRules.Rise(horizontal, offset.y, speed, gravity);
        }
        return (destination - origin).normalized;
    }

    /// <summary>
    /// The is-not-null tests check the raw reference, so a destroyed object still enters here;
    /// Controlled then fails and Stop clears it.
    /// </summary>
    private void Update()
    {
        if (target is not null || structure is not null)
        {
            if (!Controlled || !IsRanged(body)) Stop(body);
        }
    }

    /// <summary>
    /// Disabling the component applies the accepted reset, zeroing the native draw.
    /// </summary>
    private void OnDisable() => ResetDraw();
}

[HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
internal static class RtsBowDraw
{
    /// <summary>
    /// Skipping the native draw update while controlled leaves drawing entirely to Fire.
    /// </summary>
    private static bool Prefix(Player __instance) => __instance.GetComponent<RangedCombat>()?.Controlled != true;
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAimDir))]
internal static class RtsProjectileAim
{
    private static void Postfix(Humanoid __instance, Vector3 __0, ref Vector3 __result)
    {
        RangedCombat agent = __instance.GetComponent<RangedCombat>();
        // While controlled, the native aim direction is replaced by Aim's result for the given
        // origin.
        if (agent && agent.Controlled) __result = agent.Aim(__0);
    }
}

public static class RangedRules
{
    /// <summary>
    /// Configured ranges under 8 m fall back to 25 m, and others are capped at 40. Example: 6 gives
    /// 25, 30 gives 30, 50 gives 40.
    /// </summary>
    public static float Range(float configured) => configured < 8f ? 25f : Math.Min(40f, configured);

    /// <summary>
    /// Skill, clamped to [0,1], cuts up to 80% of the base time, with a floor of 0.1 s. Example:
    /// base 2 s at skill 0.5 gives 2 × 0.6 = 1.2 s.
    /// </summary>
    public static float DrawTime(float baseTime, float skill) =>
        Math.Max(0.1f, baseTime * (1f - 0.8f * Math.Max(0f, Math.Min(1f, skill))));

    // Solve the native projectile's ballistic arc at the known horizontal
    // range.
    public static float Rise(float horizontal, float height, float speed, float gravity)
    {
        // Returns the aim height for the flatter launch angle. The lift is (v² − √(v⁴ − g(gx² +
        // 2yv²)))/g; a negative discriminant (out of reach) or degenerate input aims at the plain
        // height. Example: v 10, g 10, x 5, y 0 gives inside 7500 and rise (100 − 86.6)/10 ≈ 1.34.
        if (horizontal < .1f || speed <= 0f || gravity <= 0f) return height;
        double squared = speed * speed;
        double inside = squared * squared - gravity * (gravity * horizontal * horizontal + 2f * height * squared);
        return inside < 0 ? height : (float)((squared - Math.Sqrt(inside)) / gravity);
    }
}

/// <summary>
/// A retreat lasts at most 1.4 s or until the enemy is 7 m away. The next one waits at least
/// max(2.5, draw + 1.5) s after that, and a failed search waits one second.
/// </summary>
public sealed class RangedSpacing
{
    private float until, next;
    public bool Retreating { get; private set; }

    public bool MayStart(float now, float distance, bool bow, bool drawing) =>
        bow && !drawing && !Retreating && now >= next && distance < 4.5f;

    /// <summary>
    /// Example: at now 10 with a 1.2 s draw, the retreat ends by 11.4 and the next may start at
    /// 11.4 + 2.7 = 14.1.
    /// </summary>
    public void Begin(float now, float drawTime)
    {
        Retreating = true;
        until = now + 1.4f;
        next = until + Math.Max(2.5f, drawTime + 1.5f);
    }

    public bool Continue(float now, float distance)
    {
        if (Retreating && (now >= until || distance >= 7f)) Retreating = false;
        return Retreating;
    }

    public void Failed(float now) => next = now + 1f;

    public void Reset()
    {
        Retreating = false;
        until = next = 0f;
    }
}
