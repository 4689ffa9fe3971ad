// Stand-in for the game's StatusEffect class (host): a timed effect on a character, with its start effects and messages.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public string m_repeatMessage = "";
    public float m_time;
    public Character m_character;
    public GameObject[] m_startEffectInstances;
    public int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (m_startEffects != null && character)
            m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform, 1f, -1, character.GetZDOID());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
            foreach (var instance in m_startEffectInstances) if (instance) Destroy(instance);
        m_startEffectInstances = null;
        if (m_stopEffects != null && m_character)
            m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform, 1f, -1, m_character.GetZDOID());
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public float GetRemaningTime() => m_ttl - m_time;
    public void ResetTime() => m_time = 0f;
}
