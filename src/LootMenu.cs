/*
 * Harmony patches hook the game's inventory GUI, localization and auto-pickup. While NativeLoot is
 * active, selecting an item or taking all from a container first runs its unequip helpers, and
 * each container refresh passes the GUI to its Label method. A few mod-owned strings sent to
 * Localize are answered from ModText. NativePanelTheme tints the lit wood panels of one
 * InventoryGui at a time and restores the previous instance's originals. NativeRecruitPickup
 * rewrites Player.AutoPickup so that, while Tick holds a thread-static actor, the same routine
 * collects for a recruit, and ClaimedDistance keeps two characters from taking one item;
 * NativeSplitUi centres the split dialog in Strategic mode and puts it back on hide.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class LootUnequipSelected
    {
        /// <summary>
        /// Harmony binds __1 to the second argument of OnSelectedItem. As a prefix this runs before
        /// the game handles the click, and only for an item that the loot source itself contains.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData __1)
        {
            // Transporta exatamente a instância selecionada e evita escolher
            // outra de forma não determinística.
            if (NativeLoot.Active && __1 != null && NativeLoot.Source.ContainsItem(__1))
            {
                NativeLoot.Unequip(__1);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    internal static class LootUnequipAll
    {
        /// <summary>
        /// Runs before the game's take-all transfer, so the unequip step always comes first.
        /// </summary>
        private static void Prefix()
        {
            if (NativeLoot.Active) NativeLoot.UnequipAll();
        }
    }

    // Este é o ponto visual oficial do jogo para o rótulo do container.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    internal static class LootContainerName
    {
        /// <summary>
        /// As a postfix, Label runs after the game's own container update on every refresh.
        /// </summary>
        private static void Postfix(InventoryGui __instance) => NativeLoot.Label(__instance);
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.Localize), new[] { typeof(string) })]
    internal static class NativeModText
    {
        // __0 is the key given to Localize. Matching is exact and case-sensitive, and any key not
        // listed keeps the game's result unchanged.
        private static void Postfix(string __0, ref string __result)
        {
            switch (__0)
            {
                case "Bandagem":
                case "Poço de mineração":
                case "Cela de madeira":
                case "Grande Salão":
                case "Casa Pequena":
                case "Escava 4 m e instala uma escada larga. Preserva minérios. Desmontar a escada não fecha o buraco.":
                case "Clique numa estrutura para desmontar e devolver os materiais no chão. Baús precisam estar vazios.":
                case "Cela individual pronta. Botão direito para aprisionar um NPC carregado, interagir com o ocupante ou libertá-lo.":
                case "Casa de madeira de 8 × 6 m com portão duplo, fogueira e chaminé.":
                case "Salão de madeira de 8 × 20 m com portão duplo e vão de 2 × 2 m sob a chaminé para instalar uma lareira.":
                case "Desmontar":
                    // Estas não são chaves do jogo; o texto vem de ModText.
                    __result = ModText.Get(__0);
                    break;
            }
        }
    }

    /// <summary>
    /// Keeps the tint on one InventoryGui only, remembering each changed image's original material
    /// and colour so the change can be undone when the instance changes.
    /// </summary>
    internal static class NativePanelTheme
    {
        internal static readonly Color Tint = new(0.23f, 0.3f, 0.43f, 1f);
        private static InventoryGui owner;
        private static readonly System.Collections.Generic.List<(Image image, Material material, Color color)> panels = new();

        /// <summary>
        /// A repeated call with the same instance returns at once, which keeps the tint from being
        /// multiplied again. A new or null instance first restores every recorded image, so passing
        /// null leaves nothing tinted.
        /// </summary>
        internal static void Update(InventoryGui inventory)
        {
            if (owner == inventory) return;

            foreach (var panel in panels)
            {
                // Unity's bool check skips images destroyed since they were recorded.
                if (panel.image)
                {
                    panel.image.material = panel.material;
                    panel.image.color = panel.color;
                }
            }
            panels.Clear();
            owner = inventory;
            // A destroyed inventory counts as none, so only the restore step runs.
            if (!owner) return;

            // includeInactive is true, so hidden sub-panels are tinted as well.
            foreach (Image image in owner.GetComponentsInChildren<Image>(true))
            {
                Sprite sprite = image.overrideSprite;
                Material material = image.material;
                // Only images whose override sprite starts with woodpanel_, is not a _mask sprite,
                // and whose material is named exactly litpanel qualify. Images without an override
                // sprite are skipped.
                if (!sprite || !sprite.name.StartsWith("woodpanel_", StringComparison.Ordinal)
                    || sprite.name.EndsWith("_mask", StringComparison.Ordinal)
                    || !material || material.name != "litpanel") continue;

                panels.Add((image, material, image.color));
                // Remove o material iluminado e aplica a tonalidade fixa; o
                // estado original fica guardado para ser restaurado.
                image.material = null;
                // Multiplication is per component: a white (1, 1, 1, 1) image becomes (0.23, 0.3,
                // 0.43, 1), keeping its alpha.
                image.color = image.color * Tint;
            }
        }
    }

    // Coleta automática executada em nome de um recruta: a rotina nativa do
    // jogador é reaproveitada com a posição, o inventário e a capacidade do
    // recruta ativo.
    [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
    static class NativeRecruitPickup
    {
        /// <summary>
        /// The delegate built from this handle in Tick calls the Harmony-patched body, not the
        /// unpatched code.
        /// </summary>
        static readonly MethodInfo Native = AccessTools.Method(typeof(Player), nameof(Player.AutoPickup));
        static readonly MethodInfo TransformGetter = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
        static readonly MethodInfo Teleporting = AccessTools.Method(typeof(Character), nameof(Character.IsTeleporting));
        static readonly MethodInfo Unique = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.HaveUniqueKey));
        static readonly MethodInfo Capacity = AccessTools.Method(typeof(Player), nameof(Player.GetMaxCarryWeight));
        static readonly MethodInfo Pickup = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Pickup), new[] { typeof(GameObject), typeof(bool), typeof(bool) });
        /// <summary>
        /// Reads of this field are redirected by Transpiler, which expects exactly two of them.
        /// </summary>
        static readonly FieldInfo InventoryField = AccessTools.Field(typeof(Humanoid), "m_inventory");
        /// <summary>
        /// Set only for the duration of Tick's call. When it is null, every Traveller helper falls
        /// back to the original receiver, so the player's own pickup keeps its usual targets.
        /// </summary>
        [ThreadStatic] static Humanoid actor;
        static System.Action<Player, float> collect;
        sealed class PickupClaim { public Humanoid Owner; public float Until; }
        /// <summary>
        /// Keyed weakly by the drop, so a claim disappears with its item without explicit cleanup.
        /// </summary>
        static readonly ConditionalWeakTable<ItemDrop, PickupClaim> claims = new();
        static readonly FieldInfo Range = AccessTools.Field(typeof(Player), "m_autoPickupRange");

        /// <summary>
        /// Runs the player's AutoPickup routine on the local player while actor points at the
        /// recruit. The previous actor is restored in finally, so an exception or a nested call
        /// cannot leave the recruit in place for later player pickups. Nothing runs without a local
        /// player, without a positive dt, or while the region guard holds the recruit.
        /// </summary>
        internal static void Tick(Humanoid recruit, float dt)
        {
            if (!recruit || !Player.m_localPlayer || dt <= 0f
                || RegionLoadingGuard.Holding(recruit)) return;

            // Built lazily once and reused on every call.
            collect ??= (System.Action<Player, float>)System.Delegate.CreateDelegate(
                typeof(System.Action<Player, float>), Native);
            Humanoid saved = actor;
            try
            {
                actor = recruit;
                collect(Player.m_localPlayer, dt);
            }
            finally { actor = saved; }
        }

        static Transform TravellerTransform(Component original)
        {
            // The transpiler redirects every transform read in the routine. Only the read on the
            // local player is swapped, so item and other component positions still come from their
            // own objects.
            return actor && original == Player.m_localPlayer
                ? actor.transform : original.transform;
        }
        static bool TravellerTeleporting(Character original)
        {
            return (actor ? actor : original).IsTeleporting();
        }
        static bool TravellerUnique(Humanoid original, string key)
        {
            return (actor ? actor : original).HaveUniqueKey(key);
        }
        static Inventory TravellerInventory(Humanoid original)
        {
            return (actor ? actor : original).GetInventory();
        }
        static float TravellerCapacity(Player original)
        {
            // The recruit's limit comes from StrengthCapacity instead of the player's carry
            // weight.
            return actor ? StrengthCapacity.For(actor) : original.GetMaxCarryWeight();
        }
        static bool TravellerPickup(Humanoid original, GameObject item, bool autoEquip, bool autoPickup)
        {
            return (actor ? actor : original).Pickup(item, autoEquip, autoPickup);
        }

        /// <summary>
        /// Receives the Vector3.Distance result just computed in the routine, together with the
        /// item and the player. Outside Strategic mode or beyond the pickup range, the distance
        /// passes through unchanged. If a different, living owner holds an unexpired claim, the
        /// item reads as infinitely far and is skipped. Otherwise the current character takes or
        /// renews the claim for 0.35 s. Example: a recruit claims at t=10.0 (until 10.35), the
        /// player gets infinity at t=10.2, and the player wins the claim at t=10.4.
        /// </summary>
        static float ClaimedDistance(float distance, ItemDrop item, Player original)
        {
            if (!Plugin.Ready || !Plugin.Strategic || distance > (float)Range.GetValue(original))
                return distance;

            var subject = actor ? actor : original;
            // The first lookup for an item creates and stores an empty claim.
            var state = claims.GetValue(item, _ => new PickupClaim());
            // A dead owner or an expired time frees the item for the next character.
            if (state.Owner && state.Owner != subject && !state.Owner.IsDead()
                && Time.time < state.Until)
                return float.PositiveInfinity;

            state.Owner = subject;
            state.Until = Time.time + 0.35f;
            return distance;
        }

        // Reescreve o AutoPickup nativo: as chamadas ligadas ao jogador passam
        // a usar o recruta ativo, evitando repetir a busca de itens para cada
        // personagem.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new System.Collections.Generic.List<CodeInstruction>(instructions);
            // The counters check that the routine still has the expected shape: at least one
            // transform read, exactly one teleport, unique-key, capacity and pickup call, and two
            // inventory field reads. Any mismatch throws instead of applying a partial rewrite.
            int transform = 0, teleporting = 0, uniqueCalls = 0, inventory = 0, capacity = 0, pickupCalls = 0;
            foreach (var instruction in list)
            {
                string replacement = null;
                if (instruction.Calls(TransformGetter)) { replacement = nameof(TravellerTransform); transform++; }
                else if (instruction.Calls(Teleporting)) { replacement = nameof(TravellerTeleporting); teleporting++; }
                else if (instruction.Calls(Unique)) { replacement = nameof(TravellerUnique); uniqueCalls++; }
                else if (instruction.LoadsField(InventoryField)) { replacement = nameof(TravellerInventory); inventory++; }
                else if (instruction.Calls(Capacity)) { replacement = nameof(TravellerCapacity); capacity++; }
                else if (instruction.Calls(Pickup)) { replacement = nameof(TravellerPickup); pickupCalls++; }
                if (replacement == null) continue;
                // Each helper is static and takes the original receiver as its first parameter, so
                // the values already on the stack for the instance call or ldfld fit it. Only the
                // opcode and the operand change.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(NativeRecruitPickup), replacement);
            }
            if (transform == 0 || teleporting != 1 || uniqueCalls != 1 || inventory != 2 || capacity != 1 || pickupCalls != 1)
                throw new InvalidOperationException("A rotina nativa de coleta mudou; adaptação dos recrutas não aplicada.");

            // ClaimedDistance decide qual personagem reserva o item no mesmo
            // ciclo.
            var distance = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance));
            // Only the first Vector3.Distance call is used.
            int i = list.FindIndex(instruction => instruction.Calls(distance));
            // The local loaded four instructions before the Distance call is taken to be the item
            // and is passed on as ClaimedDistance's ItemDrop argument.
            if (i < 4 || (list[i - 4].opcode != OpCodes.Ldloc_S && list[i - 4].opcode != OpCodes.Ldloc))
                throw new InvalidOperationException("Coleta nativa sem leitura da distância esperada.");
            // Inserted after the substitution loop, so this call is not rewritten. With the
            // distance on the stack, it pushes that local and this, and the following comparison
            // uses whatever ClaimedDistance returns.
            list.InsertRange(i + 1, new[]
            {
                new CodeInstruction(list[i - 4].opcode, list[i - 4].operand),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeRecruitPickup), nameof(ClaimedDistance)))
            });
            return list;
        }
    }

    // No modo Strategic o diálogo de divisão fica centralizado na tela.
    [HarmonyPatch(typeof(InventoryGui), "ShowSplitDialog")]
    static class CenterSquadSplit
    {
        /// <summary>
        /// As a postfix, this runs after the game has shown and placed the dialog, so the centring
        /// is not overwritten.
        /// </summary>
        static void Postfix(InventoryGui __instance) => NativeSplitUi.Center(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), "HideSplitDialog")]
    static class RestoreSquadSplit
    {
        static void Postfix() => NativeSplitUi.Restore();
    }

    /// <summary>
    /// Tracks at most one moved panel and its original local position.
    /// </summary>
    public static class NativeSplitUi
    {
        static readonly FieldInfo Dialog = AccessTools.Field(typeof(InventoryGui), "m_splitDialog");
        static readonly FieldInfo Panel = AccessTools.Field(typeof(SplitDialog), "m_panel");
        static RectTransform moved;
        static Vector3 previous;

        public static bool Active =>
            InventoryGui.instance &&
            Dialog.GetValue(InventoryGui.instance) is SplitDialog split &&
            split && split.IsActive;

        public static void Center(InventoryGui gui)
        {
            // Restores first, so showing the dialog again does not record the already-centred
            // position as the one to return to.
            Restore();
            if (!Plugin.Ready || !Plugin.Strategic) return;

            if (Dialog.GetValue(gui) is not SplitDialog split || !split
                || Panel.GetValue(split) is not RectTransform panel || !panel) return;

            // The root canvas makes the target the centre of the outermost canvas rather than of a
            // nested one.
            var canvas = panel.GetComponentInParent<Canvas>()?.rootCanvas;
            if (!canvas || canvas.transform is not RectTransform root) return;
            moved = panel;
            previous = panel.localPosition;
            // Sets the world position to the root rect's centre. The local position saved above is
            // what Restore puts back.
            panel.position = root.TransformPoint(root.rect.center);
        }

        public static void Restore()
        {
            // A destroyed panel is skipped, and the record is cleared either way.
            if (moved) moved.localPosition = previous;
            moved = null;
        }
    }

}
