// Stand-in for the game's BaseAI class (host): sensing, hostility, simple pathing and regeneration for AI bodies.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new List<BaseAI>();
    static readonly int s_blockMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f, m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_lastFindPathTime = -100f;
    public Vector3 m_lastFindPathTarget = new Vector3(float.MaxValue, 0f, 0f);
    public bool m_lastFindPathResult;
    public List<Vector3> m_path = new List<Vector3>();
    public bool m_alerted;
    public float m_regenTimer;
    protected Character m_character;

    public static List<BaseAI> BaseAIInstances => s_instances;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (!m_character || m_character.IsDead()) return;
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid() && !view.IsOwner()) return;
        UpdateRegeneration(Time.fixedDeltaTime);
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        Character target = GetTargetCreature();
        if (target && !target.IsDead() && CanSenseTarget(target)) SetAlerted(true);
        return true;
    }

    // Heals 1% of maximum health for every second spent hurt.
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer < 1f) return;
        float seconds = m_regenTimer; m_regenTimer = 0f;
        if (m_character.GetHealth() < m_character.GetMaxHealth()) m_character.Heal(m_character.GetMaxHealth() * 0.01f * seconds, false);
    }

    public virtual Character GetTargetCreature() => null;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;

    /// <summary>
    /// Taming plays no part here, whereas the game treats tamed creatures as friends of players.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        return fa != fb && (fa == Character.Faction.Players || fb == Character.Faction.Players);
    }

    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        float distance = Vector3.Distance(me.position, target.transform.position);
        return distance <= hearRange && distance <= target.GetNoiseRange();
    }

    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        Vector3 center = target.GetCenterPoint(), delta = center - eyePoint;
        float distance = delta.magnitude;
        if (distance > viewRange * target.GetStealthFactor()) return false;
        Vector3 flat = new Vector3(delta.x, 0f, delta.z);
        if (!alerted && flat.sqrMagnitude > 0.0001f && Vector3.Angle(flat, me.forward) > viewAngle * 0.5f) return false;
        if (distance < 0.01f) return true;
        return !Physics.Raycast(eyePoint, delta / distance, out RaycastHit hit, distance, s_blockMask, QueryTriggerInteraction.Ignore)
            || hit.collider.GetComponentInParent<Character>() == target;
    }

    public bool CanSeeTarget(Character target)
    {
        Vector3 eye = m_character && m_character.m_eye ? m_character.m_eye.position : transform.position;
        return target && CanSeeTarget(transform, eye, m_viewRange, m_viewAngle, m_alerted, false, target);
    }

    public bool CanSenseTarget(Character target) => target && (CanSeeTarget(target) || CanHearTarget(transform, m_hearRange, target));

    // True when an awake enemy AI has the character within its view range.
    public static bool InStealthRange(Character me)
    {
        foreach (BaseAI ai in s_instances)
        {
            if (!ai || !ai.m_character || ai.m_character.IsDead() || !IsEnemy(me, ai.m_character)) continue;
            if (Vector3.Distance(ai.transform.position, me.transform.position) < ai.m_viewRange) return true;
        }
        return false;
    }

    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position; delta.y = 0f;
        if (delta.magnitude <= dist) { StopMoving(); return true; }
        if (Time.time - m_lastFindPathTime > 1f || (point - m_lastFindPathTarget).sqrMagnitude > 1f) FindPath(point);
        if (!m_lastFindPathResult) { StopMoving(); return false; }
        while (m_path.Count > 1 && Flat(m_path[0] - transform.position).magnitude < 0.5f) m_path.RemoveAt(0);
        Vector3 next = m_path.Count > 0 ? m_path[0] : point;
        MoveTowards(Flat(next - transform.position).normalized, run);
        return false;
    }

    void FindPath(Vector3 point)
    {
        m_lastFindPathTime = Time.time;
        m_lastFindPathTarget = point;
        m_path.Clear();
        if (Pathfinding.instance) m_lastFindPathResult = Pathfinding.instance.GetPath(transform.position, point, m_path, m_pathAgentType, false, true, false);
        else { m_path.Add(point); m_lastFindPathResult = true; }
    }

    static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (!m_character) return;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        if (dir.sqrMagnitude > 0.0001f) m_character.SetLookDir(dir);
    }

    public void StopMoving()
    {
        if (m_character) m_character.SetMoveDir(Vector3.zero);
    }
}
