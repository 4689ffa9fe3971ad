// Stand-in for the game's Room class (host): one room of a dungeon, with its size.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Room : MonoBehaviour
{
    public static List<Room> s_rooms = new List<Room>();
    public Vector3 m_size = new Vector3(8f, 4f, 8f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => s_rooms.Add(this);
    void OnDestroy() => s_rooms.Remove(this);

    public Bounds GetBounds() => new Bounds(transform.position, m_size);
}
