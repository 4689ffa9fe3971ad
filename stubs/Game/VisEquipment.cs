// Stand-in for the game's VisEquipment class (host): a character's visible model, hair, beard and colours, kept in its ZDO.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public GameObject[] m_models = new GameObject[0];
    public ZNetView m_nViewOverride;
    public int m_modelIndex;
    public int m_hairItem;
    public int m_beardItem;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // The look follows what the object's ZDO holds, so a body loaded from a saved ZDO shows its stored look.
    private void Update()
    {
        var view = m_nViewOverride ? m_nViewOverride : m_nview;
        if (!view || !view.IsValid()) return;
        ZDO zdo = view.GetZDO();
        int model = zdo.GetInt(ZDOVars.s_modelIndex, m_modelIndex);
        if (model != m_modelIndex) SetModel(model);
        m_hairItem = zdo.GetInt(ZDOVars.s_hairItem, m_hairItem);
        m_beardItem = zdo.GetInt(ZDOVars.s_beardItem, m_beardItem);
        m_skinColor = zdo.GetVec3(ZDOVars.s_skinColor, m_skinColor);
        m_hairColor = zdo.GetVec3(ZDOVars.s_hairColor, m_hairColor);
    }

    private ZDO Owned()
    {
        var view = m_nViewOverride ? m_nViewOverride : m_nview ? m_nview : m_nview = GetComponent<ZNetView>();
        return view && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
        for (int i = 0; i < m_models.Length; i++) if (m_models[i]) m_models[i].SetActive(i == index);
        Owned()?.Set(ZDOVars.s_modelIndex, index);
    }

    public void SetHairItem(int hash) { m_hairItem = hash; Owned()?.Set(ZDOVars.s_hairItem, hash); }
    public void SetBeardItem(int hash) { m_beardItem = hash; Owned()?.Set(ZDOVars.s_beardItem, hash); }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; Owned()?.Set(ZDOVars.s_skinColor, color); }
    public void SetHairColor(Vector3 color) { m_hairColor = color; Owned()?.Set(ZDOVars.s_hairColor, color); }
}
