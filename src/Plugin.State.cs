/*
 * Groups grid-cell footprint helpers, the shared state fields of the Plugin partial class, and a
 * Harmony patch around Humanoid.BlockAttack. AreaFootprint collects unique integer cells in
 * first-insertion order, so cells added earlier come first when Cells is read. Plugin's static
 * FieldInfo and MethodInfo handles are looked up once for private game members, and its instance
 * collections and buffers are kept for reuse. AutomaticParry shifts a humanoid's block timer
 * before BlockAttack runs and puts the saved value back once the call ends, whether or not it
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimSquad
{
    public readonly struct AreaCell
    {
        public readonly int X;
        public readonly int Y;

        public AreaCell(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Pairs a hash set with a list: the set gives constant-time lookups and blocks duplicates, and
    /// the list keeps the order the cells arrived in.
    /// </summary>
    public sealed class AreaFootprint
    {
        private readonly HashSet<long> keys = new HashSet<long>();
        private readonly List<AreaCell> cells = new List<AreaCell>();

        public System.Collections.Generic.IReadOnlyList<AreaCell> Cells => cells;

        /// <summary>
        /// Puts x in the upper 32 bits and y, as unsigned, in the lower 32 bits, so every (x, y)
        /// pair gets a different key, negatives included; for example, x=1 and y=-1 give
        /// 0x1_FFFF_FFFF.
        /// </summary>
        private static long Key(int x, int y)
        {
            return ((long)x << 32) ^ (uint)y;
        }

        public bool Contains(int x, int y)
        {
            return keys.Contains(Key(x, y));
        }

        public void Clear()
        {
            keys.Clear();
            cells.Clear();
        }

        /// <summary>
        /// The set's Add returns false for a key it already holds, so a repeated cell keeps its
        /// first place and is never listed twice.
        /// </summary>
        public void Add(int x, int y)
        {
            if (keys.Add(Key(x, y)))
                cells.Add(new AreaCell(x, y));
        }

        /// <summary>
        /// Clears first, then adds the occupied cells, then widens outward one step at a time
        /// across all of them. Each pass adds only cells not reached by an earlier step, so Cells
        /// is ordered by square-ring distance to the nearest occupied cell. One occupied cell with
        /// radius 1 gives the centre followed by 8 neighbours. A radius of 0 or less keeps only the
        /// occupied cells.
        /// </summary>
        public void Prioritize(System.Collections.Generic.IReadOnlyList<AreaCell> occupied, int radius)
        {
            Clear();
            foreach (AreaCell cell in occupied)
                Add(cell.X, cell.Y);
            for (int step = 1; step <= radius; step++)
                foreach (AreaCell cell in occupied)
                    Around(cell.X, cell.Y, step);
        }

        /// <summary>
        /// Adds the full square of side 2*radius+1 around (x, y), so radius 2 gives 25 cells. The
        /// centre is added before the loops so it is listed first. With a negative radius the loops
        /// do not run and only the centre is added.
        /// </summary>
        public void Around(int x, int y, int radius)
        {
            Add(x, y);
            for (int dx = -radius; dx <= radius; dx++)
                for (int dy = -radius; dy <= radius; dy++)
                    Add(x + dx, y + dy);
        }
    }
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private static readonly FieldInfo Picked = AccessTools.Field(typeof(Pickable), "m_picked");
        private static readonly FieldInfo PickedItem = AccessTools.Field(typeof(PickableItem), "m_picked");
        private readonly List<AltItem> altItems = new List<AltItem>();
        private readonly List<AltItem> altRects = new List<AltItem>();
        private readonly HashSet<Component> altSeen = new HashSet<Component>();
        private readonly HashSet<long> altCells = new HashSet<long>();
        private readonly Collider[] altBuffer = new Collider[1024];
        private string constructionTool = "Hammer";
        private readonly BuildResources buildResources = new BuildResources();
        private string buildReason = "";
        private readonly DemolitionHighlight demolitionHighlight = new DemolitionHighlight();
        private readonly Dictionary<ZDOID, ZNetView> pendingDemolition = new Dictionary<ZDOID, ZNetView>();
        private readonly List<ZDOID> oldDemolition = new List<ZDOID>();
        private readonly List<Container> demolitionContainers = new List<Container>();
        private readonly HashSet<string> missingEquipment = new HashSet<string>();
        private int houseValidationRotation = -1;
        private readonly Vector3[] tooltipCorners = new Vector3[4];
        private int versionMenuScene = int.MinValue;
        private int pitValidatedRotation = -1;
        private int characterEscapeFrame = -1;
        private static readonly FieldInfo TooltipObject = AccessTools.Field(typeof(UITooltip), "m_tooltip");
        private static readonly FieldInfo TooltipOwner = AccessTools.Field(typeof(UITooltip), "m_current");
        /// <summary>
        /// Matches any angle-bracketed span that contains no '&gt;', so replacing matches with an
        /// empty string turns "&lt;b&gt;Axe&lt;/b&gt;" into "Axe".
        /// </summary>
        private static readonly Regex TooltipTags = new Regex("<[^>]*>", RegexOptions.Compiled);
        private sealed class UiBuildStock
        {
            public Vector3 Point;
            public Character Preferred;
            public float Until;
            /// <summary>
            /// Readonly, so each UiBuildStock keeps a single BuildResources instance for its whole
            /// lifetime.
            /// </summary>
            public readonly BuildResources Stock = new BuildResources();
        }
        /// <summary>
        /// One entry per string key; a key that is stored again replaces the earlier UiBuildStock.
        /// </summary>
        private readonly Dictionary<string, UiBuildStock> buildUiStocks = new Dictionary<string, UiBuildStock>();
        private float zoom = 22f;
        private float pitch = 60f;
        private float encounterTimer = 60f;
        private readonly ModifierTap shiftTap = new ModifierTap();
        private readonly HashSet<Character> group = new HashSet<Character>();
        private readonly List<Character> roster = new List<Character>();
        private readonly HashSet<Character> rosterSeen = new HashSet<Character>();
        private int rosterFrame = -1;
        private static readonly string[] MedicalCommands = { "Conversar", "Seguir", "Curar", "Alimentar", "Carregar", "Soltar", "Inventário", "Finalizar", "Atacar" };
        private readonly List<Skills.Skill> panelSkillRows = new List<Skills.Skill>();
        private readonly Dictionary<Skills.SkillType, string> panelSkillNames = new Dictionary<Skills.SkillType, string>();
        /// <summary>
        /// Has five slots, the same length as HudBlockWidths, so the two arrays line up by index.
        /// </summary>
        private readonly Rect[] hudBlocks = new Rect[5];
        private static readonly Color[] regionalColors = { new Color(0.15f, 0.39f, 0.14f), new Color(0.85f, 0.72f, 0.2f), new Color(0.62f, 0.12f, 0.1f) };
        private static readonly Color PanelAccent = new Color(0.28f, 0.82f, 0.88f);
        private static readonly Color PanelMuted = new Color(0.65f, 0.66f, 0.63f);
        /// <summary>
        /// Only the first two blocks are given widths; the last three start at zero.
        /// </summary>
        private static readonly float[] HudBlockWidths = { 348f, 145f, 0f, 0f, 0f };
        private static readonly FieldInfo SmallMap = AccessTools.Field(typeof(Minimap), "m_mapImageSmall");
        private static readonly FieldInfo LargeMap = AccessTools.Field(typeof(Minimap), "m_mapImageLarge");
        private static readonly FieldInfo PixelSize = AccessTools.Field(typeof(Minimap), "m_pixelSize");
        private static readonly FieldInfo TextureSize = AccessTools.Field(typeof(Minimap), "m_textureSize");
        private static readonly FieldInfo LargeRoot = AccessTools.Field(typeof(Minimap), "m_largeRoot");
        private static readonly FieldInfo SmallNames = AccessTools.Field(typeof(Minimap), "m_pinNameRootSmall");
        private static readonly FieldInfo LargeNames = AccessTools.Field(typeof(Minimap), "m_pinNameRootLarge");
        private static readonly FieldInfo DeathPin = AccessTools.Field(typeof(Minimap), "m_deathPin");
        /// <summary>
        /// Index 0 is the small-map marker field and index 1 is the large-map marker field.
        /// </summary>
        private static readonly FieldInfo[] SurvivorMarkers = { AccessTools.Field(typeof(Minimap), "m_smallMarker"), AccessTools.Field(typeof(Minimap), "m_largeMarker") };
        private static readonly MethodInfo CreateName = AccessTools.Method(typeof(Minimap), "CreateMapNamePin");
        private readonly Dictionary<string, Minimap.PinData> mapPins = new Dictionary<string, Minimap.PinData>();
        private readonly HashSet<string> deadMapMembers = new HashSet<string>();
        private readonly Dictionary<string, Minimap.PinData> deathMapPins = new Dictionary<string, Minimap.PinData>();
        private readonly Dictionary<string, MapRecord> sessionDeaths = new Dictionary<string, MapRecord>();
        private readonly HashSet<string> removedDeaths = new HashSet<string>();
        private MapRecords records = new MapRecords();
        private readonly Dictionary<GameObject, bool> nativeMapMarkers = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Three names in a fixed order that matches the three slots of stealthSprites.
        /// </summary>
        private static readonly string[] stealthIconNames = { "sneak_hidden", "sneak_alerted", "sneak_detected" };
        private readonly Sprite[] stealthSprites = new Sprite[3];
        private bool cameraTracksUnit = true;
        private readonly RaycastHit[] cameraSupports = new RaycastHit[24];
        private readonly List<WorldMessage> worldMessages = new List<WorldMessage>();
        private sealed class WorldMessage
        {
            public Character Source;
            public Vector3 Point;
            public string Text;
            public float Until;
            public bool Speech;
            public Dictionary<string, int> Levels;
            public Dictionary<int, int> Reputation;
        }
        private sealed class AltItem
        {
            public Component Target;
            public string Text;
            public Rect Rect;
            public float Distance;
        }

    }
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class AutomaticParry
    {
        private static readonly FieldInfo Timer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        /// <summary>
        /// __state stays null unless the timer is actually changed, and the finalizer uses that
        /// null to skip restoring. The prefix exits early if there is no Defense component, if
        /// AllowPerfect is true, or if IsGuarding reports false. Only a timer in [0, 0.25) is saved
        /// and replaced with 0.26, so BlockAttack sees a value outside that range. A timer of 0.1
        /// is saved, becomes 0.26 for the call, and is restored to 0.1 afterwards, while a negative
        /// timer or one at or above 0.25 is left alone.
        /// </summary>
        private static void Prefix(Humanoid __instance, out float? __state)
        {
            __state = null;
            var defense = __instance.GetComponent<Defense>();
            if (!defense || defense.AllowPerfect || !Defense.IsGuarding(__instance))
                return;
            float timer = (float)Timer.GetValue(__instance);
            if (!(timer >= 0f && timer < 0.25f))
                return;
            __state = timer;
            Timer.SetValue(__instance, 0.26f);
        }
        /// <summary>
        /// Runs after BlockAttack whether it returned or threw, so the real timer value is always
        /// put back. The instance check skips a destroyed Unity object. Returning __exception
        /// passes any thrown exception on unchanged, and null means there was none.
        /// </summary>
        private static Exception Finalizer(Humanoid __instance, float? __state, Exception __exception)
        {
            if (__state.HasValue && __instance)
                Timer.SetValue(__instance, __state.Value);
            return __exception;
        }
    }}
