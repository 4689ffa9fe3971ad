// Stand-in for the game's Minimap class (host): small/large map modes, pins with their UI elements and name labels, exploration and screen-to-world mapping.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Toggles between the small and large map with M, using a 0.1-second input delay, and while the
/// large map is open removes the pin nearest the pointer on right click. Pins get their UI image
/// lazily in UpdatePins, are placed relative to the map centre on the large map or the player on
/// the small one, and are hidden once off screen; GetClosestPin skips hidden pins by default.
/// Exploration marks cells of an m_textureSize square grid of m_pixelSize-metre cells centred on
/// the world origin, so with the defaults of 256 and 64 a point at x = 100 falls in column 1 + 128
/// = 129. A dead player forces the small map and stops exploring.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public readonly PinData ParentPin;
        public TMP_Text PinNameText { get; internal set; }
        public GameObject PinNameGameObject { get; internal set; }
        public PinNameData(PinData pin) { ParentPin = pin; }
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public List<PinData> m_pins = new List<PinData>();
    public PinData m_deathPin;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_pinNameRootLarge;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public float m_pixelSize = 64f;
    public int m_textureSize = 256;
    public float m_exploreRadius = 100f;
    public float m_largeZoom = 0.1f;
    public float m_removeRadius = 128f;
    public float m_pauseUpdate;
    public float inputDelay;
    public Vector3 m_mapCenter;
    public bool[] m_explored;

    static T Ui<T>(string name, Transform parent) where T : Component
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        if (!m_smallRoot) m_smallRoot = Ui<RectTransform>("small", transform).gameObject;
        if (!m_largeRoot) m_largeRoot = Ui<RectTransform>("large", transform).gameObject;
        if (!m_mapImageSmall) m_mapImageSmall = Ui<RawImage>("map", m_smallRoot.transform);
        if (!m_mapImageLarge) m_mapImageLarge = Ui<RawImage>("map", m_largeRoot.transform);
        if (!m_pinRootSmall) m_pinRootSmall = Ui<RectTransform>("pins", m_smallRoot.transform);
        if (!m_pinRootLarge) m_pinRootLarge = Ui<RectTransform>("pins", m_largeRoot.transform);
        if (!m_pinNameRootSmall) m_pinNameRootSmall = Ui<RectTransform>("pinNames", m_smallRoot.transform);
        if (!m_pinNameRootLarge) m_pinNameRootLarge = Ui<RectTransform>("pinNames", m_largeRoot.transform);
        if (!m_smallMarker) m_smallMarker = Ui<RectTransform>("marker", m_smallRoot.transform);
        if (!m_largeMarker) m_largeMarker = Ui<RectTransform>("marker", m_largeRoot.transform);
        SetMapMode(m_mode);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot) m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode == MapMode.Large && Player.m_localPlayer) CenterMap(Player.m_localPlayer.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CenterMap(Vector3 centerPoint) => m_mapCenter = centerPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (m_pauseUpdate > 0f) { m_pauseUpdate -= Time.deltaTime; return; }
        inputDelay = Mathf.Max(0f, inputDelay - Time.deltaTime);
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (player.IsDead())
        {
            if (m_mode == MapMode.Large) SetMapMode(MapMode.Small);
            return;
        }
        Explore(player.transform.position, m_exploreRadius);
        if (inputDelay <= 0f && Input.GetKeyDown(KeyCode.M)) { SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large); inputDelay = 0.1f; }
        if (m_mode == MapMode.Large && inputDelay <= 0f && Input.GetMouseButtonDown(1)) RemovePinUnderPointer();
        UpdatePins();
    }

    Vector2 MapPosition(Vector3 world, Vector3 center, float scale) => new Vector2((world.x - center.x) * scale, (world.z - center.z) * scale);

    void UpdatePins()
    {
        bool large = m_mode == MapMode.Large;
        RectTransform root = large ? m_pinRootLarge : m_pinRootSmall;
        if (!root) return;
        Vector3 center = large ? m_mapCenter : Player.m_localPlayer.transform.position;
        float span = m_textureSize * m_pixelSize * (large ? m_largeZoom : m_largeZoom * 0.5f);
        float scale = Screen.height / Mathf.Max(1f, span);
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_uiElement)
            {
                pin.m_iconElement = Ui<Image>("pin", root);
                pin.m_uiElement = pin.m_iconElement.rectTransform;
            }
            if (pin.m_uiElement.parent != root) pin.m_uiElement.SetParent(root, false);
            pin.m_iconElement.sprite = pin.m_icon;
            Vector2 position = MapPosition(pin.m_pos, center, scale);
            pin.m_uiElement.anchoredPosition = position;
            pin.m_uiElement.gameObject.SetActive(Mathf.Abs(position.x) < Screen.width && Mathf.Abs(position.y) < Screen.height);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject) Destroy(pin.m_NamePinData.PinNameGameObject);
        m_pins.Remove(pin);
        if (m_deathPin == pin) m_deathPin = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            if (mustBeVisible && pin.m_uiElement && !pin.m_uiElement.gameObject.activeSelf) continue;
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < bestDistance) { bestDistance = distance; best = pin; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        RemovePin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * m_largeZoom);
    }

    // The large map shows m_textureSize * m_pixelSize * m_largeZoom metres over the screen height, centred on m_mapCenter.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        float metresPerPixel = m_textureSize * m_pixelSize * m_largeZoom / Mathf.Max(1, Screen.height);
        return new Vector3(m_mapCenter.x + (mousePos.x - Screen.width / 2f) * metresPerPixel, 0f, m_mapCenter.z + (mousePos.y - Screen.height / 2f) * metresPerPixel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(Vector3 p, float radius)
    {
        bool changed = false;
        int cells = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize) + m_textureSize / 2, cy = Mathf.FloorToInt(p.z / m_pixelSize) + m_textureSize / 2;
        for (int y = cy - cells; y <= cy + cells; y++)
            for (int x = cx - cells; x <= cx + cells; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if ((new Vector2(x - cx, y - cy) * m_pixelSize).magnitude > radius || m_explored[y * m_textureSize + x]) continue;
                m_explored[y * m_textureSize + x] = true;
                changed = true;
            }
        return changed;
    }

    public bool IsExplored(Vector3 p)
    {
        int x = Mathf.FloorToInt(p.x / m_pixelSize) + m_textureSize / 2, y = Mathf.FloorToInt(p.z / m_pixelSize) + m_textureSize / 2;
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateMapNamePin(PinData pin, RectTransform parent)
    {
        if (pin == null || !parent) return;
        pin.m_NamePinData ??= new PinNameData(pin);
        TMP_Text text = Ui<TMP_Text>("PinName", parent);
        text.text = pin.m_name;
        if (pin.m_uiElement) text.rectTransform.anchoredPosition = pin.m_uiElement.anchoredPosition + new Vector2(0f, -16f);
        pin.m_NamePinData.PinNameText = text;
        pin.m_NamePinData.PinNameGameObject = text.gameObject;
    }
}
