/*
 * Companions keep up to three active meals and an eitr pool on this component instead of using the
 * player food system. The owning machine reads the meals from a JSON string in the object's ZDO
 * the first time they are needed (Ensure) and counts their time down in Update. Update also
 * regenerates eitr, and the state is written back every five seconds, after each meal and on
 * disable. The Harmony patches below send companion eating and the patched Character eitr methods
 * to this component, while players and other characters keep the native code.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>Estado de comida e eitr do NPC.</summary>
public sealed class CompanionFood : MonoBehaviour
{
    /// <summary>
    /// ZDO key under which the serialized Saved object is stored.
    /// </summary>
    private const string Key = "vs_food_v1";
    public readonly List<Player.Food> Foods = new();
    private Humanoid body;
    private ZNetView view;
    /// <summary>
    /// loaded means the ZDO state was read under the current ownership; owned records that
    /// ownership so Ensure can notice when it changes.
    /// </summary>
    private bool loaded;
    private bool owned;
    /// <summary>
    /// tick accumulates food time scaled by Game.m_foodRate, save counts real seconds toward the
    /// periodic write, and eitrDelay holds off eitr regen after spending.
    /// </summary>
    private float tick;
    private float save;
    private float eitrDelay;

    /// <summary>
    /// Serialized with JsonUtility, which only handles public fields of [Serializable] classes.
    /// </summary>
    [Serializable] private sealed class Meal { public string Prefab; public float Remaining; }
    [Serializable] private sealed class Saved { public float Eitr; public List<Meal> Meals = new(); }

    public float Health { get; private set; }
    public float Stamina { get; private set; }
    public float MaxEitr { get; private set; }
    public float Eitr { get; private set; }

    /// <summary>
    /// Returns null for players, for null or destroyed characters, and for characters without this
    /// component.
    /// </summary>
    public static CompanionFood Of(Character c)
    {
        return c is Player || !c ? null : c.GetComponent<CompanionFood>();
    }

    private void Awake()
    {
        body = GetComponent<Humanoid>();
        view = GetComponent<ZNetView>();
    }

    /// <summary>
    /// A meal is a consumable with a positive burn time that restores at least one of health,
    /// stamina or eitr; a null item fails the pattern.
    /// </summary>
    public static bool MealItem(ItemDrop.ItemData item)
    {
        return item is { m_shared.m_itemType: ItemDrop.ItemData.ItemType.Consumable } &&
               item.m_shared.m_foodBurnTime > 0 &&
               (item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0);
    }

    public void Ensure()
    {
        // A machine that has just become the owner reads the stored meals again.
        if (loaded && view && view.IsValid() && view.IsOwner() != owned)
        {
            owned = view.IsOwner();
            if (owned) { loaded = false; Foods.Clear(); }
        }
        // Prefabs can only be resolved through ObjectDB. Without it, loaded stays false and the
        // read is tried again on the next call.
        if (loaded || !view || !view.IsValid() || !ObjectDB.instance) return;

        loaded = true;
        owned = view.IsOwner();
        var text = view.GetZDO().GetString(Key);
        // With no saved state, meals stay empty and only the eitr cap is computed.
        if (string.IsNullOrEmpty(text))
        {
            Recalculate();
            return;
        }

        try
        {
            var saved = JsonUtility.FromJson<Saved>(text);
            // Drops entries past the third, blank names, unknown or non-meal prefabs, expired
            // times and duplicates by shared item name. Example: a saved Remaining of 2000 on an
            // item with burn time 1500 resumes at 1500.
            foreach (var meal in saved?.Meals ?? new List<Meal>())
            {
                if (Foods.Count >= 3) break;
                if (meal == null || string.IsNullOrEmpty(meal.Prefab)) continue;

                var prefab = ObjectDB.instance.GetItemPrefab(meal.Prefab);
                var item = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                if (!MealItem(item) || meal.Remaining <= 0 ||
                    Foods.Exists(f => f.m_item.m_shared.m_name == item.m_shared.m_name)) continue;

                Foods.Add(new Player.Food
                {
                    m_name = meal.Prefab,
                    m_item = item.Clone(),
                    m_time = Mathf.Min(meal.Remaining, item.m_shared.m_foodBurnTime)
                });
            }

            // Recalculate runs first so MaxEitr is current before the saved eitr is clamped to it.
            Recalculate();
            Eitr = Mathf.Clamp(saved?.Eitr ?? 0, 0, MaxEitr);
        }
        catch (Exception e)
        {
            // loaded stays true, so a bad string is not read again until ownership changes.
            Plugin.Instance?.MedicalLog("Alimentação inválida: " + e.Message);
        }
    }

    /// <summary>
    /// A meal that is already active can only be refreshed when FoodRules allows replacing it. A
    /// new meal needs either a free slot out of the three or an active meal that is replaceable.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item)
    {
        Ensure();
        if (!MealItem(item) || body.IsDead() || BodyHealth.Incapacitated(body)) return false;

        var current = Foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (current != null)
            return FoodRules.Replaceable(current.m_time, current.m_item.m_shared.m_foodBurnTime);

        return Foods.Count < 3 || Foods.Exists(f =>
            FoodRules.Replaceable(f.m_time, f.m_item.m_shared.m_foodBurnTime));
    }

    public bool Consume(Inventory inventory, ItemDrop.ItemData item)
    {
        // Only the owner changes meals, and the item must be present in the given inventory.
        if (!view || !view.IsValid() || !view.IsOwner() || !CanEat(item) ||
            inventory == null || !inventory.ContainsItem(item) ||
            !body.CanConsumeItem(item, true)) return false;

        // A clone with a stack of one is stored, so shrinking the inventory stack does not change
        // the meal record.
        var copy = item.Clone();
        copy.m_stack = 1;
        if (!copy.m_dropPrefab && ObjectDB.instance &&
            ObjectDB.instance.TryGetItemPrefab(copy.m_shared, out var prefab))
            copy.m_dropPrefab = prefab;
        // Without a drop prefab the meal would have no name to save, so the item stays in the
        // inventory.
        if (!copy.m_dropPrefab || !inventory.RemoveOneItem(item)) return false;

        // How the slot is chosen: the same meal is refreshed if it is active. If all three slots
        // are full, the replaceable meal with the least time left is overwritten. Otherwise a new
        // entry is appended. The CanEat check above has already made sure one of these applies.
        var slot = Foods.Find(f => f.m_item.m_shared.m_name == copy.m_shared.m_name);
        if (slot == null && Foods.Count >= 3)
        {
            foreach (var old in Foods)
            {
                if (FoodRules.Replaceable(old.m_time, old.m_item.m_shared.m_foodBurnTime) &&
                    (slot == null || old.m_time < slot.m_time))
                    slot = old;
            }
        }

        slot ??= new Player.Food();
        if (!Foods.Contains(slot)) Foods.Add(slot);
        slot.m_item = copy;
        slot.m_name = copy.m_dropPrefab ? copy.m_dropPrefab.name : "";
        // The refreshed or new meal starts at its full burn time.
        slot.m_time = copy.m_shared.m_foodBurnTime;

        if (copy.m_shared.m_consumeStatusEffect)
            body.GetSEMan()?.AddStatusEffect(copy.m_shared.m_consumeStatusEffect, true);

        // Once the stats change, Individual applies them, then the meals and the reduced inventory
        // are both written out.
        Recalculate();
        Individual.Of(body)?.Apply();
        Save();
        GetComponent<SquadAgent>()?.PersistInventory();
        return true;
    }

    /// <summary>
    /// MaxEitr comes from MagicSkills.Maximum, and current eitr is trimmed whenever the cap falls
    /// below it.
    /// </summary>
    private void Recalculate()
    {
        Health = Stamina = 0;
        MaxEitr = MagicSkills.Maximum(body);

        foreach (var food in Foods)
        {
            FoodRules.Strength(food.m_time, food.m_item.m_shared.m_foodBurnTime);
            food.m_health = food.m_stamina = 0f;
            food.m_eitr = 0f;
        }

        Eitr = Mathf.Min(Eitr, MaxEitr);
    }

    /// <summary>
    /// Negative amounts count as zero, eitr never drops below zero, and regen pauses for one
    /// second.
    /// </summary>
    public void UseEitr(float amount)
    {
        Eitr = Mathf.Max(0, Eitr - Mathf.Max(0, amount));
        eitrDelay = 1f;
    }

    /// <summary>
    /// Clamped to the range 0 to MaxEitr, so a negative amount drains eitr without taking it below
    /// zero.
    /// </summary>
    public void AddEitr(float amount) { Eitr = Mathf.Clamp(Eitr + amount, 0, MaxEitr); }

    private void Update()
    {
        // Only the owner advances meals and eitr. Nothing happens while paused, while dead, or
        // while RegionLoadingGuard holds the body.
        if (!Plugin.Ready || !view || !view.IsValid() || !view.IsOwner() || !body ||
            body.IsDead() || Time.timeScale <= 0 || RegionLoadingGuard.Holding(body)) return;

        Ensure();
        if (!loaded) return;

        MaxEitr = MagicSkills.Maximum(body);
        Eitr = Mathf.Min(Eitr, MaxEitr);
        var delta = Time.deltaTime;
        tick += delta * Game.m_foodRate;
        save += delta;
        eitrDelay -= delta;

        if (tick >= 1f && Foods.Count > 0)
        {
            // Whole seconds are taken from tick and the fraction carries over. For example, a tick
            // of 1.7 removes 1 second from each meal and leaves 0.7. The loop runs backward so
            // that RemoveAt does not skip the following meal.
            var seconds = Mathf.Floor(tick);
            tick -= seconds;
            for (var i = Foods.Count - 1; i >= 0; i--)
            {
                Foods[i].m_time -= seconds;
                if (Foods[i].m_time <= 0) Foods.RemoveAt(i);
            }

            Recalculate();
            Individual.Of(body)?.Apply();
        }

        // With no meals active, elapsed time is not stored up and charged to the next meal.
        if (Foods.Count == 0) tick = 0;

        // Example: regen left at 1 by status effects, and equipped items adding 0.5, give 2 * 1 *
        // 1.5 = 3 eitr per second.
        if (eitrDelay <= 0 && Eitr < MaxEitr)
        {
            var regen = 1f;
            body.GetSEMan()?.ModifyEitrRegen(ref regen);
            var gear = 0f;
            foreach (var equipped in body.GetInventory().GetAllItems())
            {
                if (equipped.m_equipped) gear += equipped.m_shared.m_eitrRegenModifier;
            }

            const float playerRate = 2f;
            AddEitr(Mathf.Max(0, playerRate * regen * (1 + gear)) * delta);
        }

        // Written every five real seconds, whatever the food rate.
        if (save >= 5f)
        {
            save = 0;
            Save();
        }
    }

    /// <summary>
    /// Only meals that have a prefab name are written, because Ensure looks each one up by that
    /// name.
    /// </summary>
    private void Save()
    {
        if (!loaded || !view || !view.IsValid() || !view.IsOwner()) return;

        var saved = new Saved { Eitr = Eitr };
        foreach (var food in Foods)
        {
            if (!string.IsNullOrEmpty(food.m_name))
                saved.Meals.Add(new Meal { Prefab = food.m_name, Remaining = food.m_time });
        }

        view.GetZDO().Set(Key, JsonUtility.ToJson(saved));
    }

    /// <summary>
    /// Writes a final snapshot when the component is disabled, which also happens when the object
    /// is destroyed.
    /// </summary>
    private void OnDisable() { Save(); }

    /// <summary>
    /// Players get their native food list, companions have their state loaded first, and any other
    /// character gets null.
    /// </summary>
    public static List<Player.Food> For(Character c)
    {
        if (c is Player player) return player.GetFoods();
        var food = Of(c);
        food?.Ensure();
        return food?.Foods;
    }
}

[HarmonyPatch(typeof(Humanoid), "CanConsumeItem")]
internal static class CompanionCanEat
{
    /// <summary>
    /// Runs after the native check and can only change a true result to false. Items that
    /// HungerFood handles, and items that are not meals, are left alone. The notice appears only
    /// when the second argument is set and Plugin.Strategic is on.
    /// </summary>
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0, bool __1, ref bool __result)
    {
        if (HungerFood.Handles(__instance, __0)) return;
        var food = CompanionFood.Of(__instance);
        if (!food || !CompanionFood.MealItem(__0) || !__result) return;

        __result = food.CanEat(__0);
        if (!__result && __1 && Plugin.Strategic)
            Plugin.Instance?.WorldNotice(
                "Não pode comer agora. Só é possível renovar ou trocar alimentos após metade da duração.",
                __instance);
    }
}

[HarmonyPatch(typeof(Humanoid), "UseItem")]
internal static class CompanionUseMeal
{
    /// <summary>
    /// When a companion uses a meal, ConsumeItem (sent to CompanionFood.Consume by the next patch)
    /// does the eating. The effects, the eat trigger and the hand visual play only if it succeeds.
    /// The method returns false even on failure, so the native UseItem never runs for these items.
    /// </summary>
    private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
    {
        if (!CompanionFood.Of(__instance) || !CompanionFood.MealItem(__1)) return true;

        if (__instance.ConsumeItem(__0 ?? __instance.GetInventory(), __1, true))
        {
            __instance.m_consumeItemEffects?.Create(__instance.transform.position, Quaternion.identity,
                null, 1f, -1, __instance.GetZDOID());
            __instance.GetComponent<ZSyncAnimation>()?.SetTrigger("eat");
            if (ObjectDB.instance.TryGetItemPrefab(__1.m_shared, out var prefab))
                HandVisual.Invoke(__instance, new object[] { prefab, __1.m_shared.m_foodEatAnimTime });
        }

        return false;
    }

    /// <summary>
    /// Resolved once and invoked with the item prefab and its eat animation time.
    /// </summary>
    private static readonly System.Reflection.MethodInfo HandVisual =
        AccessTools.Method(typeof(Humanoid), "SetUseHandVisual");
}

[HarmonyPatch(typeof(Humanoid), "ConsumeItem")]
internal static class CompanionEat
{
    /// <summary>
    /// Items with no burn time go to the native ConsumeItem. Companion meals and a null item go to
    /// Consume, which rejects a null item through CanEat.
    /// </summary>
    private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1, ref bool __result)
    {
        var food = CompanionFood.Of(__instance);
        if (!food || __1 != null && __1.m_shared.m_foodBurnTime <= 0) return true;

        __result = food.Consume(__0 ?? __instance.GetInventory(), __1);
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetMaxEitr))]
internal static class CompanionMaxEitr
{
    /// <summary>
    /// For companions, this and the following eitr patches answer from the component; other
    /// characters keep the native result.
    /// </summary>
    private static void Postfix(Character __instance, ref float __result)
    {
        var food = CompanionFood.Of(__instance);
        if (food) __result = food.MaxEitr;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetEitrPercentage))]
internal static class CompanionEitrPercent
{
    private static void Postfix(Character __instance, ref float __result)
    {
        var food = CompanionFood.Of(__instance);
        // A maximum of zero gives 0 instead of dividing by zero.
        if (food) __result = food.MaxEitr > 0 ? food.Eitr / food.MaxEitr : 0;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.HaveEitr))]
internal static class CompanionHaveEitr
{
    private static bool Prefix(Character __instance, float __0, ref bool __result)
    {
        var food = CompanionFood.Of(__instance);
        if (!food) return true;

        __result = food.Eitr >= __0;
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UseEitr))]
internal static class CompanionUseEitr
{
    private static bool Prefix(Character __instance, float __0)
    {
        var food = CompanionFood.Of(__instance);
        if (!food) return true;

        food.UseEitr(__0);
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.AddEitr))]
internal static class CompanionAddEitr
{
    private static bool Prefix(Character __instance, float __0)
    {
        var food = CompanionFood.Of(__instance);
        if (!food) return true;

        food.AddEitr(__0);
        return false;
    }
}
