/*
 * Draws the plugin's immediate-mode GUI for the character panel and the squad HUD bar along the
 * bottom of the screen. DrawSkills renders the selected or inspected character's name, status,
 * resources, attributes and skills, and shows a hover tooltip at the end of the pass.
 * LayoutSquadHud computes every HUD rectangle and caches them until its screen and size inputs
 * change. The hit-test and envelope helpers call it first, so they see current rectangles even
 * before anything is drawn that frame. DrawSquadControls then draws the roster, button groups and
 * pace selector into those rectangles, with procedurally drawn pace icons.
 */
namespace ValheimSquad;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Sprites;
using UnityEngine.UI;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Saves GUI.color and GUI.backgroundColor and restores both on the early return and at the
    /// end, so drawing after this panel is not left tinted.
    /// </summary>
    private void DrawSkills()
    {
        inventoryRect = CharacterPanelBounds();
        CharacterStyles();
        // The helpers called below set characterHover during this pass; clearing it first stops a
        // stale tooltip from surviving once the pointer leaves its row.
        characterHover = null;
        Color priorColor = GUI.color, priorBackground = GUI.backgroundColor;
        GUI.color = Color.white;
        // The outer fill followed by a fill inset by one pixel gives a one-pixel border.
        PanelFill(inventoryRect, new Color(.32f, .29f, .23f));
        PanelFill(new Rect(inventoryRect.x + 1, inventoryRect.y + 1, inventoryRect.width - 2, inventoryRect.height - 2), new Color(.065f, .067f, .06f));
        GUILayout.BeginArea(inventoryRect, characterSectionStyle);
        // The own-character header appears only when the inventory character panel is active and
        // either skills are closed, nothing is inspected, or the inspected character is in the
        // squad. Otherwise the header reads as a lookup and gets a button that clears skillsOpen.
        bool ownPanel = InventoryCharacterPanel && (!skillsOpen || inspected == null || IsSquad(inspected));
        GUILayout.BeginHorizontal();
        GUILayout.Label(ModText.Get(ownPanel ? "PERSONAGEM" : "CONSULTA"), effectTitleStyle);
        if (!ownPanel && GUILayout.Button(InventoryCharacterPanel ? ModText.Get("Voltar") : ModText.Get("Fechar"), effectChipStyle, GUILayout.Width(58)))
        {
            skillsOpen = false;
        }
        GUILayout.EndHorizontal();
        Character subject = CharacterPanelSubject;
        // Unity's bool conversion also catches destroyed characters. The area must still be closed
        // and the colors restored here, because BeginArea was already called.
        if (!subject)
        {
            GUILayout.Label(ModText.Get("Selecione um personagem."), characterBodyStyle);
            GUILayout.EndArea();
            GUI.color = priorColor;
            GUI.backgroundColor = priorBackground;
            return;
        }
        // Ensure runs before Data is read. attributes can still be null when there is no dossier,
        // and then the level falls back to the native GetLevel.
        Individual dossier = Individual.Of(subject);
        dossier?.Ensure();
        Attributes attributes = dossier?.Data;
        BodyHealth body = BodyHealth.Of(subject);
        // Resets the scroll to the top whenever the displayed character changes.
        if (lastCharacterPanelSubject != subject) { lastCharacterPanelSubject = subject; skillScroll = Vector2.zero; }
        GUILayout.BeginHorizontal();
        GUI.color = IsSquad(subject) ? PanelAccent : Color.white;
        GUILayout.Label(Name(subject) + ModText.Get(" · Nv ") + (attributes?.Level ?? subject.GetLevel()), characterNameStyle);
        GUI.color = Color.white;
        if (body)
        {
            string status = body.Status;
            // The accent is red when Down, green when the untranslated status equals "Consciente",
            // and amber for any other status. Translation happens only when the label is drawn.
            Color accent = body.State.Down ? new Color(1, .55f, .45f) : status == "Consciente" ? new Color(.83f, .95f, .79f) : new Color(1, .82f, .5f);
            Rect badge = GUILayoutUtility.GetRect(new GUIContent(status), characterStatusStyle, GUILayout.Width(140), GUILayout.Height(26));
            PanelFill(badge, new Color(.18f, .18f, .15f));
            PanelFill(new Rect(badge.x, badge.y, 3, badge.height), accent);
            // characterStatusStyle is shared, so its text color is overwritten on every draw to
            // match the current accent.
            characterStatusStyle.normal.textColor = accent;
            GUI.Label(badge, ModText.Get(status), characterStatusStyle);
        }
        GUILayout.EndHorizontal();
        // Trimming strips surrounding spaces and bullets from the suffix. The label prefers the
        // colored faction when the faction id is above zero, then the trimmed suffix, and then the
        // role label.
        string factionName = HumanFactions.NameSuffix(subject).Trim(' ', '•');
        // Created once as a rich-text copy of the body style, so the color tags from
        // ColoredFaction render instead of showing as text.
        if (factionNameStyle == null) { factionNameStyle = new GUIStyle(characterBodyStyle) { richText = true }; factionNameStyle.normal.textColor = Color.white; }
        GUILayout.Label(HumanFactions.Id(subject) > 0 ? HumanFactions.ColoredFaction(subject) : string.IsNullOrEmpty(factionName) ? RoleLabel(subject) : factionName, HumanFactions.Id(subject) > 0 ? factionNameStyle : characterBodyStyle);
        GUILayout.Space(7);
        skillScroll = GUILayout.BeginScrollView(skillScroll);
        // A native-value health bar is shown only when the character has no BodyHealth component.
        if (!body)
        {
            CharacterResource(ModText.Get("Vida"), subject.GetHealth(), subject.GetMaxHealth(), new Color(.4f, .16f, .12f), "");
        }
        DrawCharacterFood(subject);
        // Human characters get an Eitr bar whose maximum comes from their magic level, plus the
        // attribute pairs. Any other character gets only native armor and base speed.
        if (CombatLearning.Human(subject))
        {
            float magicLevel = MagicSkills.Level(subject);
            // The player's Eitr is read natively. Companions read it from CompanionFood and fall
            // back to 0 when that component is missing.
            float eitr = subject is Player avatar ? avatar.GetEitr() : CompanionFood.Of(subject)?.Eitr ?? 0;
            CharacterResource("Eitr", eitr, MagicRules.Eitr(magicLevel), new Color(.25f, .2f, .4f), "");
            CharacterSection(ModText.Get("ATRIBUTOS"));
            if (attributes != null)
            {
                CharacterAttributePair(ModText.Get("Força"), attributes.Strength, ModText.Get("Capacidade de carga: ") + StrengthCapacity.For(subject).ToString("F0") + " kg", ModText.Get("Atletismo"), subject.GetSkillLevel(Skills.SkillType.Run), ModText.Get("Velocidade de movimento e estamina."));
                CharacterAttributePair(ModText.Get("Resistência"), attributes.Toughness, ModText.Get("Tolerância a ferimentos, deterioração e limite de coma."), ModText.Get("Combate"), attributes.Combat, ModText.Get("Intervalo de ataque: ") + CombatDirector.IntervalFor(subject).ToString("F2") + " s");
                // The Defense row shows the Blocking skill level. Its tooltip switches to the
                // temporary-bonus text while CombatPosture reports blocking.
                CharacterAttributePair(ModText.Get("Defesa"), subject.GetSkillLevel(Skills.SkillType.Blocking), CombatPosture.Blocking(subject) ? ModText.Get("Bloquear ativo: +20 Defesa, limitado a 100. Defesa base: ") + attributes.Defense.ToString("F1") + ModText.Get(". O bônus é temporário.") : ModText.Get("Bloqueios e reação defensiva."), ModText.Get("Magia"), magicLevel, ModText.Get("Eitr máximo: ") + MagicRules.Eitr(magicLevel).ToString("F0") + ModText.Get(" • efeitos e eficiência dos feitiços."));
            }
        }
        else
        {
            CharacterSection(ModText.Get("ATRIBUTOS"));
            CharacterAttributePair(ModText.Get("Armadura"), subject.GetBodyArmor(), ModText.Get("Armadura nativa."), ModText.Get("Velocidade"), subject.m_speed, ModText.Get("Velocidade-base nativa em m/s."));
        }
        DrawCharacterEffects(subject);
        CompanionSkills derived = CompanionSkills.Of(subject);
        // Skills come from the player's native Skills or from CompanionSkills.Native. The section
        // is skipped when neither exists.
        Skills skills = subject is Player avatarSkills ? avatarSkills.GetSkills() : derived?.Native;
        if (skills)
        {
            List<Skills.Skill> visibleSkills = PanelSkills(skills);
            if (visibleSkills.Count > 0)
            {
                CharacterSection(ModText.Get("HABILIDADES"));
                // Each column is half the panel width after 54 px of spacing, with a minimum of
                // 80. For a 400 px panel that is (400 - 54) / 2 = 173.
                float skillWidth = Mathf.Max(80, (inventoryRect.width - 54) / 2);
                // Skills are placed two per row. With an odd count, the last row still opens an
                // empty right column, which keeps the Begin/End calls balanced.
                for (int i = 0; i < visibleSkills.Count; i += 2)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.BeginVertical(GUILayout.Width(skillWidth));
                    DrawCharacterSkill(subject, visibleSkills[i]);
                    GUILayout.EndVertical();
                    GUILayout.Space(12);
                    GUILayout.BeginVertical(GUILayout.Width(skillWidth));
                    if (i + 1 < visibleSkills.Count) DrawCharacterSkill(subject, visibleSkills[i + 1]);
                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                }
            }
        }
        DrawCharacterDetails(subject, attributes, body);
        GUILayout.EndScrollView();
        if (!IsSquad(subject))
        {
            GUILayout.Label(ModText.Get("Somente consulta"), characterBodyStyle);
        }
        GUILayout.EndArea();
        GUI.color = priorColor;
        GUI.backgroundColor = priorBackground;
        // Input.mousePosition has its origin at the bottom left, while GUI rectangles start at the
        // top left, so y is flipped before the Contains test.
        Vector2 pointer = new(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        // The tooltip is drawn only on Repaint, after EndArea, so it uses screen coordinates and
        // paints over the panel. It appears only while the pointer is inside the panel.
        if (Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(characterHover) && inventoryRect.Contains(pointer))
        {
            float width = Mathf.Min(310, Screen.width - 24);
            GUIStyle style = new(effectChipStyle) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
            style.normal.textColor = new Color(.95f, .95f, .9f);
            float height = style.CalcHeight(new GUIContent(characterHover), width);
            // The tooltip is offset 18 px right and 20 px down, then clamped to stay 8 px inside
            // the screen. With a 1920 px screen, width 310 and pointer x 1800, x becomes 1818 and
            // is clamped to 1602.
            Rect tooltip = new(Mathf.Clamp(Input.mousePosition.x + 18, 8, Screen.width - width - 8),
                Mathf.Clamp(Screen.height - Input.mousePosition.y + 20, 8, Screen.height - height - 8), width, height);
            PanelFill(tooltip, new Color(.1f, .11f, .1f));
            GUI.Label(tooltip, characterHover, style);
        }
    }

    /// <summary>
    /// Maps damage-type keys to localized labels. Any unknown key is returned unchanged.
    /// </summary>
    private static string DamageLabel(string name) => name switch
    {
        "blunt" => ModText.Get("Impacto"),
        "slash" => ModText.Get("Corte"),
        "pierce" => ModText.Get("Perfuração"),
        "chop" => ModText.Get("Machado"),
        "pickaxe" => ModText.Get("Picareta"),
        "fire" => ModText.Get("Fogo"),
        "frost" => ModText.Get("Gelo"),
        "lightning" => ModText.Get("Raio"),
        "poison" => ModText.Get("Veneno"),
        "spirit" => ModText.Get("Espírito"),
        _ => name
    };

    /// <summary>
    /// Maps resistance names to localized labels. Unknown names pass through unchanged.
    /// </summary>
    private static string ResistanceLabel(string name) => name switch
    {
        "Resistant" => ModText.Get("Resistente"),
        "VeryResistant" => ModText.Get("Muito resistente"),
        "Weak" => ModText.Get("Vulnerável"),
        "VeryWeak" => ModText.Get("Muito vulnerável"),
        "Immune" => ModText.Get("Imune"),
        "Ignore" => ModText.Get("Ignorado"),
        _ => name
    };

    /// <summary>
    /// All HUD styles are built together on the first call, with hudButton as the guard. They must
    /// be built inside OnGUI, where GUI.skin is available.
    /// </summary>
    private void HudStyles()
    {
        if (hudButton != null) return;
        hudButton = new GUIStyle(GUI.skin.button)
        {
            fontSize = 12, alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(5, 5, 2, 2), margin = new RectOffset(2, 2, 0, 0)
        };
        foreach (GUIStyleState state in new[] { hudButton.normal, hudButton.hover, hudButton.active, hudButton.focused })
        {
            // Button backgrounds are removed so the fills painted by HudAction show through.
            state.background = null;
            state.textColor = new Color(.94f, .94f, .9f);
        }
        hudCaption = new GUIStyle(GUI.skin.label)
        {
            fontSize = 10, fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 0, 0)
        };
        hudCaption.normal.textColor = new Color(.65f, .72f, .73f);
        hudCardButton = new GUIStyle(hudButton);
    }

    /// <summary>
    /// Rebuilds HUD rectangles only when the cached input tuple changes. The roster width follows
    /// from left and rightStart, and the member count affects the result only through rosterHeight.
    /// </summary>
    private void LayoutSquadHud()
    {
        float left = HealthHudBounds().xMax + 8;
        float rightStart = HudRightStart();
        float width = Mathf.Max(1, rightStart - left - 6);
        float x = 0, row = 0;
        // The roster is taller (118 instead of 102) once the cards, 158 px each plus 16, no longer
        // fit the available width.
        int rosterHeight = Members().Count * 158 + 16 > width ? 118 : 102;
        // The jobs block is at least 158 px tall, and taller when the jobs panel reports more
        // height.
        int blockHeight = Mathf.Max(158, JobsWorker()?.JobsPanelHeight ?? 158);
        (float, float, int, int, int, int) inputs = (left, rightStart, Screen.width, Screen.height, blockHeight, rosterHeight);
        if (hudLayoutInputs == inputs) return;
        hudLayoutInputs = inputs;
        for (int i = 0; i < hudBlocks.Length; i++)
        {
        // Only blocks 0 and 1 are packed into rows here. Blocks 3 and 4 get fixed positions
        // further down.
        if (i > 1) break; // 0 construção · 1 gerenciamento
            float blockWidth = Mathf.Min(HudBlockWidths[i], width);
            // A block that does not fit in the rest of the row starts a new row 56 px lower,
            // unless the row is still empty. With a width of 300 and a first block of 200, x
            // becomes 206, so a 150 px block would wrap.
            if (x > 0 && x + blockWidth > width) { row++; x = 0; }
            hudBlocks[i] = new Rect(left + x, row * 56, blockWidth, 50);
            x += blockWidth + 6;
        }
        float firstRow = Screen.height - 8; // fundo na base da tela
        // Rows were laid out from y = 0, so this offset moves the last row to end 6 px above the
        // roster. With screen height 1080, one row and rosterHeight 102, the offset is 1072 - 102
        // - 6 - 50 = 914.
        float wrapOffset = firstRow - rosterHeight - 6 - (row * 56 + 50);
        for (int i = 0; i < hudBlocks.Length; i++)
        {
            Rect moved = hudBlocks[i];
            moved.y += wrapOffset;
            hudBlocks[i] = moved;
        }
        // The shortcut and mode columns are 158 px tall, bottom-aligned at firstRow, starting at
        // rightStart.
        hudShortcuts = new Rect(rightStart, firstRow - 158f, 62, 158);
        hudModes = new Rect(rightStart + 65, firstRow - 158f, 94, 158);
        // Jobs rows grow upward from a fixed lower alignment. Height changes can
        // expose more requested-item/preview rows, but the input bar stays put.
        hudBlocks[4] = new Rect(rightStart, firstRow - blockHeight - 54, Screen.width - 8 - rightStart, 50);
        // The pace selector is at most 100 px wide and at least 1 px.
        float selectorWidth = Mathf.Min(100f, Mathf.Max(1f, rightStart - left - 6));
        hudBlocks[3] = new Rect(rightStart - 6 - selectorWidth, firstRow - rosterHeight - 46, selectorWidth, 40);
        // When the selector would overlap the construction or management block, it moves 46 px
        // above the top of the packed rows, since wrapOffset is row 0's y.
        if (hudBlocks[3].Overlaps(hudBlocks[0]) || hudBlocks[3].Overlaps(hudBlocks[1])) hudBlocks[3].y = wrapOffset - 46;
        // The roster fills the width from left to 6 px before rightStart and ends at firstRow.
        hudRoster = new Rect(left, firstRow - rosterHeight, width, rosterHeight);
    }

    /// <summary>
    /// Returns a bounding rectangle that runs from the roster's left edge to the rightmost block
    /// edge, and from block 0's top down to 8 px above the screen bottom.
    /// </summary>
    private Rect SquadEnvelope()
    {
        LayoutSquadHud();
        float right = hudRoster.xMax;
        foreach (Rect block in hudBlocks) right = Mathf.Max(right, block.xMax);
        return new Rect(hudRoster.x, hudBlocks[0].y, right - hudRoster.x, Screen.height - 8 - hudBlocks[0].y);
    }

    /// <summary>
    /// Besides the roster, mode and shortcut columns and every block, this also counts the help
    /// panel while it is open.
    /// </summary>
    private bool SquadHudContains(Vector2 point)
    {
        LayoutSquadHud();
        if (hudRoster.Contains(point) || hudModes.Contains(point) || hudShortcuts.Contains(point) ||
            (hudHelpOpen && HudHelpBounds().Contains(point))) return true;
        foreach (Rect block in hudBlocks) if (block.Contains(point)) return true;
        return false;
    }

    /// <summary>
    /// Unlike SquadHudContains, this test does not include the help panel.
    /// </summary>
    private bool SquadHudOverlaps(Rect rect)
    {
        LayoutSquadHud();
        if (hudRoster.Overlaps(rect) || hudModes.Overlaps(rect) || hudShortcuts.Overlaps(rect)) return true;
        foreach (Rect block in hudBlocks) if (block.Overlaps(rect)) return true;
        return false;
    }

    /// <summary>
    /// Draws a border fill and a dark inner fill, then a wood texture over the inner area only
    /// during Repaint and only while InventoryGui exists.
    /// </summary>
    private void HudFrame(Rect rect)
    {
        PanelFill(rect, new Color(.22f, .23f, .25f, .95f));
        Rect inner = new(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2);
        PanelFill(inner, new Color(.105f, .095f, .09f, .98f));
        if (Event.current.type != EventType.Repaint || !InventoryGui.instance) return;
        // The sprite search runs once per InventoryGui instance. A "woodpanel_crafting_240" sprite
        // ends it immediately, and otherwise the last "woodpanel_crafting" found is kept.
        if (hudBackgroundOwner != InventoryGui.instance)
        {
            hudBackgroundOwner = InventoryGui.instance;
            hudBackground = null;
            foreach (Sprite candidate in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (candidate.name == "woodpanel_crafting_240") { hudBackground = candidate; break; }
                if (candidate.name == "woodpanel_crafting") hudBackground = candidate;
            }
        }
        if (!hudBackground) return;
        // GetInnerUV returns the sprite's atlas rectangle as min (x, y) and max (z, w). Cropping
        // 6.5% from each side drops the panel's edges: a UV span of 0.2 gives a margin of 0.013.
        var uv = DataUtility.GetInnerUV(hudBackground);
        Vector2 margin = Vector2.Scale(new Vector2(uv.z - uv.x, uv.w - uv.y), new Vector2(.065f, .065f));
        Color prior = GUI.color;
        GUI.color = NativePanelTheme.Tint;
        GUI.DrawTextureWithTexCoords(inner, hudBackground.texture,
            Rect.MinMaxRect(uv.x + margin.x, uv.y + margin.y, uv.z - margin.x, uv.w - margin.y));
        GUI.color = prior;
    }

    /// <summary>
    /// Paints its own fill for the active, hover and idle states, and adds a 2 px accent underline
    /// when active. The transparent button on top handles the click and carries the tooltip.
    /// </summary>
    private void HudAction(string text, bool active, Action action, string tooltip = "", Texture2D icon = null)
    {
        GUIContent content = new(text, icon, tooltip);
        Rect rect = GUILayoutUtility.GetRect(content, hudButton, GUILayout.Height(27), GUILayout.ExpandWidth(true));
        bool hover = rect.Contains(Event.current.mousePosition);
        PanelFill(rect, active ? new Color(.045f, .24f, .29f) : hover ? new Color(.15f, .19f, .2f) : new Color(.085f, .105f, .11f));
        if (active) PanelFill(new Rect(rect.x, rect.yMax - 2, rect.width, 2), PanelAccent);
        if (GUI.Button(rect, content, hudButton)) action();
    }

    /// <summary>
    /// Frames the given block and lays out a caption followed by a horizontal row for the content
    /// callback, inset 5 px.
    /// </summary>
    private void HudGroup(int index, string title, Action content)
    {
        Rect rect = hudBlocks[index];
        HudFrame(rect);
        GUILayout.BeginArea(new Rect(rect.x + 5, rect.y + 5, rect.width - 10, rect.height - 10));
        GUILayout.Label(title, hudCaption, GUILayout.Height(12));
        GUILayout.Space(2);
        GUILayout.BeginHorizontal();
        content();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// The new value is the inverse of the first selected unit's state, and it is applied to every
    /// unit, so a mixed selection ends up uniform. initiative toggles aggression, otherwise
    /// blocking.
    /// </summary>
    private void SetCombatPosture(bool initiative)
    {
        Character[] selection = CommandUnits();
        // An empty selection returns here, before selection[0] is read.
        if (selection.Length == 0) return;
        bool target = initiative ? !CombatPosture.Aggressive(selection[0]) : !CombatPosture.Blocking(selection[0]);
        foreach (Character unit in selection)
        {
            CombatPosture.Set(unit, initiative ? target : null, initiative ? null : target);
            // For the player, survivor combat is cleared and a pending combat order is cancelled.
            if (unit == player)
            {
                ClearSurvivorCombat(unit);
                if (playerOrders.CombatOrder) playerOrders.Cancel();
            }
            else if (unit.GetComponent<SquadAgent>() is SquadAgent companion && companion && companion.CombatTarget)
            {
                // The next manager decision is allowed to re-acquire immediately
                // if the new posture still permits it.
                companion.Stop();
            }
        }
    }

    /// <summary>
    /// Styles and layout are prepared first, because every block below reads hudBlocks and the hud
    /// styles.
    /// </summary>
    private void DrawSquadControls()
    {
        HudStyles();
        LayoutSquadHud();

        HudFrame(hudRoster);
        GUILayout.BeginArea(new Rect(hudRoster.x + 6, hudRoster.y + 5, hudRoster.width - 12, hudRoster.height - 10));
        GUILayout.Label(ModText.Get("ESQUADRÃO  ·  ") + group.Count + ModText.Get(" selecionado(s)"), hudCaption, GUILayout.Height(13));
        // The roster scroll view gets the roster height minus 22 px, which leaves room for the
        // caption.
        rosterScroll = GUILayout.BeginScrollView(rosterScroll, GUILayout.Height(hudRoster.height - 22));
        GUILayout.BeginHorizontal();
        foreach (Character member in Members())
        {
            DrawMemberCard(member);
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        GUILayout.EndArea();

        HudGroup(0, ModText.Get("CONSTRUÇÃO"), () =>
        {
            HudAction(ModText.Get("Construir [B]"), constructionOpen && constructionTool == "Hammer", () => ToggleConstruction("Hammer"));
            HudAction(ModText.Get("Terreno"), constructionOpen && constructionTool == "Hoe", () => ToggleConstruction("Hoe"));
        HudAction(ModText.Get("Cultivo"), constructionOpen && constructionTool == "Cultivator", () => ToggleConstruction("Cultivator"));
            HudAction(ModText.Get("Desmontar"), Demolishing, ToggleDemolition);
        });
        HudGroup(1, ModText.Get("GERENCIAMENTO"), () =>
        {
        HudAction(ModText.Get("Bases"), basesOpen, () => { basesOpen = !basesOpen; markingBase = false; editedBase = null; });
        });

        HudGroup(4, ModText.Get("TEMPO E VISÃO"), () =>
        {
            HudAction("Ⅱ", TacticalPause.Active, () => TacticalPause.Toggle(), ModText.Get("Pausa [Espaço]"));
            // A speed button is highlighted only when the game is not paused and its speed is the
            // selected one.
            HudAction("▶", !TacticalPause.Active && SimulationSpeed.Selected == 1, () => SimulationSpeed.Select(1), "1× [1]");
            HudAction("»", !TacticalPause.Active && SimulationSpeed.Selected == 2, () => SimulationSpeed.Select(2), "2× [2]");
            HudAction("»»", !TacticalPause.Active && SimulationSpeed.Selected == 3, () => SimulationSpeed.Select(3), "3× [3]");
            HudAction(ModText.Get("Telhados [T]"), RoofVisibility.Enabled, () => RoofVisibility.Enabled = !RoofVisibility.Enabled, ModText.Get("Ocultar telhados e copas próximas"));
        });

        DrawHudSideControls();
        DrawPaceSelector();
    }

    /// <summary>
    /// When the selection is not in the squad, the mode shows as Sprint and the center button is
    /// drawn inactive. The left arrow cycles backward, and both the center and right buttons cycle
    /// forward.
    /// </summary>
    private void DrawPaceSelector()
    {
        bool any = IsSquad(selected);
        MovementMode effectiveMode = any ? RequestedMode(selected) : MovementMode.Sprint;
        string modeText = effectiveMode == MovementMode.Walk ? "Andar" :
            SyncPace.Value ? "Acompanhar o mais lento" : "Avançar";
        paceIcons ??= new[] { CreatePaceIcon(false, false), CreatePaceIcon(true, false), CreatePaceIcon(false, true) };
        // Icon 0 is walking, icon 2 is the pair shown when SyncPace is on, and icon 1 is the
        // single runner.
        Texture2D modeIcon = paceIcons[effectiveMode == MovementMode.Walk ? 0 : SyncPace.Value ? 2 : 1];
        Rect rect = hudBlocks[3];
        HudFrame(rect);
        GUILayout.BeginArea(new Rect(rect.x + 4, rect.y + 6, rect.width - 8, 28));
        GUILayout.BeginHorizontal();
        HudAction("‹", false, () => CycleMovement(true), ModText.Get("Ritmo anterior"));
        HudAction("", any, () => CycleMovement(false), ModText.Get(modeText) + " / " + ModText.Get("Alterar ritmo [Shift]"), modeIcon);
        HudAction("›", false, () => CycleMovement(false), ModText.Get("Próximo ritmo"));
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Builds a 32x22 RGBA icon without mipmaps. Apply(false, true) uploads it and marks it no
    /// longer readable. The pair variant puts its first figure at x 9 and a walking figure at x 22,
    /// while a single figure sits at x 16.
    /// </summary>
    private static Texture2D CreatePaceIcon(bool running, bool pair)
    {
        Texture2D texture = new(32, 22, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        Color32[] pixels = new Color32[32 * 22];
        DrawPaceFigure(pixels, 32, 22, pair ? 9 : 16, running);
        if (pair) DrawPaceFigure(pixels, 32, 22, 22, false);
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Draws a stick figure by coverage. Each pixel takes the maximum of a head disc of radius 2.6
    /// and limb capsules of half-width 1.5, measured from an origin at (center, 8). Texture rows
    /// start at the bottom, so positive y points up.
    /// </summary>
    private static void DrawPaceFigure(Color32[] pixels, int width, int height, int center, bool running)
    {
        Vector2 shoulder = new(running ? 3 : 1, 8), hip = new(running ? -2 : 0, 1);
        Vector2 head = new(running ? 5 : 2, 11);
        Vector2 frontArm = new(5, running ? 4 : 2), rearArm = new(-3, running ? 6 : 4);
        Vector2 frontLeg = new(running ? 5 : 3, running ? 0 : -4), rearLeg = new(running ? -6 : -3, -4);
        (Vector2 from, Vector2 to)[] limbs =
        {
            (shoulder, hip),
            (shoulder, frontArm), (frontArm, new Vector2(running ? 8 : 6, running ? 8 : 1)),
            (shoulder, rearArm), (rearArm, new Vector2(running ? -7 : -4, running ? 7 : 2)),
            (hip, frontLeg), (frontLeg, new Vector2(running ? 8 : 5, running ? -5 : -8)),
            (hip, rearLeg), (rearLeg, new Vector2(running ? -10 : -5, running ? -2 : -8))
        };
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Vector2 point = new(x - center, y - 8);
                float strength = 2.6f - Vector2.Distance(point, head);
                foreach ((Vector2 from, Vector2 to) in limbs)
                {
                    Vector2 span = to - from;
                    // Projects the pixel onto the limb segment, with t clamped to 0..1, so
                    // distance is measured to the nearest point on the segment, including its
                    // endpoints.
                    float t = Mathf.Clamp01(Vector2.Dot(point - from, span) / span.sqrMagnitude);
                    strength = Mathf.Max(strength, 1.5f - Vector2.Distance(point, from + span * t));
                }
                int index = y * width + x;
                // Any strength of 1 or more is fully opaque. A pixel 1.1 px from a limb has
                // strength 0.4, which gives alpha 102.
                byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(strength) * 255f);
                // Alpha is only ever raised, so the second figure of a pair blends with the first
                // instead of erasing its pixels.
                if (alpha > pixels[index].a) pixels[index] = new Color32(235, 234, 219, alpha);
            }
        }
    }

}
