/*
 * Binds per-faction patrol settings and per-biome spawn weights from the BepInEx config, then
 * draws a patrol's faction, group size and equipment tier from them. Configure first renames
 * entries saved under older faction names, then binds the current names. Pick, Size and Tier read
 * the bound entries, so Configure must run before them. Minor factions get no weight entries and
 * use FactionRules' fixed sizes and biome tier.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad
{
    public static class FactionSpawns
    {
        /// <summary>
        /// Arrays indexed [faction, biome] or [faction]. Entries stay null for inactive factions,
        /// and weights also stay null for minor ones. Pick reads a null weight as 0.
        /// </summary>
        private static readonly ConfigEntry<int>[,] weights = new ConfigEntry<int>[13, 8];
        private static readonly ConfigEntry<int>[] minimum = new ConfigEntry<int>[13], maximum = new ConfigEntry<int>[13], tier = new ConfigEntry<int>[13];
        public static void Configure(ConfigFile config)
        {
            string[] biomes = { "Prados", "FlorestaNegra", "Pantano", "Montanha", "Planicies", "TerrasNevoadas", "TerrasCinzentas", "NorteProfundo" };
            MigrateFactionNames(config, biomes);
            // A stored revision below 1 resets every biome weight to its default. Revisions 1 and
            // 2 reset only biomes 0 and 1. The revision is then raised to 3, so the resets happen
            // once.
            ConfigEntry<int> revision = config.Bind("Faccoes", "RevisaoFaccoesPrincipais", 0, "Migração dos pesos para as sete facções principais.");
            for (int faction = 1; faction <= FactionRules.Count; faction++)
            {
                if (!FactionRules.Active(faction)) continue;
                string section = "Patrulhas." + FactionRules.Keys[faction];
                minimum[faction] = config.Bind(section, "MinimoNPCs", FactionRules.MinimumGroup[faction], new ConfigDescription("Mínimo de membros por patrulha.", new AcceptableValueRange<int>(2, 15)));
                maximum[faction] = config.Bind(section, "MaximoNPCs", FactionRules.MaximumGroup[faction], new ConfigDescription("Máximo de membros; tamanhos intermediários são mais frequentes.", new AcceptableValueRange<int>(2, 15)));
                tier[faction] = config.Bind(section, "TierMinimo", FactionRules.MinimumTier[faction], new ConfigDescription("Equipamento mínimo: 0 inicial, 1 bronze, 2 ferro, 3 prata, 4 planícies, 5 nevoadas, 6 cinzas, 7 norte.", new AcceptableValueRange<int>(0, 7)));
                if (!FactionRules.Minor(faction)) for (int b = 0; b < 8; b++)
                {
                    weights[faction, b] = config.Bind("Spawns." + biomes[b], FactionRules.Keys[faction], FactionRules.Weights[faction][b], new ConfigDescription("Peso relativo da facção; 0 desativa neste bioma. Não altera frequência ou população.", new AcceptableValueRange<int>(0, 1000)));
                    if (revision.Value < 1 || revision.Value < 3 && b <= 1) weights[faction, b].Value = FactionRules.Weights[faction][b];
                }
            }
            if (revision.Value < 3) revision.Value = 3;
        }
        /// <summary>
        /// Reads ConfigFile's non-public OrphanedEntries dictionary, which holds loaded values that
        /// are not yet bound. Moving keys there before Configure binds them lets the new names find
        /// the old values.
        /// </summary>
        private static void MigrateFactionNames(ConfigFile config, string[] biomes)
        {
            string[] oldNames = { "", "Andarilhos", "HerdeirosDeTyr", "VigiasDeHeimdall", "BandidosFamintos", "CacadoresDeSkadi", "CorvosDeHugin", "CompanhiaDeNjord", "ExiladosDasCinzas", "CorrentesDeGleipnir", "DeserdadosDeOdin", "CultoDaRaizNegra", "HomensDaNevoa" };
            Dictionary<ConfigDefinition, string> entries = (Dictionary<ConfigDefinition, string>)AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(config);
            // Does nothing if previous is absent. A null current simply deletes the entry. The
            // value is copied only when current is neither orphaned nor already bound, so an
            // existing value under the new name wins.
            void Move(ConfigDefinition previous, ConfigDefinition current) { if (!entries.TryGetValue(previous, out string value)) return; if (current != null && !entries.ContainsKey(current) && !config.ContainsKey(current)) entries.Add(current, value); entries.Remove(previous); }
            for (int faction = 1; faction <= FactionRules.Count; faction++)
            {
                string oldName = oldNames[faction], current = FactionRules.Keys[faction];
                // HabilidadeMinima is discarded under both the old and the current section names.
                if (oldName.Length > 0) Move(new ConfigDefinition("Patrulhas." + oldName, "HabilidadeMinima"), null);
                if (current.Length > 0 && current != oldName) Move(new ConfigDefinition("Patrulhas." + current, "HabilidadeMinima"), null);
                // Factions whose names did not change, such as 7, 11 and 12, need no renaming.
                if (oldName == current) continue;
                bool active = FactionRules.Active(faction);
                // Inactive factions, such as 3 with an empty current key, have their old entries
                // deleted rather than moved.
                Move(new ConfigDefinition("Faccoes", oldName + "ReputacaoRecrutar"), active ? new ConfigDefinition("Faccoes", current + "ReputacaoRecrutar") : null);
                foreach (string setting in new[] { "MinimoNPCs", "MaximoNPCs", "TierMinimo" })
                    Move(new ConfigDefinition("Patrulhas." + oldName, setting), active ? new ConfigDefinition("Patrulhas." + current, setting) : null);
                foreach (string biome in biomes) Move(new ConfigDefinition("Spawns." + biome, oldName), active ? new ConfigDefinition("Spawns." + biome, current) : null);
            }
        }
        /// <summary>
        /// The order matches the biome names in Configure and the eight tier rows. Any other biome
        /// maps to -1.
        /// </summary>
        public static int Biome(Heightmap.Biome biome) => biome switch { Heightmap.Biome.Meadows => 0, Heightmap.Biome.BlackForest => 1, Heightmap.Biome.Swamp => 2, Heightmap.Biome.Mountain => 3, Heightmap.Biome.Plains => 4, Heightmap.Biome.Mistlands => 5, Heightmap.Biome.AshLands => 6, Heightmap.Biome.DeepNorth => 7, _ => -1 };
        public static int Pick(int biome)
        {
            // An unmapped biome yields 0, meaning no faction.
            if (biome < 0) return 0;
            int[] option = new int[13]; for (int faction = 1; faction < option.Length; faction++) option[faction] = weights[faction, biome]?.Value ?? 0;
            return FactionRules.Pick(option, Random.value);
        }
        public static int PickPatrol(int biome)
        {
            // The minor-faction local roll comes first. Only when it returns 0 does the weighted
            // pick run.
            int local = FactionRules.LocalPatrol(biome, Random.value);
            return local == 0 ? Pick(biome) : local;
        }
        public static int Size(int id, int available)
        {
            // Minor factions use the fixed FactionRules sizes, and others use their bound config
            // entries.
            int low = FactionRules.Minor(id) ? FactionRules.MinimumGroup[id] : minimum[id].Value;
            int high = FactionRules.Minor(id) ? FactionRules.MaximumGroup[id] : maximum[id].Value;
            // Max(low, high) keeps a configured maximum below the minimum from inverting the
            // range. Fewer than low available members yields 0.
            int limit = Mathf.Min(Mathf.Max(low, high), available); if (limit < low) return 0;
            // Averaging two uniform draws makes middle sizes most likely. With low 2 and limit 4,
            // draws 2 and 4 give 3. Draws 2 and 3 give 2.5, which Mathf.RoundToInt rounds to even,
            // giving 2.
            return Mathf.RoundToInt((Random.Range(low, limit + 1) + Random.Range(low, limit + 1)) / 2f);
        }
        public static int Tier(int id, int biome)
        {
            if (FactionRules.Minor(id)) return biome;
            float chance = Random.value;
            // Faction 4 drops one tier 80% of the time and keeps it otherwise. Other factions drop
            // one tier 20%, keep it 70% and rise one 10%. The result is clamped to 0..7 and raised
            // to the configured minimum. Biome 0 with -1 and minimum 2 gives 2.
            int variation = id == 4 ? chance < .8f ? -1 : 0 : chance < .20f ? -1 : chance < .90f ? 0 : 1;
            return FactionRules.Tier(biome, tier[id].Value, variation);
        }
    }
}
