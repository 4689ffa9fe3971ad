// Stand-in for the game's ZInput class (host): named buttons read from the engine's key state.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();

    /// <summary>
    /// This stub uses a fixed keyboard and mouse table with no gamepad and no rebinding, unlike the
    /// game's ZInput.
    /// </summary>
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 },
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift },
        { "Use", KeyCode.E }, { "Hide", KeyCode.R }, { "Sit", KeyCode.X }, { "Map", KeyCode.M },
        { "Inventory", KeyCode.Tab }, { "Menu", KeyCode.Escape }, { "Chat", KeyCode.Return }, { "ToggleWalk", KeyCode.C },
        { "AltPlace", KeyCode.LeftShift }, { "BuildMenu", KeyCode.Mouse1 }, { "Remove", KeyCode.Mouse2 },
        { "TabLeft", KeyCode.Q }, { "TabRight", KeyCode.E },
        { "Hotbar1", KeyCode.Alpha1 }, { "Hotbar2", KeyCode.Alpha2 }, { "Hotbar3", KeyCode.Alpha3 }, { "Hotbar4", KeyCode.Alpha4 },
        { "Hotbar5", KeyCode.Alpha5 }, { "Hotbar6", KeyCode.Alpha6 }, { "Hotbar7", KeyCode.Alpha7 }, { "Hotbar8", KeyCode.Alpha8 },
    };

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKey(key);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);

    public static bool GetButtonUp(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKeyUp(key);
}
