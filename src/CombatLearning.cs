/*
 * Ties skill learning to real fights between the player or squad and other characters. Harmony
 * prefixes push an ActionScope onto a per-thread stack around each melee swing, projectile hit and
 * block, and finalizers pop it again. Damage hooks mark the attacker's scope eligible and record
 * the hardest challenge met. The RaiseSkill prefix then pays the mod's own practice once per scope
 * and scales or cancels the native gain.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>Every eligible skirmish advances both combatants without giving up the host's native reward.</summary>
public static class CombatLearning
{
    /// <summary>
    /// Innermost open scope on this thread; each scope links to the one below it through Previous.
    /// </summary>
    [ThreadStatic] static ActionScope current;

    public sealed class ActionScope
    {
        public Character Owner, Opponent;
        public ActionScope Previous;
        /// <summary>
        /// ModPaid limits the mod's practice to one payment per scope. HitCharacter notes any
        /// character struck, valid or not, so Scale can cancel gains from hitting only allies.
        /// </summary>
        public bool Block, Eligible, ModPaid, HitCharacter;
        public float Incoming, Challenge = 0.25f;
    }

    /// <summary>
    /// Human accepts any SquadAgent, recruited or not, while Controlled requires recruitment.
    /// Contact counts as friendly only when both sides are Controlled.
    /// </summary>
    public static bool Human(Character c) { return c && (c == Player.m_localPlayer || c.GetComponent<SquadAgent>()); }
    static bool Controlled(Character c)
    {
        if (!c) return false;
        var agent = c.GetComponent<SquadAgent>();
        return c == Player.m_localPlayer || agent != null && agent.Recruited;
    }
    /// <summary>
    /// The optional flags carry the target's state from before the hit, so a blow that downs or
    /// kills it still counts.
    /// </summary>
    public static bool Valid(Character actor, Character target, float amount,
        bool targetWasDown = false, bool targetWasDead = false)
    {
        return actor != null && target != null &&
            CombatProgressionRules.ValidContact(actor == target, Controlled(actor) && Controlled(target),
                targetWasDown || BodyHealth.Incapacitated(target),
                targetWasDead || target.IsDead(), amount);
    }

    static float Rating(Character c)
    {
        // Characters without individual data fall back to a formula: a 400-health level-3 creature
        // rates max(3, sqrt(400) × 2) = 40.
        return Individual.Of(c)?.Data.Combat ??
            Mathf.Max(c.GetLevel(), Mathf.Sqrt(Mathf.Max(1f, c.GetMaxHealth())) * 2f);
    }
    static float Challenge(Character actor, Character opponent) { return CombatProgressionRules.Challenge(Rating(actor), Rating(opponent)); }
    public static ActionScope Enter(Character owner, bool block = false, Character opponent = null, float incoming = 0f)
    {
        var scope = new ActionScope { Owner = owner, Block = block, Opponent = opponent, Incoming = incoming, Previous = current };
        current = scope;
        return scope;
    }
    /// <summary>
    /// Restores the scope below the given one. A null scope, from a prefix that opened nothing,
    /// leaves the stack as it is.
    /// </summary>
    public static void Leave(ActionScope scope) { if (scope != null) current = scope.Previous; }
    static ActionScope Find(Character actor, bool block)
    {
        // Walks outward from the innermost scope; the block flag separates a block scope from the
        // same character's attack scope.
        for (var s = current; s != null; s = s.Previous) if (s.Owner == actor && s.Block == block) return s;
        return null;
    }

    static bool Weapon(Skills.SkillType type)
    {
        return type == Skills.SkillType.Swords || type == Skills.SkillType.Knives ||
            type == Skills.SkillType.Clubs || type == Skills.SkillType.Axes || type == Skills.SkillType.Polearms ||
            type == Skills.SkillType.Spears || type == Skills.SkillType.Unarmed ||
            type == Skills.SkillType.ElementalMagic || type == Skills.SkillType.Bows ||
            type == Skills.SkillType.BloodMagic || type == Skills.SkillType.Crossbows || type == Skills.SkillType.Pickaxes;
    }
    static void Contact(Character attacker, Character victim)
    {
        if (!Human(attacker) || attacker.IsDead() || BodyHealth.Incapacitated(attacker)) return;
        var scope = Find(attacker, false);
        if (scope == null) return;
        // Keeps the largest challenge among all characters struck by one action, so a swing learns
        // at its hardest target's rate.
        var difficulty = Challenge(attacker, victim); scope.Eligible = true; scope.Challenge = Mathf.Max(scope.Challenge, difficulty);
    }
    public static void Hit(Character victim, HitData hit)
    {
        var attacker = hit.GetAttacker(); var scope = Find(attacker, false); if (scope != null) scope.HitCharacter = true;
        if (Valid(attacker, victim, hit.m_damage.GetTotalDamage())) Contact(attacker, victim);
    }
    public static void Damage(Character victim, HitData hit, float damage, bool wasDown, bool wasDead)
    {
        var attacker = hit.GetAttacker();
        if (attacker == null || victim == null ||
            !CombatProgressionRules.ValidContact(attacker == victim, Controlled(attacker) && Controlled(victim), wasDown, wasDead, damage)) return;
        // Only the victim learns here, from health actually lost, scaled by its attacker's rating
        // against its own.
        if (Human(victim)) Individual.Of(victim)?.PracticeDamage(damage, Challenge(victim, attacker));
    }
    public static bool Scale(Character actor, Skills.SkillType type, ref float factor)
    {
        if (!Plugin.Ready || !Human(actor) || (type != Skills.SkillType.Blocking && !Weapon(type))) return true;
        if (factor <= 0f || float.IsNaN(factor) || float.IsInfinity(factor) || actor.IsDead() || BodyHealth.Incapacitated(actor)) return false;
        var scope = Find(actor, type == Skills.SkillType.Blocking);
        if (scope == null) return true;
        if (scope.Block)
        {
            if (!Valid(actor, scope.Opponent, scope.Incoming) || BodyHealth.Incapacitated(actor)) return false;
            scope.Eligible = true; scope.Challenge = Challenge(actor, scope.Opponent);
            // The first raise in a block pays defense practice. It also counts as contact for a
            // player or squad attacker's open attack scope, if any, so a blocked swing still
            // teaches the attacker.
            if (!scope.ModPaid) { scope.ModPaid = true; Individual.Of(actor)?.PracticeDefense(scope.Challenge); Contact(scope.Opponent, actor); }
        }
        // An attack scope with no valid contact keeps the native gain only if it struck no
        // character at all; hitting only allies or downed targets cancels it.
        if (!scope.Eligible) return !scope.Block && !scope.HitCharacter;
        if (!scope.Block && !scope.ModPaid) { scope.ModPaid = true; Individual.Of(actor)?.PracticeAttack(scope.Challenge); }
        // Example: a native factor of 1 at challenge 0.5 raises the skill at half rate.
        factor *= scope.Challenge;
        return factor > 0f;
    }
}

[HarmonyPatch]
static class NativeCombatLearningScope
{
    static readonly FieldInfo AttackOwner = AccessTools.Field(typeof(Attack), "m_character");
    static readonly FieldInfo ProjectileOwner = AccessTools.Field(typeof(Projectile), "m_owner");

    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
        yield return AccessTools.Method(typeof(Projectile), "OnHit");
    }
    static void Prefix(object __instance, out CombatLearning.ActionScope __state)
    {
        var character = (__instance is Attack ? AttackOwner.GetValue(__instance) : ProjectileOwner.GetValue(__instance)) as Character;
        __state = Plugin.Ready && CombatLearning.Human(character) ? CombatLearning.Enter(character, false, null, 0f) : null;
    }
    /// <summary>
    /// Closes the scope even if the method throws, and returns the exception so it still
    /// propagates.
    /// </summary>
    static Exception Finalizer(Exception __exception, CombatLearning.ActionScope __state) { CombatLearning.Leave(__state); return __exception; }
}

[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
static class NativeBlockLearningScope
{
    static void Prefix(Humanoid __instance, HitData __0, Character __1, out CombatLearning.ActionScope __state)
    {
        // The incoming hit's total damage becomes Incoming, which Valid checks when the block
        // raises Blocking.
        __state = Plugin.Ready && CombatLearning.Human(__instance) ?
            CombatLearning.Enter(__instance, true, __1, __0.m_damage.GetTotalDamage()) : null;
    }
    static Exception Finalizer(Exception __exception, CombatLearning.ActionScope __state) { CombatLearning.Leave(__state); return __exception; }
}

[HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
static class SurvivorCombatLearning
{
    static bool Prefix(Player __instance, Skills.SkillType __0, ref float __1)
    {
        // Scale runs first, so practice is paid even when a skill that UnifiedSkills reports as
        // merged then skips the native raise for the player or squad.
        return CombatLearning.Scale(__instance, __0, ref __1) &&
            (!Plugin.Ready || !CombatLearning.Human(__instance) || !UnifiedSkills.Merged(__0));
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
static class NativeHitLearning
{
    static void Prefix(Character __instance, HitData __0) { if (Plugin.Ready && __0 != null) CombatLearning.Hit(__instance, __0); }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
static class EffectiveCombatLearning
{
    public sealed class Impact { public float Before; public bool Down, Dead; }
    static void Prefix(Character __instance, HitData __0, out Impact __state)
    {
        __state = !Plugin.Ready || (!CombatLearning.Human(__instance) && !CombatLearning.Human(__0.GetAttacker())) ? null : new Impact {
            Before = __instance.GetHealth(), Down = BodyHealth.Incapacitated(__instance), Dead = __instance.IsDead()
        };
    }
    static void Postfix(Character __instance, HitData __0, Impact __state)
    {
        if (__state == null) return;
        var transaction = DamageTransaction.Current;
        var after = transaction != null && transaction.Actor == __instance && transaction.Recorded ?
            transaction.Raw : __instance.GetHealth();
        // Loss is capped by prior health: 50 health falling to -10 counts as 50, and a health gain
        // counts as 0.
        CombatLearning.Damage(__instance, __0, Mathf.Min(Mathf.Max(0f, __state.Before), Mathf.Max(0f, __state.Before - after)), __state.Down, __state.Dead);
    }
}
