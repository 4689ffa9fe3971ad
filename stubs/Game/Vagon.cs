// Stand-in for the game's Vagon class (host): the cart type only; the plug-in looks it up as a parent component.
using UnityEngine;

public class Vagon : MonoBehaviour { }
