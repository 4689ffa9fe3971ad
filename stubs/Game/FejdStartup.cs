// Stand-in for the game's FejdStartup class (host): the start menu scene's controller.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
