// Stand-in for the game's PlayerController class (host): turns keyboard and mouse input into the local player's controls.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// While its Player is the living local player, each physics step maps WASD to a move vector and
/// passes mouse and key states to SetControls.
/// </summary>
public class PlayerController : MonoBehaviour
{
    public Player m_character;
    public float m_turnSpeed = 120f;

    void Awake()
    {
        m_character = GetComponent<Player>();
        if (m_character && !Player.m_localPlayer) m_character.SetLocalPlayer();
    }

    bool Controlling => m_character && m_character == Player.m_localPlayer && !m_character.IsDead();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (!Controlling) return;
        Vector3 move = new Vector3((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), 0f, (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
        bool attack = Input.GetMouseButton(0);
        bool block = Input.GetMouseButton(1);
        m_character.SetControls(move, attack, attack, Input.GetMouseButton(2), Input.GetMouseButton(2), block, block,
            Input.GetKey(KeyCode.Space), Input.GetKeyDown(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false, false);
    }

    // Z and C turn the look direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (!Controlling) return;
        float turn = (Input.GetKey(KeyCode.C) ? 1 : 0) - (Input.GetKey(KeyCode.Z) ? 1 : 0);
        if (turn != 0f) m_character.SetLookDir(Quaternion.Euler(0f, turn * m_turnSpeed * Time.deltaTime, 0f) * m_character.m_lookDir);
    }
}
