/*
 * Runs a prisoner recruitment conversation whose state lives on the prisoner's ZDO: an attempt
 * counter, an agreed flag and an absolute retry time. Configure must run first, because Refuse,
 * Chance and Finish read the static config entries. Begin checks eligibility and the cooldown,
 * then picks a dialogue variant. Finish checks range and side again, starts the cooldown, rolls
 * the chance once, and recruits on success. Agreed and Complete let other code read and clear the
 * agreed flag.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
namespace ValheimSquad
{
    // Multi-turn social exchange. The configured success chance applies only to the explicit agree phase;
    // earlier turns are conversation setup rather than a second roll. Cooldown is serialized ZNet state.
    public static class PrisonRecruitment
    {
        private static ConfigEntry<float> beginner, veteran, wait;
        public static void Configure(ConfigFile config)
        {
            beginner = config.Bind("DialogosPrisioneiros", "ChanceIniciante", 80f,
                new ConfigDescription("Chance final percentual no nível 1, após quatro respostas corretas.",
                new AcceptableValueRange<float>(0f, 100f)));
            veteran = config.Bind("DialogosPrisioneiros", "ChanceVeterano", 10f,
                new ConfigDescription("Chance final percentual no nível 100.",
                new AcceptableValueRange<float>(0f, 100f)));
            ConfigEntry<int> revision = config.Bind("DialogosPrisioneiros", "ChancesRevisao", 0,
                "Migração interna das chances de recrutamento.");
            // Runs once per config file: a stored revision below 1 overwrites both chances with 80
            // and 10, then marks revision 1 so that later user edits persist.
            if (revision.Value < 1) { beginner.Value = 80f; veteran.Value = 10f; revision.Value = 1; }
            wait = config.Bind("DialogosPrisioneiros", "IntervaloSegundos", 60f,
                new ConfigDescription("Tempo de simulação após erro ou recusa final. O tempo não avança enquanto o diálogo está pausado.",
                new AcceptableValueRange<float>(10f, 3600f)));
        }
        private static ZDO Data(SquadAgent npc)
        {
            ZNetView view = npc ? npc.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view.GetZDO() : null;
        }
        public static bool Eligible(SquadAgent npc)
        {
            return npc && !npc.Recruited && !npc.Body.IsDead() && !BodyHealth.Incapacitated(npc.Body)
                && PrisonerCustody.PlayerHeld(npc.Body);
        }
        public static long Remaining(SquadAgent npc)
        {
            ZDO d = Data(npc);
            // The retry value is an absolute time on the HumanReputation.Now clock. A missing ZDO
            // or key reads as 0, and the result is clamped at zero: a retry of 1060 at now 1000
            // gives 60, while now 1100 gives 0.
            return Math.Max(0L, (d?.GetLong("vs_prison_recruit_retry") ?? 0L) - HumanReputation.Now);
        }
        public static bool Begin(SquadAgent npc, out int variant, out string reply)
        {
            variant = 0;
            reply = "Esta conversa só é possível com um prisioneiro seu, consciente.";
            if (!Eligible(npc)) return false;
            if (Remaining(npc) > 0L)
            { reply = "Não vou discutir isso agora. Me deixe em paz por um tempo."; return false; }
            ZDO d = Data(npc); if (d == null) return false;
            int attempt = d.GetInt("vs_prison_dialogue_attempt", 0);
            // The variant is the parity of attempt plus faction id, so successive attempts
            // alternate. For example, attempt 2 with faction 3 gives 5 & 1 = 1.
            variant = (attempt + npc.FactionId) & 1;
            d.Set("vs_prison_dialogue_attempt", attempt + 1);
            // Clears any agreed flag left from an earlier exchange, so a new conversation starts
            // unagreed.
            d.Set("vs_prison_recruit_agreed", false);
            reply = "";
            return true;
        }
        public static void Refuse(SquadAgent npc)
        {
            ZDO d = Data(npc); if (d == null) return;
            d.Set("vs_prison_recruit_agreed", false);
            // The cooldown length is whole seconds, because the cast to long truncates the
            // configured float.
            d.Set("vs_prison_recruit_retry", HumanReputation.Now + (long)wait.Value);
        }

        public static float Chance(SquadAgent npc)
        {
            Individual person = Individual.Of(npc.Body);
            if (person != null) person.Ensure();
            // The level defaults to 1 when the body has no Individual or data.
            return RecruitDialogueRules.Chance(person?.Data?.Level ?? 1, 0, 0,
                beginner.Value, veteran.Value, 0f);
        }

        public static bool Finish(SquadAgent npc, Humanoid actor, out string reply)
        {
            reply = "Não podemos acertar isso agora.";
            // The actor must be on the player side, not incapacitated, within 3 units, and the
            // prisoner must be off cooldown.
            if (!Eligible(npc) || !HumanFactions.PlayerSide(actor)
                || BodyHealth.Incapacitated(actor)
                || Vector3.Distance(actor.transform.position, npc.transform.position) > 3f
                || Remaining(npc) > 0L) return false;
            // The cooldown starts before the roll, so it stays set whether the roll fails or
            // recruitment succeeds.
            Refuse(npc);
            // Compares a roll scaled to 0–100 against the percent chance: at 80, rolls below 80
            // pass.
            if (UnityEngine.Random.value * 100f >= Chance(npc))
            { reply = "Entendo o que você está dizendo, mas ainda não consigo aceitar. Preciso ficar sozinho por um tempo."; return false; }
            ZDO d = Data(npc);
            // The flag is set before RecruitPrisonerBy runs and is cleared again if the NPC still
            // isn't recruited afterwards.
            d.Set("vs_prison_recruit_agreed", true);
            reply = npc.RecruitPrisonerBy(actor);
            bool ok = npc.Recruited;
            if (!ok) d.Set("vs_prison_recruit_agreed", false);
            return ok;
        }

        public static bool Agreed(SquadAgent npc)
        { ZDO d = Data(npc); return d != null && d.GetBool("vs_prison_recruit_agreed", false); }

        public static void Complete(SquadAgent npc)
        { ZDO d = Data(npc); if (d != null) d.Set("vs_prison_recruit_agreed", false); }
    }
}
