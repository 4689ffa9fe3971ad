/*
 * Drives the player survivor's automatic self-defence, the terrain-following strategy camera,
 * world hover, floating world messages and the roster cards in the HUD. SurvivorCombatTick finds
 * the nearest character attacking the player and hands it to playerOrders.Attack. It shares
 * survivorFighting, survivorThreat, survivorScan and survivorBattleOrigin with
 * ClearSurvivorCombat, which HaltForCarry and the tick itself call to abort. PositionTerrainCamera
 * moves the shared `center`, and NearbyMessage measures message distance from it. SkillNotice,
 * WorldNotice and ReputationNotice add to worldMessages, trimmed to twelve by dropping the oldest,
 * which DrawWorldMessages prunes and paints.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Sprites;
using HarmonyLib;
using BepInEx;

namespace ValheimSquad
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null when playerOrders is null, so callers must handle a missing target.
        /// </summary>
        public Character SurvivorCombatTarget =>
            playerOrders?.CombatTarget;

        /// <summary>
        /// Used only while already fighting, to decide when to break off. The target must be alive,
        /// not downed, not held, and either not a squad agent or a hostile one. It must also be
        /// within 35 m, compared as squared distance 1225 to avoid a square root.
        /// </summary>
        bool ValidSurvivorThreat(Character c) =>
            c && c != player && !c.IsDead() &&
            !BodyHealth.Incapacitated(c) && !PrisonerCustody.Held(c) &&
            (!c.GetComponent<SquadAgent>() || c.GetComponent<SquadAgent>().Hostile) &&
            (c.transform.position - player.transform.position).sqrMagnitude < 35f * 35f;

        /// <summary>
        /// Serves as the scan filter and as the final check before engaging, so a threat that stops
        /// attacking between scans is not engaged.
        /// </summary>
        bool AttackingSurvivor(Character c) => HumanBrain.SquadThreat(player, c);

        /// <summary>
        /// Clears the player's automatic combat response and delays the next
        /// threat scan by 0.5 s.
        /// </summary>
        public void ClearSurvivorCombat(Character body)
        {
            // Only the player's body is handled; calls for any other body do nothing.
            if (body != player) return;
            // Orders are cancelled only when this automatic logic started the fight, so a player's
            // manual order survives a clear.
            if (survivorFighting) playerOrders?.Cancel();
            survivorFighting = false;
            survivorThreat = null;
            // Example: a clear at t = 10 s allows no new scan before t = 10.5 s.
            survivorScan = Time.time + 0.5f;
        }

        /// <summary>
        /// The order of the checks matters. Suppression comes first, then the end of a fight, then
        /// yielding to manual orders, then scanning, then leash checks, and engaging comes last.
        /// </summary>
        void SurvivorCombatTick(float dt)
        {
            // While the player is downed, all combat state is left as it is.
            if (!player || BodyHealth.Incapacitated(player)) return;
            // Sneaking or blocking turns automatic combat off rather than only pausing it.
            if (StealthState.Enabled(player) || CombatPosture.Blocking(player))
            {
                ClearSurvivorCombat(player);
                return;
            }

            // When the automatic combat order has ended, release the target
            // and scan again shortly.
            if (survivorFighting && !playerOrders.CombatOrder)
            {
                // Unlike ClearSurvivorCombat, this does not cancel orders, because the combat
                // order has already ended.
                survivorFighting = false;
                survivorThreat = null;
                survivorScan = Time.time + 0.5f;
                return;
            }
            // A manual order or path takes priority. The threat is dropped so the engage step
            // below cannot fire on a stale target.
            if (!survivorFighting && (playerOrders.Active || playerNav.Active))
            {
                survivorThreat = null;
                return;
            }
            if (!survivorFighting && Time.time >= survivorScan)
            {
                // Rescans every 0.4 s and takes the closest attacker by squared distance. The
                // result is null when no character qualifies.
                survivorScan = Time.time + 0.4f;
                survivorThreat = Character.GetAllCharacters()
                    .Where(AttackingSurvivor)
                    .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude)
                    .FirstOrDefault();
            }
            // Leash: the fight ends when the threat is no longer valid or the player has moved
            // more than 30 m from where it began. Example: origin (0,0,0) and player at (25,0,20)
            // give 625 + 400 = 1025 > 900, so combat clears.
            if (survivorFighting &&
                (!ValidSurvivorThreat(survivorThreat) ||
                 (player.transform.position - survivorBattleOrigin).sqrMagnitude > 30f * 30f))
            {
                ClearSurvivorCombat(player);
                return;
            }
            // The threat may come from an earlier scan, so it is checked again, and the player
            // must still have no manual order or path.
            if (!survivorFighting && survivorThreat && AttackingSurvivor(survivorThreat) &&
                !playerOrders.Active && !playerNav.Active)
            {
                // Records where the fight starts, for the leash check above.
                survivorBattleOrigin = player.transform.position;
                survivorFighting = true;
                playerOrders.Attack(survivorThreat);
            }
        }

        /// <summary>
        /// F0 rounds to a whole number, so 37.6 is logged as 38.
        /// </summary>
        public void LoggerForDeathPenalty(float percentage)
        {
            Logger.LogInfo("Morte definitiva do personagem inicial: perda de " +
                percentage.ToString("F0") +
                "% das habilidades (nativas e do mod), aplicada uma vez.");
        }
        void FocusCameraUnit()
        {
            // Falls back to the player when the selection is not a squad member; nothing happens
            // if neither exists.
            Character focus = IsSquad(selected) ? selected : player;
            if (!focus) return;
            cameraTracksUnit = true;
            cameraFollowTarget = focus;
            // Snaps the centre at once, and PositionTerrainCamera then keeps easing it after the
            // unit.
            center = focus.transform.position;
        }


        /// <summary>
        /// Casts from 1000 m above over 4096 m, so a point below the surface still finds it. Only
        /// the terrain layer counts. On a miss it returns false and gives back the input height.
        /// </summary>
        bool TerrainHeight(Vector3 position, out float height)
        {
            if (Physics.Raycast(position + Vector3.up * 1000f, Vector3.down,
                    out var hit, 4096f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
            {
                height = hit.point.y;
                return true;
            }
            height = position.y;
            return false;
        }

        /// <summary>
        /// Returns the liquid level while the actor swims, otherwise the highest
        /// support found beneath the actor, ignoring downed bodies.
        /// </summary>
        float ActorGround(Character focus)
        {
            if (focus.IsSwimming())
            {
                // The liquid level is used only if it is finite and within 6 m of the actor's
                // height; otherwise the support raycast decides.
                float liquid = focus.GetLiquidLevel();
                if (!float.IsNaN(liquid) && !float.IsInfinity(liquid) &&
                    Mathf.Abs(liquid - focus.transform.position.y) < 6f)
                    return liquid;
            }

            Vector3 position = focus.transform.position;
            // Rays run from 1.5 m above the actor down 14 m, so supports from 1.5 m above to 12.5
            // m below count. The hit count is limited by the cameraSupports buffer length.
            int count = Physics.RaycastNonAlloc(position + Vector3.up * 1.5f,
                Vector3.down, cameraSupports, 14f,
                LayerMask.GetMask("terrain", "piece", "static_solid", "Default"),
                QueryTriggerInteraction.Ignore);
            bool found = false;
            float deck = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = cameraSupports[i];
                // Colliders that resolve to a downed body are skipped, so the camera does not rise
                // onto a lying character.
                if (DownedBodyProxy.Resolve(hit.collider))
                    continue;
                // Keeps the highest accepted hit. Example: a deck at y 10 and terrain at y 2 both
                // pass, so the result is 10.
                if (CameraHeightPolicy.IsSupport(hit.point.y, position.y, hit.normal.y) &&
                    hit.point.y > deck)
                {
                    found = true;
                    deck = hit.point.y;
                }
            }
            return found ? deck : position.y;
        }

        void PositionTerrainCamera(GameCamera camera)
        {
            // A dead follow target ends tracking, and the camera stays where it is.
            if (cameraFollowTarget && cameraFollowTarget.IsDead())
            {
                cameraTracksUnit = false;
                cameraFollowTarget = null;
            }

            // Unscaled time keeps the camera moving while game time is slowed or stopped.
            float dt = Time.unscaledDeltaTime;
            // A jump of more than 100 m in height, such as a teleport, snaps the centre instead of
            // easing over the whole distance.
            if (cameraTracksUnit && cameraFollowTarget &&
                Mathf.Abs(center.y - cameraFollowTarget.transform.position.y) > 100f)
                center = cameraFollowTarget.transform.position;
            if (cameraTracksUnit && cameraFollowTarget)
            {
                // Only x and z follow the target here; height is eased separately below.
                center.x = CameraHeightPolicy.Follow(center.x,
                    cameraFollowTarget.transform.position.x, dt);
                center.z = CameraHeightPolicy.Follow(center.z,
                    cameraFollowTarget.transform.position.z, dt);
            }
            bool terrainValid = TerrainHeight(center, out float centerGround);
            float groundHeight = centerGround;
            bool groundValid = terrainValid;
            // When the centre lags the target by more than 1 m (x plus z distance), terrain is
            // sampled under the target instead.
            if (cameraTracksUnit && cameraFollowTarget &&
                Mathf.Abs(center.x - cameraFollowTarget.transform.position.x) +
                Mathf.Abs(center.z - cameraFollowTarget.transform.position.z) > 1f)
                groundValid = TerrainHeight(cameraFollowTarget.transform.position, out groundHeight);
            // True when the terrain surface is more than 4 m above the tracked unit, for example
            // terrain at 50 and unit at 40 (50 > 44). It turns off the camera's terrain clamp
            // below, so the view is not pushed above ground.
            bool aboveZeroDeck = cameraTracksUnit && cameraFollowTarget &&
                                 groundValid && groundHeight > cameraFollowTarget.transform.position.y + 4f;

            // By default the centre keeps its current height.
            float targetHeight = center.y;
            if (cameraTracksUnit && cameraFollowTarget)
                targetHeight = ActorGround(cameraFollowTarget);
            else if (Character.InInterior(center))
            {
                // Indoors without a tracked unit, the first hit from 0.8 m above down 12 m sets
                // the height.
                if (Physics.Raycast(center + Vector3.up * 0.8f, Vector3.down, out var roof, 12f,
                        LayerMask.GetMask("Default", "static_solid", "piece", "terrain"),
                        QueryTriggerInteraction.Ignore))
                    targetHeight = roof.point.y;
            }
            else if (terrainValid)
                targetHeight = ZoneSystem.instance ? Mathf.Max(centerGround, ZoneSystem.instance.m_waterLevel) : centerGround;
            // All three branches ease toward the target height instead of jumping.
            center.y = CameraHeightPolicy.Follow(center.y, targetHeight, dt);

            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 focus = center + Vector3.up * 1.5f;
            // Orbits the camera zoom units back from a focus point 1.5 m above the centre.
            Vector3 position = focus - rotation * Vector3.forward * zoom;
            // Keeps the camera at least 0.6 m above the terrain at its own position. After lifting
            // it, the rotation is re-aimed so the focus stays in the middle of the view.
            if (!aboveZeroDeck && TerrainHeight(position, out float positionGround) &&
                position.y < positionGround + 0.6f)
            {
                position.y = positionGround + 0.6f;
                rotation = Quaternion.LookRotation(focus - position, Vector3.up);
            }
            camera.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Null when playerOrders is null.
        /// </summary>
        internal Collider SurvivorHiveCollider => playerOrders?.HiveCollider;
        internal void LoggerWarningWooden(string id)
        {
            Logger.LogWarning("Arma de madeira ausente nesta instalação: " + id);
        }

        public bool WantsWorldName(Character c)
        {
            // A world name is wanted only for the hovered or the inspected character.
            return c && (c == hoveredWorld || c == inspected);
        }

        void UpdateWorldHover()
        {
            // Cleared every call, so hover ends as soon as the pointer leaves a character or moves
            // onto the HUD.
            hoveredWorld = null;
            Camera camera = Camera.main;
            // Resolve maps the hit collider to a character, including downed-body proxies.
            if (camera && !PointerOnHud() && WorldPointer.TryHit(camera, out var hit))
                hoveredWorld = DownedBodyProxy.Resolve(hit.collider);
            // Unrecruited squad agents lose their enemy HUD unless hovered or inspected, so their
            // bars show only on demand.
            if (EnemyHud.instance)
                foreach (SquadAgent other in SquadAgent.All)
                    if (other && !other.Recruited && !WantsWorldName(other.Body))
                        EnemyHud.instance.RemoveCharacterHud(other.Body);
        }
        bool NearbyMessage(Vector3 point)
        {
            // Only horizontal distance counts. Example: a point 30 m away on x and 100 m higher
            // gives 900 ≤ 1600, so it is near.
            Vector3 offset = point - center;
            offset.y = 0f;
            return offset.sqrMagnitude <= 40f * 40f;
        }
        public void SkillNotice(Character source, string skill, int level)
        {
            if (!source) return;
            // Expired messages are purged first, so an old skill message is not revived.
            worldMessages.RemoveAll(m => m.Until <= Time.unscaledTime);
            // A message with a Levels dictionary is a skill message; each source keeps at most
            // one.
            WorldMessage message = worldMessages.Find(m => m.Source == source && m.Levels != null);
            if (message == null)
            {
                // Any other messages from this source are dropped, so the character shows a single
                // bubble.
                worldMessages.RemoveAll(m => m.Source == source);
                if (worldMessages.Count >= 12) worldMessages.RemoveAt(0);
                // No Point is set; drawing anchors the message to the source's head.
                message = new WorldMessage
                {
                    Source = source,
                    Levels = new Dictionary<string, int>()
                };
                worldMessages.Add(message);
            }
            // A repeated skill overwrites its level, and the text is rebuilt from all entries.
            message.Levels[skill] = level;
            message.Text = string.Join("\n", message.Levels
                .Select(entry => entry.Key + " → " + entry.Value));
            // Each update gives the whole bubble 5 s from now.
            message.Until = Time.unscaledTime + 5f;
        }

        public void WorldNotice(string text, Character source = null, bool speech = false,
            Vector3? position = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            // With neither a source nor a position, the notice is attributed to the selected squad
            // member or the player.
            if (!source && !position.HasValue)
                source = IsSquad(selected) ? selected : player;
            // An explicit position wins, then the source's head, then a point above the camera
            // centre.
            Vector3 point = position ??
                (source ? CharacterAnchor.Head(source) + Vector3.up * 0.8f
                        : center + Vector3.up * 1.5f);
            // A notice far from the camera centre is discarded, not queued.
            if (!NearbyMessage(point)) return;
            // Walks backwards so RemoveAt does not skip entries. It drops expired messages and any
            // earlier message from the same source, including skill messages.
            for (int i = worldMessages.Count - 1; i >= 0; i--)
                if (worldMessages[i].Until < Time.unscaledTime ||
                    (source && worldMessages[i].Source == source))
                    worldMessages.RemoveAt(i);
            // At twelve entries, the oldest message is dropped to make room.
            if (worldMessages.Count >= 12) worldMessages.RemoveAt(0);
            // Lifetime is 4 s plus 0.035 s per character, clamped to 4–10 s. A 100-character text
            // lasts 7.5 s, and 172 characters or more reach 10 s.
            worldMessages.Add(new WorldMessage
            {
                Source = source, Point = point, Text = text, Speech = speech,
                Until = Time.unscaledTime + Mathf.Clamp(4f + text.Length * 0.035f, 4f, 10f)
            });
        }

        public void ReputationNotice(int faction, int delta, Character source = null,
            string speech = null)
        {
            // A zero change produces no message.
            if (delta == 0) return;
            // Unlike WorldNotice, a position cannot be given, so the default source always applies
            // when none is passed.
            if (!source) source = IsSquad(selected) ? selected : player;
            Vector3 point = source ? CharacterAnchor.Head(source) + Vector3.up * 0.8f : center;
            if (!NearbyMessage(point)) return;
            // Reuses a live non-skill bubble from the source, including a plain WorldNotice, so
            // reputation lines attach under its text.
            WorldMessage message = worldMessages.Find(m => m.Source == source && m.Levels == null &&
                                                               m.Until > Time.unscaledTime);
            if (message == null)
            {
                if (worldMessages.Count >= 12) worldMessages.RemoveAt(0);
                // Empty text, so only the reputation lines show unless speech is given.
                message = new WorldMessage { Source = source, Point = point, Text = "" };
                worldMessages.Add(message);
            }
            if (message.Reputation == null) message.Reputation = new Dictionary<int, int>();
            message.Reputation.TryGetValue(faction, out int value);
            // Changes add up per faction. Example: +5 then −2 for the same faction shows +3.
            message.Reputation[faction] = value + delta;
            if (!string.IsNullOrEmpty(speech)) { message.Text = speech; message.Speech = true; }
            // Each change extends the bubble to 6 s from now.
            message.Until = Time.unscaledTime + 6f;
        }

        void DrawWorldMessages()
        {
            // Draws only on the Repaint pass, so layout and input passes neither draw nor prune a
            // second time.
            if (Event.current.type != EventType.Repaint || !Camera.main) return;
            if (worldMessageStyle == null)
            {
                // Built lazily because GUI.skin is only available inside OnGUI. richText is off,
                // so message text is not parsed as markup.
                worldMessageStyle = new GUIStyle(GUI.skin.box)
                {
                    wordWrap = true, alignment = TextAnchor.MiddleCenter, fontSize = 14,
                    padding = new RectOffset(9, 9, 7, 7), richText = false
                };
                worldMessageStyle.normal.textColor = Color.white;
            }
            // Walks backwards so expired entries can be removed in place.
            for (int i = worldMessages.Count - 1; i >= 0; i--)
            {
                WorldMessage message = worldMessages[i];
                if (Time.unscaledTime >= message.Until)
                {
                    worldMessages.RemoveAt(i);
                    continue;
                }
                // The anchor follows the source live and falls back to the stored point once the
                // source is gone.
                Vector3 anchor = message.Source
                    ? CharacterAnchor.Head(message.Source) + Vector3.up * 0.8f
                    : message.Point;
                // Out-of-range messages are skipped but kept, so they reappear when the camera
                // returns.
                if (!NearbyMessage(anchor)) continue;
                Vector3 screen = Camera.main.WorldToScreenPoint(anchor);
                // z ≤ 0 means the point is behind the camera.
                if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width ||
                    screen.y < 0f || screen.y > Screen.height) continue;
                string content = (message.Source ? Name(message.Source) + "\n" : "") +
                    (message.Speech ? "“" + ModText.Get(message.Text) + "”" : ModText.Get(message.Text));
                if (message.Reputation != null)
                {
                    // Drops the trailing line break left when the text is empty, before the
                    // reputation lines are added; factions whose total is zero are skipped.
                    content = content.TrimEnd('\n');
                    foreach (var entry in message.Reputation)
                        if (entry.Value != 0)
                            content += "\n" + ModText.Get("Reputação ") +
                                (entry.Value > 0 ? "+" : "") + entry.Value + " • " +
                                HumanFactions.DisplayName(entry.Key);
                }
                float width = Mathf.Min(300f, Screen.width - 24f);
                float height = worldMessageStyle.CalcHeight(new GUIContent(content), width);
                // WorldToScreenPoint counts y from the bottom while GUI counts from the top, so y
                // is flipped. The box sits above the anchor, clamped 8 px inside the screen.
                Rect rect = new Rect(Mathf.Clamp(screen.x - width / 2f, 8f, Screen.width - width - 8f),
                    Mathf.Clamp(Screen.height - screen.y - height, 8f, Screen.height - height - 8f),
                    width, height);
                Color oldBackground = GUI.backgroundColor;
                GUI.backgroundColor = message.Speech ? new Color(.10f,.17f,.23f,.98f) : new Color(.07f,.07f,.07f,.98f);
                GUI.Box(rect, content, worldMessageStyle);
                GUI.backgroundColor = oldBackground;
            }
        }

        public void HaltForCarry(Character body)
        {
            if (body == player)
            {
                // For the player this also ends jobs, automatic combat, orders and navigation;
                // other bodies only stop their squad agent.
                survivorJobs?.StopJobs();
                ClearSurvivorCombat(player);
                playerOrders?.Cancel(); playerNav?.Stop("Parado");
            }
            else body.GetComponent<SquadAgent>()?.Stop();
            // Medical work and ranged combat stop for any body.
            MedicalTask.Cancel(body);
            if (body is Humanoid carrier) RangedCombat.Stop(carrier);
        }

        private void DrawMemberCard(Character member)
        {
            Rect rect = GUILayoutUtility.GetRect(154f, 76f, GUILayout.Width(154f), GUILayout.Height(76f));
            PanelFill(rect, new Color(.075f, .09f, .095f));
            // Right-click opens the medical menu unless construction is open. The event is
            // consumed so later controls in this pass ignore it.
            if (!constructionOpen && Event.current.type == EventType.MouseDown &&
                Event.current.button == 1 && rect.Contains(Event.current.mousePosition))
            {
                BodyHealth health = BodyHealth.Of(member);
                if (health) { OpenMedicalMenu(health); Event.current.Use(); }
            }
            GUI.color = group.Contains(member) ? Color.cyan : Color.white;
            if (GUI.Button(rect, GUIContent.none, hudCardButton))
            {
                // Shift adds the unit to the selection; a plain click selects only this unit.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) AddSelection(member); else SelectOne(member);
                // A second click on the same card within 0.35 s focuses the camera. Resetting
                // lastRosterClick keeps a third click from counting as another double-click.
                if (lastRosterClick == member && Time.unscaledTime - lastRosterClickTime <= .35f)
                { FocusCameraUnit(); lastRosterClick = null; }
                else { lastRosterClick = member; lastRosterClickTime = Time.unscaledTime; }
            }
            GUI.color = Color.white;
            // Group members get a dark fill and a 3 px border, brighter for the primary selection.
            if (group.Contains(member))
            {
                GUI.color = new Color(.02f, .23f, .34f, 1f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = member == selected ? new Color(.35f, .95f, 1f, 1f) : new Color(0f, .65f, .95f, 1f);
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 3f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.yMax - 3f, rect.width, 3f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.y, 3f, rect.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.xMax - 3f, rect.y, 3f, rect.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            EnsureVitalStyles();
            Rect nameRect = new Rect(rect.x + 3f, rect.y + 1f, rect.width - 6f, 15f);
            GUI.Label(nameRect, Name(member) + ModText.Get(" • Nv ") +
                (Individual.Of(member)?.Data?.Level ?? member.GetLevel()), cardText);
            BodyHealth memberHealth = BodyHealth.Of(member);
            if (memberHealth)
            {
                Color old = GUI.color;
                // Units with BodyHealth show a status line instead of an HP bar, tinted red when
                // disabled or bleeding.
                GUI.color = memberHealth.Disabled || memberHealth.State.Bleed > 0
                    ? new Color(1f, .45f, .35f) : Color.white;
                GUI.Label(new Rect(rect.x + 5f, rect.y + 20f, rect.width - 10f, 18f), ModText.Get(memberHealth.Status), cardText);
                GUI.color = old;
            }
            else DrawVital(new Rect(rect.x + 5f, rect.y + 20f, rect.width - 10f, 18f), member.GetHealth(), member.GetMaxHealth(), new Color(.48f, .07f, .06f), "PV");
            Player asPlayer = member as Player;
            float stamina, maxStamina;
            if (asPlayer != null)
            {
                stamina = asPlayer.GetStamina();
                maxStamina = asPlayer.GetMaxStamina();
            }
            else
            {
                // Ensure runs before reading. With no data both values are 0, and DrawVital then
                // shows a dash.
                Individual individual = Individual.Of(member);
                individual?.Ensure();
                stamina = individual?.Data?.Stamina ?? 0f;
                maxStamina = individual?.MaxStamina ?? 0f;
            }
            DrawVital(new Rect(rect.x + 5f, rect.y + 41f, rect.width - 10f, 18f), stamina, maxStamina, new Color(.40f, .29f, .025f), "EST");
            MovementMode mode = member == player ? playerNav.Mode : member.GetComponent<SquadAgent>().Mode;
            // Label priority is piloting, then a disabled status, then medical assistance, then
            // the movement mode.
            string state =
                StrategicSailing.IsPilot(member) ? "Pilotando" :
                BodyHealth.Of(member)?.Disabled == true ? BodyHealth.Of(member).Status :
                MedicalTask.Busy(member) ? "Prestando assistência" : MovementModes.Label(mode);
            GUI.Label(new Rect(rect.x + 3f, rect.y + 61f, rect.width - 6f, 14f), ModText.Get(state), modeText);
        }

        private void DrawVital(Rect rect, float current, float maximum, Color fill, string name, string condition = "", float treated = 0f)
        {
            EnsureVitalStyles();
            Color old = GUI.color;
            GUI.color = new Color(.055f, .055f, .055f, 1f); GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = fill;
            // Fill is the clamped current/maximum ratio, empty when the maximum is 0. Example: 30
            // of 120 fills a quarter.
            Rect fillRect = rect; fillRect.width *= maximum > 0f ? Mathf.Clamp01(current / maximum) : 0f;
            GUI.DrawTexture(fillRect, Texture2D.whiteTexture);
            if (treated > 0f && maximum > 0f)
            {
                // The treated overlay spans from current to current + treated. Example: 30 plus 30
                // of 120 covers 25–50 %.
                float start = Mathf.Clamp01(current / maximum), end = Mathf.Clamp01((current + treated) / maximum);
                GUI.color = new Color(.75f, .58f, .12f, 1f);
                GUI.DrawTexture(new Rect(rect.x + rect.width * start, rect.y, rect.width * Mathf.Max(0f, end - start), rect.height), Texture2D.whiteTexture);
            }
            name = ModText.Get(name);
            // Rounds up, so 0.2 HP shows as 1 rather than 0.
            string text = maximum > 0f ? name + " " + Mathf.CeilToInt(current) + " / " + Mathf.CeilToInt(maximum) : name + " —";
            if (condition != "") text += " • " + condition;
            // A black copy offset by 1 px acts as a shadow behind the white text.
            Rect inner = rect; inner.x += 1; inner.y += 1;
            GUI.color = Color.black; GUI.Label(inner, text, vitalText);
            GUI.color = Color.white; GUI.Label(rect, text, vitalText);
            GUI.color = old;
        }

        private void DrawStealthIndicator(Character body, Rect nameRect)
        {
            // Shown only for crouching bodies that are not incapacitated.
            if (!body.IsCrouching() || BodyHealth.Incapacitated(body)) return;
            // The index selects both the sprite slot and the tint: 1 is amber, 2 is red, and 0 is
            // white.
            int index = StealthIndicator.Read(body);
            // Resolve the icons once for each new Hud instance.
            if (Hud.instance && !ReferenceEquals(stealthIconHud, Hud.instance))
            {
                // The sprite scan over every loaded sprite runs once for each new Hud instance.
                // Each slot is filled by matching names in stealthIconNames.
                stealthIconHud = Hud.instance;
                Array.Clear(stealthSprites, 0, stealthSprites.Length);
                foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    int slot = Array.IndexOf(stealthIconNames, sprite.name);
                    if (slot >= 0) stealthSprites[slot] = sprite;
                }
            }

            Rect icon = new Rect(nameRect.center.x - 10f, nameRect.y - 23f, 20f, 20f);
            Color oldColour = GUI.color;
            GUI.color = index == 2 ? new Color(1f, .35f, .25f) :
                index == 1 ? new Color(1f, .8f, .2f) : Color.white;
            Sprite stealthSprite = stealthSprites[index];
            if (stealthSprite)
            {
                // Outer UVs address the sprite inside its texture. The height keeps the aspect
                // ratio and stays vertically centred: a 64×32 sprite in a 20 px box becomes 10 px
                // high, shifted down 5 px.
                Vector4 uv = DataUtility.GetOuterUV(stealthSprite);
                float imageHeight = icon.width * stealthSprite.rect.height /
                    Mathf.Max(1f, stealthSprite.rect.width);
                icon.y += (icon.height - imageHeight) / 2f;
                icon.height = imageHeight;
                GUI.DrawTextureWithTexCoords(icon, stealthSprite.texture,
                    Rect.MinMaxRect(uv.x, uv.y, uv.z, uv.w));
            }
            else if (index == 0)
            {
                // Without a sprite, index 0 draws three small bars; other indices fall back to a
                // text glyph.
                GUI.DrawTexture(new Rect(icon.x + 3f, icon.y + 8f, 3f, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(icon.x + 6f, icon.y + 10f, 8f, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(icon.x + 14f, icon.y + 8f, 3f, 2f), Texture2D.whiteTexture);
            }
            else GUI.Label(icon, index == 2 ? "!" : "?");
            GUI.color = oldColour;
        }
    }
}
