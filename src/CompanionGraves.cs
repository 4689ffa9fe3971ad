/*
 * When a recruited companion dies in single-player, its inventory is moved into an instance of the
 * player's native tombstone. The tombstone is built directly as a ZDO and tagged with the
 * companion's ZDO id and inventory size. The OnDeath prefix lets the native death go on only once
 * the grave exists. If creating it fails, the prefix keeps the inventory, skips the native death
 * and adds CompanionGraveRetry, which tries again every second and then replays OnDeath. The
 * Container patch reads the stored size so the grave opens with the companion's grid.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>Usa a lápide nativa, com apenas dimensões e registro da origem adaptados.</summary>
public static class CompanionGraves
{
    /// <summary>
    /// Full text of the last exception caught in TryCreate, included in the retry log.
    /// </summary>
    public static string LastError;

    /// <summary>
    /// Set on the companion's ZDO once its grave exists, so repeated calls to TryCreate do not
    /// create another grave.
    /// </summary>
    private const string Created = "vs_companion_grave_created";

    /// <summary>
    /// Returns true when the inventory is already dealt with: a grave was made now or earlier, or
    /// there is nothing to store. Returns false when this machine is not the owner or a step threw.
    /// Every check that throws runs before the inventory is cleared.
    /// </summary>
    public static bool TryCreate(Humanoid body)
    {
        try
        {
            var companionView = body.GetComponent<ZNetView>();
            if (!companionView || !companionView.IsValid() || !companionView.IsOwner())
                return false;

            var source = companionView.GetZDO();
            var inventory = body.GetInventory();
            // A grave already exists for this body, so only leftover items are cleared and no
            // second grave is made.
            if (source.GetBool(Created, false))
            {
                if (inventory.NrOfItems() > 0) inventory.RemoveAll();
                return true;
            }

            if (inventory.NrOfItems() == 0) return true;

            // The tombstone prefab is read by reflection from the m_tombstone field of the Player
            // prefab.
            var playerPrefab = ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>();
            var prefab = playerPrefab
                ? AccessTools.Field(typeof(Player), "m_tombstone").GetValue(playerPrefab) as GameObject
                : null;
            if (!prefab || !prefab.GetComponent<Container>() || !prefab.GetComponent<TombStone>())
                throw new InvalidOperationException("Prefab nativo de lápide indisponível.");

            var prefabView = prefab.GetComponent<ZNetView>();
            if (!prefabView)
                throw new InvalidOperationException("Lápide sem persistência nativa.");

            // O prefab da lápide precisa estar registrado no mundo.
            var hash = ZNetScene.instance.GetPrefabHash(prefab);
            if (!ZNetScene.instance.GetPrefab(hash))
                throw new InvalidOperationException("Prefab da lápide não registrado no mundo.");

            var package = new ZPackage();
            inventory.Save(package);

            // Validação não-destrutiva: a cópia precisa corresponder ao original antes de limpá-lo.
            var copy = new Inventory(body.m_name, null, inventory.GetWidth(), inventory.GetHeight());
            // Round-trip check: the saved bytes must load back with the same number of stacks and
            // the same total item count, otherwise the attempt stops before anything is removed.
            copy.Load(new ZPackage(package.GetArray()));
            if (copy.NrOfItems() != inventory.NrOfItems() ||
                copy.GetAllItems().Sum(i => i.m_stack) != inventory.GetAllItems().Sum(i => i.m_stack))
                throw new InvalidOperationException("Inventário da lápide não corresponde ao original.");

            // A lápide guarda os itens sem estado de equipado.
            foreach (var item in copy.GetAllItems()) item.m_equipped = false;
            var grave = new ZPackage();
            copy.Save(grave);

            // The ZDO is created and filled by hand. Its prefab hash is read back to confirm it
            // before the grave is marked persistent.
            var zdo = ZDOMan.instance.CreateNewZDO(body.GetCenterPoint(), hash);
            zdo.SetPrefab(hash);
            if (zdo.GetPrefab() != hash || !ZNetScene.instance.GetPrefab(zdo.GetPrefab()))
                throw new InvalidOperationException("Identificador persistente da lápide não foi confirmado.");
            zdo.Persistent = true;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.SetType(prefabView.m_type);
            zdo.SetDistant(prefabView.m_distant);
            zdo.SetRotation(Quaternion.Euler(0f, body.transform.eulerAngles.y, 0f));
            // These tags are read by CompanionGraveDimensions. The owner fields use the local
            // player's profile, and the items field holds the unequipped copy.
            zdo.Set("vs_companion_grave", body.GetComponent<SquadAgent>()?.Recruited ?? false);
            zdo.Set("vs_human_grave", true);
            zdo.Set("vs_grave_source", source.m_uid);
            zdo.Set("vs_grave_width", inventory.GetWidth());
            zdo.Set("vs_grave_height", inventory.GetHeight());
            zdo.Set(ZDOVars.s_ownerName, body.m_name);
            zdo.Set(ZDOVars.s_owner, Game.instance.GetPlayerProfile().GetPlayerID());
            zdo.Set(ZDOVars.s_items, grave.GetArray());

            // The grave id and the created flag are written before the inventory is cleared, so
            // any later call takes the early-return branch.
            source.Set("vs_grave_id", zdo.m_uid);
            source.Set(Created, true);
            inventory.RemoveAll();
            body.GetComponent<SquadAgent>()?.PersistInventory();
            Plugin.Instance?.GraveLog(
                $"Lápide criada para {body.m_name} com {copy.NrOfItems()} pilhas. " +
                $"ZDO={zdo.m_uid} prefab={zdo.GetPrefab()}");
            return true;
        }
        catch (Exception e)
        {
            LastError = e.ToString();
            return false;
        }
    }
}

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class RecruitedDeathLoot
{
    /// <summary>
    /// Harmony's first priority puts this ahead of other OnDeath prefixes, so the grave exists
    /// before they act.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Character __instance)
    {
        // Only recruited humanoids owned by this machine, in single-player, are handled; every
        // other character dies natively.
        if (!ZNet.instance || !ZNet.IsSinglePlayer || __instance is not Humanoid body) return true;
        var agent = body.GetComponent<SquadAgent>();
        if (!agent || !agent.Recruited) return true;

        var view = body.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return true;

        // On success the native OnDeath runs as well.
        if (CompanionGraves.TryCreate(body))
        {
            SquadNotices.Death(body);
            Plugin.Instance?.ForgetMapMember(view.GetZDO().m_uid);
            Plugin.Instance?.RecordCompanionDeath(view.GetZDO().m_uid, body.m_name, body.GetCenterPoint());
            return true;
        }

        // Falha na criação da lápide: preserva o inventário, adia a morte nativa e tenta novamente.
        if (!body.GetComponent<CompanionGraveRetry>())
        {
            body.gameObject.AddComponent<CompanionGraveRetry>();
            Plugin.Instance?.GraveLog(
                "Preservando inventário de " + body.m_name +
                " para repetir a criação da lápide: " + CompanionGraves.LastError, true);
        }

        // Skipping the native OnDeath keeps the body and its inventory in place until a retry
        // succeeds.
        return false;
    }
}

/// <summary>Repete a criação da lápide enquanto o companheiro estiver morto.</summary>
public sealed class CompanionGraveRetry : MonoBehaviour
{
    private float next;

    /// <summary>
    /// Runs once per unscaled second, so retries go on even when the time scale is zero. Invoking
    /// OnDeath again re-enters the prefix. TryCreate then finds the created flag and returns true,
    /// so the native death runs and the notices are sent.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < next || !ZNet.instance || !ZNet.IsSinglePlayer) return;

        next = Time.unscaledTime + 1f;
        var body = GetComponent<Humanoid>();
        if (!body) return;
        if (!body.IsDead())
        {
            // A body that is no longer dead needs no grave, so retrying stops.
            Destroy(this);
            return;
        }

        if (!CompanionGraves.TryCreate(body)) return;

        Destroy(this);
        AccessTools.Method(typeof(Character), "OnDeath").Invoke(body, null);
    }
}

[HarmonyPatch(typeof(Container), "Awake")]
internal static class CompanionGraveDimensions
{
    /// <summary>
    /// Runs before Container.Awake, so a marked grave takes the companion's width and height; 8 by
    /// 4 is used when the size tags are missing.
    /// </summary>
    private static void Prefix(Container __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;

        var zdo = view.GetZDO();
        if (!zdo.GetBool("vs_companion_grave", false) &&
            !zdo.GetBool("vs_human_grave", false)) return;

        __instance.m_width = zdo.GetInt("vs_grave_width", 8);
        __instance.m_height = zdo.GetInt("vs_grave_height", 4);
    }
}
