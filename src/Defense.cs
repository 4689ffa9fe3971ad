/*
 * Drives automatic shield blocking for humanoids. Try adds the component on first use and calls
 * Evaluate. Evaluate picks a threat in order: the tracked attacker, then the caller's enemy, then
 * the nearest hostile attacker from a throttled scan. It rolls once per attack whether and how
 * soon to guard, turns the body toward the enemy and sets the private m_blocking flag through
 * reflection. LateUpdate re-evaluates while a guard is up, and Release clears the flag when the
 * guard ends, the game pauses or the component is disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public sealed class Defense:MonoBehaviour
{
    /// <summary>
    /// Rolled once per attack from the Blocking skill level; keeps its last value until the next
    /// roll.
    /// </summary>
    public bool AllowPerfect{get;private set;}
    Humanoid body;
    Character observed;
    /// <summary>
    /// tried marks that the rolls for the current attack are done; it resets only when the threat
    /// stops or changes, so each attack gets one roll.
    /// </summary>
    bool tried,defending,supportsBlocking;
    /// <summary>
    /// Times in Time.time seconds: began is when the attack was first seen, readyAt when the guard
    /// may start holding, until when the hold lapses unless extended, nextThreatScan when the next
    /// nearby scan may run.
    /// </summary>
    float began,until,readyAt,nextThreatScan;
    /// <summary>
    /// Frame of the last rotation step, so several Evaluate calls in one frame turn the body only
    /// once.
    /// </summary>
    int turnedFrame=-1;
    Character nearbyThreat;
    readonly List<Character> nearbyCharacters=new();
    static readonly FieldInfo Blocking=AccessTools.Field(typeof(Character),"m_blocking");
    static readonly MethodInfo Blocker=AccessTools.Method(typeof(Humanoid),"GetCurrentBlocker");

    void Awake()
    {
        body=GetComponent<Humanoid>();
        var animator=GetComponentInChildren<Animator>();
        var blocking=(int)AccessTools.Field(typeof(Humanoid),"s_blocking").GetValue(null);
        // Guarding is enabled only when the animator has a bool parameter whose hash equals
        // Humanoid's static s_blocking; without it the component never guards.
        if(animator)foreach(var parameter in animator.parameters)if(parameter.nameHash==blocking&&parameter.type==AnimatorControllerParameterType.Bool){supportsBlocking=true;break;}
    }

    public static bool IsGuarding(Humanoid actor)
    {
        var defense=actor?actor.GetComponent<Defense>():null;
        // True only between readyAt and until and while the actor is not attacking, so a guard
        // still waiting out its delay does not count.
        return defense&&defense.defending&&Time.time>=defense.readyAt&&Time.time<defense.until&&!actor.InAttack();
    }

    static bool CanBlock(Humanoid actor)
    {
        // Needs a current blocker item with positive block power, and HaveStamina(0) must pass.
        return Blocker.Invoke(actor,null) is ItemDrop.ItemData weapon&&weapon.m_shared.m_blockPower>0&&actor.HaveStamina(0);
    }

    public static bool Try(Humanoid actor,Character enemy)
    {
        if(!CombatDirector.Enabled||!actor||!enemy)return false;
        var defense=actor.GetComponent<Defense>();
        if(!defense)defense=actor.gameObject.AddComponent<Defense>();
        return defense.Evaluate(enemy);
    }

    public static bool Threatening(Humanoid actor,Character attacker)
    {
        if(!actor||!attacker||attacker.IsDead()||BodyHealth.Incapacitated(attacker)||!attacker.InAttack())return false;
        // Height is dropped so the distance and facing test are measured on the ground plane.
        var toActor=actor.transform.position-attacker.transform.position;toActor.y=0;
        var victim=CombatDirector.IntendedVictim(attacker);
        // Passes the squared flat distance, the cosine between the attacker's facing and the
        // direction to the actor, the intended victim and whether that victim is this actor.
        return ThreatRules.Directed(toActor.sqrMagnitude,Vector3.Dot(attacker.transform.forward,toActor.normalized),victim,victim==actor);
    }

    Character FindThreat(Character fallback)
    {
        if(Threatening(body,observed))return observed;
        if(Threatening(body,fallback))return fallback;
        // The scan runs at most every 0.15 seconds; between scans the cached nearbyThreat is
        // reused after a fresh Threatening check.
        if(Time.time>=nextThreatScan)
        {
            nextThreatScan=Time.time+.15f;
            nearbyThreat=null;
            // Squared distance: only characters nearer than 5 units qualify, and the nearest wins,
            // e.g. one at 3 units (9) beats one at 4 (16).
            var best=25f;
            NearbyCharacters.Collect(body.transform.position,5,nearbyCharacters);
            foreach(var c in nearbyCharacters)
                if(c!=body&&Threatening(body,c)&&((BaseAI.IsEnemy(body,c)||(c.GetComponent<SquadAgent>()?.CombatTarget)==body||c.GetComponent<MonsterAI>()?.GetTargetCreature()==body)))
                {var d=(c.transform.position-body.transform.position).sqrMagnitude;if(d<best){best=d;nearbyThreat=c;}}
        }
        // If nothing found is threatening, the caller's enemy comes back even when it is not
        // attacking.
        return Threatening(body,nearbyThreat)?nearbyThreat:fallback;
    }

    bool Evaluate(Character enemy)
    {
        enemy=FindThreat(enemy);
        // Any disqualifier drops the guard and forgets the attacker, so the next valid threat
        // starts with a fresh roll.
        if(!CombatDirector.Enabled||BodyHealth.Incapacitated(body)||BodyHealth.Of(body)?.Passenger||!supportsBlocking||!enemy||enemy.IsDead()||body.IsDead()||body.InAttack()||Vector3.Distance(body.transform.position,enemy.transform.position)>5||!CanBlock(body))
        {Release();observed=null;tried=false;return false;}
        if(observed!=enemy){Release();observed=enemy;tried=false;}
        var threatening=Threatening(body,enemy);
        // An attacker swinging at someone else is not guarded against.
        if(!threatening&&enemy.InAttack()&&CombatDirector.IntendedVictim(enemy) is {} victim&&victim&&victim!=body){Release();tried=false;return false;}
        if(threatening&&!tried)
        {
            tried=true;began=Time.time;
            var attributes=Individual.Of(body)?.Data;
            // Bodies with Individual data use their posture defense level scaled by hunger; others
            // use the Blocking skill.
            var skill=attributes!=null?CombatPosture.DefenseLevel(body,attributes.Defense)*HumanHunger.Factor(body):body.GetSkillLevel(Skills.SkillType.Blocking);
            // Jitter narrows as skill rises: at skill 0 it spans -0.1 to 0.35 seconds, at 50 half
            // that, at 100 or more none; the delay never drops below zero.
            readyAt=Time.time+Mathf.Max(0,CombatTempo.GuardDelay(skill)+UnityEngine.Random.Range(-.1f,.35f)*(1-Mathf.Clamp01(skill/100)));
            defending=UnityEngine.Random.value<CombatTempo.GuardChance(skill);
            AllowPerfect=UnityEngine.Random.value<CombatTempo.PerfectChance(body.GetSkillLevel(Skills.SkillType.Blocking));
        }
        // Each threatening frame extends the hold by 0.35 seconds, but only within 3.5 seconds of
        // the attack first being seen.
        if(threatening&&defending&&Time.time-began<3.5f)until=Time.time+0.35f;
        if(defending&&Time.time<until)
        {
            var look=SteeringMath.HorizontalUnit(enemy.transform.position-body.transform.position);
            body.SetLookDir(look);
            if(look.sqrMagnitude>0&&turnedFrame!=Time.frameCount)
            {
                turnedFrame=Time.frameCount;
                var rotation=Quaternion.RotateTowards(body.transform.rotation,Quaternion.LookRotation(look,Vector3.up),360*Time.deltaTime);
                body.transform.rotation=rotation;
                var rb=body.GetComponent<Rigidbody>();
                if(rb&&!rb.isKinematic)rb.rotation=rotation;
            }
            // Before readyAt the body already faces the enemy but does not block.
            if(Time.time<readyAt)return false;
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
            Blocking.SetValue(body,true);
            return true;
        }
        Release();
        // While the attack continues, tried stays set so a lapsed guard is not rolled again.
        if(!threatening)tried=false;
        return false;
    }

    void LateUpdate()
    {
        if(!defending)return;
        if(Time.timeScale<=0||Menu.IsVisible()){Release();return;}
        // Passing observed makes it the fallback, so the guard keeps tracking the same attacker.
        Evaluate(observed);
    }

    public void Release()
    {
        // The flag is cleared only while defending, so a block set elsewhere while not defending
        // is left alone.
        if(defending&&body)Blocking.SetValue(body,false);
        defending=false;
    }

    void OnDisable()=>Release();
}
