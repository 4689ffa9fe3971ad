/*
 * Drives one character toward a goal, one Tick at a time. If NativeStep is set, each step goes to
 * the game's own movement, with a door-approach fallback on land and a direct swim step in water.
 * Otherwise the code asks Pathfinding for a route every 2 s and steers along its waypoints itself.
 * Callers issue Move or MoveMap and then Tick each frame, and Stop ends movement with a status
 * text that stall timers also trigger. NavigationObstacles records local changes and, when Refresh
 * is given the same Pathfinding, backdates nearby navmesh tiles so the game rebuilds them.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ValheimSquad
{
    public sealed class Navigation
    {
        /// <summary>
        /// Shared by every instance; a null hook simply skips that feature.
        /// </summary>
        public static System.Func<Character, Vector3, bool> OpenDoor;
        public static System.Func<Vector3, bool> NearChangedObstacle;
        public static System.Func<Character, Vector3, Vector3?> FindDoorApproach;

        readonly Character unit;
        Vector3 goal;
        /// <summary>
        /// Last position that counted as progress. Stall time grows while the unit stays within 0.2
        /// m of it horizontally.
        /// </summary>
        Vector3 progressAnchor;
        Vector3 mapDestination;
        /// <summary>
        /// Non-null only during a MoveMap. Move clears it, so a plain Move cancels map routing.
        /// </summary>
        System.Func<Vector3, Vector3, Vector3> mapSegment;
        /// <summary>
        /// retry, stalled and the door timers count down or up by dt in Tick.
        /// </summary>
        float retry;
        float stalled;
        float doorScan;
        float doorApproachRemaining;
        float doorRetry;
        Vector3 doorApproach;
        readonly List<Vector3> path = new();
        /// <summary>
        /// Index of the next unreached waypoint in path.
        /// </summary>
        int index;
        int failures;
        float nextObstacleRetry;
        bool wasSwimming;
        /// <summary>
        /// True when path holds a single direct swim target instead of a computed route.
        /// </summary>
        bool swimmingFallback;

        public bool Active { get; private set; }
        public MovementMode Mode { get; set; } = MovementMode.Normal;
        /// <summary>
        /// Setting false always returns to Normal, even from Walk.
        /// </summary>
        public bool Running
        {
            get { return Mode == MovementMode.Sprint; }
            set { Mode = value ? MovementMode.Sprint : MovementMode.Normal; }
        }
        /// <summary>
        /// Passed to GetPath as its full-path requirement.
        /// </summary>
        public bool RequireFullPath { get; set; } = true;
        public System.Func<bool> CanSprint { get; set; }
        public System.Func<Vector3, Vector3, bool> CanSwimStep { get; set; }
        // Passo pelo movimento nativo do jogo: recebe o intervalo, o destino e
        // se deve correr; devolve true quando houve rota.
        public System.Func<float, Vector3, bool, bool> NativeStep { get; set; }
        public System.Action ResetNativePath { get; set; }
        public System.Action<Vector3> SwimStep { get; set; }
        public System.Action<Vector3, bool, bool> ApplyMovement { get; set; }
        public bool HorizontalWaypoints { get; set; }
        public System.Func<bool> IsStealth { get; set; }
        public System.Action<string> ReportFailure { get; set; }
        public string Status { get; private set; } = "Parado";

        public Navigation(Character character)
        {
            unit = character;
        }

        /// <summary>
        /// A new point within 0.75 m of the active goal is ignored, so repeated orders do not reset
        /// progress. Otherwise every counter and the path are cleared, and retry at zero makes the
        /// next Tick plan at once.
        /// </summary>
        public void Move(Vector3 point)
        {
            mapSegment = null;
            if (Active && Vector3.Distance(goal, point) < 0.75f) return;
            doorApproachRemaining = 0f;
            doorRetry = 0f;
            goal = point;
            Active = true;
            retry = 0;
            stalled = 0;
            failures = 0;
            path.Clear();
            progressAnchor = unit.transform.position;
            Status = "Buscando caminho";
            ResetNativePath?.Invoke();
        }

        // Destino de mapa usa rotas: cada trecho é calculado por segment a
        // partir da posição atual até o destino final.
        public void MoveMap(Vector3 point, System.Func<Vector3, Vector3, Vector3> segment)
        {
            // Move clears mapSegment, so it has to be set after the call. Move may keep the old
            // goal if the new segment end is within 0.75 m, but mapDestination is always updated.
            Move(segment(unit.transform.position, point));
            mapDestination = point;
            mapSegment = segment;
        }

        public void Stop(string status = "Parado")
        {
            mapSegment = null;
            // Reports only while active, only in self-pathfinding mode, and only for the three
            // failure statuses matched by prefix. In native mode Tick reports before calling Stop,
            // so nothing is sent twice.
            if (Active && NativeStep == null && (status.StartsWith("Caminho bloqueado")
                || status.StartsWith("Nado bloqueado") || status.StartsWith("Sem caminho")))
                ReportFailure?.Invoke(status + " origem=" + unit.transform.position
                    + " destino=" + goal + " nadando=" + unit.IsSwimming());
            Active = false;
            path.Clear();
            unit.SetMoveDir(Vector3.zero);
            unit.SetRun(false);
            Status = status;
        }

        /// <summary>
        /// Swimming ignores height: from (0,0,0) to (3,5,4) gives about 7.07 normally and 5 when
        /// flattened.
        /// </summary>
        static float Distance(Vector3 a, Vector3 b, bool swimming)
        {
            var d = a - b;
            if (swimming) d.y = 0f;
            return (float)System.Math.Sqrt(d.sqrMagnitude);
        }

        public void Tick(float dt)
        {
            // Death of the unit ends an active order.
            if (!Active || unit.IsDead()) { if (Active) Stop(); return; }
            var position = unit.transform.position;

            // Obstáculos alterados por perto forçam uma nova rota.
            if (nextObstacleRetry > 0f) nextObstacleRetry -= dt;
            // Replanning for a changed obstacle happens at most every 0.25 s.
            if (nextObstacleRetry <= 0f && (NearChangedObstacle?.Invoke(position) ?? false))
            {
                nextObstacleRetry = 0.25f;
                retry = 0f;
                doorApproachRemaining = doorRetry = 0f;
                ResetNativePath?.Invoke();
            }

            // Abertura de portas roda antes do movimento, em cadência própria.
            doorApproachRemaining -= dt; doorRetry -= dt;
            doorScan -= dt;
            // Doors are checked every 0.4 s. A door that opens resets the failure and stall
            // counters and forces a new route.
            if (doorScan <= 0f)
            {
                doorScan = 0.4f;
                if (OpenDoor?.Invoke(unit, goal) == true)
                {
                    retry = 0f; failures = 0; stalled = 0;
                    doorApproachRemaining = doorRetry = 0f;
                    path.Clear(); ResetNativePath?.Invoke();
                }
            }

            bool swimming = unit.IsSwimming();
            bool inWater = swimming || unit.InWater();
            // Entering or leaving the water invalidates the route and restarts the stall tracking.
            if (swimming != wasSwimming) { wasSwimming = swimming; retry = 0; path.Clear(); failures = 0; stalled = 0; progressAnchor = position; ResetNativePath?.Invoke(); }
            // While swimming toward a goal less than 2 m above, arrival ignores height. At y=10, a
            // goal at y=11.5 is compared flat, while one at y=13 uses full 3D distance.
            bool combatWater = swimming && goal.y < position.y + 2f;
            if (Distance(position, goal, combatWater) < 1.2f)
            {
                // Num destino de mapa, o trecho seguinte é calculado até que o
                // destino final esteja próximo na horizontal.
                if (mapSegment != null && Distance(mapDestination, position, true) > 2f)
                {
                    MoveMap(mapDestination, mapSegment);
                }
                else { Stop("Destino alcançado"); return; }
            }
            if (NativeStep != null)
            {
                // Sprint is allowed only out of water, outside stealth, in Sprint mode, and if
                // CanSprint allows it; a null CanSprint counts as allowed.
                bool nativeSprint = !inWater && IsStealth?.Invoke() != true && Mode == MovementMode.Sprint &&
                    (CanSprint?.Invoke() ?? true);
                unit.SetWalk(!inWater && Mode == MovementMode.Walk);
                // While a door approach is still timed, it becomes the target instead of the goal.
                bool movedNative = NativeStep(dt, doorApproachRemaining > 0f
                    ? doorApproach : goal, nativeSprint);
                // Sem rota nativa em terra, tenta seguir até a aproximação de
                // uma porta.
                if (!movedNative && !inWater)
                {
                    // Looks up a door approach at most once per second and follows any result for
                    // 1 s.
                    if (doorApproachRemaining <= 0f && doorRetry <= 0f)
                    {
                        doorRetry = 1f;
                        var approach = FindDoorApproach?.Invoke(unit, goal);
                        if (approach.HasValue)
                        {
                            doorApproach = approach.Value;
                            doorApproachRemaining = 1f;
                            ResetNativePath?.Invoke();
                        }
                    }
                    if (doorApproachRemaining > 0f)
                        movedNative = NativeStep(dt, doorApproach, nativeSprint);
                }
                // The direct swim step is used only when the native step found no route.
                if (inWater && !movedNative && CanSwimStep != null && CanSwimStep(position, goal))
                    SwimStep?.Invoke(goal);
                Status = inWater ? "Navegando na água" : movedNative ? MovementModes.Label(Mode) : "Aguardando rota nativa";
                if (Distance(position, progressAnchor, true) > 0.2f) { progressAnchor = position; stalled = 0; }
                else stalled += dt;
                // In native mode the unit gives up after 10 s without progress in water, or 7 s on
                // land.
                if (stalled > (inWater ? 10 : 7))
                {
                    string reason = inWater ? "Nado bloqueado — dê nova ordem" : "Caminho bloqueado - dê nova ordem",
                        diagnostic = reason + " origem=" + position + " destino=" + goal + " nadando=" + swimming + " água=" + inWater + " rota=" + movedNative;
                    ReportFailure?.Invoke(diagnostic);
                    Stop(reason);
                }
                return;
            }

            // Self-pathfinding mode asks for a new route every 2 s.
            retry -= dt;
            if (retry <= 0f)
            {
                retry = 2f;
                path.Clear();
                index = 0;
                // Counts as found only if the returned path is non-empty.
                bool found = Pathfinding.instance &&
                    Pathfinding.instance.GetPath(
                        position, goal, path,
                        Pathfinding.AgentType.Humanoid,
                        RequireFullPath, true, false) && path.Count > 0;
                swimmingFallback = false;
                if (!found)
                {
                    // Fallbacks in order: a direct swim target while swimming, then a door
                    // approach when not in water. Otherwise the unit stands still. With a retry
                    // every 2 s, the fifth failure comes about 8 s after the first.
                    if (swimming && CanSwimStep != null && CanSwimStep(position, goal))
                    {
                        path.Add(goal);
                        failures = 0;
                        swimmingFallback = true;
                    }
                    else if (!inWater && FindDoorApproach?.Invoke(unit, goal) is Vector3 approach)
                    {
                        // Sem rota direta, segue até a aproximação da porta.
                        path.Add(approach);
                        failures = 0;
                    }
                    else
                    {
                        unit.SetMoveDir(Vector3.zero); unit.SetRun(false);
                        if (++failures >= 5)
                            Stop("Sem caminho acessível");
                        return;
                    }
                }
                else failures = 0;
            }
            // Also covers the ticks between retries after a failed search, when path stays empty.
            if (path.Count == 0) return;

            // O passo de nado direto só vale enquanto o segmento continuar
            // permitido; caso contrário, para e recalcula a rota.
            if (swimmingFallback && (CanSwimStep == null || !CanSwimStep(position, goal)))
            {
                unit.SetMoveDir(Vector3.zero); unit.SetRun(false);
                path.Clear(); retry = 0f; swimmingFallback = false;
                return;
            }

            while (index < path.Count && Distance(position, path[index], swimming || HorizontalWaypoints) < 0.8f) index++;
            // Once every waypoint is used up, retry at zero forces a replan on the next tick while
            // stall time keeps growing.
            if (index >= path.Count)
            {
                // Em vez de encerrar o segmento como sucesso, espera a rota
                // regenerar enquanto ainda restar deslocamento.
                retry = 0f; unit.SetMoveDir(Vector3.zero);
                stalled += dt;
                if (stalled > (swimming ? 8 : 4)) Stop("Caminho bloqueado - dê nova ordem");
                return;
            }

            var next = path[index];
            var direction = next - position;
            // Flattened so the character steers horizontally; slopes are left to the movement
            // code.
            direction.y = 0;
            bool sprint = !swimming && IsStealth?.Invoke() != true && Mode == MovementMode.Sprint &&
                (CanSprint?.Invoke() ?? true);
            unit.SetWalk(!swimming && Mode == MovementMode.Walk);
            // ApplyMovement, if set, replaces the direct look, move and run calls.
            if (ApplyMovement != null) ApplyMovement(direction.normalized, !swimming && Mode == MovementMode.Walk, sprint);
            else { unit.SetLookDir(direction.normalized, 0f); unit.SetMoveDir(direction.normalized); unit.SetRun(sprint); }
            Status = swimming ? "Nadando" : sprint ? "Sprint" : Mode == MovementMode.Walk ? "Caminhando" : "Deslocamento normal";
            if (Distance(position, progressAnchor, true) > 0.2f) { progressAnchor = position; stalled = 0; }
            else stalled += dt;
            // This mode gives up sooner than native mode: 8 s when swimming, 4 s on land.
            if (stalled > (swimming ? 8 : 4))
                Stop(swimming ? "Nado bloqueado — dê nova ordem" : "Caminho bloqueado - dê nova ordem");
        }
    }

    // Depois de uma mudança local, marca os tiles vizinhos da malha de
    // navegação para serem reconstruídos.
    internal static class NavigationObstacles
    {
        /// <summary>
        /// Pending changes for the Pathfinding instance held in world.
        /// </summary>
        static readonly List<Change> changes = new();
        static readonly MethodInfo GetTile = AccessTools.Method(typeof(Pathfinding), "GetTile");
        static readonly FieldInfo ExistingTiles = AccessTools.Field(typeof(Pathfinding), "m_tiles");
        static readonly FieldInfo BuildTime = AccessTools.Field(typeof(Pathfinding).GetNestedType("NavMeshTile", BindingFlags.Public | BindingFlags.NonPublic), "m_buildTime");
        static readonly FieldInfo PokeTime = AccessTools.Field(BuildTime.DeclaringType, "m_pokeTime");
        static readonly FieldInfo Interval = AccessTools.Field(typeof(Pathfinding), "m_updateInterval");
        static Pathfinding world;
        /// <summary>
        /// Four corners 2 m out on x and z, so a change near a tile border also marks the
        /// neighbouring tile.
        /// </summary>
        static readonly Vector3[] offsets = { new(-2f, 0f, -2f), new(-2f, 0f, 2f), new(2f, 0f, -2f), new(2f, 0f, 2f) };
        /// <summary>
        /// Removes duplicate tiles so each one is touched once per Refresh; it is emptied at the
        /// end.
        /// </summary>
        static readonly HashSet<object> tiles = new();

        sealed class Change
        {
            public Vector3 Point;
            public float RebuildAt;
            public float Until;
            public bool Queued;
        }

        /// <summary>
        /// A new Pathfinding instance discards the old changes. Each change becomes due after delay
        /// and expires 2 s later; delay 0.5 at t=100 gives RebuildAt 100.5 and Until 102.5.
        /// </summary>
        internal static void Changed(Vector3 point, float delay)
        {
            if (!Plugin.Ready || !Pathfinding.instance) return;
            if (world != Pathfinding.instance) { world = Pathfinding.instance; changes.Clear(); }
            changes.Add(new Change { Point = point, RebuildAt = Time.time + delay, Until = Time.time + delay + 2f });
        }

        /// <summary>
        /// Only queued changes count, within 24 m, compared as squared distance against 576.
        /// </summary>
        internal static bool NearRecentChange(Vector3 point)
        {
            if (world != Pathfinding.instance) return false;
            foreach (var change in changes)
                if (change.Queued && (point - change.Point).sqrMagnitude < 24f * 24f) return true;
            return false;
        }

        /// <summary>
        /// Acts only for the instance recorded by Changed. It drops expired changes and queues each
        /// due change exactly once.
        /// </summary>
        internal static void Refresh(Pathfinding pathfinder)
        {
            if (pathfinder != world || changes.Count == 0) return;
            float now = Time.time;
            changes.RemoveAll(change => now >= change.Until);
            // On the non-generic IDictionary indexer, a Dictionary returns null for a missing key,
            // so tiles that were never built are skipped.
            var existing = (System.Collections.IDictionary)ExistingTiles.GetValue(pathfinder);
            foreach (var change in changes)
            {
                if (change.Queued || now < change.RebuildAt) continue;
                change.Queued = true;
                foreach (var offset in offsets)
                {
                    var key = GetTile.Invoke(pathfinder, new object[] { change.Point + offset, Pathfinding.AgentType.Humanoid });
                    if (existing[key] is { } tile) tiles.Add(tile);
                }
            }
            // O tempo de construção recuado além do intervalo faz o tile ser
            // reconstruído na próxima atualização.
            float interval = (float)Interval.GetValue(pathfinder);
            foreach (var tile in tiles)
            {
                // With interval 5 at now=100, the build time becomes 93, already older than the
                // interval allows.
                PokeTime.SetValue(tile, now);
                BuildTime.SetValue(tile, now - interval - 2f);
            }
            tiles.Clear();
        }
    }
}
