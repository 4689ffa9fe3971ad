/*
 * Gives a BaseAI subclass whose own update does nothing, so the mod's Navigation object can borrow
 * the game's pathfinding and movement through delegates wired in Attach. Configure copies
 * perception and movement settings from the Dverger prefab's AI and forces the humanoid path
 * agent. CanDetect and SquadThreat reuse those same view and hearing values to judge whether a
 * humanoid notices a creature or should engage it. Private BaseAI path fields are reached by
 * reflection, both to read the last path result after MoveTo and to clear cached path state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using static Pathfinding;
using UnityEngine;
namespace ValheimSquad
{
    public sealed class HumanBrain : BaseAI
    {
        /// <summary>
        /// Delegate and field handles are resolved once per type; AttackTag is the animator tag
        /// hash that AttackingNow compares with the current animation hash.
        /// </summary>
        static readonly Func<Character,int> CurrentAnimation=AccessTools.MethodDelegate<Func<Character,int>>(AccessTools.Method(typeof(Character),"GetCurrentAnimHash"));
        static readonly int AttackTag=(int)AccessTools.Field(typeof(Humanoid),"s_animatorTagAttack").GetValue(null);
        static readonly FieldInfo LastTime=AccessTools.Field(typeof(BaseAI),"m_lastFindPathTime");
        static readonly FieldInfo LastTarget=AccessTools.Field(typeof(BaseAI),"m_lastFindPathTarget");
        static readonly FieldInfo Path=AccessTools.Field(typeof(BaseAI),"m_path");
        static readonly FieldInfo LastResult=AccessTools.Field(typeof(BaseAI),"m_lastFindPathResult");
        /// <summary>
        /// Returning false without calling the base leaves the native AI idle, so in this class
        /// movement comes only through Navigate and SwimTowards when Navigation invokes them.
        /// </summary>
        public override bool UpdateAI(float dt) { return false; }
        public void Configure()
        {
            // With no scene or no Dverger prefab, template is null and the loop copies nothing, so
            // the component keeps its own defaults.
            BaseAI template=ZNetScene.instance?ZNetScene.instance.GetPrefab("Dverger")?.GetComponent<BaseAI>():null;
            foreach(string name in new[]{"m_smoothMovement","m_moveMinAngle","m_viewRange","m_viewAngle","m_hearRange"})
            {
                FieldInfo field=AccessTools.Field(typeof(BaseAI),name);
                if(template&&field!=null) field.SetValue(this,field.GetValue(template));
            }
            // Set even without a template, so path queries always use the humanoid agent type.
            AccessTools.Field(typeof(BaseAI),"m_pathAgentType").SetValue(this,AgentType.Humanoid);
        }
        public static bool CanDetect(Humanoid observer,Character target)
        {
            if(!observer||!target||observer.IsDead()||target.IsDead()||BodyHealth.Incapacitated(observer)||BodyHealth.Incapacitated(target)) return false;
            HumanBrain native=observer.GetComponent<HumanBrain>();
            if(native) return native.CanSenseTarget(target);
            // Players have no HumanBrain, so they borrow the Dverger values through the static
            // sight and hearing checks; any other observer without one never detects.
            if(!(observer is Player)) return false;
            BaseAI template=ZNetScene.instance?ZNetScene.instance.GetPrefab("Dverger")?.GetComponent<BaseAI>():null;
            if(!template) return false;
            float range=(float)AccessTools.Field(typeof(BaseAI),"m_viewRange").GetValue(template);
            float angle=(float)AccessTools.Field(typeof(BaseAI),"m_viewAngle").GetValue(template);
            float hear=(float)AccessTools.Field(typeof(BaseAI),"m_hearRange").GetValue(template);
            return BaseAI.CanSeeTarget(observer.transform,observer.m_eye.position,range,angle,false,false,target)||BaseAI.CanHearTarget(observer.transform,hear,target);
        }
        public static bool SquadThreat(Humanoid observer,Character creature)
        {
            // 324 is 18 squared, so creatures more than 18 metres away are rejected before the
            // costlier sight and hearing checks.
            if(!creature||creature==observer||creature.IsDead()||BodyHealth.Incapacitated(creature)||PrisonerCustody.Held(creature)||(creature.transform.position-observer.transform.position).sqrMagnitude>324f) return false;
            if(HumanFactions.IsDeer(creature)||creature.GetFaction()==Character.Faction.AnimalsVeg) return false;
            if(!CanDetect(observer,creature)) return false;
            bool combatWantsThreat=CombatPosture.Aggressive(observer);
            bool hostile=BaseAI.IsEnemy(observer,creature);
            Character victim=CombatDirector.IntendedVictim(creature);
            // Outside aggressive posture, a creature that is mid-attack and a recent hit on the
            // observer both feed the decision; in aggressive posture both arguments are false and
            // hostility decides.
            bool attackingFriendly=!combatWantsThreat&&AttackingNow(creature);
            return CombatInitiativeRules.MayAcquire(combatWantsThreat,hostile,attackingFriendly,HumanFactions.PlayerSide(victim),!combatWantsThreat&&SquadCombatSupport.RecentHit(observer,creature));
        }
        public static bool AttackingNow(Character actor)
        {
            // InAttack alone does not show that the animator is in an attack-tagged state; the
            // hash comparison adds that condition.
            return actor&&actor.InAttack()&&CurrentAnimation(actor)==AttackTag;
        }
        public void ResetCommandPath()
        {
            // A time of -100 and a target at float.MaxValue keep the next MoveTo from matching the
            // cached time or target, so it searches for a new route.
            LastTime?.SetValue(this,-100f);
            LastTarget?.SetValue(this,new Vector3(float.MaxValue,0,0));
            (Path?.GetValue(this) as System.Collections.Generic.List<Vector3>)?.Clear();
        }
        public static void Attach(Character body,Navigation nav)
        {
            // Players are steered by PlayerSteering, and none of the delegates below are set for
            // them.
            if(body is Player player){PlayerSteering.Attach(player,nav);return;}
            HumanBrain brain=body.GetComponent<HumanBrain>();
            // An existing component is reused, so calling Attach again does not stack brains.
            if(!brain) brain=body.gameObject.AddComponent<HumanBrain>();
            brain.Configure();
            nav.NativeStep=brain.Navigate;nav.ResetNativePath=brain.ResetCommandPath;
            nav.SwimStep=brain.SwimTowards;
            nav.CanSwimStep=(from,to)=>SwimmingRecovery.ClearStep(body,from,to);
            nav.ReportFailure=message=>Plugin.Instance?.NavigationWarning(body,message);
        }
        public bool Navigate(float dt,Vector3 point,bool run)
        {
            // 0.6 is the distance passed to MoveTo as the stopping range.
            MoveTo(dt,point,0.6f,run);
            var path=Path.GetValue(this) as System.Collections.Generic.List<Vector3>;
            // True only when the last path search succeeded and left waypoints, so a failed search
            // or an empty path reads as failure to the caller.
            return LastResult!=null&&(bool)LastResult.GetValue(this)&&path!=null&&path.Count>0;
        }

        public void SwimTowards(Vector3 point)
        {
            // Height is zeroed to keep the direction horizontal; a point straight above or below
            // normalizes to a zero vector and gives no movement.
            Vector3 diff=point-transform.position;diff.y=0f;MoveTowards(diff.normalized,false);
        }
    }
}
