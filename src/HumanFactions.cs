/*
 * Keeps reputation for each human faction, stored as world global keys made of a prefix plus the
 * value, and decides hostility between squad agents, the local player and other creatures.
 * Reputation is reloaded lazily whenever the ZoneSystem instance changes, and Change and
 * ResetDefaults rewrite the keys so later loads see the new value. Display helpers turn an actor's
 * faction id and reputation relation into names and colours for labels. A Harmony prefix on
 * BaseAI.IsEnemy asks Enemies first and falls back to the game's own rule whenever Enemies returns
 * null.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
namespace ValheimSquad
{
    public static class HumanFactions
    {
        /// <summary>
        /// Indexed by faction id; id 0 is the player's own squad.
        /// </summary>
        public static readonly string[] Names={"Seu esquadrão","Os Andarilhos","Jurados de Odin","","Os Traidores do Corvo","Companhia da Presa Rubra","","Companhia de Njord","","Legião da Chama Esmeralda","Vanguarda da Coroa Quebrada","Culto da Raiz Negra","Homens da Névoa"};
        /// <summary>
        /// Both arrays have 13 slots indexed by faction id; defaults start ids 4 and 9 to 12 at -60
        /// and all the others at 0.
        /// </summary>
        static readonly ConfigEntry<int>[] recruit=new ConfigEntry<int>[13];static readonly int[] defaults={0,0,0,0,-60,0,0,0,0,-60,-60,-60,-60};
        static readonly int[] reputation=new int[13];static ZoneSystem loaded;static ConfigEntry<bool> witnessedLoot;
        /// <summary>
        /// Reads as true until Configure has bound the setting.
        /// </summary>
        public static bool PenalizeLoot=>witnessedLoot?.Value??true;
        /// <summary>
        /// The trailing underscore keeps id 1's prefix from matching id 10's keys: vs_human_rep_1_
        /// is not a prefix of vs_human_rep_10_-60.
        /// </summary>
        static string Prefix(int id)=>"vs_human_rep_"+id+"_";
        public static void Configure(ConfigFile config)
        {
            FactionSpawns.Configure(config);
            witnessedLoot=config.Bind("Faccoes","PenalizarSaqueTestemunhado",true,"Perde 5 de reputação e provoca hostilidade local ao abrir o inventário de um NPC caído diante de alguém da facção dele.");
            // Only active factions get a recruit setting; inactive ids keep a null entry, which
            // RecruitMinimum reads as 0. Default thresholds are 30 for ids 2, 3 and 8 upward, and
            // 0 otherwise.
            for(int i=1;i<=FactionRules.Count;i++) if(FactionRules.Active(i))
                recruit[i]=config.Bind("Faccoes",FactionRules.Keys[i]+"ReputacaoRecrutar",i==2||i==3||i>=8?30:0,new ConfigDescription("Reputação mínima para recrutar por ouro; o NPC também precisa estar sem agressão ativa e a facção não pode estar hostil.",new AcceptableValueRange<int>(-100,100)));
        }
        static void Load()
        {
            // Reloads only when a new ZoneSystem instance appears, so switching worlds reloads
            // values while repeated calls in one world return at once.
            if(!ZoneSystem.instance||loaded==ZoneSystem.instance) return;
            // Defaults are copied first so factions without a stored key keep their starting
            // value. For example, key vs_human_rep_4_-25 sets id 4 to -25, vs_human_rep_4_150
            // clamps to 100, and a suffix that is not a number is skipped.
            loaded=ZoneSystem.instance;Array.Copy(defaults,reputation,defaults.Length);
            foreach(string key in loaded.GetGlobalKeys())
                for(int i=1;i<=FactionRules.Count;i++) if(key.StartsWith(Prefix(i),StringComparison.Ordinal)&&int.TryParse(key.Substring(Prefix(i).Length),out int value))
                    reputation[i]=Mathf.Clamp(value,-100,100);
        }
        /// <summary>
        /// Ids outside 1..Count, including 0 for the player's side, report 100; before a world is
        /// loaded the static defaults are returned.
        /// </summary>
        public static int Reputation(int id){Load();return id<=0||id>FactionRules.Count?100:!loaded?defaults[id]:reputation[id];}
        public static int RecruitMinimum(int id)=>id<=0||id>FactionRules.Count?0:recruit[id]?.Value??0;
        public static string DisplayName(int id)=>ModText.Get(Names[id]);
        public static string Relation(int id){int value=ReputationRules.Relation(Reputation(id));return ModText.Get(value<0?"Hostil":value>0?"Aliada":"Neutra");}
        public static void Change(int id,int delta,Character source=null,string speech=null)
        {
            // Does nothing before a world is loaded, for an invalid id, or for a zero delta.
            Load();if(!loaded||id<1||id>FactionRules.Count||delta==0) return;
            int old=reputation[id],value=ReputationRules.Clamp(old+delta);
            // When clamping leaves the value unchanged, nothing is written, but any speech is
            // still shown through MedicalNotice.
            if(old==value){if(!string.IsNullOrEmpty(speech))Plugin.Instance?.MedicalNotice(speech,source,true);return;}
            // Every old key for this id is removed before the new one is set, so Load finds a
            // single key to parse.
            foreach(string key in loaded.GetGlobalKeys()) if(key.StartsWith(Prefix(id),StringComparison.Ordinal)) loaded.RemoveGlobalKey(key);
            // Example: old -60 and delta +10 give -50 if Clamp keeps it in range; the key becomes
            // vs_human_rep_4_-50 for id 4 and the notice receives +10.
            reputation[id]=value;loaded.SetGlobalKey(Prefix(id)+value);Plugin.Instance?.ReputationNotice(id,value-old,source,speech);
        }
        public static void ResetDefaults()
        {
            Load();if(!loaded)return;
            // ToArray snapshots the keys before removal; every faction then gets a fresh key
            // holding its default, even when that default is 0.
            foreach(string key in loaded.GetGlobalKeys().ToArray()) if(key.StartsWith("vs_human_rep_",StringComparison.Ordinal))loaded.RemoveGlobalKey(key);
            Array.Copy(defaults,reputation,defaults.Length);
            for(int i=1;i<=FactionRules.Count;i++)loaded.SetGlobalKey(Prefix(i)+defaults[i]);
        }
        /// <summary>
        /// True for the local player or for a squad agent that has been recruited.
        /// </summary>
        public static bool PlayerSide(Character actor)=>(bool)actor&&(actor==Player.m_localPlayer||(actor.GetComponent<SquadAgent>()?.Recruited??false));
        /// <summary>
        /// Recruited agents and characters without a SquadAgent map to 0, the player's side, so
        /// they show the squad name and a white colour.
        /// </summary>
        public static int Id(Character actor){SquadAgent a=actor?actor.GetComponent<SquadAgent>():null;return !a||a.Recruited?0:a.FactionId;}
        public static string Summary(Character actor){int id=Id(actor);return id==0?DisplayName(0):DisplayName(id)+" • "+Relation(id)+" • Rep. "+Reputation(id);}
        public static Color RelationColor(Character actor){
            // Relation is only computed for faction ids above 0; everything else is treated as
            // neutral.
            int id=Id(actor),relation=id>0?ReputationRules.Relation(Reputation(id)):0;
            return relation<0?new Color(1,.30f,.30f):relation>0?new Color(.35f,1,.45f):Color.white;
        }
        public static string ColoredFaction(Character actor)=>"<color=#"+ColorUtility.ToHtmlStringRGB(RelationColor(actor))+">"+DisplayName(Id(actor))+"</color>";
        public static string ColoredNameSuffix(Character actor)=>Id(actor)>0?" • "+ColoredFaction(actor):NameSuffix(actor);
        public static string NameSuffix(Character actor)
        {
            // Characters that are neither the local player nor squad agents get no suffix.
            if(!actor||actor!=Player.m_localPlayer&&!actor.GetComponent<SquadAgent>()) return "";
            return " • "+DisplayName(Id(actor));
        }
        public static bool BiomeEnemy(Character.Faction faction)
        {
            return faction>=Character.Faction.ForestMonsters&&faction<=Character.Faction.MistlandsMonsters||faction==(Character.Faction)13;
        }
        public static bool IsDeer(Character creature)
        {
            if(!creature)return false;
            ZNetView view=creature.GetComponent<ZNetView>();
            // The network prefab hash is checked first; the name checks are the fallback when the
            // view is missing or invalid, and they also match spawned instances whose names start
            // with Deer(Clone).
            if(view&&view.IsValid()){int prefab=view.GetZDO().GetPrefab();return prefab=="Deer".GetStableHashCode()||prefab=="Deer_White".GetStableHashCode();}
            return creature.name=="Deer"||creature.name=="Deer_White"||creature.name.StartsWith("Deer(Clone)")||creature.name.StartsWith("Deer_White(Clone)");
        }
        /// <summary>
        /// Null means "let the game decide"; only pairs where at least one side is a squad agent
        /// are answered here.
        /// </summary>
        public static bool? Enemies(Character a,Character b)
        {
            SquadAgent agentA=a?a.GetComponent<SquadAgent>():null,agentB=b?b.GetComponent<SquadAgent>():null;
            if(!agentA&&!agentB)return null;
            if(!a||!b||a==b)return false;
            if(agentA&&agentB)
            {
                // Retaliation overrides faction rules in either direction, even between two
                // recruits.
                if(agentA.RetaliatingAgainst(b)||agentB.RetaliatingAgainst(a)) return true;
                if(agentA.Recruited&&agentB.Recruited)return false;
                if(agentA.Recruited)return agentB.Hostile;
                if(agentB.Recruited)return agentA.Hostile;
                return FactionRules.Enemies(agentA.FactionId,agentB.FactionId);
            }
            // Against the local player, only unrecruited agents flagged Hostile are enemies.
            if(agentA&&b==Player.m_localPlayer)return !agentA.Recruited&&agentA.Hostile;
            if(agentB&&a==Player.m_localPlayer)return !agentB.Recruited&&agentB.Hostile;
            Character other=agentA?b:a;SquadAgent agent=agentA?agentA:agentB;
            // Deer and vegetation-faction animals are never enemies of unrecruited agents; for
            // recruits the game's rule decides.
            if(IsDeer(other)||other.GetFaction()==Character.Faction.AnimalsVeg){return agent.Recruited?(bool?)null:false;}
            // Fogmen fight anything except mistlands monsters and dummies; other minor factions
            // fight anything except the gd_king prefab, forest monsters, undead, demons and
            // dummies.
            if(!agent.Recruited&&FactionRules.Minor(agent.FactionId)){
                Character.Faction enemy=other.GetFaction();
                if(agent.FactionId==FactionRules.Fogmen)return enemy!=Character.Faction.MistlandsMonsters&&enemy!=Character.Faction.TrainingDummy;
                ZNetView view=other.GetComponent<ZNetView>();
                return (!view||!view.IsValid()||view.GetZDO().GetPrefab()!="gd_king".GetStableHashCode())&&enemy!=Character.Faction.ForestMonsters&&enemy!=Character.Faction.Undead&&enemy!=Character.Faction.Demon&&enemy!=Character.Faction.TrainingDummy;
            }
            // Reached only for factions that are not minor: faction 4 treats every creature except
            // a training dummy as an enemy.
            if(!agent.Recruited&&agent.FactionId==4&&other.GetFaction()!=Character.Faction.TrainingDummy)return true;
            // Biome monsters are enemies of any agent; any remaining pair falls back to the game's
            // rule.
            if(BiomeEnemy(other.GetFaction()))return true;
            return null;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(BaseAI),nameof(BaseAI.IsEnemy),new Type[]{typeof(Character),typeof(Character)})]
    static class HumanFactionHostility
    {
        static bool Prefix(Character __0,Character __1,ref bool __result)
        {
            // Before the plugin is ready, the original IsEnemy runs unchanged.
            if(!Plugin.Ready)return true;
            bool? result=HumanFactions.Enemies(__0,__1);
            if(!result.HasValue)return true;
            // Setting __result and returning false makes Harmony skip the original method.
            __result=result.Value;return false;
        }
    }
}
