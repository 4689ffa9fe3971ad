// Stand-in for the game's Smelter class (host): the type only; the plug-in reflects over its methods and uses none.
using UnityEngine;

public class Smelter : MonoBehaviour { }
