using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad;

/// <summary>
/// EN    : Gives each NPC its own Skills component attached to its GameObject — no multiple inheritance and no per-instance
///         field swapping, because Skills.GetSkill / RaiseSkill / GetSkillLevel are non-virtual yet the native damage,
///         stamina and block code calls them directly. The component is added once, seeded from the shared
///         attributes on first use, owned by the machine that owns the companion's ZNetView and saved in its ZDO.
///         The existing native sneak/run/swim raising is reused; combat raising is routed through CombatLearning
///         via a Harmony prefix so it lands on the local component.
/// PT-BR : Dá a cada NPC seu próprio componente Skills anexado no GameObject dele — sem herança múltipla e sem troca de campo por instância,
///         porque Skills.GetSkill / RaiseSkill / GetSkillLevel não são virtuais, mas o código nativo de dano, stamina e bloqueio os chama
///         diretamente. O componente é adicionado uma vez, semeado a partir dos atributos compartilhados no primeiro uso, pertence à máquina que
///         possui o ZNetView do companheiro e é salvo no ZDO dele. A subida nativa existente de furtividade/corrida/nado é reutilizada;
///         a subida de combate é roteada por CombatLearning via um prefixo Harmony, para cair no componente local.
/// </summary>
public sealed class CompanionSkills : MonoBehaviour
{
    /// <summary>
    /// Reflection handle to Skills.GetSkill. Every per-skill read and write below goes through it
    /// and changes the returned Skill entry directly.
    /// </summary>
    private static readonly System.Reflection.MethodInfo Get = HarmonyLib.AccessTools.Method(typeof(Skills), "GetSkill");
    private Humanoid body;
    private ZNetView view;
    private Skills skills;
    private bool ready;
    private bool dirty;
    private bool owned;
    private float saveTimer;
    private float runTimer;
    private float swimTimer;
    private float sneakTimer;
    public string LastGain { get; private set; }
    // EN: Native effects need an actual Skills component, while the native raising path cannot safely see companions.
    // PT-BR: Efeitos nativos precisam de um componente Skills real, mas o caminho nativo de subida não pode ver companheiros com segurança.
    public Skills Native { get { Ensure(); return skills; } }

    /// <summary>
    /// Runs once. If the body or view is not valid yet, it returns without setting ready, so the
    /// next caller tries again.
    /// </summary>
    public void Ensure()
    {
        if (ready) return;
        body = GetComponent<Humanoid>(); view = GetComponent<ZNetView>();
        if (!body || !view || !view.IsValid()) return;
        // EN: The attached Skills component is what native status, sneaking and damage code can read directly.
        // PT-BR: O componente Skills anexado é o que o status, a furtividade e o código de dano nativos leem diretamente.
        skills = GetComponent<Skills>();
        if (!skills) skills = gameObject.AddComponent<Skills>();
        var template = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player")?.GetComponent<Skills>() : null;
        // Copies the prefab's definitions only into an empty list. The new list keeps later list
        // changes off the prefab, but the SkillDef objects inside are still shared.
        if ((skills.m_skills == null || skills.m_skills.Count == 0) && template) skills.m_skills = new List<Skills.SkillDef>(template.m_skills);
        // Set before loading and seeding because Save() below does nothing while ready is false.
        ready = true; owned = view.IsOwner();
        var packed = view.GetZDO().GetString("vs_native_skills_v1", "");
        // A saved package always wins over seeding. Seeding happens only while the ZDO holds no
        // package.
        if (packed != "") { skills.Load(new ZPackage(packed)); return; }
        var individual = Individual.Of(body); individual?.Ensure();
        var data = individual?.Data;
        foreach (var def in skills.m_skills)
        {
            if (def.m_skill == Skills.SkillType.None) continue;
            var state = (Skills.Skill)Get.Invoke(skills, new object[] { def.m_skill });
            // Run comes from Athletics, Blocking from Defense and every other skill from Combat. A
            // missing attribute counts as 1.
            var legacy = def.m_skill == Skills.SkillType.Run ? (data?.Athletics ?? 1f)
                : def.m_skill == Skills.SkillType.Blocking ? (data?.Defense ?? 1f) : (data?.Combat ?? 1f);
            // The attribute is shifted down by one and clamped. For example, Combat 1 gives level
            // 0 and Combat 26 gives 25.
            state.m_level = Mathf.Clamp(legacy - 1f, 0f, 100f);
        }
        // Saved at once so the next Ensure loads these levels instead of seeding again.
        dirty = true; Save();
    }

    public void SeedPatrol(float experience, PatrolRole role)
    {
        Ensure();
        // EN: Patrol war skill replaces the player's progress; utility skills continue from the unit's training.
        // PT-BR: A guerra da patrulha substitui o progresso do jogador; utilidade continua do treino da unidade.
        if (!ready) return;
        foreach (var definition in skills.m_skills)
        {
            if (definition.m_skill == Skills.SkillType.None) continue;
            var skill = definition.m_skill; var state = (Skills.Skill)Get.Invoke(skills, new object[] { skill });
            bool ranged = skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
            // Magic skills get 1 for a Mage and 0 otherwise. Bows and crossbows get 1 for an
            // Archer and .55 otherwise. Sneak gets .4 and the rest .8. With experience 50, melee
            // becomes 40, a non-archer's bow 27.5 and sneak 20.
            float modifier = MagicSkills.IsMagic(skill) ? (role == PatrolRole.Mage ? 1f : 0f) : ranged ? (role == PatrolRole.Archer ? 1f : .55f) : skill == Skills.SkillType.Sneak ? .4f : .8f;
            // The lower clamp of 1 means a zero modifier still leaves level 1. The accumulator is
            // cleared so no partial progress carries over.
            state.m_level = Mathf.Clamp(experience * modifier, 1f, 100f); state.m_accumulator = 0f;
        }
        dirty = true; MagicSkills.Reset(skills); Save();
    }

    public float Level(Skills.SkillType type)
    {
        Ensure();
        // Returns 0 for None or while not ready, so callers never see an unseeded level.
        if (!ready || type == Skills.SkillType.None) return 0f;
        // EN: Patrol experience now dominates fighting skills; otherwise ordinary follow-up keeps its exact Skills level.
        // PT-BR: A experiência da patrulha agora domina habilidades de luta; caso contrário, o seguimento normal mantém o nível Skills exato.
        if (UnifiedSkills.Level(body, type, out float unified)) return unified;
        var native = (Skills.Skill)Get.Invoke(skills, new object[] { type });
        float level = native.m_level;
        body.GetSEMan()?.ModifySkillLevel(type, ref level);
        return Mathf.Clamp(level, 0f, 100f);
    }

    // EN: The native RaiseSkill applies multipliers and may ever level the character — done here so the NPC numbers are unaffected.
    // PT-BR: O RaiseSkill nativo aplica multiplicadores e pode levar o personagem de nível — aqui aplicado para os números do NPC não se afetarem.
    public void Raise(Skills.SkillType type, float factor)
    {
        // Only the ZDO owner raises, and a factor of zero or less is ignored, so remote copies
        // never diverge.
        Ensure(); if (!ready || type == Skills.SkillType.None || !view.IsOwner() || factor <= 0f) return;
        // EN: A skill with live value has front priority: no direct practice XP may change it; player or friendly assistance raises it directly.
        // PT-BR: Habilidade com valor vivo tem prioridade: nenhum XP direto de prática a altera; ajuda do jogador ou amistosa a eleva.
        if (Plugin.Ready && UnifiedSkills.Merged(type)) return;
        Sync();
        var native = (Skills.Skill)Get.Invoke(skills, new object[] { type });
        // Status effects scale the factor before the native Skill.Raise uses it.
        body.GetSEMan()?.ModifyRaiseSkill(type, ref factor);
        bool levelled = native.Raise(factor); dirty = true;
        // Only a crossed level triggers the notice and an immediate save. Smaller gains wait for
        // the two-second timer.
        if (levelled)
        {
            LastGain = (MagicSkills.IsMagic(type) ? "Magia" : Localization.instance.Localize("$skill_" + type.ToString().ToLowerInvariant())) + ": " + native.m_level.ToString("F0");
            SkillLevelNotices.Native(body, type, native.m_level); Save();
        }
    }

    public void Save()
    {
        // Only the owner writes the ZDO, and only when something changed. The key must match the
        // one Ensure reads.
        if (!ready || !dirty || !view || !view.IsValid() || !view.IsOwner()) return;
        Sync(); if (!dirty) return;
        var package = new ZPackage(); skills.Save(package);
        view.GetZDO().Set("vs_native_skills_v1", package.GetBase64()); dirty = false;
    }

    private void Update()
    {
        if (!Plugin.Ready || Time.timeScale <= 0f) return;
        Ensure(); if (!ready || body.IsDead()) return;
        if (view && view.IsValid()) Sync();
        // The timers are cleared so practice never resumes partway through a second after the
        // companion is downed or held.
        if (BodyHealth.Incapacitated(body) || RegionLoadingGuard.Holding(body)) { runTimer = swimTimer = sneakTimer = 0f; return; }
        // Vertical speed is dropped so falling or jumping alone is not practice. The .1 limit on
        // the squared speed is about 0.32 m/s.
        var velocity = body.GetVelocity(); velocity.y = 0f;
        // EN: Native action skills arrive at whole levels by design, so their practice is granted once per second.
        // PT-BR: Habilidades nativas de ação chegam a níveis inteiros por desenho, então cada prática conta uma vez por segundo.
        if (body.IsRunning() && !body.IsSwimming() && velocity.sqrMagnitude > .1f)
        {
            runTimer += Time.deltaTime;
            // The timer resets to zero rather than subtracting, so leftover frame time is
            // discarded.
            if (runTimer >= 1f) { runTimer = 0f; Raise(Skills.SkillType.Run, 1f); }
        }
        else runTimer = 0f;
        if (body.IsSwimming() && velocity.sqrMagnitude > .1f)
        {
            swimTimer += Time.deltaTime;
            if (swimTimer >= 1f) { swimTimer = 0f; Raise(Skills.SkillType.Swim, 1f); }
        }
        else swimTimer = 0f;
        if (body.IsSneaking() && velocity.sqrMagnitude > .1f)
        {
            sneakTimer += Time.deltaTime;
            // Sneaking inside stealth range earns the full factor; elsewhere it earns a tenth.
            if (sneakTimer > 1f) { sneakTimer = 0f; Raise(Skills.SkillType.Sneak, BaseAI.InStealthRange(body) ? 1f : .1f); }
        }
        else sneakTimer = 0f;
        // Runs every two seconds, but Save returns at once unless something changed.
        saveTimer += Time.deltaTime; if (saveTimer > 2f) { saveTimer = 0f; Save(); }
    }

    // Reloads the stored levels when this machine has just become the owner.
    private void Sync()
    {
        bool owner = view.IsOwner();
        if (owner && !owned)
        {
            var packed = view.GetZDO().GetString("vs_native_skills_v1", "");
            if (packed != "") { skills.Load(new ZPackage(packed)); dirty = false; }
        }
        owned = owner;
    }

    private void OnDisable() => Save();
    /// <summary>
    /// Players always get null, so every patch below leaves the native player path untouched.
    /// </summary>
    public static CompanionSkills Of(Character c) => c && c is not Player ? c.GetComponent<CompanionSkills>() : null;

    // EN: Native equipment weight and action cost, shared by local movement, client prediction, and server validation.
    // PT-BR: Peso nativo de equipamento e custo de ação, compartilhado pelo movimento local, previsão do cliente e validação do servidor.
    public static float MovementFactor(Character c, bool running, float original)
    {
        var skills = Of(c); if (!skills) return original;
        // Worn gear counts 1.5 times when running. Both factors have a floor of .1. Gear at -0.1
        // gives 0.85 running and 0.9 walking.
        float equipment = 0f; foreach (var item in skills.GetComponent<Humanoid>().GetInventory().GetAllItems()) if (item.m_equipped) equipment += item.m_shared.m_movementModifier;
        float level = skills.Level(Skills.SkillType.Run);
        return running ? SurvivorRules.RunFactor(level) * Mathf.Max(.1f, 1f + equipment * 1.5f) : SurvivorRules.NormalFactor(level) * Mathf.Max(.1f, 1f + equipment);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
static class CompanionNativeSkillLevel
{
    /// <summary>
    /// Companions answer from their own levels, and the native lookup is skipped.
    /// </summary>
    static bool Prefix(Skills __instance, Skills.SkillType __0, ref float __result)
    { var skills = __instance.GetComponent<CompanionSkills>(); if (!skills) return true; __result = skills.Level(__0); return false; }
}

[HarmonyLib.HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
static class CompanionNativePractice
{
    static bool Prefix(Skills __instance, Skills.SkillType __0, float __1)
    {
        var skills = __instance.GetComponent<CompanionSkills>(); if (!skills) return true;
        // EN: Attack, heavy, parry, flight and impact all enter the native player's Skills component; convert them to companion ownership.
        // PT-BR: Ataque, pesado, aparar, voo e impacto entram no componente Skills do jogador; converta-os para posse do companheiro.
        if (CombatLearning.Scale(skills.GetComponent<Character>(), __0, ref __1)) skills.Raise(__0, __1);
        // Always false for companions, even when Scale declines, so native raising never runs on
        // their component.
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RaiseSkill))]
static class CompanionActionPractice
{
    // EN: Native attacks and damage defence call Character.RaiseSkill first and can otherwise find settings from the local player.
    //     Redirect those calls to the companion's own native Skills component and disable the Player-only damage-reset work.
    // PT-BR: Ataques nativos e a defesa de dano chamam primeiro Character.RaiseSkill e podem encontrar configurações do jogador local.
    //     Redireciona essas chamadas para o próprio componente Skills nativo do companheiro e desativa o trabalho de reset de dano exclusivo do Player.
    static bool Prefix(Character __instance, Skills.SkillType __0, float __1)
    {
        var skills = CompanionSkills.Of(__instance); if (!skills) return true;
        if (CombatLearning.Scale(__instance, __0, ref __1)) skills.Raise(__0, __1);
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.GetSkillLevel))]
static class CompanionActionSkillLevel
{
    /// <summary>
    /// A postfix, so the native call still runs and only its result is replaced.
    /// </summary>
    static void Postfix(Character __instance, Skills.SkillType __0, ref float __result)
    { var skills = CompanionSkills.Of(__instance); if (skills) __result = skills.Level(__0); }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
static class CompanionDamageSkill
{
    /// <summary>
    /// Native calls Ensure. While the component is not ready, Native is null and the native result
    /// stays.
    /// </summary>
    static void Postfix(Character __instance, Skills.SkillType __0, ref float __result)
    { var skills = CompanionSkills.Of(__instance); if (skills && skills.Native) __result = skills.Native.GetRandomSkillFactor(__0); }
}

[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
static class SharedAttributeVitals
{
    static void Postfix(Player __instance, ref float __0, ref float __1)
    {
        var data = Individual.Of(__instance)?.Data; if (data == null) return;
        // EN: Native foods already have their own vitality and agility; replace only that part so this is not doubled.
        // PT-BR: Comidas nativas já têm vitalidade e agilidade próprias; substitua apenas essa parte para não duplicar.
        if (Plugin.Ready) foreach (var food in __instance.GetFoods()) { __0 -= food.m_health; __1 -= food.m_stamina; }
        __0 += SurvivorRules.HealthBonus(data.Toughness); __1 += SurvivorRules.StaminaBonus(data.Athletics);
    }
}
