// Stand-in for the game's ItemDrop class (host): an item lying in the world, its ItemData/SharedData, pickup and drop; plain working behaviour.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps an item's stack, durability, quality, variant and world level in its ZDO. Awake loads them
/// when the ZDO already holds a positive stack, and otherwise saves them if this peer owns the
/// object; Save writes only as owner. Pickup claims ownership and polls PickupUpdate every 0.05
/// seconds until CanPickup holds, then reloads the ZDO values, hands the object to the humanoid's
/// Pickup, and saves if the object still exists. DropItem clones the data into a new or
/// instantiated object, setting the stack to the amount when that is positive. Armour, durability
/// and damage add their per-level amount once for each quality above 1, so quality 3 with 2 armour
/// per level adds 4.
/// </summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft, Trinket }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_armor;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public float m_blockPower;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_foodEatAnimTime = 1f;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
            public float m_movementModifier;
            public float m_runStaminaModifier;
            public float m_eitrRegenModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_homeItemsStaminaModifier;
            public float m_aiAttackRange = 2f;
            public float m_drawStaminaDrain;
            public float m_drawEitrDrain;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetWeight() => m_shared.m_weight * m_stack;

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Tool or ItemType.Shield or ItemType.Helmet or ItemType.Chest
            or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Ammo or ItemType.Trinket;

        public float GetArmor() => m_shared.m_armor + Math.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Math.Max(0, m_quality - 1));
            return damage;
        }

        public float GetDrawStaminaDrain() => m_shared.m_attack != null && m_shared.m_attack.m_bowDraw ? m_shared.m_drawStaminaDrain : 0f;

        public float GetDrawEitrDrain() => m_shared.m_attack != null && m_shared.m_attack.m_bowDraw ? m_shared.m_drawEitrDrain : 0f;

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool hideDescription)
        {
            var text = new StringBuilder();
            SharedData shared = item.m_shared;
            if (!hideDescription) text.Append(shared.m_description).Append('\n');
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (shared.m_maxStackSize > 1) text.Append("\n$item_stack: <color=orange>").Append(stack).Append('/').Append(shared.m_maxStackSize).Append("</color>");
            text.Append("\n$item_weight: <color=orange>").Append((shared.m_weight * Math.Max(1, stack)).ToString("0.0")).Append("</color>");
            if (shared.m_value > 0) text.Append("\n$item_value: <color=orange>").Append(shared.m_value).Append("</color>");
            if (shared.m_maxQuality > 1 && !crafting) text.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            if (shared.m_useDurability) text.Append("\n$item_durability: <color=orange>").Append(Mathf.CeilToInt(item.m_durability)).Append('/').Append(Mathf.CeilToInt(item.GetMaxDurability())).Append("</color>");
            if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
            {
                text.Append("\n$item_food_health: <color=orange>").Append(shared.m_food.ToString("0")).Append("</color>");
                text.Append("\n$item_food_stamina: <color=orange>").Append(shared.m_foodStamina.ToString("0")).Append("</color>");
                if (shared.m_foodEitr > 0f) text.Append("\n$item_food_eitr: <color=orange>").Append(shared.m_foodEitr.ToString("0")).Append("</color>");
                text.Append("\n$item_food_duration: <color=orange>").Append((shared.m_foodBurnTime / 60f).ToString("0")).Append("m</color>");
                text.Append("\n$item_food_regen: <color=orange>").Append(shared.m_foodRegen.ToString("0")).Append(" hp/tick</color>");
            }
            float damage = item.GetDamage().GetTotalDamage();
            if (damage > 0f) text.Append("\n$inventory_damage: <color=orange>").Append(damage.ToString("0")).Append("</color>");
            if (shared.m_blockPower > 0f) text.Append("\n$item_blockpower: <color=orange>").Append(shared.m_blockPower.ToString("0")).Append("</color>");
            float armor = shared.m_armor + Math.Max(0, qualityLevel - 1) * shared.m_armorPerLevel;
            if (armor > 0f) text.Append("\n$item_armor: <color=orange>").Append(armor.ToString("0")).Append("</color>");
            return text.ToString();
        }
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public Character m_pickupRequester;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_itemData.m_dropPrefab && ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name));
        if (m_nview && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetInt("stack", 0) > 0) Load();
            else if (m_nview.IsOwner()) Save();
        }
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    private static string PrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
    }

    public void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = Mathf.Min(zdo.GetInt("stack", m_itemData.m_stack), Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
    }

    public bool CanPickup() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();

    public void Pickup(Humanoid character)
    {
        if (!character) return;
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_pickupRequester = character;
        CancelInvoke("PickupUpdate");
        InvokeRepeating("PickupUpdate", 0f, 0.05f);
    }

    public void PickupUpdate()
    {
        if (!m_pickupRequester || m_pickupRequester.IsDead()) { m_pickupRequester = null; CancelInvoke("PickupUpdate"); return; }
        if (!CanPickup()) return;
        CancelInvoke("PickupUpdate");
        Load();
        if (m_pickupRequester is Humanoid body) body.Pickup(gameObject, true, true);
        m_pickupRequester = null;
        if (this) Save();
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !character) return false;
        Pickup(character);
        return true;
    }

    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemData dropped = item.Clone();
        dropped.m_equipped = false;
        if (amount > 0) dropped.m_stack = amount;
        GameObject go = item.m_dropPrefab ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        if (!item.m_dropPrefab) go.transform.SetPositionAndRotation(position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = dropped;
        drop.Save();
        return drop;
    }
}
