/*
 * Decides whether a non-player agent agrees to join the squad when asked. Configure binds the
 * chance and cooldown settings and must run before Chance or TryConvince reads them. Restriction
 * gives the reasons not to talk, and Chance passes the agent's level and faction reputation to
 * RecruitDialogueRules. TryConvince rolls once and stores either an agreement or a retry time on
 * the agent's ZDO, and Complete clears the agreement.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimSquad
{
    public static class DialogueRecruitment
    {
        static ConfigEntry<float> beginner, veteran, bonus, retryDays;

        public static void Configure(ConfigFile config)
        {
            beginner = config.Bind("Dialogos", "ChanceRecrutarIniciante", 90f,
                new ConfigDescription("Chance-base percentual no nível 1; também limita a chance máxima.",
                    new AcceptableValueRange<float>(0f, 100f)));
            veteran = config.Bind("Dialogos", "ChanceRecrutarVeterano", 30f,
                new ConfigDescription("Chance-base percentual no nível 100.", new AcceptableValueRange<float>(0f, 100f)));
            var revision = config.Bind("Dialogos", "ChancesRevisao", 0, "Migração interna das chances de recrutamento.");
            // One-time migration: while the stored revision is below 1, both chances are reset to
            // 90 and 30 whatever was saved, and setting revision to 1 stops further resets.
            if (revision.Value < 1) { beginner.Value = 90f; veteran.Value = 30f; revision.Value = 1; }
            bonus = config.Bind("Dialogos", "BonusMaximoReputacao", 10f,
                new ConfigDescription("Bônus de 0,1 ponto percentual por reputação acima da exigida, limitado a este valor e ao teto da chance.",
                    new AcceptableValueRange<float>(0f, 30f)));
            retryDays = config.Bind("Dialogos", "DiasEntreTentativas", 1f,
                new ConfigDescription("Intervalo após recusa no convencimento. Um dia do jogo equivale a 1800 segundos de tempo do mundo.",
                    new AcceptableValueRange<float>(0.1f, 30f)));
        }

        static ZDO Data(SquadAgent npc)
        {
            var netView = npc ? npc.GetComponent<ZNetView>() : null;
            // Null when the agent is gone or its net view is not valid, and every reader treats
            // that as false or zero.
            return netView && netView.IsValid() ? netView.GetZDO() : null;
        }
        public static bool Agreed(SquadAgent npc) { return Data(npc)?.GetBool("vs_recruit_agreed") == true; }

        public static string Restriction(SquadAgent npc)
        {
            // Checks run in this order, so for example a dead agent that is already recruited gets
            // this first reply.
            if (!npc || npc.Body.IsDead() || BodyHealth.Incapacitated(npc.Body)) return "Não é possível conversar sobre isso agora.";
            if (npc.Recruited) return "Já faço parte do seu grupo.";
            if (npc.Hostile) return "Não tenho nada para negociar com você.";
            if (PrisonerCustody.Held(npc.Body)) return "Primeiro me tire desta cela. Depois podemos conversar.";
            if (HumanFactions.Reputation(npc.FactionId) < HumanFactions.RecruitMinimum(npc.FactionId))
                return "Não conheço você bem o suficiente. Conquiste a confiança da minha facção antes de me pedir isso.";
            return null;
        }

        public static float Chance(SquadAgent npc)
        {
            var individual = Individual.Of(npc.Body);
            individual?.Ensure();
            // An agent with no individual data counts as level 1.
            return RecruitDialogueRules.Chance(individual?.Data?.Level ?? 1, HumanFactions.Reputation(npc.FactionId),
                HumanFactions.RecruitMinimum(npc.FactionId), beginner.Value, veteran.Value, bonus.Value);
        }

        /// <summary>
        /// Time left on the refusal cooldown, floored at 0; with no ZDO or no stored stamp, the
        /// stamp reads as 0.
        /// </summary>
        public static long Remaining(SquadAgent npc) { return System.Math.Max(0L, (Data(npc)?.GetLong("vs_recruit_retry") ?? 0L) - HumanReputation.Now); }

        // An acceptance is kept until Complete clears it; a refusal arms the ZDO-backed retry cooldown.
        public static bool TryConvince(SquadAgent npc, out string reply)
        {
            reply = Restriction(npc);
            if (reply != null) return false;
            // Never overwrite an unconsumed acceptance and never reroll it.
            if (Agreed(npc))
            {
                reply = Offer(npc);
                return true;
            }
            // The cooldown is checked after the agreement, so a stored acceptance is offered again
            // even while a cooldown is running.
            if (Remaining(npc) > 0L) { reply = "Minha resposta continua a mesma. Volte outro dia."; return false; }
            var data = Data(npc);
            if (data == null) { reply = "Não podemos acertar isso agora."; return false; }
            // Rolls 0 to 100 against a percent chance: with a chance of 30, rolls below 30 accept
            // and the rest refuse.
            if (Random.value * 100f >= Chance(npc))
            {
                // One configured day is 1800 units on HumanReputation.Now's clock, so the default
                // of 1 waits 1800 and 0.5 waits 900.
                data.Set("vs_recruit_retry", HumanReputation.Now + (long)(retryDays.Value * 1800f));
                reply = "Prefiro seguir meu próprio caminho por enquanto. Podemos conversar sobre isso outro dia.";
                return false;
            }
            data.Set("vs_recruit_agreed", true);
            reply = Offer(npc);
            return true;
        }
        public static string Offer(SquadAgent npc) { return string.Format(ModText.Get("Está bem, posso me juntar a vocês. Mas preciso de {0} moedas para acertar minhas pendências. Combinado?"), npc.RecruitmentCost); }
        /// <summary>
        /// Clearing the agreement makes the next TryConvince roll again, subject to the cooldown.
        /// </summary>
        public static void Complete(SquadAgent npc) { var data = Data(npc); if (data != null) data.Set("vs_recruit_agreed", false); }
    }
}
