// Stand-in for the game's Ragdoll class (host): a dead body's physics pose that removes itself after its time to live.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    float m_time;

    void Update()
    {
        m_time += Time.deltaTime;
        if (m_ttl > 0f && m_time > m_ttl) Destroy(gameObject);
    }
}
