/*
 * Changes two player-facing behaviours through Harmony. A transpiler on Player.UpdateStats passes
 * local 0 through BlocksRecovery just before it is OR-ed. As a result, weight blocks stamina
 * recovery for player-side characters only while they move. A postfix on EnemyHud.UpdateHuds
 * paints non-recruited characters' names white and keeps their earlier colours so Restore can put
 * them back.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>Weight prevents stamina recovery only while its wearer moves or is commanded to move.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new[] { typeof(float) })]
internal static class EncumberedRecovery
{
  static readonly FieldInfo MoveDirection = AccessTools.Field(typeof(Character), "m_moveDir");

  internal static bool BlocksRecovery(bool encumbered, Character actor)
  {
    if(!encumbered||!Plugin.Ready||!HumanFactions.PlayerSide(actor))return encumbered;
    UnityEngine.Vector3 velocity=actor.GetVelocity();velocity.y=0f;
    // Either a move direction or horizontal speed above 0.1 (squared 0.01) counts as moving.
    return ((UnityEngine.Vector3)MoveDirection.GetValue(actor)).sqrMagnitude>0.01f||velocity.sqrMagnitude>0.01f;
  }

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    List<CodeInstruction> code=new(instructions);
    FieldInfo wallRunning=AccessTools.Field(typeof(Character), "m_wallRunning");
    MethodInfo gate=AccessTools.Method(typeof(EncumberedRecovery), nameof(BlocksRecovery));
    // Matches the first wallRunning load, short branch, 1, local 0 and OR sequence; with no match
    // the method is returned unchanged.
    for(int i=2;i+3<code.Count;i++)if(code[i-2].LoadsField(wallRunning)&&code[i-1].opcode==OpCodes.Br_S&&code[i].opcode==OpCodes.Ldc_I4_1&&code[i+1].opcode==OpCodes.Ldloc_0&&code[i+2].opcode==OpCodes.Or)
    {
      // Inserted before the OR, so the stack holds local 0 then this, matching BlocksRecovery's
      // parameters, and its result feeds the OR.
      code.InsertRange(i+2,new[]{new CodeInstruction(OpCodes.Ldarg_0),new CodeInstruction(OpCodes.Call,gate)});
      break;
    }
    return code;
  }
}

/// <summary>Health-bar names of non-recruited characters show white. Name only; never an aggression state.</summary>
[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
internal static class ExternalNameColors
{
  static readonly System.Reflection.FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
  static readonly Dictionary<TMPro.TMP_Text, Color> original=new();
  static FieldInfo character;static FieldInfo name;
  public static void Restore()
  {
    // Only RGB is restored, keeping the current alpha, and destroyed texts are skipped.
    foreach(var item in original)if(item.Key)item.Key.color=new Color(item.Value.r,item.Value.g,item.Value.b,item.Key.color.a);original.Clear();
  }
  static void Postfix(EnemyHud __instance)
  {
    if(!Plugin.Ready||!Plugin.Strategic){Restore();return;}
    if(Huds.GetValue(__instance) is not System.Collections.IDictionary huds)return;
    foreach(System.Collections.DictionaryEntry entry in huds)
    {
      if(entry.Value==null)continue;
      // Field lookups come from the first non-null HUD entry's type and are cached for later
      // calls.
      if(character==null){character=AccessTools.Field(entry.Value.GetType(),"m_character");name=AccessTools.Field(entry.Value.GetType(),"m_name");}
      Character body=character?.GetValue(entry.Value) as Character;if(!body||body==Player.m_localPlayer)continue;
      if(body.GetComponent<SquadAgent>()?.Recruited==true)continue; // recruited names keep their own colour
      if(name?.GetValue(entry.Value) is TMPro.TMP_Text text&&text)
      {
        if(!original.ContainsKey(text))original[text]=text.color;
        text.color=new Color(1f,1f,1f,text.color.a);
      }
    }
  }
}
