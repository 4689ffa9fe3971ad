/*
 * Drives one squad unit's current order. Set classifies a clicked collider through Kind and stores
 * a target, with a collider, offset and point for surface work; Attack, Follow and Collect store
 * other kinds of target directly. Tick must then run every frame. It moves the body through
 * Navigation until the target is in reach, then fights, harvests, picks up or interacts, and
 * Cancel releases every helper system and clears the state. OreReserveRules holds the integer
 * arithmetic for ore parts. Two Harmony patches keep a per-thread depth counter while certain game
 * updates run for BodyHealth characters, and Character.Heal is skipped for those characters while
 * the counter is above zero.
 */
using System.Linq; using UnityEngine; using HarmonyLib;
using System; using System.Collections.Generic;
namespace ValheimSquad {
  public sealed class Orders {
    readonly Humanoid body;
    readonly Navigation nav;
    /// <summary>
    /// Active is true whenever any target is set. CombatOrder is true only for a Character target
    /// that is not being followed.
    /// </summary>
    public bool Active => !(target is null); public bool CombatOrder => !followingCharacter && target is Character;

    public Character CombatTarget => followingCharacter ? null : target as Character;
    /// <summary>
    /// Status also serves as the order kind. Tick compares it against the strings Set assigns
    /// ("Minerar", "Cortar madeira", "Atacar caixa"), so those strings must stay identical in both
    /// places.
    /// </summary>
    public string Status { get; private set; }=""; Component target; Collider targetCollider; Vector3 targetOffset, point;
    /// <summary>
    /// repath and action are countdowns reduced by dt in Tick. logSearchTime bounds how long Tick
    /// keeps looking for a fallen log.
    /// </summary>
    float repath, action, nextCombatAttempt, logSearchTime; Vector3 woodOrigin;
    bool followFallenWood;
    internal Collider HiveCollider => WildBeehive.IsHive(target) ? targetCollider : null;
    /// <summary>
    /// Clearing the flag makes the next SelectCombatWeapon call equip again.
    /// </summary>
    internal void RefreshCombatWeapon() => combatWeaponSelected = false;
    bool followingCharacter;
    bool combatWeaponSelected;

    public Orders(Humanoid unit,Navigation navigation){ body=unit; nav=navigation; }
    /// <summary>
    /// Checks run in a fixed order and the first match wins. A Destructible counts as mining only
    /// when its name contains "rock" or "stone"; any other collider falls through to Interactable,
    /// or to a plain move.
    /// </summary>
    public static string Kind(Collider hit) {
      if(hit.GetComponentInParent<TeleportWorld>()) return "Usar portal";
      if(hit.GetComponentInParent<OfferingBowl>()) return "Invocar chefe";
      if(WildBeehive.Find(hit)) return "Atacar colmeia"; if(DvergrCrate.Find(hit)) return "Atacar caixa";
      if(hit.GetComponentInParent<ShipControlls>()) return "Pilotar";
      if(hit.GetComponentInParent<ItemDrop>()) return "Coletar";
      if(DownedBodyProxy.Resolve(hit)) return "Personagem";
      if(hit.GetComponentInParent<TombStone>()) return "Abrir lápide";
      if(WoodTarget.Find(hit)) return "Cortar madeira";
      if(FiniteOre.Find(hit)||hit.GetComponentInParent<MineRock>()||hit.GetComponentInParent<MineRock5>()) return "Minerar";
      var destructible=hit.GetComponentInParent<Destructible>();
      if(destructible&&(destructible.name.ToLowerInvariant().Contains("rock")||
          destructible.name.ToLowerInvariant().Contains("stone"))) return "Minerar";
      if(hit.GetComponentInParent<Interactable>()!=null) return "Interagir"; return "Mover";
    }
    /// <summary>
    /// Cancel runs first so no state from the previous order survives. The bool result is Unity's
    /// object truth test on target. It is false for "Mover" or when a lookup finds nothing, yet
    /// Status still holds the kind.
    /// </summary>
    public bool Set(Collider hit,Vector3 location) {
      Cancel(); point=location; string kind=Kind(hit);
      if(kind=="Usar portal") target=hit.GetComponentInParent<TeleportWorld>();
      else if(kind=="Invocar chefe") target=hit.GetComponentInParent<OfferingBowl>();
      else if(kind=="Atacar colmeia"){target=WildBeehive.Find(hit);CombatPosture.Set(body,null,false);targetCollider=WildBeehive.HitSurface(target,hit);targetOffset=targetCollider.bounds.center-target.transform.position;}
      else if(kind=="Atacar caixa"){target=DvergrCrate.Find(hit);targetCollider=hit;targetOffset=location-target.transform.position;}
      else if(kind=="Pilotar") target=hit.GetComponentInParent<ShipControlls>();
      else if(kind=="Personagem") target=CombatDirector.Resolve(body,DownedBodyProxy.Resolve(hit));
      else if(kind=="Coletar") target=hit.GetComponentInParent<ItemDrop>();
      else if(kind=="Abrir lápide") target=hit.GetComponentInParent<TombStone>();
      else if(kind=="Cortar madeira"){target=WoodTarget.Find(hit);targetCollider=hit;targetOffset=location-target.transform.position;
        // Only trees and logs enable the fallen-wood follow-up. The starting position is kept as
        // the centre of Tick's log search.
        followFallenWood=target is TreeBase||target is TreeLog; woodOrigin=target.transform.position; logSearchTime=1f;}
      else if(kind=="Minerar"){
        // The lookups are tried in this order: FiniteOre, then MineRock, then MineRock5, then
        // Destructible.
        target=(Component)FiniteOre.Find(hit)??hit.GetComponentInParent<MineRock>()??
          (Component)hit.GetComponentInParent<MineRock5>()??hit.GetComponentInParent<Destructible>();
        targetCollider=hit;targetOffset=location-target.transform.position;}
      else if(kind=="Interagir") target=hit.GetComponentInParent<Interactable>() as Component;
      // followingCharacter is always false here because Cancel just cleared it, so every Character
      // target gets melee posture and a combat weapon.
      if(target is Character&&!followingCharacter){CombatPosture.Set(body,null,false);SelectCombatWeapon();}
      Status=kind; return target;
    }
    /// <summary>
    /// Every per-body helper is released before the fields are cleared. The empty Status is what
    /// tells Tick that no order remains.
    /// </summary>
    public void Cancel() {
      BodyHealth.WakeForCommand(body);
      RangedCombat.Stop(body);
      MedicalTask.Cancel(body);
      CombatDirector.Release(body);
      SquadPace.Release(body);
      followingCharacter=false; combatWeaponSelected=false; followFallenWood=false; target=null; targetCollider=null;
      nav.Stop("Parado"); Status=""; repath=0; action=0; nextCombatAttempt=0;
    }
    public void Attack(Character enemy) {
      // The posture is set before Cancel, and Cancel does not reset it.
      CombatPosture.Set(body,null,false); Cancel(); target=enemy; Status="Combate";
      if(enemy)SelectCombatWeapon();
    }
    /// <summary>
    /// A weapon is equipped at most once per order. A swing in progress only postpones the equip,
    /// because Tick calls this again on every melee tick.
    /// </summary>
    void SelectCombatWeapon(){ if(!combatWeaponSelected&&!body.InAttack())combatWeaponSelected=CombatWeapon.Equip(body,false); }
    public void Follow(Character leader) { Cancel(); target=leader; followingCharacter=true; Status="Seguindo"; }
    public void Collect(Component collectible) {
      // Anything other than an ItemDrop, Pickable or PickableItem is ignored, and the current
      // order keeps running.
      if(!collectible||!((collectible is ItemDrop)||(collectible is Pickable)||(collectible is PickableItem))) return;
      Cancel(); target=collectible; point=collectible.transform.position;
      Status=collectible is ItemDrop?"Coletar":"Interagir";
    }
    /// <summary>
    /// Each frame runs these stages in order: the fallen-log search, follow mode, enemy checks,
    /// hive weapon choice, the ore block, the destination, movement, and finally the action on
    /// arrival.
    /// </summary>
    public void Tick(float dt) {
      repath-=dt; action-=dt;
      // When the felled tree or log is gone, take the nearest log of that fall
      // for a short while instead of ending the order.
      if(!target&&followFallenWood&&logSearchTime>0f){
        logSearchTime-=dt;
        // Looks within 9 units of the original position on all layers, ignoring triggers, and
        // keeps only enabled colliders under a TreeLog. The nearest is chosen by squared distance.
        // A hit resets the timer, so a chain of logs keeps being followed, and the return skips
        // movement for this tick.
        var nearby=Physics.OverlapSphere(woodOrigin,9f,~0,QueryTriggerInteraction.Ignore)
          .Where(c=>c&&c.enabled&&c.GetComponentInParent<TreeLog>());
        var log=nearby.OrderBy(c=>(c.bounds.center-woodOrigin).sqrMagnitude).FirstOrDefault();
        if(log){target=log.GetComponentInParent<TreeLog>();targetCollider=log;point=log.bounds.center;
          targetOffset=point-target.transform.position;logSearchTime=1f;}
        return;
      }
      // Cancel runs only once after the target disappears, because it sets Status to "".
      if(!target) { if(Status!="") Cancel(); return; }
      if(followingCharacter) {
        var leader=target as Character;
        if(!leader||leader.IsDead()){Cancel();return;}
        // Follows only beyond 3 units, reissuing the move at most every 0.8 s, or sooner if
        // navigation has stopped.
        if(Vector3.Distance(body.transform.position,leader.transform.position)>3f) {
          if(!nav.Active||repath<=0f){ repath=.8f; nav.Move(leader.transform.position); }
          nav.Tick(dt);
        } else nav.Stop("Parado");
        Status="Seguindo";
        return;
      }
      var melee=target as Character;
      // A dead, incapacitated or held enemy ends the order.
      if(melee&&(melee.IsDead()||
          BodyHealth.Incapacitated(melee)||PrisonerCustody.Held(melee))){Cancel();return;}
      if(melee)SelectCombatWeapon();
      if(melee && CombatPosture.Ranged(body) && RangedCombat.IsRanged(body)) {
        Status=RangedCombat.Tick(body,melee,nav,dt);return;
      }
      if(melee) {
        // CombatDirector may hand back a different enemy, and target is switched to it.
        melee=CombatDirector.Resolve(body,melee);target=melee;
        if(Defense.Try(body,melee)){nav.Stop("Defendendo");Status="Defendendo";return;}
        if(CombatSpacing.Orbit(body,melee,nav,dt)){Status="Posicionando no cerco";return;}
      }
      var drop=target as ItemDrop; var station=target as CraftingStation;
      var grave=target as TombStone;
      var ship=target as ShipControlls;
      bool harvest=Status=="Minerar"||Status=="Cortar madeira";
      bool breakingCrate=Status=="Atacar caixa";
      bool hive=WildBeehive.IsHive(target);
      // In melee posture the normal combat weapon is chosen. In ranged posture a ranged weapon is
      // equipped only when the hive centre sits more than 0.25 above the head.
      if(hive) {
        Vector3 hiveCenter=targetCollider?targetCollider.bounds.center:target.transform.position;
        if(!CombatPosture.Ranged(body))SelectCombatWeapon();
        else if(hiveCenter.y>CharacterAnchor.Head(body).y+.25f&&!body.InAttack()&&!combatWeaponSelected)
          combatWeaponSelected=CombatWeapon.Equip(body,true);
        if(CombatPosture.Ranged(body) && RangedCombat.IsRanged(body)) {
          RemoteSimulation.Own(target);
          Status=RangedCombat.TickStructure(body,target,targetCollider,nav,dt);
          return;
        }
      }
      var mineOrder=target as FiniteOre;
      // A non-null block message from the ore cancels the order and is shown as a world notice.
      if(mineOrder&&mineOrder.OrderBlock(body) is string oreBlock){
        Cancel();Status=oreBlock;Plugin.Instance.WorldNotice(oreBlock, body);return;
      }
      // A ship uses its helm point. Otherwise the enemy, drop, station or grave position is used,
      // falling back to the stored point.
      var destination=ship?StrategicSailing.HelmPoint(ship):melee?melee.transform.position:(drop?drop.transform.position:
                  (station?station.transform.position:
                  (grave?grave.transform.position:point)));
      if((harvest||breakingCrate||hive)&&targetCollider) {
        // Aim at the clicked point on the collider's surface, as seen from the body.
        var eye=body.transform.position+Vector3.up;
        Vector3 aim=target.transform.position+targetOffset;
        if(target is TreeBase) aim=target.transform.position+Vector3.up;
        Ray incident=new Ray(eye,aim-eye);
        // Unity's ClosestPoint does not support concave mesh colliders, so those are ray-cast
        // toward the aim point with 2 units of extra range. If the ray misses, the aim point
        // itself is used.
        if(targetCollider is MeshCollider concave&&!concave.convex)
          destination=targetCollider.Raycast(incident,out RaycastHit surfaceHit,
            Vector3.Distance(eye,aim)+2f)?surfaceHit.point:aim;
        else destination=targetCollider.ClosestPoint(eye);
      }
      if(hive&&destination.y>CharacterAnchor.Head(body).y+.25f){
        // A hive above head height: stand on the ground below it, or give up when
        // already beneath it without a ranged weapon.
        Vector3 flat=destination;flat.y=body.transform.position.y;
        // Closer than 2 units horizontally means the body already stands beneath the hive.
        if(Vector3.Distance(body.transform.position,flat)<2f){
          Cancel();
          Status="Colmeia alta: precisa de uma arma à distância";
          Plugin.Instance.WorldNotice(Status, body);
          return;
        }
        // Drops 20 units onto terrain, piece or static_solid surfaces. If nothing is hit, the
        // point is kept at the body's own height.
        if(Physics.Raycast(destination,Vector3.down,out RaycastHit standable,20f,
            LayerMask.GetMask("terrain","piece","static_solid"),QueryTriggerInteraction.Ignore))
          destination=standable.point;
        else destination=flat;
      }
      // For a hive only the horizontal distance counts, since the target may sit overhead.
      float distance=hive?Vector3.ProjectOnPlane(destination-body.transform.position,Vector3.up).magnitude
        :Vector3.Distance(body.transform.position,destination);
      // Hive reach is 85% of the weapon's attack range, clamped to 0.65–2. A range of 2 gives 1.7,
      // a range of 3 is clamped to 2, and no weapon gives 1.5*0.85 = 1.275.
      float reach=hive?Mathf.Clamp((body.GetCurrentWeapon()?.m_shared.m_attack?.m_attackRange??1.5f)*.85f,.65f,2f):(harvest||breakingCrate?2f:2.4f);
      // Ships and stations use their own range checks instead of the distance.
      if(ship?!StrategicSailing.InRange(body,ship):station?!station.InUseDistance(body):distance>reach) {
        // After a path failure, navigation's status is copied and the target dropped, which ends
        // the order.
        if(!nav.Active&&(nav.Status.StartsWith("Sem caminho")||nav.Status.StartsWith("Caminho bloqueado")||
          nav.Status.StartsWith("Nado bloqueado"))){Status=nav.Status;target=null;followFallenWood=false;return;}
        // Moving targets and surface targets are re-pathed every 2 s. A plain point is re-issued
        // only once navigation has stopped.
        if(!nav.Active||((melee||drop||targetCollider||grave||ship)&&repath<=0)) { repath=2f; nav.Move(destination); }
        nav.Tick(dt); return;
      }
      nav.Stop("Parado"); RemoteSimulation.Own(target);
      if(target is TeleportWorld portal) { Cancel(); PortalInteraction.Open(portal,body); return; }
      if(target is OfferingBowl offering) { Cancel(); BossOffering.Open(offering,body); return; }
      if(grave){bool opened=NativeInventoryBridge.OpenContainer(grave.GetComponent<Container>(),body);Cancel();Status=opened?"Abrindo lápide":"Lápide indisponível";return;}
      if(station) { bool opened=StationInteraction.Open(station,body);Cancel();Status=opened?"Bancada aberta":"Bancada indisponível: verifique abrigo e fogo";return; }
      // Pickups are spaced at least 1 s apart, and a full inventory ends the order instead of
      // retrying.
      if(drop) { if(action>0) return; action=1f;
        if(!body.GetInventory().CanAddItem(drop.m_itemData,drop.m_itemData.m_stack)){Cancel();Status="Inventário cheio";return;}
        drop.Pickup(body); return; }
      if(!harvest && !breakingCrate && !hive && !melee) {
        // Arrived: let the game's own interaction run for this body.
        var interactable=target as Interactable;Cancel();interactable?.Interact(body,false,false); return;
      }
      // Crates are broken only in melee. Holding a ranged weapon cancels the order with a notice.
      if(breakingCrate && RangedCombat.IsRanged(body)) {
        Cancel();Status="Equipe uma arma corpo a corpo para quebrar a caixa";
        Plugin.Instance.WorldNotice(Status, body);return;
      }
      // Tools are scored by pickaxe or chop damage scaled by quality. For example, 20 base plus 5
      // per level at quality 3 gives 30. Items with durability count as usable only while it is
      // above 0.
      if(harvest && action<=0 && !body.InAttack()) {
        ItemDrop.ItemData tool=null; float bestPower=0f; int bestTier=-1;
        int requiredTier=mineOrder?mineOrder.ToolTier:(target as TreeBase)?.m_minToolTier??
          (target as TreeLog)?.m_minToolTier??(target as Destructible)?.m_minToolTier??
          (target as MineRock)?.m_minToolTier??(target as MineRock5)?.m_minToolTier??0;
        foreach(var item in body.GetInventory().GetAllItems()) {
          var sh=item.m_shared; float power=Status=="Minerar"
            ? sh.m_damages.m_pickaxe+sh.m_damagesPerLevel.m_pickaxe*(item.m_quality-1)
            : sh.m_damages.m_chop+sh.m_damagesPerLevel.m_chop*(item.m_quality-1);
          if(HarvestToolRules.Better(power,sh.m_toolTier,requiredTier,
              !sh.m_useDurability||item.m_durability>0,bestPower,bestTier)){tool=item;bestPower=power;bestTier=sh.m_toolTier;}
        }
        // With no suitable tool the order ends, rather than swinging bare-handed.
        if(tool==null) { Cancel(); Status="Precisa de ferramenta adequada em bom estado"; return; }
        body.EquipItem(tool,false); }
      // Defence is tried again after equipping, before any swing.
      if(melee && Defense.Try(body,melee)) return;
      var look=destination-body.transform.position; look.y=0;
      body.SetLookDir(look.normalized);
      if(melee) {
        // A melee attack is attempted at most every 0.15 s. It is skipped while a ranged weapon is
        // held in melee posture.
        if(Time.time>=nextCombatAttempt&&!body.InAttack()&&(CombatPosture.Ranged(body)||!RangedCombat.IsRanged(body))) {
          nextCombatAttempt=Time.time+.15f; body.StartAttack(melee,false);
        }
      }
      else if(action<=0&&!body.InAttack()) {
        // A ranged weapon in melee posture never swings at a harvest target.
        if(!CombatPosture.Ranged(body)&&RangedCombat.IsRanged(body))return;
        body.StartAttack(null,false);
        // Harvest strikes follow a fixed cadence.
        action=1.2f;
      }
    }
  }
  /// <summary>
  /// Reserve multiplies the remaining parts by ore per part and rounds halves away from zero, so
  /// 2.5 × 3 = 7.5 becomes 8. Earned gives whole parts paid for by work, capped at remaining: work
  /// 7, cost 2 and remaining 5 give 3, and a cost of 0 or less gives 0. Retained keeps the leftover
  /// work, so work 7 with 3 parts delivered keeps 1. When blocked, work 10 with nothing delivered
  /// keeps only 2.
  /// </summary>
  public static class OreReserveRules {
    public static int Reserve(double remainingParts,double orePerPart)
      => Math.Max(0,(int)Math.Round(Math.Max(0,remainingParts)*Math.Max(0,orePerPart),MidpointRounding.AwayFromZero));
    public static int Earned(float work,float cost,int remaining)
      => cost<=0f?0:Math.Min(Math.Max(0,remaining),Math.Max(0,(int)Math.Floor(work/cost)));
    public static float Retained(float work,float cost,int delivered,bool blocked){
      if(!blocked)return Math.Max(0f,work-delivered*cost);
      // When blocked, keep at most one part's worth of work.
      return Math.Min(Math.Max(0f,work-delivered*cost),cost);
    }
  }
  /// <summary>
  /// Patches Player.UpdateFood, BaseAI.UpdateRegeneration, and SE_Stats.UpdateStatusEffect and
  /// StartupEffects. Prefix raises the thread-local depth only for BodyHealth characters once the
  /// plugin is ready. Finalizer lowers it even when the method throws, and passes the exception on
  /// unchanged.
  /// </summary>
  [HarmonyPatch] internal static class NativePassiveHealing {
    [ThreadStatic] static int depth;
    public static bool Active=>depth>0;
    static readonly System.Reflection.FieldInfo EffectActor=AccessTools.Field(typeof(StatusEffect),"m_character");
    static readonly int CorpseRunHash="CorpseRun".GetStableHashCode();
    static IEnumerable<System.Reflection.MethodBase> TargetMethods(){
      yield return AccessTools.Method(typeof(Player),"UpdateFood");
      yield return AccessTools.Method(typeof(BaseAI),"UpdateRegeneration");
      yield return AccessTools.Method(typeof(SE_Stats),"UpdateStatusEffect");
      yield return AccessTools.Method(typeof(SE_Stats),"StartupEffects");
    }
    /// <summary>
    /// Components resolve their Character directly. A status effect counts only when it is
    /// CorpseRun, and then its actor is read from the private m_character field by reflection.
    /// </summary>
    static void Prefix(object __instance,out bool __state){Character actor=__instance is Component component
        ? component.GetComponent<Character>()
        : __instance is StatusEffect effect && effect.NameHash()==CorpseRunHash
          ? EffectActor.GetValue(effect) as Character
          : null;
      __state=Plugin.Ready&&BodyHealth.Of(actor);if(__state)depth++;
    }
    static Exception Finalizer(bool __state,Exception __exception){if(__state)depth--;return __exception;}
  }
  /// <summary>
  /// Returning false from a Harmony prefix skips Heal, so BodyHealth characters get no heal from
  /// inside those patched updates.
  /// </summary>
  [HarmonyPatch(typeof(Character),nameof(Character.Heal))] internal static class SkipDuplicatePassiveHealing {
    static bool Prefix(Character __instance)=>!NativePassiveHealing.Active||!BodyHealth.Of(__instance);
  }
}
