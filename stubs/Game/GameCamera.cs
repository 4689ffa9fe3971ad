// Stand-in for the game's GameCamera class (host): the third-person camera behind the local player and the mouse capture.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_height = 2f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        UpdateMouseCapture();
        Player player = Player.m_localPlayer;
        if (!player) return;
        Vector3 focus = player.transform.position + Vector3.up * m_height;
        transform.position = focus - player.transform.forward * m_distance;
        transform.rotation = Quaternion.LookRotation(focus - transform.position);
    }

    // The cursor is free while a menu, the inventory or the console is open, captured otherwise.
    public void UpdateMouseCapture()
    {
        bool free = !Player.m_localPlayer || Menu.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
