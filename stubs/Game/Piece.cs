// Stand-in for the game's Piece class (host) and its StaticTarget base: a buildable piece with its cost, category and creator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// StaticTarget is an empty base. Piece adds itself to s_allPieces for its lifetime and keeps its
/// creator in the ZDO under the creator hash when networked. DropResources spawns each recoverable
/// requirement's m_amount in stacks capped by the item's max stack size.
/// </summary>
public class StaticTarget : MonoBehaviour { }

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();
    static readonly int s_creatorHash = "creator".GetStableHashCode();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_groundPiece;
    public bool m_noInWater;
    public bool m_waterPiece;
    public bool m_removePiece;
    public bool m_repairPiece;
    public int m_comfort;
    public EffectList m_placeEffect = new EffectList();
    long m_creator;
    string m_creatorPlatformID = "";
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    void OnDestroy() => s_allPieces.Remove(this);

    public bool CanBeRemoved() => m_canBeRemoved;

    public bool IsPlacedByPlayer() => GetCreator() != 0;

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_creatorHash, m_creator) : m_creator;

    public void SetCreator(long uid, object platformUserID)
    {
        m_creator = uid;
        m_creatorPlatformID = platformUserID?.ToString() ?? "";
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_creatorHash, uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement == null || !requirement.m_resItem || !requirement.m_recover) continue;
            for (int left = requirement.m_amount; left > 0;)
            {
                GameObject go = Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                int stack = Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                drop.m_itemData.m_stack = stack;
                left -= stack;
            }
        }
    }
}
