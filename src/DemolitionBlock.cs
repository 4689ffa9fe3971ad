/*
 * Declares nine named values, with None first at zero.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public enum DemolitionBlock
{
    None, Invalid, Loading, Protected, Nonempty, InUse, Station, Reach, Native
}
