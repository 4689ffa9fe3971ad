/*
 * Moves a character's material items into chests that already hold the same item and returns how
 * many units left its inventory. For each material it first tops up matching partial stacks across
 * those chests, then puts any remainder whole into the first such chest with room. CanStore says
 * whether a character is in a state to do this.
 */
using System;
using System.Linq;

namespace ValheimSquad;

internal static class SquadStorage
{
    internal static bool CanStore(Character actor) => actor is Humanoid
        && actor && !actor.IsDead() && !BodyHealth.Incapacitated(actor) && !PrisonerCustody.Held(actor)
        && !RegionLoadingGuard.Holding(actor);

    internal static int Deposit(Humanoid actor, Inventory[] chests)
    {
        // The inventory owned by the body's health record is preferred over the character's own.
        var source = BodyHealth.Of(actor)?.OwnedInventory ?? actor.GetInventory();
        if (source == null || chests.Length == 0)
            return 0;
        var moved = 0;
        // Copied to an array because moving items changes the source list during the loop.
        var materials = source.GetAllItems().Where(IsMaterial).ToArray();
        foreach (var item in materials)
        {
            var before = item.m_stack;
            // Only chests already holding this item name are used; the source inventory is
            // excluded.
            var targets = chests
                .Where(chest => chest != source && chest.HaveItem(item.m_shared.m_name, false))
                .ToArray();
            foreach (var chest in targets)
            {
                foreach (var stack in chest.GetAllItems().Where(stack => CanStack(stack, item)).ToArray())
                {
                    if (item.m_stack <= 0)
                        break;
                    // Example: 30 in hand and a chest stack of 80 with a maximum of 100 moves 20,
                    // leaving 10.
                    var count = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                    chest.MoveItemToThis(source, item, count, stack.m_gridPos.x, stack.m_gridPos.y);
                }

                if (item.m_stack <= 0)
                    break;
            }

            foreach (var chest in targets)
            {
                // A fully moved item has left source, so further chests are not tried.
                if (item.m_stack <= 0 || !source.ContainsItem(item))
                    break;
                if (chest.CanAddItem(item, item.m_stack))
                    chest.MoveItemToThis(source, item);
            }

            // If the item left source entirely, all of before counts; otherwise only the part that
            // was moved.
            moved += before - (source.ContainsItem(item) ? item.m_stack : 0);
        }

        return moved;
    }

    /// <summary>
    /// Equipped items and items named "Bandagem" stay with the character.
    /// </summary>
    private static bool IsMaterial(ItemDrop.ItemData item) =>
        item.m_stack > 0 && !item.m_equipped
        && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material
        && item.m_shared.m_name != "Bandagem";

    private static bool CanStack(ItemDrop.ItemData stack, ItemDrop.ItemData item) =>
        stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality
        && stack.m_worldLevel == item.m_worldLevel && stack.m_stack < stack.m_shared.m_maxStackSize;
}
