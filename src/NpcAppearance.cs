using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>
/// Gives squad bodies a player model with a random gender, hair, beard and
/// colours. The owner assigns the appearance once and marks it in the ZDO.
/// </summary>
internal static class NpcAppearance
{
    /// <summary>
    /// Once this ZDO flag is set, Ensure only reads the stored model index and never rerolls.
    /// </summary>
    const string Key = "vs_appearance_v1";
    static ObjectDB? catalog;
    static ItemDrop[] hairs = System.Array.Empty<ItemDrop>();
    static ItemDrop[] beards = System.Array.Empty<ItemDrop>();
    static bool paletteReady;
    static Color skin0, skin1, hair0, hair1;
    static float hairMin, hairMax;

    /// <summary>
    /// Ignores a null source. A later capture from the panel overwrites the palette.
    /// </summary>
    public static void Capture(PlayerCustomizaton? source)
    {
        if (!source) return;
        skin0 = source.m_skinColor0; skin1 = source.m_skinColor1;
        hair0 = source.m_hairColor0; hair1 = source.m_hairColor1;
        hairMin = source.m_hairMinLevel; hairMax = source.m_hairMaxLevel;
        paletteReady = true;
    }

    /// <summary>
    /// Returns whether the body uses the female model. Only the owner assigns
    /// the appearance; other peers read the stored model.
    /// </summary>
    public static bool Ensure(Humanoid body, string? existingName = null)
    {
        if (!body || body is Player) return false;
        var view = body.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;

        var equipment = body.GetComponent<VisEquipment>();
        if (!equipment) return false;
        // Set on every call, including peers and already-assigned bodies, so each body renders
        // with the player model.
        equipment.m_isPlayer = true;

        var zdo = view.GetZDO();
        // Model index 1 is the female model, matching SetModel below.
        if (zdo.GetBool(Key, false))
            return zdo.GetInt(ZDOVars.s_modelIndex, 0) == 1;
        // Do not synthesise a different identity on every peer while waiting for
        // the owner's values.
        if (!view.IsOwner()) return zdo.GetInt(ZDOVars.s_modelIndex, 0) == 1;
        // Returns before the flag is set, so a later call retries once ObjectDB exists.
        if (!ObjectDB.instance) return false;

        // A known name fixes the gender so it matches the name. Otherwise the gender is a coin
        // flip.
        bool female = string.IsNullOrEmpty(existingName)
            ? Random.value < 0.5f
            : NpcNames.IsFemale(existingName!);
        equipment.SetModel(female ? 1 : 0);

        if (!paletteReady)
            Capture(Resources.FindObjectsOfTypeAll<PlayerCustomizaton>().FirstOrDefault());

        // The catalog is cached per ObjectDB instance. Items whose names contain an underscore are
        // excluded.
        if (catalog != ObjectDB.instance)
        {
            catalog = ObjectDB.instance;
            hairs = catalog!.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Hair")
                .Where(i => i && !i.name.Contains("_")).ToArray();
            beards = catalog.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Beard")
                .Where(i => i && !i.name.Contains("_")).ToArray();
        }

        equipment.SetHairItem(Pick(hairs));
        equipment.SetBeardItem(female ? 0 : Pick(beards));
        zdo.Set(ZDOVars.s_noHair, true);
        zdo.Set(ZDOVars.s_noBeard, true);
        // Without a palette the colours keep their defaults, yet the flag below is still set.
        if (paletteReady)
        {
            equipment.SetSkinColor(Utils.ColorToVec3(
                Color.Lerp(skin0, skin1, Random.value)));
            equipment.SetHairColor(Utils.ColorToVec3(
                Color.Lerp(hair0, hair1, Random.value) *
                Mathf.Lerp(hairMin, hairMax, Random.value)));
        }

        zdo.Set(Key, true);
        return female;
    }

    /// <summary>
    /// An empty list yields 0, the same value used for "no beard" on female bodies.
    /// </summary>
    static int Pick(ItemDrop[] options) =>
        options.Length == 0
            ? 0
            : options[Random.Range(0, options.Length)].name.GetStableHashCode();
}

/// <summary>Captures Valheim's native skin/hair palette when the customization panel is enabled.</summary>
[HarmonyPatch(typeof(PlayerCustomizaton), "OnEnable")]
internal static class NativeAppearancePalette
{
    static void Postfix(PlayerCustomizaton __instance) =>
        NpcAppearance.Capture(__instance);
}
