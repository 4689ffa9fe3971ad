/*
 * Turns the four rest status effects into a label plus a comfort level, and hides the game's
 * centered rest start and stop notices. Name falls back to the localized effect name for any other
 * effect. RestNotice matches message text against the rest message keys, both raw and localized.
 * The Harmony prefix uses RestNotice to skip MessageHud.ShowMessage in strategic mode.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public static class RestPresentation
{
    private static readonly int Resting = "Resting".GetStableHashCode();
    private static readonly int Rested = "Rested".GetStableHashCode();
    private static readonly int NpcResting = "VS_Resting".GetStableHashCode();
    private static readonly int NpcRested = "VS_Rested".GetStableHashCode();

    public static string Name(StatusEffect effect, Character owner)
    {
        int hash = effect.NameHash();
        if (hash != Resting && hash != Rested && hash != NpcResting && hash != NpcRested)
            return Localization.instance.Localize(effect.m_name);
        // The two resting hashes select the active label and the current comfort. The two rested
        // hashes select the rested label and the stored rested comfort.
        bool active = hash == Resting || hash == NpcResting;
        var status = owner.GetComponent<CompanionStatus>();
        // Without a CompanionStatus, a Player owner supplies its comfort level and any other
        // character falls back to 1.
        int comfort = status
            ? (active ? status.Comfort : status.RestedComfort)
            : ((owner as Player)?.GetComfortLevel() ?? 1);
        // For a rested effect the level is recovered from its duration. With a base of 300, 60 per
        // level and a ttl of 480, comfort is 1 + floor(180 / 60) = 4.
        if (!active && effect is SE_Rested rested && rested.m_TTLPerComfortLevel > 0f)
            comfort = 1 + Mathf.FloorToInt((rested.m_ttl - rested.m_baseTTL) / rested.m_TTLPerComfortLevel);
        return (active ? ModText.Get("Descansando") : ModText.Get("Descansado"))
            + ModText.Get(": conforto ") + Mathf.Max(1, comfort);
    }
    
    public static bool RestNotice(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;
        foreach (string message in new[] { "$se_rested_start", "$se_resting_start", "$se_rested_stop", "$se_resting_stop" })
        {
            if (text.StartsWith(message, StringComparison.OrdinalIgnoreCase))
                return true;
            string localized = Localization.instance != null ? Localization.instance.Localize(message) : message;
            // The localized form is tried only when localization changed the key, so an
            // untranslated key is not compared twice.
            if (localized != message && text.StartsWith(localized, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}

[HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
internal static class SquadRestNotices
{
    /// <summary>
    /// Returning false skips ShowMessage. That happens only when the plugin is ready, the mode is
    /// strategic, the message is centered and the text is a rest notice.
    /// </summary>
    private static bool Prefix(MessageHud.MessageType __0, string __1)
        => !Plugin.Ready || !Plugin.Strategic || __0 != MessageHud.MessageType.Center || !RestPresentation.RestNotice(__1);
}
