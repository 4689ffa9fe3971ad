// Stand-in for the game's Ship class (host): a boat with a speed setting and rudder, driven by its helm, that carries whoever stands on it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Back, Stop, Slow, Half, Full }

    public List<Player> m_players = new List<Player>();
    public Speed m_speed = Speed.Stop;
    public float m_rudderValue;
    public float m_velocity;
    public float m_maxSpeed = 8f;
    public float m_backwardSpeed = 2f;
    public float m_acceleration = 2f;
    public float m_turnRate = 30f;
    public ShipControlls m_shipControlls;
    int m_forwardHeld;

    void Awake()
    {
        if (!m_shipControlls) m_shipControlls = GetComponentInChildren<ShipControlls>();
    }

    // x steers; a fresh press forward or back changes the speed setting by one step.
    public void ApplyControlls(Vector3 dir)
    {
        m_rudderValue = Mathf.Clamp(dir.x, -1f, 1f);
        int forward = dir.z > 0.5f ? 1 : dir.z < -0.5f ? -1 : 0;
        if (forward != m_forwardHeld && forward != 0) m_speed = (Speed)Mathf.Clamp((int)m_speed + forward, (int)Speed.Back, (int)Speed.Full);
        m_forwardHeld = forward;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveControllingPlayer() => m_players.Count > 0 && m_shipControlls && m_shipControlls.HaveValidUser();

    public float GetSpeedSetting() => m_speed switch
    {
        Speed.Back => -m_backwardSpeed,
        Speed.Slow => m_maxSpeed * 0.33f,
        Speed.Half => m_maxSpeed * 0.66f,
        Speed.Full => m_maxSpeed,
        _ => 0f
    };

    void UpdatePlayers()
    {
        m_players.Clear();
        foreach (Player player in Player.GetAllPlayers())
            if (player && !player.IsDead() && (player.GetStandingOnShip() == this || (player.GetAttachPoint() && player.GetAttachPoint().IsChildOf(transform)))) m_players.Add(player);
    }

    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdatePlayers();
        if (m_players.Count == 0) { m_speed = Speed.Stop; m_rudderValue = 0f; }
        // This stub moves the transform directly, with no water, wind or sail; the game's ship is
        // pushed by physics forces on a rigidbody.
        m_velocity = Mathf.MoveTowards(m_velocity, GetSpeedSetting(), m_acceleration * fixedDeltaTime);
        Vector3 oldPosition = transform.position;
        Quaternion turn = Quaternion.Euler(0f, m_rudderValue * m_turnRate * fixedDeltaTime * Mathf.Clamp(m_velocity / Mathf.Max(0.01f, m_maxSpeed), -1f, 1f), 0f);
        Vector3 newPosition = oldPosition + transform.forward * m_velocity * fixedDeltaTime;
        transform.SetPositionAndRotation(newPosition, turn * transform.rotation);
        // Characters on deck move and turn with the hull.
        foreach (Character character in Character.GetAllCharacters())
            if (character && character.GetStandingOnShip() == this)
                character.transform.position = newPosition + turn * (character.transform.position - oldPosition);
    }
}
