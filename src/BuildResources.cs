/*
 * Collects building materials for a piece from player-placed chests near the closest matching
 * crafting station and from squad members' inventories. It then plans which stacks pay each cost
 * and deducts them when the piece is placed. A static container registry, filled by Track and
 * Discover and thinned by a throttled Prune, is shared by every instance and by the static chest
 * queries. An instance must run Gather first, which fills the parallel items and stocks lists,
 * costs, debits, Station, HasAccess, Affordable and Failure. Summary, Count and CanBuild read that
 * snapshot, and Commit spends it, refusing when a planned stack changed since Gather.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ValheimSquad;

public sealed class BuildResources
{
    /// <summary>
    /// Registry shared by all instances; destroyed entries stay until Prune or Gather removes them.
    /// </summary>
    private static readonly HashSet<Container> chests = new HashSet<Container>();
    /// <summary>
    /// Scratch list, because a HashSet cannot be modified while it is enumerated.
    /// </summary>
    private static readonly List<Container> expired = new List<Container>();
    /// <summary>
    /// Reflected static station list; each lookup skips work when the value is not a
    /// List&lt;CraftingStation&gt;.
    /// </summary>
    private static readonly FieldInfo Stations = AccessTools.Field(typeof(CraftingStation), "m_allStations");
    private static readonly MethodInfo Access = AccessTools.Method(typeof(Container), "CheckAccess");
    private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed");
    /// <summary>
    /// Unscaled time before which Prune does nothing; zero lets the next call run at once.
    /// </summary>
    private static float nextPrune;

    /// <summary>
    /// Each entry describes the item behind stocks at the same index, so both lists grow together;
    /// debits point into this list by index.
    /// </summary>
    private readonly List<Stock> items = new List<Stock>();
    private readonly List<BuildCost> stocks = new List<BuildCost>();
    private readonly List<BuildCost> costs = new List<BuildCost>();
    /// <summary>
    /// Plan output consumed by Commit: a stock index and an amount per debit.
    /// </summary>
    private readonly List<BuildDebit> debits = new List<BuildDebit>();
    /// <summary>
    /// Inventories already read, so one reached twice contributes its items once.
    /// </summary>
    private readonly HashSet<Inventory> inventories = new HashSet<Inventory>();
    private readonly HashSet<Inventory> changed = new HashSet<Inventory>();
    public CraftingStation Station { get; private set; }
    public bool HasAccess { get; private set; }
    public bool Affordable { get; private set; }
    public string Failure { get; private set; }

    /// <summary>
    /// Runs at most once every 5 seconds of unscaled time; Unity's bool test is false for a
    /// destroyed object that is still referenced in the set.
    /// </summary>
    private static void Prune()
    {
        if (Time.unscaledTime < nextPrune)
        {
            return;
        }

        nextPrune = Time.unscaledTime + 5f;
        expired.Clear();
        foreach (var chest in chests)
        {
            if (!chest)
            {
                expired.Add(chest);
            }
        }

        foreach (var chest in expired)
        {
            chests.Remove(chest);
        }

        expired.Clear();
    }

    public static void Track(Container chest)
    {
        Prune();
        if (chest)
        {
            chests.Add(chest);
        }
    }

    public static void Discover()
    {
        // Scans every loaded Container, unsorted, and registers each live one through Track.
        foreach (var chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            Track(chest);
        }
    }

    public static void Clear()
    {
        chests.Clear();
        expired.Clear();
        nextPrune = 0f;
    }

    public static bool ContainerAccess(Container chest, Player player)
    {
        // Returns false for a null or destroyed chest or player before the reflected check runs.
        return chest && player && (bool)Access.Invoke(chest, new object[] { player.GetPlayerID() });
    }

    /// <summary>
    /// Iterator, so the station and player checks run only when the result is enumerated.
    /// </summary>
    public static IEnumerable<Inventory> CraftingChests(CraftingStation station, Player player)
    {
        if (!station)
        {
            yield break;
        }

        if (!player)
        {
            yield break;
        }

        foreach (var inventory in ChestsInArea(station.transform.position, station.GetStationBuildRange(), player))
        {
            yield return inventory;
        }
    }

    public static IEnumerable<Inventory> InteractionChests(Vector3 point, Player player)
    {
        // Without a usable station the search falls back to a 15 m radius around the point.
        var station = NearestStation(point);
        return ChestsInArea(station ? station.transform.position : point, station ? station.GetStationBuildRange() : 15f, player);
    }

    internal static CraftingStation NearestStation(Vector3 point)
    {
        CraftingStation station = null;
        var distance = float.MaxValue;
        if (Stations.GetValue(null) is List<CraftingStation> all)
        {
            foreach (var candidate in all)
            {
                // Range ignores height, so a station counts whenever the point lies inside its
                // build radius at any altitude.
                if (candidate && candidate.gameObject.activeInHierarchy && Range(point, candidate.transform.position, candidate.GetStationBuildRange()))
                {
                    var candidatePiece = candidate.GetComponentInParent<Piece>();
                    var candidateView = candidate.GetComponentInParent<ZNetView>();
                    if (candidatePiece && candidatePiece.IsPlacedByPlayer() && candidateView && candidateView.IsValid() && PrivateArea.CheckAccess(candidate.transform.position, 0f, false, false))
                    {
                        // The closest by full 3D squared distance wins; a tie keeps the earlier
                        // station, and none leaves null.
                        var current = (point - candidate.transform.position).sqrMagnitude;
                        if (current < distance)
                        {
                            distance = current;
                            station = candidate;
                        }
                    }
                }
            }
        }

        return station;
    }

    internal static IEnumerable<Inventory> StorageChests(CraftingStation station, Vector3 actorPosition, Player player)
    {
        if (!station)
        {
            return Enumerable.Empty<Inventory>();
        }
        // Sorted nearest-first by squared distance to the actor.
        return ContainersInArea(station.transform.position, station.GetStationBuildRange(), player)
            .OrderBy(chest => (chest.transform.position - actorPosition).sqrMagnitude)
            .Select(chest => chest.GetInventory());
    }

    private static IEnumerable<Inventory> ChestsInArea(Vector3 origin, float radius, Player player)
    {
        return ContainersInArea(origin, radius, player).Select(chest => chest.GetInventory());
    }

    internal static IEnumerable<CraftingStation> WorkStations()
    {
        return Stations.GetValue(null) is List<CraftingStation> all
            ? all.Where(WorkBases.CanRegister)
            : Enumerable.Empty<CraftingStation>();
    }

    internal static IEnumerable<Container> WorkChests(CraftingStation station, bool countOnly = false)
    {
        // Always uses the local player; countOnly also admits chests in use and skips ownership
        // claims.
        return ContainersInArea(station.transform.position, station.GetStationBuildRange(), Player.m_localPlayer, countOnly);
    }

    private static IEnumerable<Container> ContainersInArea(Vector3 origin, float radius, Player player, bool countOnly = false)
    {
        Prune();
        if (!player)
        {
            yield break;
        }

        foreach (var chest in chests)
        {
            // Keeps live chests within the horizontal radius, excluding tombstones, proxies and
            // chests on carts or ships.
            if (chest && chest.gameObject.activeInHierarchy && Range(chest.transform.position, origin, radius)
                && (countOnly || !chest.IsInUse()) && !chest.GetComponentInParent<TombStone>()
                && !NativeLoot.IsProxy(chest) && !chest.GetComponentInParent<Vagon>() && !chest.GetComponentInParent<Ship>())
            {
                var chestPiece = chest.GetComponentInParent<Piece>();
                var chestView = chest.GetComponentInParent<ZNetView>();
                if (chestPiece && chestPiece.IsPlacedByPlayer() && chestView && chestView.IsValid() && ContainerAccess(chest, player)
                    && PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
                {
                    if (countOnly)
                    {
                        yield return chest;
                        continue;
                    }

                    // A chest is yielded only if this client owns its network object after
                    // claiming; the second check covers a claim that left it unowned.
                    if (!chestView.IsOwner())
                    {
                        chestView.ClaimOwnership();
                    }

                    if (chestView.IsOwner())
                    {
                        yield return chest;
                    }
                }
            }
        }
    }

    public void Reset()
    {
        items.Clear();
        stocks.Clear();
        costs.Clear();
        debits.Clear();
        inventories.Clear();
        changed.Clear();
        Station = null;
        HasAccess = Affordable = false;
        Failure = "";
    }

    /// <summary>
    /// Copies b's height into a. Example: a (3, 10, 4), b (0, 0, 0), range 5 gives 9 + 16 = 25,
    /// inside despite the 10 m gap.
    /// </summary>
    private static bool Range(Vector3 a, Vector3 b, float range)
    {
        a.y = b.y;
        return (a - b).sqrMagnitude <= range * range;
    }

    private void Add(Inventory inventory, bool chest)
    {
        // Null or already-read inventories return before HasAccess is set.
        if (inventory == null || !inventories.Add(inventory))
        {
            return;
        }

        // Reaching any inventory grants access, even one holding nothing usable.
        HasAccess = true;
        var all = inventory.GetAllItems();
        for (var index = 0; index < all.Count; ++index)
        {
            var item = all[index];
            // Equipped items, items without shared data and empty stacks are never offered.
            if (item == null || item.m_shared == null || item.m_equipped || item.m_stack <= 0)
            {
                continue;
            }

            // Original and Index let Commit detect later changes and reinsert a removed item at
            // its former slot.
            items.Add(new Stock
            {
                Inventory = inventory,
                Item = item,
                Original = item.m_stack,
                Index = index,
                Chest = chest
            });
            stocks.Add(new BuildCost(item.m_shared.m_name, item.m_stack));
        }
    }

    private static Inventory Owned(Character actor)
    {
        // Prefers the BodyHealth-owned inventory, then a Humanoid's own, else null, which Add
        // ignores.
        return BodyHealth.Of(actor)?.OwnedInventory
            ?? (actor is Humanoid humanoid ? humanoid.GetInventory() : null);
    }

    private static bool MemberRange(Vector3 a, Vector3 b, float radius, bool station)
    {
        var delta = a - b;
        // With a station this is a cylinder, otherwise a sphere. Example: radius 5 and delta (3,
        // 1, 4) gives 25 for the cylinder, which passes, but 26 for the sphere, which fails.
        return BuildArea.Contains(delta.x, delta.y, delta.z, radius, station);
    }

    public void Gather(Player player, Character preferred, IEnumerable<Character> squad, Piece piece, Vector3 point)
    {
        // Affordable is not cleared here because Plan overwrites it below.
        Prune();
        items.Clear();
        stocks.Clear();
        costs.Clear();
        debits.Clear();
        inventories.Clear();
        changed.Clear();
        Station = null;
        HasAccess = false;
        Failure = "";
        var distance = float.MaxValue;
        if (Stations.GetValue(null) is List<CraftingStation> all)
        {
            foreach (var candidate in all)
            {
                // A piece requiring a station only considers stations with the same m_name.
                if (candidate && candidate.gameObject.activeInHierarchy && (!piece.m_craftingStation || candidate.m_name == piece.m_craftingStation.m_name))
                {
                    var candidatePiece = candidate.GetComponentInParent<Piece>();
                    var candidateView = candidate.GetComponentInParent<ZNetView>();
                    if (candidatePiece && candidatePiece.IsPlacedByPlayer() && candidateView && candidateView.IsValid()
                        && Range(point, candidate.transform.position, candidate.GetStationBuildRange())
                        && PrivateArea.CheckAccess(candidate.transform.position, 0f, false, false))
                    {
                        var current = (candidate.transform.position - point).sqrMagnitude;
                        if (current < distance)
                        {
                            distance = current;
                            Station = candidate;
                        }
                    }
                }
            }
        }

        // Chests are read only when a station was found; otherwise materials come from members
        // alone.
        if (Station)
        {
            HasAccess = true;
            expired.Clear();
            // HashSet order is unspecified, so chest stocks have no guaranteed order.
            foreach (var chest in chests)
            {
                // Destroyed entries are removed after the loop, doing Prune's work without its
                // throttle.
                if (!chest)
                {
                    expired.Add(chest);
                    continue;
                }

                if (chest.gameObject.activeInHierarchy && !chest.IsInUse() && !chest.GetComponentInParent<TombStone>()
                    && !NativeLoot.IsProxy(chest) && Range(chest.transform.position, Station.transform.position, Station.GetStationBuildRange()))
                {
                    var view = chest.GetComponentInParent<ZNetView>();
                    var chestPiece = chest.GetComponentInParent<Piece>();
                    if (chestPiece && chestPiece.IsPlacedByPlayer() && view && view.IsValid() && !chest.GetComponentInParent<Vagon>()
                        && !chest.GetComponentInParent<Ship>()
                        && (bool)Access.Invoke(chest, new object[] { player.GetPlayerID() })
                        && PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
                    {
                        if (!view.IsOwner())
                        {
                            view.ClaimOwnership();
                        }

                        if (view.IsOwner())
                        {
                            Add(chest.GetInventory(), true);
                        }
                    }
                }
            }

            foreach (var chest in expired)
            {
                chests.Remove(chest);
            }

            expired.Clear();
        }

        // Members are measured from the station with its range, or from the point with 15 m.
        var origin = Station ? Station.transform.position : point;
        var native = Station ? Station.GetStationBuildRange() : 15f;
        // The eligible preferred member is added first, so its items precede other members' in
        // stocks; the next loop's Add skips it.
        foreach (var member in squad)
        {
            if (member && member == preferred && !member.IsDead() && MemberRange(member.transform.position, origin, native, Station))
            {
                Add(Owned(member), false);
            }
        }

        foreach (var member in squad)
        {
            if (member && !member.IsDead() && MemberRange(member.transform.position, origin, native, Station))
            {
                Add(Owned(member), false);
            }
        }

        if (piece.m_resources != null)
        {
            foreach (var requirement in piece.m_resources)
            {
                if (requirement?.m_resItem && requirement.m_amount > 0)
                {
                    costs.Add(new BuildCost(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount));
                }
            }
        }

        // Plan fills debits with stock indices and amounts and reports whether every cost fits.
        Affordable = BuildBudget.Plan(costs, stocks, debits);
        // Reports the first problem in order: missing required station, no material source, then
        // shortage; otherwise Failure stays empty.
        if (piece.m_craftingStation && !Station)
        {
            Failure = ModText.Format("Requer {0} na obra.", Localization.instance.Localize(piece.m_craftingStation.m_name));
        }
        else if (!HasAccess)
        {
            Failure = "Sem acesso a materiais: aproxime um companheiro (15 m) ou use uma bancada.";
        }
        else if (!Affordable)
        {
            Failure = "Materiais insuficientes nas fontes próximas.";
        }
    }

    public string Summary(string name, int required)
    {
        var chest = 0;
        var group = 0;
        // The Chest flag at the same index splits each amount. Example: 10 in a chest and 3 on a
        // member show total 13, split 10 and 3.
        for (var index = 0; index < stocks.Count; ++index)
        {
            if (stocks[index].Name == name)
            {
                if (items[index].Chest)
                {
                    chest += stocks[index].Amount;
                }
                else
                {
                    group += stocks[index].Amount;
                }
            }
        }

        return ModText.Format("{0} {1} / {2}  (baús {3} + grupo {4})", Localization.instance.Localize(name), chest + group, required, chest, group);
    }

    public int Count(string name)
    {
        var total = 0;
        foreach (var stock in stocks)
        {
            if (stock.Name == name)
            {
                total += stock.Amount;
            }
        }

        return total;
    }

    public bool CanBuild(Piece piece)
    {
        // Rejects a piece whose required station differs from the gathered one.
        if (!HasAccess || (piece.m_craftingStation && (!Station || Station.m_name != piece.m_craftingStation.m_name)))
        {
            return false;
        }

        var required = new List<BuildCost>();
        // Plan writes into a throwaway list, leaving the gathered debits untouched.
        var unused = new List<BuildDebit>();
        if (piece.m_resources != null)
        {
            foreach (var requirement in piece.m_resources)
            {
                if (requirement?.m_resItem && requirement.m_amount > 0)
                {
                    required.Add(new BuildCost(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount));
                }
            }
        }

        return BuildBudget.Plan(required, stocks, unused);
    }

    public bool Commit(Action place)
    {
        // Only a Gather that ended with access, a fitting plan and no failure message may be
        // committed.
        if (!HasAccess || !Affordable || Failure != "")
        {
            return false;
        }

        // Every debited item must still be unequipped, hold its gathered stack and sit in its
        // inventory; otherwise nothing is spent.
        foreach (var debit in debits)
        {
            var stock = items[debit.Stock];
            if (stock.Item.m_equipped || stock.Item.m_stack != stock.Original || !stock.Inventory.ContainsItem(stock.Item))
            {
                return false;
            }
        }

        BuildTransaction.Execute(
            debits,
            debit =>
            {
                var stock = items[debit.Stock];
                // A stack reaching zero is removed from the inventory list.
                stock.Item.m_stack -= debit.Amount;
                if (stock.Item.m_stack == 0)
                {
                    stock.Inventory.GetAllItems().Remove(stock.Item);
                }

                changed.Add(stock.Inventory);
            },
            debit =>
            {
                var stock = items[debit.Stock];
                // Restores the gathered stack and reinserts a removed item at its old index,
                // clamped to the current length.
                stock.Item.m_stack = stock.Original;
                if (!stock.Inventory.ContainsItem(stock.Item))
                {
                    stock.Inventory.GetAllItems().Insert(Math.Min(stock.Index, stock.Inventory.GetAllItems().Count), stock.Item);
                }
            },
            place);
        // Reached only after placement succeeded; an exception from placement or restore skips it.
        foreach (var inventory in changed)
        {
            try
            {
                Changed.Invoke(inventory, new object[] { false, false });
            }
            catch (Exception error)
            {
                // A failed notification is logged and the remaining inventories are still
                // notified.
                Plugin.Instance?.ConstructionLog("Falha ao notificar inventário após obra: " + error);
            }
        }

        return true;
    }

    /// <summary>
    /// One usable item: its inventory, the item, stack and slot at gather time, and whether it came
    /// from a chest.
    /// </summary>
    private sealed class Stock
    {
        public Inventory Inventory;
        public ItemDrop.ItemData Item;
        public int Original;
        public int Index;
        public bool Chest;
    }

}
