// Stand-in for the game's WrapParticles class (host): the weather particle marker type only; the plug-in looks it up as a component.
using UnityEngine;

public class WrapParticles : MonoBehaviour { }
