/*
 * Reworks several game systems through Harmony patches, many of them gated on Plugin.Ready and on
 * CombatLearning.Human. Skill types 9 and 10 are read as one pooled type 9 skill, and its clamped
 * level sets the player's eitr maximum. Type 9 and 10 weapon attacks lose their health cost, and
 * their eitr cost goes through MagicRules. In strategic mode a map right-click becomes a move
 * order, and incapacitated players lose movement input. MedicalTask walks an actor to a patient,
 * bed or cell and then runs the named action, using a static table that reserves one body part per
 * caregiver, while MeleeTurns queues attackers per target.
 */
namespace ValheimSquad;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Pools skill types 9 and 10 into type 9 for characters that pass Applies, copying type 10 into 9
/// once per Skills instance when 10 is ahead.
/// </summary>
public static class MagicSkills
{
    public static bool IsMagic(Skills.SkillType type) => type is (Skills.SkillType)9 or (Skills.SkillType)10;
    /// <summary>
    /// Set while Route reads both skills itself, so the GetSkill prefix that re-enters Route
    /// returns at once and the read of type 10 is not redirected to 9. ThreadStatic keeps the flag
    /// per thread.
    /// </summary>
    [ThreadStatic] static bool reading;
    /// <summary>
    /// Marks Skills objects already migrated; the table holds its keys weakly, so a discarded
    /// Skills object needs no explicit removal.
    /// </summary>
    static readonly ConditionalWeakTable<Skills, object> migrated = new();
    static readonly MethodInfo Get = AccessTools.Method(typeof(Skills), "GetSkill");
    public static bool Applies(Skills skills) => Plugin.Ready && skills && CombatLearning.Human(skills.GetComponent<Character>());
    /// <summary>
    /// Called after Skills.Load, so the next read migrates the freshly loaded values again.
    /// </summary>
    public static void Reset(Skills skills) => migrated.Remove(skills);
    /// <summary>
    /// Rewrites any read of type 9 or 10 to type 9; on the first read for a given Skills object it
    /// also performs the one-time merge.
    /// </summary>
    public static void Route(Skills skills, ref Skills.SkillType type)
    {
        if (reading || !IsMagic(type) || !Applies(skills)) return;
        if (!migrated.TryGetValue(skills, out _))
        {
            reading = true;
            try
            {
                var pooled = (Skills.Skill)Get.Invoke(skills, new object[] { (Skills.SkillType)9 });
                var other = (Skills.Skill)Get.Invoke(skills, new object[] { (Skills.SkillType)10 });
                // Type 10 wins with a higher level, or an equal level and more accumulated
                // progress: pooled 20/0.1 against other 20/0.4 becomes 20/0.4, while other 15/0.9
                // leaves pooled at 20.
                if (other.m_level > pooled.m_level || other.m_level == pooled.m_level && other.m_accumulator > pooled.m_accumulator)
                {
                    pooled.m_level = other.m_level;
                    pooled.m_accumulator = other.m_accumulator;
                }
                // The pooled level is clamped to 1–100 even when nothing was copied.
                pooled.m_level = Mathf.Clamp(pooled.m_level, 1f, 100f);
                // Added only after both reads succeed; if an invoke throws, finally still clears
                // reading and the merge is retried on the next read.
                migrated.Add(skills, new object());
            }
            finally { reading = false; }
        }
        // Both 9 and 10 end here, so every GetSkill caller receives the pooled skill.
        type = (Skills.SkillType)9;
    }
    public static float Level(Character actor)
    {
        // Players use their own Skills and other characters use CompanionSkills' Native; with
        // neither, the level falls back to 1.
        Skills skills = actor is Player player ? player.GetSkills() : CompanionSkills.Of(actor)?.Native;
        if (!skills) return 1f;
        var type = (Skills.SkillType)9;
        Route(skills, ref type);
        // Clamped again to 1–100, so Maximum always receives a level in that range.
        return Mathf.Clamp(((Skills.Skill)Get.Invoke(skills, new object[] { type })).m_level, 1f, 100f);
    }
    public static float Maximum(Character actor) => MagicRules.Eitr(Level(actor));
}

/// <summary>
/// Runs Route before every GetSkill, so callers asking for type 10 get the type 9 skill.
/// </summary>
[HarmonyPatch(typeof(Skills), nameof(Skills.GetSkill))]
static class SharedMagicSkill
{
    static void Prefix(Skills __instance, ref Skills.SkillType __0) => MagicSkills.Route(__instance, ref __0);
}

[HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
static class ReloadSharedMagic
{
    static void Postfix(Skills __instance) => MagicSkills.Reset(__instance);
}

/// <summary>
/// While Ready, the third argument's computed value is replaced by the pooled skill's eitr maximum,
/// whatever the food total gave.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
static class SkillBasedPlayerEitr
{
    static void Postfix(Player __instance, ref float __2) { if (Plugin.Ready) __2 = MagicSkills.Maximum(__instance); }
}

/// <summary>
/// For a human wielding a type 9 or 10 item whose attack has a flat or percentage health cost, the
/// eitr cost is passed through MagicRules.ConvertHealthCost.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
static class BloodSpellEitr
{
    static void Postfix(Character __0, ItemDrop.ItemData __1, ref float __result)
    {
        // A null item or a non-magic skill type leaves the eitr cost unchanged.
        if (!Plugin.Ready || !CombatLearning.Human(__0) || __1 == null || !MagicSkills.IsMagic(__1.m_shared.m_skillType)) return;
        Attack attack = __1.m_shared.m_attack;
        if (attack != null && (attack.m_attackHealth > 0f || attack.m_attackHealthPercentage > 0f))
            __result = MagicRules.ConvertHealthCost(__result);
    }
}

[HarmonyPatch(typeof(Attack), "GetAttackHealth")]
static class NoSpellHealthSacrifice
{
    /// <summary>
    /// Private attack fields are read reflectively to find the attacker and the weapon.
    /// </summary>
    static readonly FieldInfo Actor = AccessTools.Field(typeof(Attack), "m_character");
    static readonly FieldInfo Weapon = AccessTools.Field(typeof(Attack), "m_weapon");
    /// <summary>
    /// Returning true runs the original cost; returning false with 0 removes the health cost of a
    /// human's type 9 or 10 weapon attack.
    /// </summary>
    static bool Prefix(Attack __instance, ref float __result)
    {
        if (!Plugin.Ready || !CombatLearning.Human(Actor.GetValue(__instance) as Character)) return true;
        if (Weapon.GetValue(__instance) is not ItemDrop.ItemData item || !MagicSkills.IsMagic(item.m_shared.m_skillType)) return true;
        __result = 0f;
        return false;
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
static class MapRightClickOrder
{
    static readonly MethodInfo ToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
    /// <summary>
    /// In strategic mode with the map open, a right-click that would remove a pin sends a move
    /// order instead; holding either Alt key keeps normal pin removal.
    /// </summary>
    static bool Prefix(Minimap __instance)
    {
        if (!Plugin.Ready || !Plugin.Strategic || !Minimap.IsOpen() || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return true;
        // With a menu, text input, console or focused chat open, the click is swallowed: no pin is
        // removed and no order is given.
        if (Menu.IsVisible() || TextInput.IsVisible() || global::Console.IsVisible() || Chat.instance && Chat.instance.HasFocus()) return false;
        // The private ScreenToWorldPoint is invoked reflectively to turn the mouse position into a
        // world point.
        Vector3 destination = (Vector3)ToWorld.Invoke(__instance, new object[] { Input.mousePosition });
        Plugin.Instance.MoveFromMap(destination);
        return false;
    }
}

public static class MapProjection
{
    /// <summary>
    /// Converts a world coordinate to a 0–1 fraction of the visible UV window, or NaN when any size
    /// is not positive.
    /// </summary>
    public static float Fraction(float world, float pixelSize, int textureSize, float uvMinimum, float uvSize)
    {
        if (pixelSize <= 0f || textureSize <= 0 || uvSize <= 0f) return float.NaN;
        // Example: world 64, pixelSize 1, textureSize 256, uvMinimum 0.25, uvSize 0.5 gives (64 +
        // 128) / 256 = 0.75, minus 0.25 = 0.5, divided by 0.5 = 1, the far edge of the window.
        return ((world / pixelSize + textureSize / 2) / textureSize - uvMinimum) / uvSize;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
static class UnconsciousControls
{
    static bool Prefix(Player __instance, Vector3 __0)
    {
        // Outside strategic mode, movement input above magnitude 0.1 (squared 0.01) wakes the
        // player and cancels their medical task before the incapacitation check.
        if (!Plugin.Strategic && __0.sqrMagnitude > .01f) { BodyHealth.WakeForCommand(__instance); MedicalTask.Cancel(__instance); }
        if (!BodyHealth.Incapacitated(__instance)) return true;
        // An incapacitated player has movement and running cleared, and the original SetControls
        // is skipped.
        __instance.SetMoveDir(Vector3.zero); __instance.SetRun(false); return false;
    }
}

public static class MedicalPolicy
{
    /// <summary>
    /// Execution needs a non-fatal state and a target that is down or imprisoned.
    /// </summary>
    public static bool CanExecute(bool down, bool imprisoned, bool fatal) => !fatal && (down || imprisoned);
    /// <summary>
    /// &amp;&amp; binds first: a downed target can always be carried, and a player prisoner only
    /// when the carrier is controlled.
    /// </summary>
    public static bool CanCarry(bool down, bool playerPrisoner, bool carrierControlled) => down || playerPrisoner && carrierControlled;
    /// <summary>
    /// Self-care is always automatic; if either side is recruited, both must be; otherwise sharing
    /// a faction decides. Example: a recruited caregiver and an unrecruited patient give false.
    /// </summary>
    public static bool Automatic(bool caregiverRecruited, bool patientRecruited, bool self, bool sameFaction, bool samePatrol)
    {
        if (self) return true;
        if (caregiverRecruited || patientRecruited) return caregiverRecruited && patientRecruited;
        return sameFaction;
    }
}

/// <summary>
/// Begin starts a command, FixedUpdate walks the actor within 2.5 m of the destination and then
/// performs it, and Stop or Finish end it, freeing any body-part reservation.
/// </summary>
public sealed class MedicalTask : MonoBehaviour
{
    /// <summary>
    /// Per patient, a slot per treatment part holds the task bandaging it, so a part held by a
    /// valid task is not offered to another caregiver.
    /// </summary>
    static readonly Dictionary<BodyHealth, MedicalTask[]> reserved = new();
    static readonly FieldInfo EquipEffects = AccessTools.Field(typeof(Humanoid), "m_equipEffects");
    /// <summary>
    /// Time of the last 0.5 m of movement or bandaging tick; a Curar reservation lapses 12 s after
    /// it.
    /// </summary>
    float lastMedicalProgress;
    Vector3 medicalProgressPosition;
    bool automatic;
    float safetyTimer;
    Bed destinationBed;
    PrisonBed destinationPrison;
    Humanoid actor;
    BodyHealth target;
    Navigation nav;
    string action;
    float elapsed, repath, timeout;
    bool animating;
    ZSyncAnimation sync;
    bool wasEquipping;
    public bool Active { get; private set; }
    /// <summary>
    /// Also true while the navigator reports a blocked or missing path, matched by the prefix of
    /// its status text.
    /// </summary>
    public bool MovementPending => Active && nav != null && (nav.Active || nav.Status.StartsWith("Caminho bloqueado") || nav.Status.StartsWith("Sem caminho"));
    int treatmentPart = -1;

    /// <summary>
    /// A part is free when the patient has no slots, the slot is empty or destroyed, or its holder
    /// fails ReservationValid; a stale holder still aimed at that part is stopped and the slot
    /// cleared.
    /// </summary>
    static bool Available(BodyHealth patient, int part)
    {
        if (!reserved.TryGetValue(patient, out MedicalTask[] slots)) return true;
        MedicalTask active = slots[part];
        if (!active) { slots[part] = null; return true; }
        if (active.ReservationValid(patient, part)) return false;
        slots[part] = null;
        if (active.target == patient && active.treatmentPart == part) active.Stop();
        return true;
    }

    /// <summary>
    /// The reservation holds only for an active Curar on this patient and part, with both bodies
    /// alive, the actor not incapacitated unless feigning self-care or getting up, a Bandagem in
    /// its inventory, and progress within 12 s.
    /// </summary>
    bool ReservationValid(BodyHealth patient, int part) => Active && isActiveAndEnabled && action == "Curar" &&
        target == patient && treatmentPart == part && actor && patient && !actor.IsDead() && !patient.Body.IsDead() &&
        (!BodyHealth.Incapacitated(actor) || FeignedSelfCare || (BodyHealth.Of(actor)?.GettingUp ?? false)) &&
        actor.GetInventory().CountItems("Bandagem") > 0 && Time.time - lastMedicalProgress < 12f;

    /// <summary>
    /// Stops at most one task: the first automatic one on this patient that has not started
    /// animating, freeing its part for a manual request.
    /// </summary>
    static void ReleasePendingAutomatic(BodyHealth patient)
    {
        if (!reserved.TryGetValue(patient, out MedicalTask[] slots)) return;
        foreach (MedicalTask task in slots)
            if (task && task.automatic && !task.animating) { task.Stop(); return; }
    }
    /// <summary>
    /// A result of 0 or more is a part index that passed Available.
    /// </summary>
    public static bool CanTreat(BodyHealth patient) => patient && patient.State.TreatmentPart(i => Available(patient, i)) >= 0;
    public static bool BeingTreated(BodyHealth patient) => patient && !CanTreat(patient);
    public bool FeignedSelfCare => Active && action == "Curar" && target && actor == target.Body && target.PlayingDead;

    static void HealingSound(Humanoid body)
    {
        // Plays the Player prefab's equip effects when ZNetScene provides it, otherwise the body's
        // own.
        Humanoid prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player")?.GetComponent<Humanoid>() : null;
        (EquipEffects.GetValue(prefab ? prefab : body) as EffectList)?.Create(body.GetCenterPoint(), Quaternion.identity, null, 1f, -1, body.GetZDOID());
    }
    /// <summary>
    /// On first enable, records whether the animator was already equipping, so disabling restores
    /// that flag instead of forcing it false.
    /// </summary>
    void Animate(bool enable)
    {
        if (enable && !animating)
        {
            sync = actor.GetComponent<ZSyncAnimation>();
            Animator animator = actor.GetComponentInChildren<Animator>();
            wasEquipping = animator && animator.GetBool("equipping");
            animating = true;
            if (action == "Curar") HealingSound(actor);
        }
        if (animating && sync) sync.SetBool("equipping", enable || wasEquipping);
        if (!enable) animating = false;
    }
    void LateUpdate()
    {
        // Re-sets the equipping flag every frame while animating, paused while movement is
        // blocked.
        if (animating && Active && !Plugin.MovementBlocked) Animate(true);
    }

    public static bool Busy(Character c) => c && c.GetComponent<MedicalTask>() is { Active: true };
    public static void Cancel(Character c) { MedicalTask task = c ? c.GetComponent<MedicalTask>() : null; if (task) task.Stop(); }

    public void Begin(Humanoid body, BodyHealth patient, string command, bool auto = false)
    {
        if (command == "Curar" && (!patient || !patient.State.NeedsTreatment)) { Plugin.Instance?.MedicalNotice("Não há ferimentos que precisem de bandagem.", body); return; }
        // Every command wakes the actor except a Curar on its own body while playing dead, which
        // keeps the feint.
        if (command != "Curar" || !patient || patient.Body != body || !patient.PlayingDead) BodyHealth.WakeForCommand(body);
        // Releases any slot this task already held before a new one is taken.
        Stop();
        if (command == "Curar")
        {
            treatmentPart = patient.State.TreatmentPart(i => Available(patient, i));
            // Only manual requests may evict a pending automatic task to find a free part.
            if (treatmentPart < 0 && !auto)
            {
                ReleasePendingAutomatic(patient);
                treatmentPart = patient.State.TreatmentPart(i => Available(patient, i));
            }
            if (treatmentPart < 0) { if (!auto) Plugin.Instance?.MedicalNotice("Todos os ferimentos já estão recebendo atendimento.", body); return; }
        }
        actor = body; target = patient; action = command; automatic = auto; safetyTimer = 0f;
        nav = new Navigation(actor);
        if (CombatPosture.Controlled(actor)) nav.Mode = Plugin.Instance.RequestedMode(actor);
        else if (actor.GetComponent<SquadAgent>()?.BaseResident == true) nav.Mode = MovementMode.Walk;
        HumanBrain.Attach(actor, nav);
        nav.IsStealth = () => StealthState.Enabled(actor);
        // Non-players may sprint only when both the individual and the squad pace allow it.
        if (actor is not Player) nav.CanSprint = () => (Individual.Of(actor)?.CanSprint ?? false) && SquadPace.Allows(actor);
        Active = true; lastMedicalProgress = Time.time; medicalProgressPosition = body.transform.position;
        if (command == "Curar")
        {
            // Slots are created on first use with six entries, indexed by treatmentPart.
            if (!reserved.TryGetValue(target, out MedicalTask[] slots)) reserved[target] = slots = new MedicalTask[6];
            slots[treatmentPart] = this;
        }
        elapsed = repath = timeout = 0f;
    }
    /// <summary>
    /// The bed is assigned after Begin; Stop does not clear destinationBed or destinationPrison.
    /// </summary>
    public void BeginBed(Humanoid body, Bed bed, bool self = false) { Begin(body, BodyHealth.Of(body), self ? "Deitar" : "Cama"); destinationBed = bed; }
    public void BeginPrison(Humanoid body, PrisonBed prison) { Begin(body, BodyHealth.Of(body), "Aprisionar"); destinationPrison = prison; }
    public void Stop()
    {
        // Only a slot this task owns is cleared; the patient's entry is dropped once no active
        // task remains in it.
        if (target != null && reserved.TryGetValue(target, out MedicalTask[] slots) && treatmentPart >= 0 && slots[treatmentPart] == this)
        {
            slots[treatmentPart] = null;
            if (Array.TrueForAll(slots, t => !t || !t.Active)) reserved.Remove(target);
        }
        treatmentPart = -1;
        Animate(false);
        Active = false; nav?.Stop();
    }
    void FixedUpdate()
    {
        // Blocked movement, region loading or getting up pause the task without stopping it.
        if (!Active || !Plugin.Ready || Plugin.MovementBlocked || RegionLoadingGuard.Holding(actor)) return;
        if (actor && (BodyHealth.Of(actor)?.GettingUp ?? false)) return;
        if (!actor || !target || actor.IsDead() || target.Body.IsDead() || (BodyHealth.Incapacitated(actor) && !FeignedSelfCare)) { Stop(); return; }
        if (action == "Curar" && !target.State.NeedsTreatment) { Finish("Não há ferimentos que precisem de bandagem."); return; }
        if (action == "Deitar")
        {
            SquadAgent agent = actor.GetComponent<SquadAgent>();
            // A base resident about to lie down ends the tick here when AutomaticMedicine.Try
            // succeeds.
            if (agent?.BaseResident == true && AutomaticMedicine.Try(actor, true)) return;
        }
        float delta = Time.fixedDeltaTime;
        timeout += delta;
        // The timeout grows every active tick, including action timing, and ends the task after 90
        // s.
        if (timeout > 90f) { Finish("Ação cancelada: tempo de aproximação excedido."); return; }
        if (action == "Curar")
        {
            // A squared distance of 0.25 means 0.5 m of movement counts as progress.
            if ((actor.transform.position - medicalProgressPosition).sqrMagnitude >= .25f) { medicalProgressPosition = actor.transform.position; lastMedicalProgress = Time.time; }
            if (!ReservationValid(target, treatmentPart)) { Stop(); return; }
        }
        safetyTimer -= delta;
        // Safety and combat checks run every 0.5 s, not every tick.
        if ((automatic || action == "Conversar") && safetyTimer <= 0f)
        {
            safetyTimer = .5f;
            if (automatic && !FeignedSelfCare && !AutomaticMedicine.Safe(actor)) { Stop(); return; }
            if (action == "Conversar" && (NpcDialogue.InCombat(actor) || NpcDialogue.InCombat(target.Body))) { Finish("Não é possível conversar durante o combate."); return; }
        }
        bool usesBed = action is "Cama" or "Deitar" or "Aprisionar";
        Vector3 destination = action == "Aprisionar" && destinationPrison ?
            (destinationPrison.GetComponent<WoodenCell>() is { } cell ? cell.Entrance : destinationPrison.transform.position) :
            usesBed && destinationBed ? destinationBed.transform.position : target.transform.position;
        if (usesBed && (action == "Aprisionar" ? !destinationPrison : !destinationBed)) { Stop(); return; }
        // Beyond 2.5 m the task keeps walking, resets the action timer and re-issues the path
        // every 1.5 s.
        if (Vector3.Distance(actor.transform.position, destination) > 2.5f)
        {
            if (CombatPosture.Controlled(actor)) nav.Mode = Plugin.Instance.RequestedMode(actor);
            Animate(false); elapsed = 0f; repath -= delta;
            if (repath <= 0f) { repath = 1.5f; nav.Move(destination); }
            nav.Tick(delta); return;
        }
        nav.Stop();
        if (!FeignedSelfCare) actor.SetLookDir(SteeringMath.HorizontalUnit(target.transform.position - actor.transform.position));
        if (action == "Inventário" || action == "Carregar" || action == "Finalizar")
        {
            // Inventário, Carregar and Finalizar end when the target resists while feigning.
            if (target.ResistFeignAttempt(actor, action)) { Stop(); return; }
        }
        if (action == "Aprisionar") Finish(PrisonerCustody.Place(actor, destinationPrison) ? "Prisioneiro sob custódia." : "Não foi possível aprisionar: local ocupado ou nenhum NPC externo carregado.");
        else if (action == "Libertar")
        {
            if (PrisonerCustody.Held(target.Body)) { PrisonerCustody.Release(target.Body, actor); Finish("Prisioneiro libertado."); }
            else Finish("Este personagem não está preso.");
        }
        else if (action == "Deitar")
            Finish(BodyHealth.Of(actor).PlaceInBed(destinationBed) ? "Descansando na cama." : "Não foi possível deitar: cama ocupada ou indisponível.");
        else if (action == "Cama")
        {
            BodyHealth carried = BodyHealth.Of(actor).Passenger;
            Finish(carried && carried.PlaceInBed(destinationBed) ? "Paciente colocado na cama." : "Cama ocupada ou nenhum paciente carregado.");
        }
        else if (action == "Finalizar")
        {
            if (MedicalPolicy.CanExecute(target.LyingDown, PrisonerCustody.Held(target.Body), target.State.Fatal))
            {
                bool witnessed = HumanReputation.Witness(target.Body); bool executed = target.FinishOff();
                // Reputation changes only when FinishOff succeeds, using the witness state read
                // before it.
                if (executed) HumanReputation.Execution(actor, target.Body, witnessed);
                Finish(executed ? "Personagem executado." : "Não foi possível preservar os itens; execução cancelada.");
            }
            else Finish("O personagem não está mais incapacitado ou preso.");
        }
        else if (action == "Negociar") { BaseMarket.Open(actor, target.Body); Stop(); }
        else if (action == "Inventário") { NativeLoot.Open(target, actor); Stop(); }
        else if (action == "Alimentar")
        {
            if (!HumanHunger.Managed(target.Body)) { Finish("Este personagem não pode ser alimentado pelo esquadrão."); return; }
            HumanHunger hunger = HumanHunger.Of(target.Body);
            Inventory source = BodyHealth.Of(actor)?.OwnedInventory ?? actor.GetInventory();
            ItemDrop.ItemData food = hunger ? hunger.Food(source) : null;
            if (food == null) { Finish("Sem comida no inventário de quem alimenta."); return; }
            // Feeding and bandaging need continuous time in range, 3 s and 5 s, since walking away
            // resets elapsed.
            Animate(true); elapsed += delta; if (elapsed < 3f) return;
            Finish(HungerFood.Consume(target.Body, source, food, true) ? "Personagem alimentado." : "Não precisa comer ou não pode receber esse alimento agora.");
        }
        else if (action == "Curar")
        {
            if (actor.GetInventory().CountItems("Bandagem") < 1) { Finish("Sem bandagens no inventário de quem presta socorro."); return; }
            lastMedicalProgress = Time.time;
            Animate(true); elapsed += delta; if (elapsed < 5f) return;
            // One Bandagem is consumed only after Treat returns a non-negative result.
            if (target.State.Treat(treatmentPart) < 0) { Finish("Não há ferimentos que precisem de bandagem."); return; }
            HumanReputation.Heal(actor, target);
            actor.GetInventory().RemoveItem("Bandagem", 1); target.Project(); target.Save();
            actor.GetComponent<SquadAgent>()?.PersistInventory();
            Finish("Um membro foi enfaixado.");
        }
        else if (action == "Carregar") Finish(BodyHealth.Of(actor).Carry(target) ? "Personagem carregado. Use Soltar no menu do carregador." : "Não foi possível carregar: alvo indisponível ou transporte ocupado.");
        else if (action == "Conversar")
        {
            if (target.LyingDown) { Finish("Ele não consegue responder agora."); return; }
            Humanoid patientBody = target.Body;
            // The body is captured and the task stopped before the dialogue opens.
            Stop();
            NpcDialogue.Open(actor, patientBody);
        }
        else Finish("Ação indisponível.");
    }
    /// <summary>
    /// Stop runs before the notice, so the message is sent with the task already inactive.
    /// </summary>
    void Finish(string message, Character source = null, bool speech = false)
    {
        Character origin = source ? source : actor;
        Stop();
        Plugin.Instance?.MedicalNotice(message, origin, speech);
    }
    void OnDisable() => Stop();
}

/// <summary>
/// Keeps a queue of attackers per target; only the queue head is cleared to strike, and only after
/// the target's cooldown from the last Commit.
/// </summary>
public sealed class MeleeTurns<T> where T : class
{
    readonly Func<T, bool> alive;
    readonly Dictionary<T, Contest> targets = new();
    readonly Dictionary<T, float> seen = new();
    readonly Dictionary<T, T> choices = new();
    sealed class Contest { public readonly List<T> Queue = new(); public float Until; }
    public MeleeTurns(Func<T, bool> living) => alive = living;
    public void Clear() { targets.Clear(); seen.Clear(); choices.Clear(); }
    /// <summary>
    /// Removes the actor from the queue of the target it last chose and forgets its choice and
    /// last-seen time.
    /// </summary>
    public void Release(T actor)
    {
        if (actor == null) return;
        if (choices.TryGetValue(actor, out T current) && targets.TryGetValue(current, out Contest old)) old.Queue.Remove(actor);
        choices.Remove(actor); seen.Remove(actor);
    }
    /// <summary>
    /// Example: A then B call Ready on T at t=10; A is head and true. A commits with duration 0.5,
    /// so Until is 11.2 and A leaves; B is false at 10.5 and true from 11.2.
    /// </summary>
    public bool Ready(T actor, T target, float now)
    {
        if (actor == null || target == null || !alive(actor) || !alive(target)) return false;
        if (choices.TryGetValue(actor, out T previous) && previous != target) Release(actor);
        choices[actor] = target; seen[actor] = now;
        if (!targets.TryGetValue(target, out Contest contest)) targets[target] = contest = new Contest();
        // Attackers not seen within 2.5 s or no longer alive lose their place.
        contest.Queue.RemoveAll(a => !alive(a) || !seen.TryGetValue(a, out float last) || now - last > 2.5f);
        if (!contest.Queue.Contains(actor)) contest.Queue.Add(actor);
        return now >= contest.Until && contest.Queue[0] == actor;
    }
    public int Slot(T actor, T target, float now, out int count)
    {
        count = 0;
        if (!targets.TryGetValue(target, out Contest contest)) return 0;
        // Counts actors currently choosing this target and seen within 2.5 s, at least 1; an actor
        // not queued gets slot 0.
        foreach (var pair in choices) if (pair.Value == target && alive(pair.Key) && seen.TryGetValue(pair.Key, out float last) && now - last <= 2.5f) count++;
        count = Math.Max(1, count);
        return Math.Max(0, contest.Queue.IndexOf(actor));
    }
    public void Commit(T actor, T target, float now, float duration)
    {
        if (!targets.TryGetValue(target, out Contest contest)) return;
        // The cooldown lasts at least 1.2 s, even for shorter attacks.
        contest.Until = now + Math.Max(1.2f, duration);
        contest.Queue.Remove(actor);
    }
    public void Prune(float now)
    {
        var stale = new List<T>();
        foreach (var pair in choices)
            if (!alive(pair.Key) || !alive(pair.Value) || !seen.TryGetValue(pair.Key, out float last) || now - last > 3f) stale.Add(pair.Key);
        foreach (T actor in stale) Release(actor); stale.Clear();
        foreach (var pair in targets)
            if (!alive(pair.Key) || (pair.Value.Queue.Count == 0 && now > pair.Value.Until + 3f)) stale.Add(pair.Key);
        foreach (T target in stale) targets.Remove(target);
    }
}
