/*
 * Tracks a hunger value for human characters on the player's side or held as prisoners, draining
 * it on the owning machine, eating automatically from inventory, and killing the body when it
 * reaches zero. The value lives in a component that Of adds on demand; Ensure loads it once from
 * the player's custom data or from the network object, and Save writes it back only while this
 * machine owns the view. Factor lets other systems scale efficiency by the current value. A
 * Harmony prefix on Player.OnDeath resets the local player's hunger to 300.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
namespace ValheimSquad
{
    public sealed class HumanHunger:MonoBehaviour
    {
        [Serializable]sealed class Saved{public float Value=300;}
        const string Key="vs_hunger_v1";
        static ConfigEntry<float> interval;
        static ConfigEntry<int> prisonerMinimum;
        Humanoid body;
        ZNetView view;
        bool loaded,owned;
        /// <summary>
        /// tick gathers frame time until a full second has passed, save counts seconds since the
        /// last write, and autoTimer counts down to the next auto-eat check.
        /// </summary>
        float tick,save,autoTimer;
        public float Value{get;private set;}=300;
        public static void Configure(ConfigFile config)
        {
            interval=config.Bind("Fome","SegundosPorPonto",30f,new ConfigDescription("Segundos de jogo ativo para perder 1 ponto de fome.",new AcceptableValueRange<float>(1,600)));
            prisonerMinimum=config.Bind("Fome","MinimoPrisioneiros",0,new ConfigDescription("Piso opcional de fome para prisioneiros. Zero permite morte por fome.",new AcceptableValueRange<int>(0,100)));
        }
        public static bool Managed(Character actor)=>actor&&(HumanFactions.PlayerSide(actor)||PrisonerCustody.PlayerHeld(actor));
        public static HumanHunger Of(Character actor)
        {
            // Only characters that CombatLearning treats as human get a component, created on
            // first request.
            if(!actor||!CombatLearning.Human(actor))return null;
            HumanHunger hunger=actor.GetComponent<HumanHunger>();
            if(!hunger)hunger=actor.gameObject.AddComponent<HumanHunger>();
            return hunger;
        }
        public static float Factor(Character actor)
        {
            // Unmanaged characters, and any character before the plugin is ready, get a neutral
            // factor of 1.
            if(!Plugin.Ready||!Managed(actor))return 1;
            HumanHunger hunger=Of(actor);hunger?.Ensure();
            return hunger?HungerRules.Efficiency(hunger.Value):1;
        }
        void Awake(){body=GetComponent<Humanoid>();view=GetComponent<ZNetView>();}
        public void Ensure()
        {
            // Loads once the view is valid, and again when this machine has just become the owner.
            if(loaded&&view&&view.IsValid()&&view.IsOwner()!=owned){owned=view.IsOwner();if(owned)loaded=false;}
            if(loaded||!view||!view.IsValid())return;
            loaded=true;owned=view.IsOwner();
            // Players keep the value in m_customData and everyone else in the ZDO string; a player
            // without that entry falls back to the ZDO, and an empty string leaves Value at its
            // current value.
            string text=body is Player player&&player.m_customData.TryGetValue(Key,out string custom)?custom:view.GetZDO().GetString(Key);
            // Malformed JSON resets the value to 300 instead of leaving it partly loaded.
            if(text!="")try{Value=HungerRules.Clamp(JsonUtility.FromJson<Saved>(text)?.Value??300);}catch{Value=300;}
        }
        public void Save()
        {
            // Only the owner writes, and only after a load, so the default 300 cannot overwrite a
            // stored value that has not been read yet.
            if(!loaded||!view||!view.IsValid()||!view.IsOwner())return;
            string text=JsonUtility.ToJson(new Saved{Value=Value});
            if(body is Player player)player.m_customData[Key]=text;else view.GetZDO().Set(Key,text);
        }
        public void Add(float nutrition){Ensure();Value=HungerRules.Clamp(Value+nutrition);Save();}
        public ItemDrop.ItemData Food(Inventory inventory)
        {
            // Picks the item with the smallest positive nutrition, so the lowest-value food is
            // eaten first and ties keep the earlier item; nutritions 20, 5 and 12 choose the 5.
            ItemDrop.ItemData food=null;float best=float.MaxValue;
            foreach(ItemDrop.ItemData item in inventory.GetAllItems())
            {
                float value=HungerFood.Nutrition(item);
                if(item.m_stack>0&&value>0&&value<best){food=item;best=value;}
            }
            return food;
        }
        void Update()
        {
            // Hunger pauses while sleeping, paused, in menus, dead, or while region loading holds
            // the body, and runs only on the owner so each character drains once.
            if(SquadSleep.Active||!Plugin.Ready||!Managed(body)||!view||!view.IsValid()||!view.IsOwner()||body.IsDead()||Time.timeScale<=0||Menu.IsVisible()||RegionLoadingGuard.Holding(body))return;
            // Work runs about once per second with the time gathered so far; frames of 0.4, 0.4
            // and 0.4 seconds give a tick of 1.2 and drain for 1.2 seconds.
            Ensure();tick+=Time.deltaTime;if(tick<1)return;
            float delta=tick;tick=0;
            float old=Value;
            float drainInterval=interval?.Value??30;
            // Only prisoners get the configured floor; everyone else can fall to 0.
            int minimum=PrisonerCustody.Held(body)?prisonerMinimum?.Value??0:0;
            Value=HungerRules.Drain(old,delta,drainInterval,minimum);
            autoTimer-=delta;save+=delta;
            // Every 5 seconds, if AutoEat allows it and the body is not incapacitated, food is
            // taken from the inventory BodyHealth owns or else the body's own; the eat animation
            // plays only when eating succeeds and no attack or minor action is running.
            if(autoTimer<=0){autoTimer=5;if(HungerRules.AutoEat(Value)&&!BodyHealth.Incapacitated(body)){Inventory inventory=BodyHealth.Of(body)?.OwnedInventory??body.GetInventory();ItemDrop.ItemData food=Food(inventory);if(food!=null&&HungerFood.Consume(body,inventory,food,false)&&!body.InAttack()&&!body.InMinorAction())body.GetComponent<ZSyncAnimation>()?.SetTrigger("eat");}}
            // Starve is called on every tick while the value is at zero.
            if(Value<=0)Starve();
            // Saved every 10 seconds, and also when the component is disabled.
            if(save>=10){save=0;Save();}
        }
        void Starve()
        {
            // Bodies already marked fatal are skipped, so repeated calls at zero do nothing.
            BodyHealth health=BodyHealth.Of(body);if(!health||health.State.Fatal)return;
            // A non-player dies of hunger only if a grave can be created; otherwise it stays alive
            // at zero and Update tries again on the next tick.
            if(!(body is Player)&&!CompanionGraves.TryCreate(body))return;
            Save();
            // The body is released from any carry link and from custody before its state is marked
            // fatal.
            if(health.Carrier)health.Carrier.Drop();
            if(health.Passenger)health.Drop();
            PrisonerCustody.Release(body,null,true);
            health.State.Fatal=true;health.Save();health.Project();
        }
        /// <summary>
        /// Loads first so the later Save is not blocked, then refills to 300.
        /// </summary>
        public static void Respawn(Player player){HumanHunger hunger=player?player.GetComponent<HumanHunger>():null;if(hunger){hunger.Ensure();hunger.Value=300;hunger.Save();}}
        void OnDisable()=>Save();
    }
    [HarmonyPatch(typeof(Player),"OnDeath")]
    static class ResetSurvivorHunger
    {
        static void Prefix(Player __instance)
        {
            // Only the local player is reset, so the character that respawns starts with 300
            // hunger.
            if(Plugin.Ready&&__instance==Player.m_localPlayer)HumanHunger.Respawn(__instance);
        }
    }
}
