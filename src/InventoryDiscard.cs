/*
 * Adds a Ctrl+right-click shortcut in the inventory screen that asks for confirmation and then
 * destroys a whole stack from the current owner's own inventory. Prefix checks the context and
 * pushes a yes/no popup whose callback runs Confirm, which repeats every check because state may
 * change while the popup is open. Showing or hiding the inventory bumps a session counter, so a
 * confirmation left from an earlier session does nothing.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(InventoryGui),"OnRightClickItem")]
static class InventoryDiscardShortcut
{
    static readonly FieldInfo PlayerGrid=AccessTools.Field(typeof(InventoryGui),"m_playerGrid");
    static readonly FieldInfo ContainerField=AccessTools.Field(typeof(InventoryGui),"m_currentContainer");
    static readonly FieldInfo DragItem=AccessTools.Field(typeof(InventoryGui),"m_dragItem");
    /// <summary>
    /// Incremented on every Show and Hide; Confirm compares it with the value captured when the
    /// popup opened.
    /// </summary>
    static int inventorySession;

    internal static void Invalidate()=>inventorySession++;

    /// <summary>
    /// In strategic mode the bridged actor owns the shown inventory instead of the local player.
    /// </summary>
    static Humanoid CurrentOwner=>Plugin.Strategic?NativeInventoryBridge.Actor:Player.m_localPlayer;

    static bool Allowed(InventoryGui gui,InventoryGrid grid,Humanoid owner)
    {
        if(!Plugin.Ready||!gui||!InventoryGui.IsVisible()||!grid||grid!=PlayerGrid.GetValue(gui)||!owner||owner.IsDead()||BodyHealth.Incapacitated(owner)||NativeLoot.Active||NativeSplitUi.Active||DragItem.GetValue(gui)!=null)return false;
        // With no open container the click is allowed; an open container must be neither a loot
        // proxy nor part of a tombstone.
        return!(ContainerField.GetValue(gui) is Container sourceContainer)||!sourceContainer||(!NativeLoot.IsProxy(sourceContainer)&&!sourceContainer.GetComponentInParent<TombStone>());
    }

    static Inventory OwnedInventory(Humanoid owner)
    {
        var body=BodyHealth.Of(owner);
        return body?.OwnedInventory??owner.GetInventory();
    }

    static bool Prefix(InventoryGui __instance,InventoryGrid __0,ItemDrop.ItemData __1)
    {
        if(!Input.GetKey(KeyCode.LeftControl)&&!Input.GetKey(KeyCode.RightControl))return true;
        var owner=CurrentOwner;
        if(__1==null||!Allowed(__instance,__0,owner))return true;
        var inventory=__0.GetInventory();
        if(inventory==null||inventory!=OwnedInventory(owner)||!inventory.ContainsItem(__1))return true;
        // Once the click qualifies it is swallowed even when no popup can be shown, so the game's
        // own right-click action never runs.
        if(!UnifiedPopup.IsAvailable()||UnifiedPopup.IsVisible())return false;
        var session=inventorySession;
        var quantity=__1.m_stack;
        var itemName=Localization.instance.Localize(__1.m_shared.m_name);
        // Popping in finally closes the dialog even if Confirm throws.
        UnifiedPopup.Push(new YesNoPopup(ModText.Get("Destruir item"),ModText.Format("Destruir a pilha inteira de {0} ({1} un.)?",itemName,quantity),
            ()=>{try{Confirm(__instance,__0,owner,inventory,__1,quantity,session);}finally{UnifiedPopup.Pop();}},
            UnifiedPopup.Pop,false,false));
        return false;
    }

    static void Confirm(InventoryGui gui,InventoryGrid grid,Humanoid owner,Inventory inventory,ItemDrop.ItemData item,int quantity,int session)
    {
        // The stack size from prompt time must still match, so a stack that grew or shrank
        // meanwhile is not destroyed.
        if(session!=inventorySession||gui!=InventoryGui.instance||owner!=CurrentOwner||!Allowed(gui,grid,owner)||grid.GetInventory()!=inventory||OwnedInventory(owner)!=inventory||!inventory.ContainsItem(item)||item.m_stack!=quantity)return;
        owner.RemoveEquipAction(item);
        if(item.m_equipped)owner.UnequipItem(item,false);
        inventory.RemoveItem(item);
        // Squad agents save their inventory after the removal.
        owner.GetComponent<SquadAgent>()?.PersistInventory();
    }
}

[HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.Hide))]
static class InvalidateInventoryDiscardOnClose
{
    static void Prefix()=>InventoryDiscardShortcut.Invalidate();
}

[HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.Show))]
static class InvalidateInventoryDiscardOnOpen
{
    static void Prefix()=>InventoryDiscardShortcut.Invalidate();
}
