/*
 * Adds a build-menu piece that digs a 4 m pit with a wide wooden stair leading out to the
 * surrounding ground, plus a console command that re-levels an existing pit's floor. Placement
 * runs through Point (snap the cursor hit to a 2 m grid), Validate (find a reachable exit and
 * reject bad terrain, water, protection, buildings, trees, characters or ore), Draw (preview
 * outline) and Build (capture terrain, dig, spawn pieces, roll back on failure). Every spawned
 * piece carries a ZDO marker, scale and wood share that RestorePiece reapplies on load. The repair
 * command finds pits through the same marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimSquad
{
#pragma warning disable 649
    /// <summary>
    /// Pure height and limit arithmetic in the pit's local frame, where z runs along the pit
    /// rotation and 0 is the pit centre.
    /// </summary>
    public static class MiningPitRules
    {
        public const float Depth = 4f, HalfWidth = 3f, MinZ = -3f, MaxZ = 11f;
        /// <summary>
        /// Ramps linearly from top - Depth at z &lt;= 3 up to top at z &gt;= 11; e.g. top 10, z 7
        /// gives 10 - 4 + 0.5 * 4 = 8.
        /// </summary>
        public static float Height(float top, float z) { return top - Depth + Math.Max(0f, Math.Min(1f, (z - 3f) / 8f)) * Depth; }
        /// <summary>
        /// Same clamped ramp, but from bottom at z = 3 to entry at entryZ, so the stair slope
        /// follows the exit that was found.
        /// </summary>
        public static float Profile(float bottom, float entry, float entryZ, float z) { return bottom + (entry - bottom) * Math.Max(0f, Math.Min(1f, (z - 3f) / (entryZ - 3f))); }
        /// <summary>
        /// Each step may climb at most 1 m: bottom 0, entry 2.5 needs at least 3 steps, and entry
        /// must clear bottom by more than 0.2.
        /// </summary>
        public static bool FitsStairs(float bottom, float entry, int steps) { return steps >= 1 && steps <= 12 && entry > bottom + .2f && entry - bottom <= steps; }
        /// <summary>
        /// Splits 20 wood over the pieces, giving the remainder to the first indices; 6 pieces give
        /// 4, 4, 3, 3, 3, 3.
        /// </summary>
        public static int WoodShare(int index, int pieces) { return 20 / pieces + (index < 20 % pieces ? 1 : 0); }
        /// <summary>
        /// A target is allowed only within 7.9 m of the original height, no more than 0.25 above
        /// the current height (so it effectively only lowers), and more than 0.6 above water.
        /// </summary>
        public static bool CanDig(float current, float original, float target, float water) { return !float.IsNaN(original) && !float.IsNaN(current) && target >= original - 7.9f && target <= original + 7.9f && target <= current + .25f && target > water + .6f; }
        /// <summary>
        /// Like CanDig, except landing cells may be raised up to 1.5 m to support the exit floor.
        /// </summary>
        public static bool CanShape(float current, float original, float target, float water, bool landing) { return !float.IsNaN(original) && !float.IsNaN(current) && target >= original - 7.9f && target <= original + 7.9f && target <= current + (landing ? 1.5f : .25f) && target > water + .6f; }
    }
#pragma warning restore 649

    static class MiningPit
    {
        /// <summary>
        /// The menu piece created by AddTool; IsTool compares against it to recognise the pit tool
        /// in the build menu.
        /// </summary>
        internal static Piece Tool;
        internal static bool IsTool(Piece piece) { return piece && piece == Tool; }

        /// <summary>
        /// Builds an inactive template piece costing 20 non-recoverable wood, borrowing the wood
        /// stair icon; it does nothing if either prefab is missing.
        /// </summary>
        internal static void AddTool(PieceTable table)
        {
            var wood = ObjectDB.instance.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();
            var icon = ZNetScene.instance.GetPrefab("wood_stair")?.GetComponent<Piece>();
            if (!wood || !icon) return;
            var go = new GameObject("VS_MiningPitTool"); go.SetActive(false);
            go.transform.SetParent(table.transform, false);
            Tool = go.AddComponent<Piece>();
            Tool.m_name = "Poço de mineração";
            Tool.m_description = "Escava 4 m e instala uma escada larga. Preserva minérios. Desmontar a escada não fecha o buraco.";
            Tool.m_icon = icon.m_icon; Tool.m_enabled = true; Tool.m_canRotate = true; Tool.m_category = Piece.PieceCategory.Misc;
            Tool.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 20, m_recover = false } };
            table.m_pieces.Add(go);
        }

        /// <summary>
        /// Raycasts the mouse against terrain only, up to 400 m, rounds x and z to even metres, and
        /// uses the sampled original height when one is available.
        /// </summary>
        internal static bool Point(Camera camera, Quaternion rotation, out Vector3 point)
        {
            point = default;
            if (!camera || !Physics.Raycast(camera.ScreenPointToRay(Input.mousePosition), out var hit, 400f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)) return false;
            point = new Vector3(Mathf.Round(hit.point.x / 2f) * 2f, hit.point.y, Mathf.Round(hit.point.z / 2f) * 2f);
            if (MiningPitTerrain.Sample(point, out var original, out _)) point.y = original;
            return true;
        }

        /// <summary>
        /// Returns an empty string on success or a player message on the first failed check; plan
        /// is filled in either way.
        /// </summary>
        internal static string Validate(Vector3 point, Quaternion rotation, out MiningPitPlan plan)
        {
            // Defaults assume a 4-step stair exiting at the pit's own surface height, with the
            // floor 4 m below.
            plan = new MiningPitPlan { Point = point, Floor = point.y - MiningPitRules.Depth, Entry = point.y, Steps = 4 };
            if (Character.InInterior(point)) return "Não é possível escavar dentro de dungeons.";
            if (!RegionReadiness.Area(point)) return "Aguarde a área carregar.";
            bool found = false;
            // Probes the ground at local z 5, 7, ... 27 and takes the first spot a z-step stair
            // can reach; e.g. z = 2 samples at 7 m and needs a rise of at most 2 m.
            for (int z = 1; z <= 12; z++)
            {
                if (MiningPitTerrain.Sample(point + rotation * new Vector3(0, 0, 3 + z * 2), out var height, out _)
                    && MiningPitRules.FitsStairs(plan.Floor, height, z)) { plan.Steps = z; plan.Entry = height; found = true; break; }
            }
            if (!found) return "Não há saída alcançável neste lado. Gire a entrada ou reposicione o poço.";
            // The footprint spans local z from -3 to MaxZ, so this is its midpoint and half
            // length; MaxZ 11 gives centre 4 and half length 7.
            float localZ = (plan.MaxZ - 3f) * .5f, halfLength = (plan.MaxZ + 3f) * .5f;
            if (!PrivateArea.CheckAccess(point + rotation * Vector3.forward * localZ, halfLength + 1f, false, false)) return "Área protegida.";
            // Checks every 1 m cell of the 7 m wide footprint against load state, no-build zones,
            // water and dig limits.
            for (int x = -3; x <= 3; x++) for (int z = -3; z <= plan.MaxZ; z++) {
                Vector3 cell = point + rotation * new Vector3(x, 0, z);
                if (!MiningPitTerrain.Sample(cell, out var current, out var original)) return "Aguarde todo o terreno carregar.";
                if (Location.IsInsideNoBuildLocation(cell)) return "Escavação proibida neste local.";
                float target = plan.DigHeight(z);
                if (target <= ZoneSystem.instance.m_waterLevel + .6f) return "O fundo do poço ficaria submerso.";
                // Cells within 4 m of the exit count as landing, so they may be raised to support
                // the exit floor.
                if (!MiningPitRules.CanShape(current, original, target, ZoneSystem.instance.m_waterLevel, z >= plan.EntryZ - 4f))
                    return "O relevo ultrapassa o limite de escavação ou deixa a saída sem apoio. Gire ou reposicione o poço.";
            }
            var centre = point + rotation * new Vector3(0, 0, localZ); centre.y = (plan.Floor + plan.Entry) * .5f;
            // Excludes terrain and water layers; the box reaches 4 m above and below the stair
            // span so that any piece, tree or log near the cut blocks the dig.
            foreach (var hit in Physics.OverlapBox(centre, new Vector3(3.4f, (plan.Entry - plan.Floor) * .5f + 4f, halfLength + .4f), rotation, ~LayerMask.GetMask("terrain", "water"), QueryTriggerInteraction.Ignore))
            {
                if (hit.GetComponentInParent<Piece>()) return "Há uma construção na área de escavação ou entrada.";
                if (hit.GetComponentInParent<TreeBase>() || hit.GetComponentInParent<TreeLog>()) return "Retire as árvores ou troncos da área antes de escavar.";
            }
            foreach (var character in Character.GetAllCharacters())
            {
                if (!character || character.IsDead()) continue;
                // Moves each living character into pit-local space, giving a small margin around
                // the footprint plus a vertical band.
                var local = Quaternion.Inverse(rotation) * (character.transform.position - point);
                if (Mathf.Abs(local.x) < 3.5f && local.z > -3.5f && local.z < plan.MaxZ + .5f
                    && character.transform.position.y > plan.Floor - 2f && character.transform.position.y < Mathf.Max(point.y, plan.Entry) + 4f)
                    return "Afaste os personagens da área antes de escavar.";
            }
            // Samples every 2 m along the stair line just above the stair height, so ore that
            // would intersect the steps is preserved by refusing the placement.
            for (int z = 4; z < plan.EntryZ; z += 2)
            {
                var p = point + rotation * new Vector3(0, 0, z); p.y = plan.Height(z) + .35f;
                foreach (var hit in Physics.OverlapBox(p, new Vector3(1.95f, .5f, .95f), rotation, ~LayerMask.GetMask("terrain", "water"), QueryTriggerInteraction.Ignore))
                    if (FiniteOre.Find(hit) || hit.GetComponentInParent<MineRock>() || hit.GetComponentInParent<MineRock5>()) return "Um minério bloqueia a escada. Gire ou reposicione o poço.";
            }
            return "";
        }

        /// <summary>
        /// Runs on every Awake of a tagged piece to reapply the saved scale, make its wood share
        /// refundable on deconstruction, and clear both wear flags; untagged objects are left
        /// alone.
        /// </summary>
        internal static void RestorePiece(ZNetView view)
        {
            if (!view || !view.IsValid()) return;
            var zdo = view.GetZDO(); if (!zdo.GetBool("vs_mining_pit", false)) return;
            view.transform.localScale = zdo.GetVec3("vs_pit_scale", Vector3.one);
            var piece = view.GetComponent<Piece>(); var wood = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Wood")?.GetComponent<ItemDrop>() : null;
            if (piece && wood) piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = zdo.GetInt("vs_pit_wood", 2), m_recover = true } };
            var wear = view.GetComponent<WearNTear>();
            if (wear) { wear.m_noSupportWear = false; wear.m_noRoofWear = false; }
        }

        /// <summary>
        /// Revalidates at build time and throws with the player message on failure, so a stale
        /// preview cannot dig.
        /// </summary>
        internal static void Build(Vector3 point, Quaternion rotation, Player owner)
        {
            var stairs = ZNetScene.instance.GetPrefab("wood_stair"); var floor = ZNetScene.instance.GetPrefab("wood_floor");
            if (!stairs || !floor) throw new InvalidOperationException("Peças da escada indisponíveis.");
            if (Validate(point, rotation, out var plan) is var error && error != "") throw new InvalidOperationException(error);
            // Terrain is captured before any change so the catch block can restore it.
            var snapshots = MiningPitTerrain.Capture(plan, rotation);
            var created = new List<GameObject>(); int pieceIndex = 0;
            // Spawns one piece, tracks it for rollback and tags its ZDO; pieceIndex advances on
            // each call so the Steps + 2 shares sum to 20 wood.
            void Create(GameObject prefab, Vector3 local, Quaternion facing, Vector3 scale)
            {
                var go = Object.Instantiate(prefab, point + rotation * local, facing);
                created.Add(go); var view = go.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) throw new InvalidOperationException("A escada não criou dados persistentes.");
                view.m_persistent = true; var zdo = view.GetZDO(); zdo.Persistent = true;
                zdo.Set("vs_mining_pit", true); zdo.Set("vs_pit_scale", scale); zdo.Set("vs_pit_wood", MiningPitRules.WoodShare(pieceIndex++, plan.Steps + 2));
                view.SetLocalScale(scale); go.GetComponent<Piece>().SetCreator(owner.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                // Applies the refundable cost and wear flags right away instead of waiting for the
                // next load.
                RestorePiece(view);
            }
            try
            {
                MiningPitTerrain.Dig(plan, rotation, snapshots);
                // Step i sits i * 2 m back from the exit toward the pit and (i + 1) * Rise below
                // the entry, is turned 180 degrees, and is scaled vertically to Rise.
                for (int i = 0; i < plan.Steps; i++) Create(stairs, new Vector3(0f, plan.Entry - point.y - (i + 1) * plan.Rise, plan.EntryZ - 1f - i * 2f), rotation * Quaternion.Euler(0, 180, 0), new Vector3(2f, plan.Rise, 1f));
                // Two 1 m offset floor pieces form a 2 m wide landing just beyond the top step.
                foreach (float x in new[] { -1f, 1f }) Create(floor, new Vector3(x, plan.Entry - point.y - .1f, plan.EntryZ + 1f), rotation, Vector3.one);
                // Pushes the new transforms into physics so that later queries see the new
                // colliders immediately.
                Physics.SyncTransforms();
            }
            catch (Exception first)
            {
                // Rolls back by destroying pieces created so far; if restoring the terrain also
                // fails, both errors are raised together, otherwise the original exception
                // propagates.
                foreach (var item in created) if (item) ZNetScene.instance.Destroy(item);
                try { MiningPitTerrain.Restore(snapshots); } catch (Exception rollback) { throw new AggregateException("Falha ao restaurar o terreno do poço.", first, rollback); }
                throw;
            }
        }

        /// <summary>
        /// Draws a screen-space GUI line by rotating the GUI matrix around the start point; it
        /// skips lines with either end behind the camera.
        /// </summary>
        static void Line(Camera camera, Vector3 from, Vector3 to, Color color, bool dashed = false)
        {
            var a = camera.WorldToScreenPoint(from); var b = camera.WorldToScreenPoint(to);
            if (a.z <= 0 || b.z <= 0) return;
            // GUI y runs downward while screen y runs upward, hence the flip.
            var start = new Vector2(a.x, Screen.height - a.y); var delta = new Vector2(b.x, Screen.height - b.y) - start;
            var matrix = GUI.matrix; var old = GUI.color; GUI.color = color; GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, start);
            // Dashes are 7 px segments every 12 px, 2 px thick; solid lines are 3 px.
            if (dashed) for (float d = 0; d < delta.magnitude; d += 12f) GUI.DrawTexture(new Rect(start.x + d, start.y, Mathf.Min(7f, delta.magnitude - d), 2f), Texture2D.whiteTexture);
            else GUI.DrawTexture(new Rect(start.x, start.y, delta.magnitude, 3f), Texture2D.whiteTexture);
            GUI.matrix = matrix; GUI.color = old;
        }

        /// <summary>
        /// Draws only during the Repaint event, colouring the preview green when valid and red
        /// otherwise.
        /// </summary>
        internal static void Draw(Camera camera, MiningPitPlan plan, Quaternion rotation, bool valid)
        {
            if (!camera || plan == null || Event.current.type != EventType.Repaint) return;
            var p = plan.Point;
            Vector3 P(float x, float z, float height) { var v = p + rotation * new Vector3(x, 0, z); v.y = height; return v; }
            Vector3 Surface(float x, float z) { var v = P(x, z, p.y); if (MiningPitTerrain.Sample(v, out var height, out _)) v.y = height + .15f; return v; }
            var c = valid ? new Color(.2f, 1, .45f) : new Color(1, .25f, .2f);
            // Outline follows the terrain surface, raised 0.15 m, from the back wall to the exit.
            var p0 = Surface(-3, -3); var p1 = Surface(3, -3); var p2 = Surface(3, plan.EntryZ); var p3 = Surface(-3, plan.EntryZ);
            Line(camera, p0, p1, c); Line(camera, p1, p2, c); Line(camera, p2, p3, c); Line(camera, p3, p0, c);
            // Dashed stair edges run from the floor at z 3 to the entry at EntryZ, with the pit
            // floor outline behind them.
            Line(camera, P(-2, 3, plan.Floor), P(-2, plan.EntryZ, plan.Entry), c, true); Line(camera, P(2, 3, plan.Floor), P(2, plan.EntryZ, plan.Entry), c, true);
            Line(camera, P(-3, -3, plan.Floor), P(3, -3, plan.Floor), c, true); Line(camera, P(-3, -3, plan.Floor), P(-3, 3, plan.Floor), c, true); Line(camera, P(3, -3, plan.Floor), P(3, 3, plan.Floor), c, true);
            // Crossbars every 2 m at Height(z) hint at the steps.
            for (int z = 3; z <= plan.EntryZ; z += 2) Line(camera, P(-2, z, plan.Height(z)), P(2, z, plan.Height(z)), c, true);
            // An arrow on the exit points back toward the pit to show which way the stair faces.
            Line(camera, P(0, plan.EntryZ + 4, plan.Entry + .2f), P(0, plan.EntryZ, plan.Entry + .2f), c);
            Line(camera, P(0, plan.EntryZ, plan.Entry + .2f), P(-1, plan.EntryZ + 1.5f, plan.Entry + .2f), c);
            Line(camera, P(0, plan.EntryZ, plan.Entry + .2f), P(1, plan.EntryZ + 1.5f, plan.Entry + .2f), c);
        }
    }

    /// <summary>
    /// Both Awake hooks call RestorePiece, so tagged pieces regain their state whichever component
    /// wakes.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), "Awake")] static class RestoreMiningPitPiece { static void Postfix(ZNetView __instance) => MiningPit.RestorePiece(__instance); }
    [HarmonyPatch(typeof(WearNTear), "Awake")] static class RestoreMiningPitWear { static void Postfix(WearNTear __instance) => MiningPit.RestorePiece(__instance.GetComponent<ZNetView>()); }

    static class MiningPitRepair
    {
        /// <summary>
        /// True only for marked pieces whose prefab is the wood stair.
        /// </summary>
        static bool Stair(WearNTear wear)
        {
            var view = wear ? wear.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.GetZDO().GetBool("vs_mining_pit", false) && view.GetZDO().GetPrefab() == "wood_stair".GetStableHashCode();
        }

        internal static string Run(Vector3 focus)
        {
            var stairs = WearNTear.GetAllInstances().Where(Stair).ToArray();
            // 625 is 25 squared, so only tagged stairs within 25 m of the focus are considered,
            // nearest first.
            var bottom = stairs.Where(s => (s.transform.position - focus).sqrMagnitude < 625f).OrderBy(s => (s.transform.position - focus).sqrMagnitude).FirstOrDefault();
            if (!bottom) return "Aproxime a câmera do poço que deseja nivelar (até 25 m).";
            // Walks at most 12 times to the step 2 m ahead along its forward and one scale-height
            // lower, matching within about 0.3 m and 1 degree, which ends on the lowest step.
            for (int n = 0; n < 12; n++)
            {
                float height = bottom.transform.localScale.y;
                var next = bottom.transform.position + bottom.transform.forward * 2f - Vector3.up * height;
                var upper = stairs.FirstOrDefault(s => s != bottom && (s.transform.position - next).sqrMagnitude < .1f && Quaternion.Angle(s.transform.rotation, bottom.transform.rotation) < 1f);
                if (!upper) break;
                bottom = upper;
            }
            // Undoes the 180 degree turn given to stair pieces to recover the pit rotation.
            var rotation = bottom.transform.rotation * Quaternion.Euler(0f, 180f, 0f);
            // Places the floor centre 4 m from the lowest step toward the pit, 0.1 m below that
            // step's base.
            var point = bottom.transform.position - rotation * Vector3.forward * 4f; point.y = bottom.transform.position.y - .1f;
            if (!PrivateArea.CheckAccess(point, 5f, false, false)) return "Área protegida.";
            // Checks a 7 by 7 m floor against load state, no-build zones, the 7.9 m limit and
            // water.
            for (int x = -3; x <= 3; x++) for (int z = -3; z <= 3; z++)
            {
                var cell = point + rotation * new Vector3(x, 0, z);
                if (!MiningPitTerrain.Sample(cell, out _, out var original)) return "Aguarde o terreno do poço carregar.";
                if (Location.IsInsideNoBuildLocation(cell)) return "Escavação proibida neste local.";
                if (point.y < original - 7.9f || point.y > original + 7.9f || point.y <= ZoneSystem.instance.m_waterLevel + .6f) return "Não foi possível nivelar dentro dos limites de terreno e água.";
            }
            foreach (var character in Character.GetAllCharacters())
            {
                if (!character || character.IsDead()) continue;
                var local = Quaternion.Inverse(rotation) * (character.transform.position - point);
                if (Mathf.Abs(local.x) < 3.2f && Mathf.Abs(local.z) < 3.2f) return "Afaste os personagens do fundo do poço antes de nivelar.";
            }
            // Pieces carrying the pit marker, such as the stair, are ignored; any other piece near
            // the floor blocks leveling.
            foreach (var collider in Physics.OverlapBox(point + Vector3.up * 2f, new Vector3(3f, 5f, 3f), rotation, ~LayerMask.GetMask("terrain", "water"), QueryTriggerInteraction.Ignore))
            {
                var piece = collider.GetComponentInParent<Piece>();
                if (piece)
                {
                    var view = piece.GetComponent<ZNetView>();
                    if (!view || !view.IsValid() || !view.GetZDO().GetBool("vs_mining_pit", false)) return "Retire as construções colocadas no fundo antes de nivelar.";
                }
            }
            MiningPitTerrain.LevelFloor(point, rotation);
            return "Fundo do poço nivelado. Escada e minérios preservados.";
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class MiningPitRepairCommand
    {
        /// <summary>
        /// InitTerminal can run more than once, so the flag stops the command from being registered
        /// twice.
        /// </summary>
        static bool registered;
        static void Postfix()
        {
            if (registered) return; registered = true;
            new Terminal.ConsoleCommand("squad_poco_nivelar", "Nivela o fundo do poço marcado pelo mod mais próximo da câmera, sem custo", args =>
            {
                if (!Plugin.Ready || !Player.m_localPlayer) { args.Context.AddString("Entre num mundo singleplayer."); return; }
                // In strategic view the camera focus is used; otherwise the player's position is
                // used. Failures are logged and reported to the console.
                try { args.Context.AddString(MiningPitRepair.Run(Plugin.Strategic ? Plugin.Instance.ViewFocus : Player.m_localPlayer.transform.position)); }
                catch (Exception e) { Plugin.Instance.ConstructionLog("Falha ao nivelar fundo do poço: " + e); args.Context.AddString("Não foi possível nivelar; consulte o log."); }
            });
        }
    }
}
