using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>
/// EN    : Reproduces the native Rested effect and environment status effects using the same native effects, particles and formulas as the player.
/// PT-BR : Reproduz o efeito Rested nativo e os status de ambiente usando os mesmos efeitos, partículas e fórmulas nativas do jogador.
/// </summary>
public sealed class CompanionStatus : MonoBehaviour
{
    /// <summary>
    /// The copies are renamed, so these hashes differ from the native Resting and Rested effects.
    /// </summary>
    private static readonly int RestingHash = StringExtensionMethods.GetStableHashCode("VS_Resting");
    private static readonly int RestedHash = StringExtensionMethods.GetStableHashCode("VS_Rested");
    private static readonly int WetHash = StringExtensionMethods.GetStableHashCode("Wet");
    /// <summary>
    /// Native hashes read by reflection, so shelter and campfire here are the game's own effects.
    /// </summary>
    private static readonly int CampfireHash = (int)AccessTools.Field(typeof(SEMan), "s_statusEffectCampFire").GetValue(null);
    private static readonly int ShelterHash = (int)AccessTools.Field(typeof(SEMan), "s_statusEffectShelter").GetValue(null);
    private Humanoid body;
    private ZNetView view;
    private SE_Stats restingTemplate;
    private SE_Stats restedTemplate;
    private SE_Rested originalRested;
    private float timer;
    private float restingTime;
    private float cachedRemaining;
    private bool restored;
    private bool missingReported;

    public float RestProgress => restingTime;
    public int Comfort { get; private set; }
    public int RestedComfort { get; private set; }
    public string RestRequirement { get; private set; }

    private readonly List<Character> nearbyCharacters = new List<Character>();
    private void Awake() { body = GetComponent<Humanoid>(); view = GetComponent<ZNetView>(); }

    // EN: StatusEffect.Setup aliases the editable StatusIcon Sprite; a shallow copy freezes indicators and corrupts the source asset.
    //     Copy every native serialized field, including all SE_Stats modifiers, and reference shared immutable assets without cloning them.
    // PT-BR: StatusEffect.Setup aponta para o Sprite editável StatusIcon; cópia rasa congela os indicadores e corrompe o asset original.
    //     Copia todo campo serializado nativo, inclusive os modificadores de SE_Stats, referenciando assets imutáveis compartilhados.
    private static SE_Stats CopyStats(StatusEffect source, string name)
    {
        if (!source) return null;
        var copy = ScriptableObject.CreateInstance<SE_Stats>();
        // DeclaredOnly on each type visits every field once, both the SE_Stats ones and the
        // inherited StatusEffect ones.
        foreach (var type in new[] { typeof(SE_Stats), typeof(StatusEffect) })
            foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsStatic && (field.IsPublic || field.IsDefined(typeof(SerializeField), true))) field.SetValue(copy, field.GetValue(source));
        // The hash is zeroed so the copy does not keep the source's hash under its new name.
        copy.name = name; AccessTools.Field(typeof(StatusEffect), "m_nameHash").SetValue(copy, 0);
        // Messages are cleared so companion copies never show the player's start, stop or repeat
        // text.
        foreach (var fieldName in new[] { "m_startMessage", "m_stopMessage", "m_repeatMessage" }) AccessTools.Field(typeof(StatusEffect), fieldName)?.SetValue(copy, "");
        return copy;
    }

    private void Update()
    {
        if (!Plugin.Ready || RegionLoadingGuard.Holding(body) || Time.timeScale <= 0f || !body || body.IsDead() || !view || !view.IsValid() || !view.IsOwner()) return;
        // Runs once a second, so restingTime counts seconds.
        timer -= Time.deltaTime; if (timer > 0f) return;
        timer = 1f; NpcColdVisuals.Suppress(body);
        var seman = body.GetSEMan(); if (seman == null || !ObjectDB.instance) return;
        // Built on the first tick with ObjectDB present, then reused.
        if (!restedTemplate)
        {
            originalRested = ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()) as SE_Rested;
            restingTemplate = CopyStats(ObjectDB.instance.GetStatusEffect("Resting".GetStableHashCode()), "VS_Resting");
            if (restingTemplate) restingTemplate.m_ttl = 0f;
            restedTemplate = CopyStats(originalRested, "VS_Rested");
        }
        if (!restedTemplate || !restingTemplate)
        {
            RestRequirement = "Efeito nativo de descanso indisponível";
            // Reported once per component instead of every second.
            if (!missingReported) { missingReported = true; Plugin.Instance?.MedicalLog("Modelos nativos de descanso indisponíveis para " + body.m_name); }
            return;
        }
        if (!restored)
        {
            // Restored once per component. A missing comfort value defaults to 1.
            restored = true; float remaining = view.GetZDO().GetFloat("vs_rested_remaining", 0f); RestedComfort = view.GetZDO().GetInt("vs_rested_comfort", 1);
            if (remaining > 0f) { restedTemplate.m_ttl = remaining; seman.AddStatusEffect(restedTemplate, false); }
        }
        Cover.GetCoverForPoint(body.GetCenterPoint(), out float percentage, out bool underRoof, .5f);
        // Shelter needs a roof and at least 80% cover.
        bool sheltered = underRoof && percentage >= .8f;
        var area = EffectArea.IsPointInsideArea(body.transform.position, EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea);
        bool fire = area != null;
        if (sheltered) seman.AddStatusEffect(ShelterHash); else seman.RemoveStatusEffect(ShelterHash);
        if (fire) seman.AddStatusEffect(CampfireHash); else seman.RemoveStatusEffect(CampfireHash);
        var climate = ActorClimate.At(body.transform.position);
        // Wet is only added here, never removed.
        if (climate.Wet && !underRoof) seman.AddStatusEffect(WetHash, true);
        bool frostResistant = body.GetDamageModifiers().GetModifier(HitData.DamageType.Frost) is HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant or HitData.DamageModifier.Immune;
        bool warm = frostResistant || seman.HaveStatusEffect("Burning".GetStableHashCode());
        bool freezing = climate.Freezing && !underRoof && !fire && !warm;
        // Under a roof, freezing weather gives Cold unless there is also fire, which gives
        // neither. Outdoors beside fire it gives Cold, not Freezing. Warmth cancels both.
        bool cold = !warm && !freezing && ((climate.Cold && !fire) || (climate.Freezing && !(underRoof && fire)));
        int freezingHash = StringExtensionMethods.GetStableHashCode("Freezing"), coldHash = StringExtensionMethods.GetStableHashCode("Cold");
        if (freezing) seman.AddStatusEffect(freezingHash, true); else seman.RemoveStatusEffect(freezingHash);
        if (cold) seman.AddStatusEffect(coldHash, true); else seman.RemoveStatusEffect(coldHash);
        bool threat = false;
        NearbyCharacters.Collect(body.transform.position, 10f, nearbyCharacters);
        foreach (var other in nearbyCharacters)
        {
            // 100 is 10 squared, the same radius used for collection.
            if (!other || other == body || other.IsDead() || BodyHealth.Incapacitated(other) || (other.transform.position - body.transform.position).sqrMagnitude > 100f) continue;
            var otherAgent = other.GetComponent<SquadAgent>(); var ai = other.GetComponent<MonsterAI>();
            // A threat is a squad agent targeting this body, or an enemy that is alerted or
            // attacking.
            if ((otherAgent && otherAgent.CombatTarget == body) || (BaseAI.IsEnemy(body, other) && ((ai && ai.IsAlerted()) || other.InAttack()))) { threat = true; break; }
        }
        bool resting = body.IsSitting() || BodyHealth.IsResting(body);
        bool wet = seman.HaveStatusEffect(WetHash);
        bool burning = seman.HaveStatusEffect("Burning".GetStableHashCode());
        bool canRest = FoodRules.CanRest(fire, sheltered, resting, threat, wet, burning, cold || freezing);
        // Shows only the first unmet condition, in this order.
        RestRequirement = canRest ? "" : !fire ? "Precisa de calor" : !sheltered && !resting ? "Precisa de abrigo ou deitar na cama" : threat ? "Inimigo em alerta próximo" : wet ? "Aguardando secar" : burning ? "Em chamas" : "Com frio";
        Comfort = canRest ? SE_Rested.CalculateComfortLevel(sheltered, body.transform.position) : 0;
        if (canRest)
        {
            seman.AddStatusEffect(restingTemplate);
            restingTime++;
            // About 20 seconds of continuous resting; any failed tick resets the count.
            if (restingTime >= 20)
            {
                int level = Comfort; RestedComfort = level;
                // EN: Native comfort applies immediately; extending an equal timer would also reset its displayed gain.
                // PT-BR: O conforto nativo vale de imediato; estender um tempo igual também resetaria seu ganho exibido.
                float remaining = originalRested.m_baseTTL + (level - 1) * originalRested.m_TTLPerComfortLevel;
                var existing = seman.GetStatusEffect(RestedHash);
                if (!existing) { restedTemplate.m_ttl = remaining; seman.AddStatusEffect(restedTemplate); }
                else if (existing.GetRemaningTime() < remaining) { existing.m_ttl = remaining; existing.ResetTime(); }
            }
        }
        else { restingTime = 0f; seman.RemoveStatusEffect(RestingHash); }
        // Comfort is cleared once Rested has expired.
        cachedRemaining = seman.GetStatusEffect(RestedHash)?.GetRemaningTime() ?? 0f; if (cachedRemaining <= 0f) RestedComfort = 0;
        // Written every tick so a reload can resume from the restore step.
        view.GetZDO().Set("vs_rested_remaining", cachedRemaining); view.GetZDO().Set("vs_rested_comfort", RestedComfort);
    }

    private void OnDestroy()
    {
        // The copies came from CreateInstance and are destroyed here. The native originals are
        // left alone.
        if (restingTemplate) Destroy(restingTemplate);
        if (restedTemplate) Destroy(restedTemplate);
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
static class SelectedStatusEffects
{
    static void Prefix(ref List<StatusEffect> __0)
    {
        if (!Plugin.Ready || !Plugin.Strategic) return;
        // Outside strategic mode or without a selected owner, the native list passes through
        // unchanged.
        var owner = Plugin.Instance.StatusOwner; if (!owner) return;
        // EN: SEMan caches HUD metadata. Replacing the argument rebuilds it for the selected NPC.
        // PT-BR: SEMan faz cache dos metadados do HUD. Trocar o argumento os reconstrói para o NPC.
        var statuses = new List<StatusEffect>(); owner.GetSEMan()?.GetHUDStatusEffects(statuses); __0 = statuses;
    }
}
