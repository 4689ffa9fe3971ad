using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>
/// EN    : Bridges the native Character stamina interface to the companion's own reserve, shared with attributes
///         and food. It reproduces the native delay, recovery rate, stopping threshold and all STAMINA_PER_SKILL
///         effects by reference, instead of reading UI stamina or copying numbers.
/// PT-BR : Une a interface nativa de stamina do Character à reserva própria do companheiro, compartilhada com atributos
///         e comida. Reproduz por referência o delay nativo, a taxa de recuperação, o limiar de parada e todos os
///         efeitos de STAMINA_PER_SKILL, em vez de ler a UI de stamina ou copiar números.
/// </summary>
public sealed class CompanionStamina : MonoBehaviour
{
    // EN: Native recovery fields persist on the player prefab after its component is destroyed.
    // PT-BR: Campos nativos de recuperação persistem no prefab do jogador após destruir o componente.
    private static readonly FieldInfo BaseRegen = AccessTools.Field(typeof(Player), "m_staminaRegen");
    /// <summary>
    /// These fields are read from the Player prefab's component rather than from any live player.
    /// </summary>
    private static readonly FieldInfo MissingBonus = AccessTools.Field(typeof(Player), "m_staminaRegenTimeMultiplier");
    private static readonly FieldInfo Delay = AccessTools.Field(typeof(Player), "m_staminaRegenDelay");
    private Individual individual;
    private Humanoid body;
    private ZNetView view;
    private float timer;

    public static CompanionStamina Of(Character body) => body && body is not Player ? body.GetComponent<CompanionStamina>() : null;
    private void Awake() { individual = GetComponent<Individual>(); body = GetComponent<Humanoid>(); view = GetComponent<ZNetView>(); }
    /// <summary>
    /// The clamp makes a stored value above a lowered maximum read as the maximum.
    /// </summary>
    public float Current { get { individual?.Ensure(); return Mathf.Clamp(individual?.Data?.Stamina ?? 0f, 0f, Maximum); } }
    public float Maximum => individual?.MaxStamina ?? 0f;
    private Player Template => ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>() : null;

    public void Spend(float amount)
    {
        // A zero product with the world stamina rate means nothing to spend. NaN and infinity are
        // rejected, and only the owner changes the reserve.
        if (!view || !view.IsValid() || !view.IsOwner() || amount * Game.m_staminaRate == 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
        individual.Ensure(); if (individual.Data == null) return;
        individual.Data.Stamina = StaminaRules.Spend(Current, amount, Game.m_staminaRate, Maximum);
        // Every spend restarts the regeneration delay from the prefab's value, or from 1 second
        // without a prefab.
        var template = Template; timer = template ? (float)Delay.GetValue(template) : 1f;
    }

    public void Add(float amount)
    {
        if (!view || !view.IsValid() || !view.IsOwner() || individual?.Data == null || float.IsNaN(amount) || float.IsInfinity(amount)) return;
        // Negative amounts also pass and drain the reserve, never below zero.
        individual.Data.Stamina = Mathf.Clamp(Current + amount, 0f, Maximum);
    }

    public void Recover(float dt)
    {
        if (!view || !view.IsValid() || !view.IsOwner() || individual?.Data == null) return;
        // While the delay is still counting down, there is no regeneration at all.
        timer -= dt; if (timer > 0f) return;
        var template = Template;
        // Fallbacks of 5 and 1 apply only when the Player prefab cannot be found.
        float baseRegen = template ? (float)BaseRegen.GetValue(template) : 5f;
        float missing = template ? (float)MissingBonus.GetValue(template) : 1f;
        // Starts at 1 so status effects multiply it.
        float bonus = 1f; body.GetSEMan()?.ModifyStaminaRegen(ref bonus);
        bool blocked = body.InAttack() || body.InDodge() || (body.IsSwimming() && !body.IsOnGround()) || EncumberedRecovery.BlocksRecovery(body.IsEncumbered(), body);
        // Going through Add keeps the ownership check and the clamp to 0..Maximum.
        Add(StaminaRules.Regen(Current, Maximum, baseRegen, missing, bonus, body.IsBlocking(), blocked) * dt * Game.m_staminaRegenRate);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.HaveStamina))]
static class CompanionHasEnergy
{
    static bool Prefix(Character __instance, float __0, ref bool __result)
    {
        var stamina = CompanionStamina.Of(__instance); if (!stamina) return true;
        __result = StaminaRules.Have(stamina.Current, __0); return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
static class CompanionSpendsEnergy
{
    /// <summary>
    /// Returning false skips the native spend for companions only.
    /// </summary>
    static bool Prefix(Character __instance, float __0)
    { var stamina = CompanionStamina.Of(__instance); if (!stamina) return true; stamina.Spend(__0); return false; }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.AddStamina))]
static class CompanionAddsEnergy
{
    static bool Prefix(Character __instance, float __0)
    { var stamina = CompanionStamina.Of(__instance); if (!stamina) return true; stamina.Add(__0); return false; }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.GetMaxStamina))]
static class CompanionEnergyMaximum
{
    static void Postfix(Character __instance, ref float __result)
    { var stamina = CompanionStamina.Of(__instance); if (stamina) __result = stamina.Maximum; }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.GetStaminaPercentage))]
static class CompanionEnergyPercent
{
    static void Postfix(Character __instance, ref float __result)
    {
        var stamina = CompanionStamina.Of(__instance);
        // A zero maximum reports 0 instead of dividing by zero.
        if (stamina) __result = stamina.Maximum > 0f ? stamina.Current / stamina.Maximum : 0;
    }
}

// EN: Sums the native stamina modifiers of the companion's equipped items and prices an attack with them.
// PT-BR: Soma os modificadores nativos de stamina dos itens equipados do companheiro e calcula o custo de um ataque com eles.
public static class CombatEquipment
{
    private static readonly FieldInfo AttackModifier = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_attackStaminaModifier");
    private static readonly FieldInfo BlockModifier = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_blockStaminaModifier");
    private static readonly FieldInfo HomeModifier = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_homeItemsStaminaModifier");
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(Attack), "m_character");
    private static readonly FieldInfo Weapon = AccessTools.Field(typeof(Attack), "m_weapon");
    private static readonly MethodInfo Cost = AccessTools.Method(typeof(Attack), "GetAttackStamina", System.Type.EmptyTypes);

    private static float Sum(Character actor, string field)
    {
        if (actor is not Humanoid humanoid) return 0f;
        float total = 0f;
        // "Block" and "Home" select their fields. Any other name falls back to the attack
        // modifier.
        var modifier = field == "Block" ? BlockModifier : field == "Home" ? HomeModifier : AttackModifier;
        if (modifier == null) return 0f;
        foreach (var item in humanoid.GetInventory().GetAllItems()) if (item.m_equipped) total += (float)modifier.GetValue(item.m_shared);
        return total;
    }

    public static float Modifier(Character actor, string action) => Sum(actor, action);

    public static float AttackCost(Humanoid actor, ItemDrop.ItemData weapon)
    {
        // A clone, so setting the owner and weapon never touches the attack shared by the item
        // data.
        var attack = weapon != null ? weapon.m_shared?.m_attack?.Clone() : null;
        if (attack == null) return 0f;
        Owner.SetValue(attack, actor); Weapon.SetValue(attack, weapon);
        return Mathf.Max(0f, (float)Cost.Invoke(attack, null));
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), "GetEquipmentAttackStaminaModifier")]
static class CompanionAttackEquipment
{
    static void Postfix(Character __instance, ref float __result)
    { if (CompanionStamina.Of(__instance)) __result = CombatEquipment.Modifier(__instance, "Attack"); }
}

[HarmonyLib.HarmonyPatch(typeof(Character), "GetEquipmentBlockStaminaModifier")]
static class CompanionBlockEquipment
{
    static void Postfix(Character __instance, ref float __result)
    { if (CompanionStamina.Of(__instance)) __result = CombatEquipment.Modifier(__instance, "Block"); }
}

[HarmonyLib.HarmonyPatch(typeof(Attack), "GetAttackStamina", new System.Type[0])]
static class CompanionAttackCost
{
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(Attack), "m_character");
    private static readonly FieldInfo Home = AccessTools.Field(typeof(Attack), "m_isHomeItem");

    // EN: Scales the attack cost by the companion's own equipment for the duration of the native call only.
    // PT-BR: Ajusta o custo do ataque pelo equipamento do próprio companheiro apenas durante a chamada nativa.
    static void Prefix(Attack __instance, out float? __state)
    {
        // Null marks an attack left untouched, so the Finalizer restores only what this prefix
        // changed.
        __state = null;
        var owner = Owner.GetValue(__instance) as Character;
        if (!CompanionStamina.Of(owner)) return;
        __state = __instance.m_attackStamina;
        // With 20 stamina and a -0.25 modifier the cost becomes 15. The factor never drops below
        // 0.
        __instance.m_attackStamina *= Mathf.Max(0f, 1f + CombatEquipment.Modifier(owner, (bool)Home.GetValue(__instance) ? "Home" : "Attack"));
    }

    static System.Exception Finalizer(Attack __instance, float? __state, System.Exception __exception)
    {
        // Finalizers run even when the native call throws, so the scaled cost never stays on the
        // attack.
        if (__state.HasValue) __instance.m_attackStamina = __state.Value;
        return __exception;
    }
}
