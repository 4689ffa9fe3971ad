/*
 * Tracks which spawned humans belong to each encounter key by keeping a JSON EncounterRecord per
 * key in the local player's custom data, and decides when a key may spawn again. OpenSlot and
 * Allow read records through Read, which rebuilds a missing member list by rescanning human ZDOs.
 * Register writes a fresh record after a spawn. Departure and Return update the record as members
 * die or come back, and each reruns EncounterPolicy.Replenish with a count from Living.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad;

/// <summary>Restorative ecology: authored pressure waves and route ambushes return independently.</summary>
public static class EncounterRespawns
{
  /// <summary>
  /// ZDO key holding the encounter key a human belongs to; Read, Register and RebindCurrentIds
  /// write it, and Departure and Return read it back.
  /// </summary>
  private const string Cell = "vs_encounter_cell";
  public static void RebindCurrentIds(Player player, List<ZDO> humans)
  {
    if(!player || !ZNet.instance)return;
    string prefix="vs_group_cell_"+ZNet.instance.GetWorldUID()+"_";
    // Groups valid humans' uids by their tag, then rewrites each stored key with this world's
    // prefix from a copied key list so entries can be reassigned while iterating; a key with no
    // tagged humans gets an empty member array, and unreadable JSON is replaced by a fresh record.
    var current=new Dictionary<string,List<string>>();foreach(ZDO human in humans)if(human.IsValid()){string cell=human.GetString(Cell,"");if(cell.StartsWith(prefix,StringComparison.Ordinal)){if(!current.TryGetValue(cell,out var ids))current[cell]=ids=new();ids.Add(human.m_uid.ToString());}}foreach(string key in new List<string>(player.m_customData.Keys))if(key.StartsWith(prefix,StringComparison.Ordinal)){EncounterRecord record=null;try{record=JsonUtility.FromJson<EncounterRecord>(player.m_customData[key]);}catch{}record??=new();record.Members=current.TryGetValue(key,out var ids)?ids.ToArray():Array.Empty<string>();player.m_customData[key]=JsonUtility.ToJson(record);}
    // Cells found on humans but absent from player data get a new record with default fields.
    foreach(var pair in current)if(!player.m_customData.ContainsKey(pair.Key))player.m_customData[pair.Key]=JsonUtility.ToJson(new EncounterRecord{Members=pair.Value.ToArray()});
  }
  /// <summary>
  /// Game time in seconds: DateTime ticks are 100 ns, so 10,000,000 ticks make one second.
  /// </summary>
  static double Now => ZNet.instance.GetTime().Ticks/10_000_000D;
  /// <summary>
  /// Accepts exactly two colon-separated numbers, a signed user part and an unsigned local part;
  /// anything else returns false with a default id.
  /// </summary>
  static bool TryID(string value, out ZDOID id)
  {id=default;string[] parts=(value??"").Split(':');if(parts.Length!=2||!long.TryParse(parts[0],out long user)||!uint.TryParse(parts[1],out uint local))return false;id=new(user,local);return true;}
  /// <summary>
  /// Counts members whose ZDO still exists and passes EncounterPolicy.OccupiesSlot for its alive
  /// state (health above zero, 1 when unset), recruited flag and custody data; the id in skip is
  /// left out.
  /// </summary>
  static int Living(EncounterRecord record, ZDOID skip=default)
  {int count=0;foreach(string raw in record.Members??Array.Empty<string>())if(TryID(raw,out ZDOID id)&&id!=skip){ZDO zdo=ZDOMan.instance.GetZDO(id);if(zdo!=null&&zdo.IsValid()&&EncounterPolicy.OccupiesSlot(zdo.GetFloat("health",1f)>0,zdo.GetBool("vs_recruited",false),PrisonerCustody.HeldData(zdo)))count++;}return count;}

  static EncounterRecord Read(Player player, string key, Vector3 origin)
  {
    if(!player.m_customData.TryGetValue(key,out string raw))return null;
    // A structured record is used only if it parses with a member list; anything else falls
    // through to migration.
    if(raw.StartsWith("{"))try{var structured=JsonUtility.FromJson<EncounterRecord>(raw);if(structured!=null&&structured.Members!=null)return structured;}catch{}
    // Migrate earlier records in the same save path by rescanning the humans.
    var humans=new List<ZDO>();int cursor=0;while(!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VS_Human",humans,ref cursor));
    var members=new List<string>();int cellX=Mathf.FloorToInt(origin.x/256f),cellZ=Mathf.FloorToInt(origin.z/256f);
    // Humans qualify when untagged or already tagged with this key and their route origin, or else
    // current position, shares origin's 256-unit grid cell or lies within 90 units; e.g. origin
    // (300,_,100) is cell (1,0), so a human at (520,_,100) in cell (2,0), 220 away, is excluded.
    foreach(ZDO human in humans){string tag=human.GetString(Cell,"");if(tag!=""&&tag!=key)continue;Vector3 point=human.GetVec3("vs_route_origin",human.GetPosition());if((Mathf.FloorToInt(point.x/256f)==cellX&&Mathf.FloorToInt(point.z/256f)==cellZ)||(point-origin).sqrMagnitude<=90f*90f){members.Add(human.m_uid.ToString());human.Set(Cell,key);}}
    // The migrated record is saved even when empty, so later reads take the structured path.
    var migrated=new EncounterRecord{Members=members.ToArray()};player.m_customData[key]=JsonUtility.ToJson(migrated);return migrated;
  }

  /// <summary>
  /// Checks the region key and region_patrol2; the first with no living members that Allow passes
  /// is chosen. Living members of both count against a cap of 15, so with 14 occupied only 1 slot
  /// is available, below the 2 required, and the call fails even with a free key.
  /// </summary>
  public static bool OpenSlot(Player player, string region, Vector3 origin, out string key, out int available)
  {
    key=null;int occupied=0;
    for(int i=0;i<2;i++)
    {
      string candidate=i==0?region:region+"_patrol"+(i+1);EncounterRecord record=Read(player,candidate,origin);int living=record==null?0:Living(record);occupied+=living;
      if(living==0&&key==null&&Allow(player,candidate,origin))key=candidate;
    }
    available=Mathf.Max(0,15-occupied);
    return key!=null&&available>=2;
  }

  public static bool Allow(Player player, string key, Vector3 origin)
  {
    // Unknown keys are allowed at once; the record is written back only if Replenish changed
    // ReadyAt.
    EncounterRecord record=Read(player,key,origin);if(record==null)return true;
    double before=record.ReadyAt;bool allowed=EncounterPolicy.Replenish(record,Living(record),Now,Plugin.Instance.EncounterRespawnDelay.Value);
    if(before!=record.ReadyAt)player.m_customData[key]=JsonUtility.ToJson(record);
    return allowed;
  }

  public static void Register(Player player, string key, List<SquadAgent> group)
  {
    var ids=new List<string>();
    foreach(SquadAgent agent in group){ZNetView view=agent.GetComponent<ZNetView>();if(view&&view.IsValid()){ZDO survivor=view.GetZDO();survivor.Set(Cell,key);ids.Add(survivor.m_uid.ToString());}}
    // Replacing the record resets every field except Members to its default.
    player.m_customData[key]=JsonUtility.ToJson(new EncounterRecord{Members=ids.ToArray()});
  }

  public static void Departure(Humanoid body)
  {
    FactionBases.Departure(body);
    Player player = Player.m_localPlayer;
    ZNetView view = body ? body.GetComponent<ZNetView>() : null;
    if(!player || !view || !view.IsValid() || !ZNet.instance || !ZNet.IsSinglePlayer)return;
    ZDO zdo = view.GetZDO(); string key = zdo.GetString(Cell, "");
    if(key == "")return;
    EncounterRecord record = Read(player, key, body.transform.position);
    if(record == null)return;
    // The dying body's id is skipped so it is not counted as living, whatever its stored health
    // says.
    EncounterPolicy.Replenish(record,Living(record,zdo.m_uid),Now,Plugin.Instance.EncounterRespawnDelay.Value);
    player.m_customData[key]=JsonUtility.ToJson(record);
  }

  public static void Return(Humanoid body)
  {
    Player player=Player.m_localPlayer;ZNetView view=body?body.GetComponent<ZNetView>():null;
    if(!player||!view||!view.IsValid()||!ZNet.instance||!ZNet.IsSinglePlayer||body.IsDead()||view.GetZDO().GetBool("vs_recruited",false))return;
    string key=view.GetZDO().GetString(Cell,"");
    if(key=="")return;
    EncounterRecord record=Read(player,key,body.transform.position);
    if(record==null)return;
    // Living, non-recruited tagged bodies are appended once, then Replenish recounts with them
    // included.
    List<string> living=new(record.Members??Array.Empty<string>());string uid=view.GetZDO().m_uid.ToString();
    if(!living.Contains(uid))living.Add(uid);
    record.Members=living.ToArray();
    EncounterPolicy.Replenish(record,Living(record),Now,Plugin.Instance.EncounterRespawnDelay.Value);
    player.m_customData[key]=JsonUtility.ToJson(record);
  }
}

/// <summary>A living survivor carries its only reservation; a corpse immediately releases its case.</summary>
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class EncounterDepartureOnDeath
{
  /// <summary>
  /// Only humanoids carrying a SquadAgent release their encounter slot, and this runs before
  /// OnDeath itself.
  /// </summary>
  static void Prefix(Character __instance) {if(__instance is Humanoid body&&body.GetComponent<SquadAgent>())EncounterRespawns.Departure(body);}
}
