/*
 * Forces a humanoid out of any attack or block. It aborts and clears the attack through reflected
 * private fields and zeroes the attack and block input flags. It releases the defense, agent,
 * director and survivor-combat state, then rebinds the animator while keeping its parameters.
 */
using HarmonyLib;
using UnityEngine;
namespace ValheimSquad;

public static class CombatReset
{
    public static void Stop(Humanoid body, Animator animator)
    {
        var current = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        var attack = current.GetValue(body) as Attack;
        attack?.Abort();
        current.SetValue(body, null);
        AccessTools.Field(typeof(Humanoid), "m_previousAttack")?.SetValue(body, null);
        foreach (var name in new[] { "m_attack", "m_attackHold", "m_secondaryAttack", "m_secondaryAttackHold", "m_blocking" })
        {
            var field = AccessTools.Field(typeof(Character), name);
            // Only fields that exist and are bool get cleared; a missing name is skipped.
            if (field?.FieldType == typeof(bool)) field.SetValue(body, false);
        }
        var defense = body.GetComponent<Defense>(); defense?.Release();
        var agent = body.GetComponent<SquadAgent>(); agent?.Stop();
        CombatDirector.Release(body);
        Plugin.Instance?.ClearSurvivorCombat(body);
        if (!animator || !animator.runtimeAnimatorController) return;
        var parameters = animator.parameters;
        var values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var item = parameters[i];
            // Triggers are reset here rather than saved, and the restore loop leaves them alone.
            if (item.type == AnimatorControllerParameterType.Float) values[i] = animator.GetFloat(item.nameHash);
            else if (item.type == AnimatorControllerParameterType.Int) values[i] = animator.GetInteger(item.nameHash);
            else if (item.type == AnimatorControllerParameterType.Bool) values[i] = animator.GetBool(item.nameHash);
            else animator.ResetTrigger(item.nameHash);
        }
        var wasEnabled = animator.enabled;
        animator.enabled = true;
        // Rebind resets the animator's state; the saved parameter values are written back
        // afterwards.
        animator.Rebind();
        for (int i = 0; i < parameters.Length; i++)
        {
            var item = parameters[i];
            if (item.type == AnimatorControllerParameterType.Float) animator.SetFloat(item.nameHash, (float)values[i]);
            else if (item.type == AnimatorControllerParameterType.Int) animator.SetInteger(item.nameHash, (int)values[i]);
            else if (item.type == AnimatorControllerParameterType.Bool)
                animator.SetBool(item.nameHash, item.name != "blocking" && item.name != "equipping" &&
                    item.name != "wakeup" && !item.name.ToLowerInvariant().Contains("attack") && (bool)values[i]);
        }
        // Update(0) applies the restored values at once, before the original enabled state
        // returns.
        animator.Update(0f); animator.enabled = wasEnabled;
    }
}
