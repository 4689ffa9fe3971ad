// Stand-in for the game's InventoryGui class (host): the inventory window (player grid, open container, dragging, splitting, crafting, repair).
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Builds its panels and two grids in Awake and routes grid clicks to OnSelectedItem. That method
/// drops the held drag item into the clicked slot, moves an item to the other inventory, opens the
/// split dialog or starts a drag. Update runs only while the window is visible: it refreshes the
/// grids and stats, closes the container once the player is beyond m_autoCloseDistance, and
/// finishes a craft when m_craftTimer reaches m_craftDuration. Hide closes the container and clears
/// the drag, split and craft state.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Animator m_animator;
    public RectTransform m_player;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_playerName;
    public TMP_Text m_armor;
    public TMP_Text m_containerName;
    public SplitDialog m_splitDialog;
    public float m_autoCloseDistance = 4f;
    public float m_craftDuration = 2f;

    public bool m_visible;
    public int m_activeGroup;
    public bool m_skillsOpen;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;
    public List<Recipe> m_availableRecipes = new List<Recipe>();
    public Recipe m_selectedRecipe;
    public Recipe m_craftRecipe;
    public float m_craftTimer = -1f;

    public void Awake()
    {
        instance = this;
        m_animator = gameObject.GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
        // Laid out around the screen centre of the overlay canvas: the player's grid at the top, the
        // recipe list left of it, the character info right of it and an open container below it.
        m_player = Panel("Player", null, new Vector2(600f, 320f), new Vector2(0f, 340f));
        m_crafting = Panel("Crafting", null, new Vector2(560f, 600f), new Vector2(-620f, 200f));
        m_info = Panel("Info", null, new Vector2(200f, 320f), new Vector2(420f, 340f));
        m_container = Panel("Container", null, new Vector2(600f, 300f), new Vector2(0f, 22f));
        m_playerGrid = m_player.gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = m_container.gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_playerName = m_info.gameObject.AddComponent<TMP_Text>();
        m_armor = Panel("Armor", m_info).gameObject.AddComponent<TMP_Text>();
        m_containerName = Panel("ContainerName", m_container).gameObject.AddComponent<TMP_Text>();
        m_splitDialog = Panel("SplitDialog").gameObject.AddComponent<SplitDialog>();
        m_splitDialog.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    private RectTransform Panel(string name, Transform parent = null, Vector2? size = null, Vector2 position = default)
    {
        var panel = new GameObject(name, typeof(RectTransform));
        panel.transform.SetParent(parent ? parent : transform, false);
        var rect = (RectTransform)panel.transform;
        if (size.HasValue) { rect.sizeDelta = size.Value; rect.anchoredPosition = position; }
        return rect;
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead()) return;
        m_visible = true;
        m_activeGroup = activeGroup;
        m_animator.SetBool("visible", true);
        m_playerGrid.UpdateInventory(player.GetInventory());
        if (container && container != m_currentContainer)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
            m_containerGrid.UpdateInventory(container.GetInventory());
            m_container.gameObject.SetActive(true);
        }
        UpdateCharacterStats(player);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_visible) return;
        CloseContainer();
        SetupDragItem(null, null, 0);
        HideSplitDialog();
        OnCraftCancelPressed();
        m_skillsOpen = false;
        m_visible = false;
        m_animator.SetBool("visible", false);
    }

    public void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null);
        m_container.gameObject.SetActive(false);
    }

    public void Update()
    {
        if (!m_visible) return;
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        m_playerGrid.UpdateInventory(player.GetInventory());
        UpdateCharacterStats(player);
        UpdateContainer(player);
        if (m_craftTimer >= 0f && m_craftRecipe)
        {
            m_craftTimer += Time.deltaTime;
            if (m_craftTimer >= m_craftDuration) { m_craftTimer = -1f; DoCrafting(player); }
        }
    }

    public void UpdateContainer(Player player)
    {
        if (ReferenceEquals(m_currentContainer, null)) return;
        if (!m_currentContainer || Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance) { CloseContainer(); return; }
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
        m_containerName.text = m_currentContainer.m_name;
    }

    public void UpdateCharacterStats(Player player)
    {
        m_playerName.text = player.GetPlayerName();
        m_armor.text = player.GetBodyArmor().ToString("F0");
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Inventory inventory = grid.GetInventory();
        if (inventory == null) return;
        if (m_dragItem != null)
        {
            if (inventory.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y)) SetupDragItem(null, null, 0);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer)
        {
            Inventory target = grid == m_playerGrid ? m_currentContainer.GetInventory() : Player.m_localPlayer.GetInventory();
            if (item.m_equipped && grid == m_playerGrid) Player.m_localPlayer.UnequipItem(item, false);
            target.MoveItemToThis(inventory, item);
        }
        else if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) ShowSplitDialog(item, inventory);
        else SetupDragItem(item, inventory, item.m_stack);
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player || grid != m_playerGrid) return;
        player.UseItem(grid.GetInventory(), item, true);
    }

    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_currentContainer) return;
        Inventory source = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in source.GetAllItems().ToArray())
            player.GetInventory().MoveItemToThis(source, item);
    }

    public void OnOpenSkills()
    {
        if (Player.m_localPlayer) m_skillsOpen = true;
    }

    public bool RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (!player) return false;
        // This stub repairs the first worn item in the player's inventory without checking for a
        // crafting station. The game instead needs a current crafting station able to repair the
        // item, unless the player has the no-cost cheat.
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability());
        if (item == null) return false;
        item.m_durability = item.GetMaxDurability();
        return true;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        m_splitDialog.gameObject.SetActive(true);
    }

    public void HideSplitDialog()
    {
        m_splitItem = null;
        m_splitInventory = null;
        if (m_splitDialog) m_splitDialog.gameObject.SetActive(false);
    }

    public void UpdateCraftingPanel(bool focusView = false)
    {
        var recipes = new List<Recipe>();
        if (ObjectDB.instance)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe && recipe.m_enabled && recipe.m_item && (!recipe.m_craftingStation || Player.m_localPlayer && Player.m_localPlayer.GetCurrentCraftingStation() is CraftingStation station && station.m_name == recipe.m_craftingStation.m_name)) recipes.Add(recipe);
        UpdateRecipeList(recipes);
    }

    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes = recipes;
        if (!recipes.Contains(m_selectedRecipe)) m_selectedRecipe = recipes.FirstOrDefault();
    }

    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        if (req == null || !req.m_resItem) return false;
        bool enough = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.m_amount;
        if (elementRoot) elementRoot.gameObject.SetActive(true);
        return enough;
    }

    public void OnCraftPressed()
    {
        if (!Player.m_localPlayer || !m_selectedRecipe) return;
        m_craftRecipe = m_selectedRecipe;
        m_craftTimer = 0f;
    }

    public void OnCraftCancelPressed()
    {
        m_craftRecipe = null;
        m_craftTimer = -1f;
    }

    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        m_craftRecipe = null;
        if (!recipe || !player) return;
        Inventory inventory = player.GetInventory();
        if (!player.HaveRequirements(recipe, false, 1)) return;
        if (!inventory.CanAddItem(recipe.m_item.m_itemData, recipe.m_amount)) return;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req != null && req.m_resItem) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount, -1, false);
        inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
    }
}
