using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Character's cached head transform is protected. Use the engine's skull
    // anchor for gaze, with a fixed fallback height.
    public static class CharacterAnchor
    {
        private static readonly FieldInfo HeadBone = AccessTools.Field(typeof(Character), "m_head");
        /// <summary>
        /// A null actor gives Vector3.zero, not the fallback height.
        /// </summary>
        public static Vector3 Head(Character actor)
        {
            if (!actor) return Vector3.zero;
            Transform head = HeadBone.GetValue(actor) as Transform;
            return head ? head.position : actor.transform.position + Vector3.up * 1.6f;
        }
    }
}
