// Stand-in for the game's Humanoid class (host): a Character with an inventory, equipment slots, attacks, blocking, eating and pickup; plain working behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public static int s_animatorTagAttack = Animator.StringToHash("attack");
    public static int s_blocking = Animator.StringToHash("blocking");

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();

    [NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    [NonSerialized] public ItemDrop.ItemData m_chestItem;
    [NonSerialized] public ItemDrop.ItemData m_legItem;
    [NonSerialized] public ItemDrop.ItemData m_helmetItem;
    [NonSerialized] public ItemDrop.ItemData m_shoulderItem;
    [NonSerialized] public ItemDrop.ItemData m_utilityItem;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;
    [NonSerialized] public ItemDrop.ItemData m_trinketItem;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public Attack m_previousAttack;
    [NonSerialized] public float m_attackDrawTime;
    [NonSerialized] public float m_blockTimer = -1f;
    [NonSerialized] public List<ItemDrop.ItemData> m_equipActionQueue = new List<ItemDrop.ItemData>();
    [NonSerialized] public HashSet<string> m_uniqueKeys = new HashSet<string>();
    [NonSerialized] public VisEquipment m_visEquipment;
    [NonSerialized] public GameObject m_useHandVisual;
    [NonSerialized] public float m_useHandVisualTime;

    public Inventory GetInventory() => m_inventory;

    protected virtual void Start()
    {
        if (this is Player || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_nview.GetZDO().GetBool("addedDefaultItems", false)) return;
        GiveDefaultItems();
        m_nview.GetZDO().Set("addedDefaultItems", true);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        m_blockTimer = IsBlocking() ? (m_blockTimer < 0f ? 0f : m_blockTimer + dt) : -1f;
        if (m_currentAttack != null && m_currentAttack.IsDone()) { m_previousAttack = m_currentAttack; m_currentAttack = null; }
        if (m_useHandVisualTime > 0f && (m_useHandVisualTime -= dt) <= 0f) m_useHandVisual = null;
    }

    private ItemDrop.ItemData[] Slots => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem, m_trinketItem };

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveItem(prefab);
        GameObject Pick(GameObject[] list) => list != null && list.Length > 0 ? list[UnityEngine.Random.Range(0, list.Length)] : null;
        if (m_randomSets != null && m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveItem(prefab);
        GiveItem(Pick(m_randomWeapon));
        GiveItem(Pick(m_randomArmor));
        GiveItem(Pick(m_randomShield));
    }

    private void GiveItem(GameObject prefab)
    {
        ItemDrop.ItemData item = prefab ? m_inventory.AddItem(prefab, 1) : null;
        if (item != null && item.IsEquipable()) EquipItem(item, false);
    }

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || IsDead()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (!string.IsNullOrEmpty(item.m_shared.m_ammoType) && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) GetAmmoItem();
        if (triggerEquipEffects) m_equipEffects?.Create(transform.position, Quaternion.identity, null, 1f, -1);
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        if (triggerEquipEffects) m_equipEffects?.Create(transform.position, Quaternion.identity, null, 1f, -1);
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in Slots) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Slots.Contains(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RemoveEquipAction(ItemDrop.ItemData item) => m_equipActionQueue.Remove(item);

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        inventory ??= m_inventory;
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop.ItemData dropped = item.Clone();
        inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(dropped, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item) || IsDead()) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item, fromInventoryGui);
        else if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item, true);
            else if (inventory == m_inventory) EquipItem(item, true);
        }
    }

    public virtual bool CanConsumeItem(ItemDrop.ItemData item, bool showMessage = false)
        => item != null && !IsDead() && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
           && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f || item.m_shared.m_consumeStatusEffect);

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool showMessage = false)
    {
        inventory ??= m_inventory;
        if (!inventory.ContainsItem(item) || !CanConsumeItem(item, showMessage)) return false;
        if (item.m_shared.m_consumeStatusEffect) GetSEMan()?.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool) return m_rightItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        if (m_ammoItem != null && m_inventory.ContainsItem(m_ammoItem)) return m_ammoItem;
        string type = m_ammoItem?.m_shared.m_ammoType ?? GetCurrentWeapon()?.m_shared.m_ammoType;
        if (m_ammoItem != null) m_ammoItem.m_equipped = false;
        m_ammoItem = string.IsNullOrEmpty(type) ? null : m_inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == type);
        if (m_ammoItem != null) m_ammoItem.m_equipped = true;
        return m_ammoItem;
    }

    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return GetCurrentWeapon();
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon?.m_shared.m_attack;
        if (attack == null || !attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return attack.m_drawDurationMin > 0f ? Mathf.Clamp01(m_attackDrawTime / attack.m_drawDurationMin) : 1f;
    }

    /// <summary>
    /// This stub ignores fromPoint and always returns the transform's forward, while the game's
    /// Humanoid aims along the character's look direction.
    /// </summary>
    public Vector3 GetAimDir(Vector3 fromPoint) => transform.forward;

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && GetAmmoItem() == null) return false;
        if (template.m_bowDraw && GetAttackDrawPercentage() <= 0f && template.m_drawDurationMin > 0f) return false;
        Attack attack = template.Clone();
        attack.m_character = this;
        attack.m_weapon = weapon;
        float stamina = attack.GetAttackStamina();
        if (stamina > 0f && !HaveStamina(stamina)) return false;
        UseStamina(stamina);
        if (weapon.m_shared.m_useDurability) weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        m_previousAttack = m_currentAttack;
        m_currentAttack = attack;
        m_attackDrawTime = 0f;
        return true;
    }

    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (hit == null || !hit.m_blockable || !IsBlocking() || blocker == null) return false;
        bool parry = m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float power = blocker.m_shared.m_blockPower * (parry ? 2f : 1f);
        float damage = hit.GetTotalDamage();
        float stamina = Mathf.Min(damage, power) * 0.5f;
        if (!HaveStamina(stamina)) return false;
        UseStamina(stamina);
        hit.ApplyModifier(damage > 0f ? Mathf.Max(0f, damage - power) / damage : 0f);
        m_blockTimer = -1f;
        return true;
    }

    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        ItemDrop.ItemData best = m_inventory.GetAllItems().Where(i => i.IsWeapon() && (i.m_shared.m_ammoType == "" || m_inventory.HaveItem(i.m_shared.m_ammoType, false)))
            .OrderByDescending(i => i.GetDamage().GetTotalDamage()).FirstOrDefault();
        if (best != null && !IsItemEquiped(best)) EquipItem(best, true);
    }

    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);

    public bool IsTeleportable(bool showMessage) => m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || IsDead() || drop.m_itemData.m_stack <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_equipped = false;
        if (!item.m_dropPrefab && ObjectDB.instance) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(go.name.Replace("(Clone)", "").Trim());
        if (!m_inventory.AddItem(item)) return false;
        drop.m_itemData.m_stack = 0;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
        if (autoequip && m_inventory.ContainsItem(item) && item.IsEquipable() && !Slots.Any(s => s != null && s.m_shared.m_itemType == item.m_shared.m_itemType))
            EquipItem(item, true);
        return true;
    }

    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!visEq) return;
        // This stub only stores the reference and never attaches item models, while the game's
        // Humanoid passes the equipped items to VisEquipment so they are shown on the character.
        if (!isRagdoll) m_visEquipment = visEq;
    }

    public void SetUseHandVisual(GameObject prefab, float duration)
    {
        m_useHandVisual = prefab;
        m_useHandVisualTime = prefab ? duration : 0f;
    }
}
