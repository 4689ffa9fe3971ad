/*
 * Tracks one character's injuries across six body parts plus a blood pool. Hit splits damage into
 * cut and blunt loss and opens per-part bleeding; Tick drains blood, worsens deep cuts and heals
 * blunt and bandaged loss; Treat and Heal reduce wounds directly. Parts 0 and 1 decide knockout
 * and death, while 2–3 feed ArmFactor and 4–5 LegFactor. Prepare repairs the arrays and runs the
 * one-time wound split before the mutators touch them. Check re-derives Fatal and RecoveryComa
 * after each change, and TuneBleeding rescales older stored bleed values.
 */
using System;

namespace ValheimSquad
{
    [Serializable]
    public sealed class HealthState
    {
        /// <summary>
        /// Percent health per part; values may go negative, and Check declares death at -100 for
        /// parts 0–1 and -200 for the rest.
        /// </summary>
        public float[] Parts = new[] { 100f, 100f, 100f, 100f, 100f, 100f };
        /// <summary>
        /// Blood is a percentage; Bleed is the sum of PartBleed in blood percent per second;
        /// WakeDelay is seconds left before waking.
        /// </summary>
        public float Blood = 100f, Bleed, WakeDelay;
        /// <summary>
        /// Not saved; Tick stores its clamped healing value here so RecoveryRate can report the
        /// same multiplier.
        /// </summary>
        [NonSerialized] public float HealingMultiplier = 1f;
        public bool Fatal, RecoveryComa;
        public float Resilience;
        public float[] PartBleed = new float[6];
        public float[] Cuts = new float[6];
        public float[] Bandaged = new float[6];
        public float[] Blunt = new float[6];
        /// <summary>
        /// Revision counters mark which data conversions have already run, so each conversion
        /// happens once.
        /// </summary>
        public int BleedRevision, WoundRevision;
        private static float ClampSkill(float value)
        {
            return Math.Max(0f, Math.Min(100f, value));
        }

        // Valheim's Fraility starts at -10 and moves 0.75 points lower per whole skill level.
        public static float KnockoutPoint(float resilience)
        {
            // Example: resilience 40 gives -10 - 30 = -40; the clamp stops the limit at -85 for
            // resilience above 100.
            return -10f - 0.75f * ClampSkill(resilience);
        }

        public float ComaLimit
        {
            get { return KnockoutPoint(Resilience); }
        }

        public void MigrateBleeding()
        {
            if (BleedRevision < 1)
            {
                Bleed = Math.Min(1f, Bleed / 3f);
                BleedRevision = 1;
            }
        }

        /// <summary>
        /// Applies both bleed rescales in order, so 1.2 at revision 0 becomes 0.4 and then 0.6,
        /// then ensures the total rests on some part.
        /// </summary>
        public void TuneBleeding()
        {
            MigrateBleeding();
            if (BleedRevision < 2)
            {
                Bleed = Bleed > 0f
                    ? Math.Min(1.5f, Math.Max(0.1f, Bleed * 1.5f))
                    : 0f;
                BleedRevision = 2;
            }

            if (PartBleed == null || PartBleed.Length != 6)
            {
                PartBleed = new float[6];
            }

            float assigned = 0f;
            for (int i = 0; i < 6; i++)
            {
                assigned += PartBleed[i];
            }

            // The whole total goes to the lowest-health part; on a tie the lower index keeps it.
            if (Bleed > 0f && assigned <= 0f)
            {
                // Older fatal intact-part hits recorded lethal external blood but not a wound.
                int selected = 0;
                for (int i = 1; i < 6; i++)
                {
                    if (Parts[i] < Parts[selected])
                    {
                        selected = i;
                    }
                }
                PartBleed[selected] = Bleed;
            }

            Prepare();
        }

        private void Prepare()
        {
            if (Cuts == null || Cuts.Length != 6)
            {
                Cuts = new float[6];
            }
            if (Bandaged == null || Bandaged.Length != 6)
            {
                Bandaged = new float[6];
            }
            if (Blunt == null || Blunt.Length != 6)
            {
                Blunt = new float[6];
            }
            if (PartBleed == null || PartBleed.Length != 6)
            {
                PartBleed = new float[6];
            }
            // Example: a part at 70 with an active bleed records Cuts 30; without a bleed it
            // records Blunt 30.
            if (WoundRevision < 1)
            {
                // Existing muscle damage was stored in the same percentage pool.
                // Split losses by whether that part had an active wound.
                for (int i = 0; i < 6; i++)
                {
                    float loss = Math.Max(0f, 100f - Parts[i]);
                    if (PartBleed[i] > 0f)
                    {
                        Cuts[i] = loss;
                    }
                    else
                    {
                        Blunt[i] = loss;
                    }
                }
                WoundRevision = 1;
            }
        }

        /// <summary>
        /// Index 6 is the whole-body blood row. A worsening cut is reported before bleeding, and
        /// bleeding before untreated cuts.
        /// </summary>
        public string RegionStatus(int i)
        {
            if (Fatal) return "Morto";
            if (i == 6)
            {
                if (Bleed > 0f) return "Sangrando";
                return Blood < 100f ? "Recuperando" : "Estável";
            }
            float change = RecoveryRate(i) - DeteriorationRate(i);
            if (Cuts[i] > 20f && change < -0.0001f) return "Piorando";
            if (Parts[i] < 100f && change > 0.0001f) return "Recuperando";
            if (PartBleed[i] > 0f) return "Sangrando";
            if (Cuts[i] > 0f) return "Não tratado";
            return Parts[i] < 100f ? "Estável" : "Íntegro";
        }

        public float RecoveryRate(int i)
        {
            // Blunt and bandaged loss each add 0.04 per second, so both present with multiplier 2
            // gives 0.16 per second.
            return ((Blunt[i] > 0f ? PassiveRecovery : 0f)
                + (Bandaged[i] > 0f ? PassiveRecovery : 0f))
                * Math.Max(1f, HealingMultiplier);
        }

        private void FinishRecovered(int i)
        {
            // Snaps a part to 100 once it is within half a point and nothing is left to heal,
            // clearing float residue.
            if (Parts[i] >= 99.5f && Cuts[i] <= 0.0001f && Blunt[i] <= 0.0001f
                && Bandaged[i] <= 0.0001f && PartBleed[i] <= 0f)
            {
                Parts[i] = 100f;
                Cuts[i] = Blunt[i] = Bandaged[i] = 0f;
            }
        }

        public const float PassiveRecovery = 0.04f;   // per second

        public float DeteriorationRate(int i)
        {
            // Example: Cuts 30 and Resilience 0 give 0.02 × 1.7 × 1 = 0.034 per second; the 0.03
            // floor keeps high resilience from stopping the decline.
            if (Cuts[i] <= 20f) return 0f;
            // The critical threshold is the same for trunk and limbs. Higher
            // injuries act faster.
            return 0.02f * Math.Max(0.03f, 1.7f - Resilience * 0.0167f)
                * (Cuts[i] / 30f);
        }

        public bool NeedsTreatment
        {
            get
            {
                return !Fatal && (Bleed > 0f
                    || Array.Exists(Cuts, delegate (float p) { return p > 0f; }));
            }
        }

        public bool Down
        {
            // Knocked down by coma, empty blood or a pending wake delay, but never once dead.
            get { return !Fatal && (RecoveryComa || Blood <= 0f || WakeDelay > 0f); }
        }

        public bool Coma
        {
            get { return !Fatal && RecoveryComa; }
        }

        public void Hit(int part, float damage, float cutting, float resilience)
        {
            if (Fatal || damage <= 0f) return;
            Prepare();
            // With no stored bleed there is nothing for the older rescales to convert.
            if (BleedRevision < 2 && Bleed <= 0f) BleedRevision = 2;
            Resilience = ClampSkill(resilience);
            // Cutting is clamped into [0, damage]; whatever is left over is counted as blunt.
            cutting = Math.Max(0f, Math.Min(damage, cutting));
            Parts[part] -= damage;
            if (cutting > 0f)
            {
                Cuts[part] += cutting;
                Blunt[part] += damage - cutting;
                // Bleed rate is 1% of cutting, at least 0.1, capped so total Bleed stays at or
                // under 1.5; cutting 30 on a fresh body adds 0.3.
                float wound = Math.Min(1.5f - Bleed,
                    Math.Max(0.1f, cutting * 0.01f));
                Bleed += wound;
                PartBleed[part] += wound;
            }
            else
            {
                Blunt[part] += damage;
            }
            // A vital part at zero or empty blood keeps the character down at least 20 seconds;
            // Max preserves a longer pending delay.
            if (Parts[0] <= 0f || Parts[1] <= 0f || Blood <= 0f)
                WakeDelay = Math.Max(WakeDelay, 20f);
            Check();
        }

        private void Check()
        {
            if (Blood <= -100f || Parts[0] <= -100f || Parts[1] <= -100f) Fatal = true;
            for (int i = 2; i < 6; i++) if (Parts[i] <= -200f) Fatal = true;
            // Coma starts below the skill-based limit and ends only when both vital parts are
            // positive; between them the previous state holds.
            if (Parts[0] < ComaLimit || Parts[1] < ComaLimit) RecoveryComa = true;
            if (Parts[0] > 0f && Parts[1] > 0f) RecoveryComa = false;
        }

        public void Tick(float seconds, float resilience, float healing = 1f)
        {
            if (Fatal) return;
            Prepare();
            Resilience = ClampSkill(resilience);
            seconds = Math.Max(0f, seconds);
            healing = Math.Max(1f, healing);
            HealingMultiplier = healing;

            float sum = 0f;
            for (int i = 0; i < 6; i++) sum += PartBleed[i];
            // A total with no per-part owner is placed on part 1 so it can drain.
            if (Bleed > 0f && sum <= 0f) PartBleed[1] = Bleed;

            float nextTotal = 0f, longest = 0f;
            for (int i = 0; i < 6; i++)
            {
                float rate = PartBleed[i];
                // Each wound's bleed rate falls linearly over time, so the blood
                // lost in this interval is the integral of that falling rate.
                float next = Math.Max(0f, rate - seconds * 0.002f);
                // Rates fall 0.002 per second, so bleedingSeconds is the time until this wound
                // stops within the interval.
                float bleedingSeconds = Math.Min(seconds, rate / 0.002f);
                longest = Math.Max(longest, bleedingSeconds);
                // Example: rate 0.3 over 10 seconds loses 3 - 0.1 = 2.9 blood and leaves a rate of
                // 0.28.
                Blood -= rate * bleedingSeconds - 0.001f * bleedingSeconds * bleedingSeconds;
                if (Blood <= -100f) Fatal = true;
                PartBleed[i] = next;
                nextTotal += next;

                if (Cuts[i] > 20f)
                {
                    float loss = seconds * DeteriorationRate(i);
                    // Deterioration deepens the cut and lowers the part by the same amount, so the
                    // rate keeps rising.
                    Cuts[i] += loss;
                    Parts[i] -= loss;
                }

                // Blunt and bandaged tissue recover at the same rate,
                // scaled by the healing multiplier.
                float bluntHealing = Math.Min(Blunt[i], seconds * PassiveRecovery * healing);
                float bandageHealing = Math.Min(Bandaged[i], seconds * PassiveRecovery * healing);
                Blunt[i] -= bluntHealing;
                Bandaged[i] -= bandageHealing;
                // Healed amounts come out of the blunt and bandaged pools, so a part can never
                // heal past 100.
                Parts[i] = Math.Min(100f, Parts[i] + bluntHealing + bandageHealing);
                FinishRecovered(i);
            }
            Bleed = nextTotal;
            // Blood is restored only once all bleeding has stopped.
            if (Bleed <= 0f && !Fatal)
                Blood = Math.Min(100f, Blood
                    + Math.Max(0f, seconds - longest) * 0.12f * healing);
            // The refill only counts time after the longest wound stopped, at 0.12 percent per
            // second times healing.
            WakeDelay = Math.Max(0f, WakeDelay - seconds);
            Check();
        }

        /// <summary>
        /// Returns the part to treat next, or -1 if dead or nothing qualifies; available lets the
        /// caller skip parts.
        /// </summary>
        public int TreatmentPart(Func<int, bool> available = null)
        {
            if (Fatal) return -1;
            Prepare();
            float bleeding = 0f;
            for (int i = 0; i < 6; i++)
            {
                bleeding += PartBleed[i];
            }
            if (Bleed > 0f && bleeding <= 0f)
            {
                // Unassigned bleeding goes to the deepest cut, starting from part 1 so part 0 wins
                // only if strictly deeper.
                int discovered = 1;
                for (int i = 0; i < 6; i++)
                {
                    if (Cuts[i] > Cuts[discovered])
                    {
                        discovered = i;
                    }
                }
                PartBleed[discovered] = Bleed;
            }
            int best = -1;
            for (int i = 0; i < 6; i++)
            {
                if (available != null && !available(i))
                {
                    continue;
                }
                if (Cuts[i] > 0f || PartBleed[i] > 0f)
                {
                    // Stop bleeding first, then treat the worst cut.
                    if (best < 0 || PartBleed[i] > PartBleed[best]
                        || (PartBleed[i] == PartBleed[best] && Cuts[i] > Cuts[best]))
                    {
                        best = i;
                    }
                }
            }
            return best;
        }

        // Bandages stop the selected part's bleeding, but what remains must heal naturally.
        public int Treat(int part = -1)
        {
            // With no part given, the choice comes from TreatmentPart without a filter.
            if (part < 0) part = TreatmentPart();
            if (Fatal || part < 0 || part >= 6) return -1;
            Prepare();
            if (Cuts[part] <= 0f && PartBleed[part] <= 0f) return -1;
            // The cut moves into Bandaged, where Tick heals it passively instead of letting it
            // deteriorate.
            Bandaged[part] += Cuts[part];
            Cuts[part] = 0f;
            PartBleed[part] = 0f;
            // The total is rebuilt from the parts still bleeding, so other wounds keep bleeding.
            Bleed = 0f;
            for (int i = 0; i < 6; i++)
                Bleed += PartBleed[i];
            return part;
        }

        public void Heal(float percent)
        {
            if (Fatal || percent <= 0f) return;
            Prepare();
            for (int i = 0; i < 6; i++)
            {
                // Each part gets the full percent separately, spent on blunt loss first; percent
                // 10 with blunt 4 and bandaged 20 heals 4 and 6. Open cuts are not healed.
                float blunt = Math.Min(Blunt[i], percent);
                float bandaged = Math.Min(Bandaged[i], percent - blunt);
                Blunt[i] -= blunt;
                Bandaged[i] -= bandaged;
                Parts[i] = Math.Min(100f, Parts[i] + blunt + bandaged);
                FinishRecovered(i);
            }
            Check();
        }

        /// <summary>
        /// Overall condition is the lowest of blood and the two vital parts, kept between 0.01 and
        /// 1.
        /// </summary>
        public float Fraction { get { return Math.Max(0.01f, Math.Min(1f, Math.Min(Blood / 100f, Math.Min(Parts[0], Parts[1]) / 100f))); } }
        /// <summary>
        /// Legs and arms scale by their weaker side, with floors of 0.15 and 0.25.
        /// </summary>
        public float LegFactor { get { return Math.Max(0.15f, Math.Min(1f, Math.Min(Parts[4], Parts[5]) / 100f)); } }
        public float ArmFactor { get { return Math.Max(0.25f, Math.Min(1f, Math.Min(Parts[2], Parts[3]) / 100f)); } }
    }
}
