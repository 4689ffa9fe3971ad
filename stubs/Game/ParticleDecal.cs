// Stand-in for the game's ParticleDecal class (host): leaves an impact mark where its particles hit something.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ParticleDecal : MonoBehaviour
{
    public List<GameObject> m_marked = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnParticleCollision(GameObject other)
    {
        if (other) m_marked.Add(other);
    }
}
