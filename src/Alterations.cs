/*
 * Harmony patches and helpers that change Valheim's combat, healing, offering and build HUD
 * behaviour for characters that carry BodyHealth. The damage patches work as a chain. The
 * ApplyDamage prefix pushes a thread-static DamageTransaction, the SetHealth prefix records the
 * first new health value for that actor, and the finalizer pops the transaction and sends the
 * health lost to BodyHealth. CheckDeath is replaced by incapacitation, native heals are mirrored
 * as a percentage, and attacks are refused while either side is loading, incapacitated, resting or
 * a passenger. BossOffering is a modal dialog driven by InputTick, Contains and Draw, and
 * BowCycle, BuildBudget and BuildHudPosition hold bow charge, recipe debits and the HUD shift.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    /// <summary>
    /// Has no members, so only its presence as a component on an object can carry meaning.
    /// </summary>
    public sealed class BedOccupantHit : MonoBehaviour { }

    public static class BedRestPolicy
    {
        /// <summary>
        /// A fatal state always refuses; otherwise being down or being controlled is enough, e.g.
        /// down=false, controlled=true, fatal=false gives true.
        /// </summary>
        public static bool CanLie(bool down, bool controlled, bool fatal)
        {
            return !fatal && (down || controlled);
        }

        /// <summary>
        /// The 5x rate needs both conditions, so a character carried while in bed still gets 1.
        /// </summary>
        public static float Healing(bool inBed, bool carried)
        {
            return inBed && !carried ? 5f : 1f;
        }

        public static bool CanWake(bool inBed, bool down)
        {
            return inBed && !down;
        }
    }

    /// <summary>
    /// One record per ApplyDamage call on a character with BodyHealth; Previous links to the
    /// enclosing transaction so nested damage calls form a stack, and ThreadStatic gives each
    /// thread its own Current.
    /// </summary>
    public sealed class DamageTransaction
    {
        [ThreadStatic]
        public static DamageTransaction Current;
        public DamageTransaction Previous;
        public Character Actor;
        /// <summary>
        /// Before is the health when the prefix ran; Raw starts equal to it and is replaced by the
        /// first SetHealth value captured for Actor.
        /// </summary>
        public float Before, Raw;
        /// <summary>
        /// Set on the first captured SetHealth so later health writes during the same hit cannot
        /// overwrite Raw.
        /// </summary>
        public bool Recorded;
    }

    // Only that actor's BodyHealth is debited after it accepted the whole hit.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class LocalizedDamage
    {
        /// <summary>
        /// A null state marks characters without BodyHealth, which makes the finalizer return at
        /// once without touching Current.
        /// </summary>
        static void Prefix(Character __instance, out DamageTransaction __state)
        {
            __state = null;
            if (BodyHealth.Of(__instance) == null) return;
            __state = new DamageTransaction { Actor = __instance, Before = __instance.GetHealth(), Raw = __instance.GetHealth(), Previous = DamageTransaction.Current };
            DamageTransaction.Current = __state;
        }

        /// <summary>
        /// Harmony runs finalizers even when ApplyDamage throws, so Current is restored first to
        /// keep the stack balanced. The debit happens only on success with a captured SetHealth:
        /// Before 80 and Raw 65 debit 15, and a SetHealth that raised health is clamped to 0.
        /// Returning the exception unchanged lets Harmony rethrow it.
        /// </summary>
        static Exception Finalizer(Character __instance, HitData __0, DamageTransaction __state, Exception __exception)
        {
            if (__state == null) return __exception;
            DamageTransaction.Current = __state.Previous;
            if (__exception == null && __state.Recorded)
                BodyHealth.Of(__instance)?.Damage(__0, Mathf.Max(0f, __state.Before - __state.Raw));
            return __exception;
        }
    }

    // CheckDeath tests rounded health, so a lethal hit may call SetHealth(0) before our finalizer.
    [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
    static class CaptureHealthSubtraction
    {
        static void Prefix(Character __instance, float __0)
        {
            DamageTransaction transaction = DamageTransaction.Current;
            // Only the innermost transaction is checked, and SetHealth on any other character
            // during the hit does not match Actor.
            if (transaction != null && transaction.Actor == __instance && !transaction.Recorded)
            {
                transaction.Raw = __0;
                transaction.Recorded = true;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "CheckDeath")]
    static class IncapacitationBeforeDeath
    {
        /// <summary>
        /// For a living, non-fatal character with BodyHealth this returns false in every case, so
        /// native CheckDeath never runs for it. Health at or below zero becomes a hit on part 1 for
        /// its current value plus 5, then a 20-second wake delay, projection and a save. Toughness
        /// falls back to 1 when Individual or its Data is missing.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            BodyHealth body = BodyHealth.Of(__instance);
            if (body == null || body.State.Fatal || __instance.IsDead()) return true;
            if (__instance.GetHealth() <= 0f)
            {
                body.State.Hit(1, Mathf.Max(0f, body.State.Parts[1] + 5), 0f, Individual.Of(__instance)?.Data?.Toughness ?? 1f);
                body.State.WakeDelay = 20f;
                body.Project();
                body.Save();
            }
            return false;
        }
    }

    // RPC_Heal is Valheim's native medical consumable path.
    [HarmonyPatch(typeof(Character), "RPC_Heal")]
    static class MedicalNativeHealing
    {
        static void Prefix(Character __instance, out float __state)
        {
            // Health before the native heal; the postfix turns the gain into a percentage of max
            // health.
            __state = __instance.GetHealth();
        }

        static void Postfix(Character __instance, float __state)
        {
            BodyHealth body = BodyHealth.Of(__instance);
            if (body != null && !body.State.Fatal)
            {
                // Example: 40 before, 55 after and max 200 give 15 / 200 * 100 = 7.5. Health
                // losses clamp to 0, and the max of 1 guards against a zero maximum.
                body.State.Heal(Mathf.Max(0f, __instance.GetHealth() - __state) / Mathf.Max(1f, __instance.GetMaxHealth()) * 100f);
                body.Project();
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class IncapacitatedAttacks
    {
        /// <summary>
        /// Setting __result false and returning false skips the native StartAttack and reports the
        /// attack as not started.
        /// </summary>
        static bool Prefix(Humanoid __instance, Character __0, ref bool __result)
        {
            Character target = __0;
            // Runs before the target fallback, so a null __0 is only checked against the loading
            // guard as null.
            if (RegionLoadingGuard.Holding(__instance) || RegionLoadingGuard.Holding(target))
            {
                __result = false;
                return false;
            }
            // Without an explicit target, the MonsterAI's current target creature is the one
            // tested for incapacitation.
            if (target == null) target = __instance.GetComponent<MonsterAI>()?.GetTargetCreature();
            if (BodyHealth.Incapacitated(__instance) ||
                BodyHealth.IsResting(__instance) ||
                BodyHealth.Of(__instance)?.Passenger ||
                BodyHealth.Incapacitated(target))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    // The altar interaction is local UI; the reward and boss creation stay on the bowl owner.
    static class BossOffering
    {
        /// <summary>
        /// Reflection handles are resolved once, and Offer and Draw read private altar, stand and
        /// inventory members through them.
        /// </summary>
        static readonly FieldInfo Required = AccessTools.Field(typeof(OfferingBowl), nameof(OfferingBowl.m_bossItem));
        static readonly FieldInfo Count = AccessTools.Field(typeof(OfferingBowl), "m_bossItems");
        static readonly FieldInfo Stands = AccessTools.Field(typeof(OfferingBowl), "m_useItemStands");
        static readonly FieldInfo InventoryField = AccessTools.Field(typeof(Humanoid), "m_inventory");
        static readonly MethodInfo FindStands = AccessTools.Method(typeof(OfferingBowl), "FindItemStands");
        static readonly MethodInfo CanAttach = AccessTools.Method(typeof(ItemStand), "CanAttach");
        static readonly MethodInfo Attach = AccessTools.Method(typeof(ItemStand), "UpdateAttach");
        static readonly MethodInfo Queued = AccessTools.Method(typeof(OfferingBowl), "IsBossSpawnQueued");
        /// <summary>
        /// bowl and actor are the whole dialog state; Active needs both to be live Unity objects,
        /// so a destroyed altar or actor counts as closed.
        /// </summary>
        static OfferingBowl bowl;
        static Humanoid actor;

        static Rect Bounds
        {
            // A 350 by 166 box centred on the screen, shared by Draw and the hit test in Contains.
            get { return new Rect(Screen.width / 2 - 175, Screen.height / 2 - 83, 350, 166); }
        }

        internal static bool Active { get { return bowl && actor; } }

        internal static void Close()
        {
            bowl = null;
            actor = null;
        }

        internal static void Open(OfferingBowl altar, Humanoid user)
        {
            // Any native inventory window is cancelled first, so the two dialogs are not shown
            // together.
            NativeInventoryBridge.CancelWindow();
            bowl = altar;
            actor = user;
        }

        // Returning true means the key belongs to this modal dialog.
        internal static bool InputTick()
        {
            if (!Active) return false;
            // Closes and gives the key back when strategic mode is off, the actor is dead or
            // incapacitated, or the actor is more than 6 units from the bowl.
            if (!Plugin.Strategic || actor.IsDead() || BodyHealth.Incapacitated(actor) ||
                Vector3.Distance(actor.transform.position, bowl.transform.position) > 6f)
            {
                Close();
                return false;
            }
            // Escape or right click closes the dialog, but the method still returns true, so that
            // same key press stays consumed.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) Close();
            return true;
        }

        internal static bool Contains(Vector2 point)
        {
            return Active && Bounds.Contains(point);
        }

        internal static void Draw()
        {
            if (!Active) return;
            Rect area = Bounds;
            GUI.Box(area, "");
            GUILayout.BeginArea(new Rect(area.x + 12, area.y + 10, area.width - 24, area.height - 20));
            GUILayout.Label(Localization.instance.Localize(bowl.GetHoverName()));
            ItemDrop item = Required.GetValue(bowl) as ItemDrop;
            // Shows one of three texts: the stand instruction in stand mode, the required item
            // with its count, or a plain activation line when no item is set.
            GUILayout.Label((bool)Stands.GetValue(bowl) ? ModText.Get("Oferecer os itens exigidos pelos suportes do altar.") : item ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) + " × " + Count.GetValue(bowl) : ModText.Get("Ativar o altar."));
            GUILayout.Label(ModText.Get("Os materiais serão usados do inventário deste personagem."));
            // The finally block closes the dialog even if Offer throws.
            if (GUILayout.Button(ModText.Get("Oferecer e invocar"))) { try { Offer(bowl, actor); } finally { Close(); } }
            if (GUILayout.Button(ModText.Get("Cancelar")) ) Close();
            GUILayout.EndArea();
        }

        private static void Offer(OfferingBowl altar, Humanoid user)
        {
            // Nothing is done while a boss spawn is already queued.
            if ((bool)Queued.Invoke(altar, null)) return;
            RemoteSimulation.Own(altar);
            if (!(bool)Stands.GetValue(altar))
            {
                ItemDrop required = Required.GetValue(altar) as ItemDrop;
                // An altar with no required item is activated directly through its native
                // Interact.
                if (!required) { altar.Interact(user, false, false); return; }
                ItemDrop.ItemData data = user.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_shared.m_name == required.m_itemData.m_shared.m_name);
                // Native check and UseItem debit both go through this actor's inventory.
                if (data == null || user.GetInventory().CountItems(required.m_itemData.m_shared.m_name) < (int)Count.GetValue(altar))
                {
                    Plugin.Instance.WorldNotice(ModText.Format("Precisa de {0} × {1}", Count.GetValue(altar),
                        Localization.instance.Localize(required.m_itemData.m_shared.m_name)), user);
                    return;
                }
                // The native UseItem runs the altar's own check and debit with this actor as the
                // user.
                altar.UseItem(user, data);
                return;
            }
            // Select every stand before debiting, then use native UseItem/Attach code per
            // bowl and stand.
            List<ItemStand> stands = (List<ItemStand>)FindStands.Invoke(altar, null);
            List<KeyValuePair<ItemStand, ItemDrop.ItemData>> selected = new List<KeyValuePair<ItemStand, ItemDrop.ItemData>>();
            // Counts how many units of each stack have already been reserved. For example, with
            // one stack of 2 and three empty stands that accept it, the third stand finds nothing
            // and the method returns before any item is debited.
            Dictionary<ItemDrop.ItemData, int> used = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemStand stand in stands)
            {
                // Stands that already hold an item are neither filled nor counted as missing.
                if (stand.HaveAttachment()) continue;
                ItemDrop.ItemData data = user.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_stack > (used.TryGetValue(i, out int already) ? already : 0) &&
                        (bool)CanAttach.Invoke(stand, new object[] { i }));
                if (data == null) { Plugin.Instance.WorldNotice(ModText.Get("Faltam oferendas para os suportes deste altar."), user); return; }
                used.TryGetValue(data, out int count);
                used[data] = count + 1;
                selected.Add(new KeyValuePair<ItemStand, ItemDrop.ItemData>(stand, data));
            }
            foreach (KeyValuePair<ItemStand, ItemDrop.ItemData> item in selected)
            {
                // Second pass; the method stops without touching later stands when ownership of a
                // stand's view is not obtained.
                RemoteSimulation.Own(item.Key);
                ZNetView view = item.Key.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) return;
                Player previous = Player.m_localPlayer;
                // While the stand's UseItem and UpdateAttach run, the local player's m_inventory
                // field is leased to this actor's inventory through the getter and setter lambdas.
                using (new InventoryLease<Inventory>(
                    () => (Inventory)InventoryField.GetValue(previous),
                    value => InventoryField.SetValue(previous, value), user.GetInventory()))
                {
                    item.Key.UseItem(user, item.Value);
                    Attach.Invoke(item.Key, null);
                }
                // The actor's inventory is persisted after each stand, so every debit is saved on
                // its own.
                user.GetComponent<SquadAgent>()?.PersistInventory();
                // Stop if any attachment failed, instead of continuing beyond visible stock.
                if (!item.Key.HaveAttachment()) return;
            }
            // The altar is activated only after every selected stand has been filled.
            altar.Interact(user, false, false);
        }
    }

    // Valheim's Bow only subtracts arrows when its attack begins. A held charge must not
    // therefore record every possible click, because an unfinished or interrupted animation
    // may have no projectile. Each arrow costs its drawn time.
    public sealed class BowCycle
    {
        /// <summary>
        /// Total seconds of draw so far; Charge ignores negative input, so the value never
        /// decreases except through Reset.
        /// </summary>
        public float Drawn { get; private set; }

        public void Charge(float seconds)
        {
            Drawn += Math.Max(0f, seconds);
        }

        public bool Ready(float duration)
        {
            // Drawn must be positive as well, so a duration of 0 still needs some charge.
            return Drawn > 0f && Drawn >= duration;
        }

        public void Reset()
        {
            Drawn = 0f;
        }

        public void Result(bool accepted)
        {
            // A refused shot keeps its charge for the next attempt.
            if (accepted) Reset();
        }

        // A currently held bow is an aiming state, not a completed shot.
        public static bool AimingIsNotAShot(bool releasing, bool bow, bool charged, bool nativeShotActive)
        {
            return releasing && bow && charged && !nativeShotActive;
        }

        // A selected bow's equip animation can leave InAttack false for several seconds.
        // Release the reservation, but do not remove the charge or the equip signal.
        public static bool UnstartedTimedOut(float age, bool enteredAnimation,
            bool projectileStarted, bool currentlyAttacking)
        {
            // Example: after 6 seconds with no animation, no projectile and no attack, this
            // returns true.
            return age >= 6f && !enteredAnimation && !projectileStarted && !currentlyAttacking;
        }
    }

    [HarmonyPatch]
    static class BowAimIsNotFiring
    {
        /// <summary>
        /// Both declared methods are patched, because a patch on Humanoid.InAttack alone does not
        /// affect Player's own declaration.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.InAttack));
            yield return AccessTools.DeclaredMethod(typeof(Player), nameof(Player.InAttack));
        }

        static void Postfix(Humanoid __instance, ref bool __result)
        {
            RangedCombat combat = __instance.GetComponent<RangedCombat>();
            // While RangedCombat reports ReleaseFromAim, both InAttack methods report false
            // whatever the native state is.
            if (combat != null && combat.ReleaseFromAim) __result = false;
        }
    }

    public readonly struct BuildCost
    {
        public readonly string Name;
        public readonly int Amount;
        public BuildCost(string name, int amount) { Name = name; Amount = amount; }
    }

    public readonly struct BuildDebit
    {
        /// <summary>
        /// Stock is an index into the stocks list passed to Plan, not a quantity.
        /// </summary>
        public readonly int Stock;
        public readonly int Amount;
        public BuildDebit(int stock, int amount) { Stock = stock; Amount = amount; }
    }

    public static class BuildBudget
    {
        // All recipe requirements are cumulative. Stocks are debited in order;
        // any remaining shortage clears the plan.
        public static bool Plan(IReadOnlyList<BuildCost> costs, IReadOnlyList<BuildCost> stocks,
            List<BuildDebit> result)
        {
            result.Clear();
            // Names are compared exactly and case-sensitively, and costs with the same name add
            // together.
            Dictionary<string, int> needs = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (BuildCost cost in costs)
            {
                if (string.IsNullOrEmpty(cost.Name) || cost.Amount <= 0) continue;
                needs.TryGetValue(cost.Name, out int current);
                // Overflow fails with result still empty, because result was cleared on entry.
                if ((long)current + cost.Amount > int.MaxValue) return false;
                needs[cost.Name] = current + cost.Amount;
            }

            for (int i = 0; i < stocks.Count; i++)
            {
                BuildCost stock = stocks[i];
                if (stock.Amount <= 0 || stock.Name == null || !needs.TryGetValue(stock.Name, out int remaining) || remaining <= 0)
                    continue;
                // Example: needs wood 10 and stocks [wood 4, stone 5, wood 8] give debits (0, 4)
                // and (2, 6); stone is skipped because nothing needs it.
                int debit = Math.Min(stock.Amount, remaining);
                result.Add(new BuildDebit(i, debit));
                needs[stock.Name] = remaining - debit;
            }

            foreach (int remaining in needs.Values)
                if (remaining > 0) { result.Clear(); return false; }
            return true;
        }
    }

    public static class BuildHudPosition
    {
        /// <summary>
        /// Parts collected for the Hud held in owner, kept across frames until that Hud changes or
        /// the menu closes.
        /// </summary>
        static readonly List<Part> parts = new List<Part>();
        static readonly Vector3[] corners = new Vector3[4];
        static Hud owner;

        public static void Restore()
        {
            // Destroyed rects are skipped, and the others go back to the positions recorded when
            // they were collected.
            foreach (Part part in parts) if (part.Rect) part.Rect.localPosition = part.Original;
            parts.Clear();
            owner = null;
        }

        static void Add(object value)
        {
            // Accepts a Transform, a Component or a GameObject; anything that is not a
            // RectTransform, or is already listed, is ignored.
            Transform transform = value as Transform ?? (value as Component)?.transform ?? (value as GameObject)?.transform;
            RectTransform rect = transform as RectTransform;
            if (rect == null || parts.Exists(p => p.Rect == rect)) return;
            parts.Add(new Part { Rect = rect, Original = rect.localPosition });
        }

        public static void Update(Hud hud)
        {
            if (!NativeBuildMenu.Active) { Restore(); return; }
            // Collection and pruning happen only when a different Hud arrives; the positions are
            // reset again each frame below.
            if (owner != hud)
            {
                Restore();
                owner = hud;
                foreach (string name in new[] { "m_buildSelection", "m_pieceDescription", "m_buildIcon" })
                    Add(AccessTools.Field(typeof(Hud), name)?.GetValue(hud));
                if (AccessTools.Field(typeof(Hud), "m_requirementItems")?.GetValue(hud) is GameObject[] requirements)
                    foreach (GameObject item in requirements) Add(item);
                // A native parent already moves all of its descendants. This avoids
                // applying the same vertical shift twice to child icons and text.
                parts.RemoveAll(p => parts.Exists(other => other != p && p.Rect.IsChildOf(other.Rect)));
                // The container is moved but not measured, and its listed descendants stop moving
                // on their own because moving the root already carries them.
                if (AccessTools.Field(typeof(Hud), "m_buildHud")?.GetValue(hud) is GameObject container &&
                    container.transform is RectTransform root && parts.Find(p => p.Rect == root) == null)
                {
                    foreach (Part part in parts) if (part.Rect.IsChildOf(root)) part.Move = false;
                    parts.Add(new Part { Rect = root, Original = root.localPosition, Measure = false });
                }
            }
            // The native update has just recalculated the layout, so the original positions are
            // restored before measuring to keep the shift from adding up over frames.
            foreach (Part part in parts) if (part.Rect) part.Rect.localPosition = part.Original;

            // Measure after restoring source layout.
            float top = float.MaxValue;
            foreach (Part part in parts)
            {
                if (!part.Measure || !part.Rect || !part.Rect.gameObject.activeInHierarchy) continue;
                Canvas canvas = part.Rect.GetComponentInParent<Canvas>();
                // RectTransformUtility expects a null camera for overlay canvases.
                Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                part.Rect.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                    top = Mathf.Min(top, RectTransformUtility.WorldToScreenPoint(camera, corner).y);
            }
            // Example: a clearance of 120 and a lowest corner at 90 give a shift of 30 pixels
            // upward.
            float shift = Plugin.Instance.BuildHudClearance - top;
            if (shift <= 0) return;
            foreach (Part part in parts)
            {
                if (!part.Move || !part.Rect || !(part.Rect.parent is RectTransform parent)) continue;
                Canvas canvas = part.Rect.GetComponentInParent<Canvas>();
                Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, part.Rect.position);
                // The screen offset is turned into a world offset on the parent's plane, so the
                // move respects canvas scale and camera.
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen, camera, out Vector3 start) &&
                    RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, screen + Vector2.up * shift, camera, out Vector3 end))
                    part.Rect.position += end - start;
            }
        }

        sealed class Part
        {
            public RectTransform Rect;
            public Vector3 Original;
            /// <summary>
            /// Move and Measure are separate, which lets the container be shifted without its own
            /// bounds being measured.
            /// </summary>
            public bool Move = true;
            public bool Measure = true;
        }
    }

    // Valheim recalculates requirement text, color, visibility and position at the end of
    // Hud.UpdateBuild. Run immediately afterwards and before Unity renders the frame.
    [HarmonyPatch(typeof(Hud), "UpdateBuild", new[] { typeof(Player), typeof(bool) })]
    static class RaiseNativeBuildMaterials
    {
        static void Postfix(Hud __instance)
        {
            BuildHudPosition.Update(__instance);
        }
    }
}
