// Stand-in for the game's Player class (host): the player character with food, stamina, skills, known recipes, building placement, attach/helm control, hover/interaction and death.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// FixedUpdate runs only on the owner: it finishes delayed teleports and, while the player is
/// alive, updates attachment, food, stamina, the equip queue, bow draw, environment effects once a
/// second, biome discovery and auto pickup. Only the local player's Update reads input, hover and
/// building placement. Foods set the maximum health, stamina and eitr and heal every 10 s.
/// Inventory changes add known materials, which unlock recipes and pieces and refresh the build
/// tool's available list. Placement casts the view ray, moves a ghost with no colliders, built
/// while ZNetView.m_forceDisableInit is set, and spawns the real piece on click.
/// </summary>
public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    [Serializable]
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public bool CanEatAgain() => m_item == null || m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static int s_crouching = Animator.StringToHash("crouching");
    static readonly int s_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    static readonly int s_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "item", "character", "character_net", "hitbox");
    static readonly int s_waterLayer = LayerMask.NameToLayer("Water");

    public string m_playerName = "Stranger";
    public long m_playerID;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public int m_maxFoods = 3;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public static bool m_enableAutoPickup = true;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_eitrRegen = 2f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_jumpForce = 8f;
    public float m_jumpStaminaUsage = 10f;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_hardDeathCooldown = 600f;
    public float m_teleportDelay = 1f;
    public float m_equipDelay = 0.5f;
    public bool m_noPlacementCost;
    public bool m_clearSkillsOnDeath;
    public bool m_inCutscene;
    public GameObject m_tombstone;
    public GameObject m_placeMarker;
    public EffectList m_skillLevelupEffects = new EffectList();

    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [NonSerialized] public HashSet<string> m_knownRecipes = new HashSet<string>();
    [NonSerialized] public HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized] public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    [NonSerialized] public HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    [NonSerialized] public List<Food> m_foods = new List<Food>();
    [NonSerialized] public Skills m_skills;
    [NonSerialized] public CraftingStation m_currentStation;
    [NonSerialized] public Heightmap.Biome m_currentBiome;
    [NonSerialized] public int m_comfortLevel;
    [NonSerialized] public bool m_crouchToggled;
    [NonSerialized] public float m_lookPitch;
    [NonSerialized] public GameObject m_hovering;
    [NonSerialized] public Character m_hoveringCreature;
    [NonSerialized] public Piece m_hoveringPiece;
    [NonSerialized] public PieceTable m_buildPieces;
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public string m_placementGhostLast = "";
    [NonSerialized] public GameObject m_placementMarkerInstance;
    [NonSerialized] public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] public bool m_placementGhostValid;
    [NonSerialized] public int m_placeRotation;
    [NonSerialized] public int m_manualSnapPoint = -1;
    [NonSerialized] public Dictionary<Material, float> m_ghostRippleDistance = new Dictionary<Material, float>();
    [NonSerialized] public bool m_attached;
    [NonSerialized] public bool m_attachedToShip;
    [NonSerialized] public bool m_sleeping;
    [NonSerialized] public Transform m_attachPoint;
    [NonSerialized] public Vector3 m_detachOffset;
    [NonSerialized] public string m_attachAnimation = "";
    [NonSerialized] public Component m_doodadController;
    [NonSerialized] public string m_emote = "";
    [NonSerialized] public bool m_teleporting;
    [NonSerialized] public HashSet<ItemDrop.ItemData> m_unequipActions = new HashSet<ItemDrop.ItemData>();
    [NonSerialized] public float m_timeSinceDeath = 999999f;
    [NonSerialized] public int m_lastPickupCount;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;
    float m_teleportTimer, m_staminaRegenTimer, m_foodUpdateTimer, m_foodRegenTimer, m_envTimer, m_biomeTimer, m_restingTime, m_equipActionTimer;

    // life cycle

    protected override void Awake()
    {
        m_health = m_baseHP;
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (!m_skills) m_skills = gameObject.AddComponent<Skills>();
        if (m_playerID == 0) m_playerID = UnityEngine.Random.Range(1, int.MaxValue);
        UpdateFood(0f, true);
        m_stamina = GetMaxStamina();
        m_inventory.m_onChanged += OnInventoryChanged;
        if (!m_localPlayer && GetComponent<PlayerController>()) SetLocalPlayer();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_placementGhost) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public static List<Player> GetAllPlayers() => s_players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
            if (player && Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsPlacementGhost(GameObject obj)
    {
        foreach (Player player in s_players) if (player && player.m_placementGhost && obj == player.m_placementGhost) return true;
        return false;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        UpdateTeleport(dt);
        if (IsDead()) return;
        m_timeSinceDeath += dt;
        UpdateAttach();
        UpdateFood(dt, false);
        if (IsRunning() && IsOnGround())
        {
            float drain = m_runStaminaDrain * dt;
            m_seman.ModifyRunStaminaDrain(drain, ref drain, GetVelocity(), true);
            UseStamina(drain);
            if (!HaveStamina()) SetRun(false);
        }
        if (IsSneaking()) OnSneaking(dt);
        UpdateStats(dt);
        UpdateEquipQueue(dt);
        UpdateAttackBowDraw(GetCurrentWeapon(), dt);
        m_envTimer += dt;
        if (m_envTimer >= 1f) { UpdateEnvStatusEffects(m_envTimer); m_envTimer = 0f; }
        UpdateBiome(dt);
        AutoPickup(dt);
    }

    void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        UpdateHover();
        // Fixed keys are read here (E interacts, Left Shift gives alt, X sits), while the game
        // reads its bound buttons.
        if (Input.GetKeyDown(KeyCode.E)) Interact(m_hovering, false, Input.GetKey(KeyCode.LeftShift));
        if (Input.GetKeyDown(KeyCode.X)) StartEmote("sit", false);
        UpdatePlacement(true, Time.deltaTime);
    }

    // identity and data

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public Skills GetSkills() => m_skills;
    public int GetComfortLevel() => m_comfortLevel;
    public bool InCutscene() => m_inCutscene;
    public bool IsSleeping() => m_sleeping;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HardDeath() => m_timeSinceDeath > m_hardDeathCooldown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        base.Message(type, msg, amount, icon);
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // skills

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None || !m_skills) return;
        float multiplier = 1f;
        m_seman.ModifyRaiseSkill(skill, ref multiplier);
        Skills.Skill data = m_skills.GetSkill(skill);
        float before = Mathf.Floor(data.m_level);
        m_skills.RaiseSkill(skill, value * multiplier);
        if (Mathf.Floor(data.m_level) > before) OnSkillLevelup(skill, data.m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        m_skillLevelupEffects.Create(GetHeadPoint(), transform.rotation, transform, 1f, -1);
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLowerInvariant() + ": " + (int)level);
    }

    public override float GetSkillLevel(Skills.SkillType skill)
    {
        float level = m_skills ? m_skills.GetSkillLevel(skill) : 0f;
        m_seman.ModifySkillLevel(skill, ref level);
        return level;
    }

    public override float GetRunSpeedFactor() => 1f + GetSkillFactor(Skills.SkillType.Run) * 0.25f;
    public override float GetJogSpeedFactor() => 1f + GetSkillFactor(Skills.SkillType.Run) * 0.1f;

    // stamina, food and carrying

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        bool encumbered = IsEncumbered();
        bool noRecovery = (InAttack() || IsBlocking() || m_wallRunning) | encumbered;
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        float maxStamina = GetMaxStamina();
        if (!noRecovery && m_staminaRegenTimer <= 0f && m_stamina < maxStamina)
        {
            float multiplier = 1f + (1f - GetStaminaPercentage()) * m_staminaRegenTimeMultiplier;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina = Mathf.Min(maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
        }
        if (m_eitr < GetMaxEitr())
        {
            float eitrMultiplier = 1f;
            m_seman.ModifyEitrRegen(ref eitrMultiplier);
            m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + m_eitrRegen * eitrMultiplier * dt);
        }
    }

    public List<Food> GetFoods() => m_foods;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        // Each food keeps its full health, stamina and eitr until it runs out, whereas in the game
        // these values shrink as the food's time runs down.
        foreach (Food food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }

    // Foods burn down once a second; the totals set the maxima, and every 10 s the foods heal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            float seconds = forceUpdate ? 0f : m_foodUpdateTimer;
            if (!forceUpdate) m_foodUpdateTimer = 0f;
            for (int i = m_foods.Count - 1; i >= 0; i--)
            {
                m_foods[i].m_time -= seconds;
                if (m_foods[i].m_time > 0f) continue;
                Message(MessageHud.MessageType.Center, "$msg_food_done");
                m_foods.RemoveAt(i);
            }
            GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            SetMaxHealth(hp);
            m_maxStamina = stamina;
            m_maxEitr = eitr;
            m_stamina = Mathf.Min(m_stamina, stamina);
            m_eitr = Mathf.Min(m_eitr, eitr);
        }
        if (forceUpdate) return;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) if (food.m_item != null) regen += food.m_item.m_shared.m_foodRegen;
        if (regen > 0f) Heal(regen, true);
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_item == null || food.m_item.m_shared.m_name != item.m_shared.m_name) continue;
            if (food.CanEatAgain()) return true;
            if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore");
            return false;
        }
        if (m_foods.Count < m_maxFoods || m_foods.Exists(f => f.CanEatAgain())) return true;
        if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
        return false;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || !CanEat(item, false)) return false;
        Food slot = m_foods.Find(f => f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (slot == null && m_foods.Count >= m_maxFoods)
        {
            foreach (Food food in m_foods) if (food.CanEatAgain() && (slot == null || food.m_time < slot.m_time)) slot = food;
            m_foods.Remove(slot);
            slot = null;
        }
        if (slot == null) m_foods.Add(slot = new Food());
        slot.m_item = item;
        slot.m_name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
        slot.m_time = item.m_shared.m_foodBurnTime;
        slot.m_health = item.m_shared.m_food;
        slot.m_stamina = item.m_shared.m_foodStamina;
        slot.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    static bool IsFood(ItemDrop.ItemData item) => item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanConsumeItem(ItemDrop.ItemData item, bool showMessage = false)
        => base.CanConsumeItem(item, showMessage) && (!IsFood(item) || CanEat(item, showMessage));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool showMessage = false)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item) || !CanConsumeItem(item, showMessage)) return false;
        if (IsFood(item) && !EatFood(item)) return false;
        if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        m_consumeItemEffects?.Create(transform.position, Quaternion.identity, null, 1f, -1);
        inventory.RemoveOneItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(limit, ref limit);
        return limit;
    }

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    // Picks up nearby loose items that fit in the inventory and under the carry limit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || !m_enableAutoPickup) return;
        Vector3 center = transform.position + Vector3.up;
        float range = m_autoPickupRange;
        int picked = 0;
        ItemDrop[] drops = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
        for (int index = 0; index < drops.Length; index++)
        {
            ItemDrop item = drops[index];
            if (!item || !item.m_autoPickup || !item.CanPickup() || HaveUniqueKey(item.m_itemData.m_shared.m_name)) continue;
            float distance = Vector3.Distance(item.transform.position, center);
            // Items in range are taken at once here, whereas the game first pulls them toward the
            // player and picks them up when they are close.
            if (distance > range) continue;
            if (!m_inventory.CanAddItem(item.m_itemData, -1)) continue;
            if (item.m_itemData.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight()) continue;
            if (Pickup(item.gameObject, true, true)) picked++;
        }
        if (picked > 0) m_lastPickupCount = picked;
    }

    // equipment

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        if (item.m_shared.m_buildPieces && m_inventory.ContainsItem(item)) { m_buildPieces = item.m_shared.m_buildPieces; UpdateAvailablePiecesList(); }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_equipActionQueue.Contains(item)) { RemoveEquipAction(item); return; }
        m_unequipActions.Remove(item);
        m_equipActionQueue.Add(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_equipActionQueue.Contains(item)) { RemoveEquipAction(item); return; }
        m_unequipActions.Add(item);
        m_equipActionQueue.Add(item);
    }

    public override void RemoveEquipAction(ItemDrop.ItemData item)
    {
        base.RemoveEquipAction(item);
        m_unequipActions.Remove(item);
    }

    void UpdateEquipQueue(float dt)
    {
        if (m_equipActionQueue.Count == 0) { m_equipActionTimer = 0f; return; }
        m_equipActionTimer += dt;
        // Every queued action waits the same m_equipDelay, whereas the game uses each item's own
        // equip duration.
        if (m_equipActionTimer < m_equipDelay) return;
        m_equipActionTimer = 0f;
        ItemDrop.ItemData item = m_equipActionQueue[0];
        m_equipActionQueue.RemoveAt(0);
        if (m_unequipActions.Remove(item)) UnequipItem(item, true);
        else EquipItem(item, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_bowDraw) { m_attackDrawTime = 0f; return; }
        if (m_attackHold) { m_attackDrawTime += dt; UseStamina(weapon.GetDrawStaminaDrain() * dt); }
        else if (m_attackDrawTime > 0f) { StartAttack(null, false); m_attackDrawTime = 0f; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool InAttack() => base.InAttack() || (m_attackHold && m_attackDrawTime > 0f);

    // controls, movement and states

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) return;
        if (m_doodadController is ShipControlls helm && helm) { helm.ApplyControlls(movedir); SetMoveDir(Vector3.zero); return; }
        if (IsAttached() && (movedir.sqrMagnitude > 0.01f || jump)) AttachStop();
        if (movedir.sqrMagnitude > 0.01f) m_emote = "";
        Vector3 look = m_lookDir; look.y = 0f;
        if (look.sqrMagnitude < 0.0001f) look = transform.forward;
        SetMoveDir(Quaternion.LookRotation(look.normalized) * Vector3.ClampMagnitude(movedir, 1f));
        SetRun(run || autoRun);
        if (crouch) SetCrouch(!m_crouchToggled);
        m_blocking = block || blockHold;
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        if (attack && !InAttack()) StartAttack(null, false);
        else if (secondaryAttack && !InAttack()) StartAttack(null, true);
        if (jump && IsOnGround() && !IsAttached() && HaveStamina(m_jumpStaminaUsage)) { UseStamina(m_jumpStaminaUsage); ForceJump(Vector3.up * m_jumpForce); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCrouch(bool crouch)
    {
        m_crouchToggled = crouch;
        m_crouching = crouch;
        ZSyncAnimation sync = GetComponent<ZSyncAnimation>();
        if (sync) sync.SetBool("crouching", crouch);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSneaking(float dt)
    {
        UseStamina(m_sneakStaminaDrain * dt);
        if (!HaveStamina()) SetCrouch(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTargeted()
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances) if (ai && ai.GetTargetCreature() == this) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSensed()
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances) if (ai && ai.GetTargetCreature() == this && ai.CanSenseTarget(this)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead() || InAttack() || IsAttached()) return false;
        // oneshot is ignored and the emote name is only stored, so only "sit" has any effect,
        // through IsSitting.
        m_emote = emote ?? "";
        return true;
    }

    public override bool IsSitting() => (m_attached && !m_sleeping) || m_emote == "sit";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        if (!distantTeleport) return base.TeleportTo(pos, rot, false);
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        // A distant teleport here waits only m_teleportDelay, whereas the game also waits until
        // the target area has loaded.
        if (m_teleportTimer < m_teleportDelay) return;
        m_teleporting = false;
        base.TeleportTo(m_teleportTargetPos, m_teleportTargetRot, true);
    }

    public override bool IsTeleporting() => m_teleporting;

    // attaching and helm control

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // colliderRoot, hideWeapons and cameraPos are ignored here, whereas the game hides the
        // weapons when hideWeapons is set.
        if (!attachPoint) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        m_attachedToShip = onShip;
        m_sleeping = isBed;
        m_moveDir = Vector3.zero;
        StopMovement();
        UpdateAttach();
    }

    void UpdateAttach()
    {
        if (!m_attached) return;
        if (!m_attachPoint) { AttachStop(); return; }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        m_lookDir = m_attachPoint.forward;
    }

    public void AttachStop()
    {
        if (m_doodadController)
        {
            Component controller = m_doodadController;
            m_doodadController = null;
            if (controller is ShipControlls helm) helm.OnUseStop(this);
        }
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
        m_attached = m_attachedToShip = m_sleeping = false;
        m_attachPoint = null;
        StopMovement();
    }

    public Transform GetAttachPoint() => m_attached ? m_attachPoint : null;
    public override bool IsAttached() => m_attached || base.IsAttached();
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;

    public void StartDoodadControl(Component controller) => m_doodadController = controller;
    public Component GetDoodadController() => m_doodadController;

    public void StopDoodadControl()
    {
        if (m_attached) AttachStop();
        else if (m_doodadController is ShipControlls helm) { m_doodadController = null; helm.OnUseStop(this); }
        m_doodadController = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Ship GetControlledShip() => m_doodadController is ShipControlls helm && helm ? helm.m_ship : null;

    // hover and interaction

    bool ViewRay(out Vector3 origin, out Vector3 dir)
    {
        Camera camera = Camera.main;
        origin = camera ? camera.transform.position : (m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f);
        dir = camera ? camera.transform.forward : m_lookDir;
        return dir.sqrMagnitude > 0.0001f;
    }

    RaycastHit[] SortedHits(int mask, bool triggers)
    {
        if (!ViewRay(out Vector3 origin, out Vector3 dir)) return new RaycastHit[0];
        RaycastHit[] hits = Physics.RaycastAll(origin, dir.normalized, 50f, mask, triggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        m_hoveringPiece = null;
        Vector3 eye = m_eye ? m_eye.position : transform.position;
        foreach (RaycastHit hit in SortedHits(s_interactMask, false))
        {
            if (!hit.collider || hit.collider.transform.IsChildOf(transform)) continue;
            if (m_placementGhost && hit.collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            if (Vector3.Distance(eye, hit.point) > m_maxInteractDistance) break;
            Component target = hit.collider.GetComponentInParent<Interactable>() as Component;
            m_hovering = target ? target.gameObject : hit.collider.gameObject;
            m_hoveringCreature = hit.collider.GetComponentInParent<Character>();
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
            break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || IsDead() || InAttack()) return;
        Interactable target = go.GetComponentInParent<Interactable>();
        target?.Interact(this, hold, alt);
    }

    // crafting and knowledge

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        if (m_currentStation == station) return;
        if (station) { AddKnownStation(station); station.PokeInUse(); }
        m_currentStation = station;
    }

    public void AddKnownStation(CraftingStation station)
    {
        if (!station || m_knownStations.ContainsKey(station.m_name)) return;
        m_knownStations[station.m_name] = 1;
        UpdateKnownRecipesList();
    }

    // Whatever enters the inventory becomes known.
    void OnInventoryChanged() { foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) AddKnownItem(item); }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_knownMaterial.Add(item.m_shared.m_name)) return;
        Message(MessageHud.MessageType.TopLeft, "$msg_newitem: " + item.m_shared.m_name, 0, item.GetIcon());
        UpdateKnownRecipesList();
    }

    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe && recipe.m_enabled && recipe.m_item && HaveRequirements(recipe, true, 1)) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            // The pieces of every tool's table whose materials are known.
            foreach (GameObject tool in ObjectDB.instance.m_items)
                if (tool && tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces is PieceTable table)
                    foreach (GameObject go in table.m_pieces)
                    {
                        Piece piece = go ? go.GetComponent<Piece>() : null;
                        if (piece && piece.m_enabled && HaveRequirements(piece, RequirementMode.IsKnown)) m_knownRecipes.Add(piece.m_name);
                    }
        }
        UpdateAvailablePiecesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement == null || !requirement.m_resItem) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int need = requirement.GetAmount(qualityLevel) * amount;
            if (discover) { if (need > 0 && !m_knownMaterial.Contains(name)) return false; }
            else if (m_inventory.CountItems(name) < need) return false;
        }
        if (!recipe.m_craftingStation) return true;
        return discover ? m_knownStations.ContainsKey(recipe.m_craftingStation.m_name)
            : m_currentStation && m_currentStation.m_name == recipe.m_craftingStation.m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation)
        {
            string station = piece.m_craftingStation.m_name;
            if (mode == RequirementMode.CanBuild ? !CraftingStation.HaveBuildStationInRange(station, transform.position) : !m_knownStations.ContainsKey(station)) return false;
        }
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement == null || !requirement.m_resItem || requirement.m_amount <= 0) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown: if (!m_knownMaterial.Contains(name)) return false; break;
                case RequirementMode.CanAlmostBuild: if (!m_inventory.HaveItem(name)) return false; break;
                default: if (m_inventory.CountItems(name) < requirement.m_amount) return false; break;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount)
    {
        amount = extraAmount = 0;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement == null || !requirement.m_resItem) continue;
            ItemDrop.ItemData item = inventory.GetItem(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (item == null) continue;
            amount = requirement.GetAmount(qualityLevel);
            return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement == null || !requirement.m_resItem) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, false);
        }
    }

    // building

    public bool InPlaceMode() => m_buildPieces && m_rightItem != null && m_rightItem.m_shared.m_buildPieces;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    public Piece GetSelectedPiece() => m_buildPieces ? m_buildPieces.GetSelectedPiece() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetSelectedPiece(Piece p)
    {
        if (!m_buildPieces || !m_buildPieces.SetSelected(p)) return false;
        SetupPlacementGhost();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedPiece(Vector2Int p)
    {
        if (!m_buildPieces) return;
        m_buildPieces.SetSelected(p);
        SetupPlacementGhost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost) { Destroy(m_placementGhost); m_placementGhost = null; }
        GameObject prefab = m_buildPieces ? m_buildPieces.GetSelectedPrefab() : null;
        if (!prefab) return;
        bool forced = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = forced; }
        m_placementGhost.name = prefab.name;
        foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        m_placementGhostLast = prefab.name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null; heightmap = null; waterSurface = null;
        Vector3 eye = m_eye ? m_eye.position : transform.position;
        foreach (RaycastHit hit in SortedHits(s_placeRayMask | (water && s_waterLayer >= 0 ? 1 << s_waterLayer : 0), water))
        {
            Collider collider = hit.collider;
            if (!collider || collider.transform.IsChildOf(transform) || collider.GetComponentInParent<Character>()) continue;
            if (m_placementGhost && collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            if (collider.isTrigger && collider.gameObject.layer != s_waterLayer) continue;
            if (Vector3.Distance(eye, hit.point) > m_maxPlaceDistance) return false;
            point = hit.point;
            normal = hit.normal;
            piece = collider.GetComponentInParent<Piece>();
            heightmap = collider.GetComponent<Heightmap>();
            if (collider.gameObject.layer == s_waterLayer) waterSurface = collider;
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost)
        {
            if (m_placementMarkerInstance) m_placementMarkerInstance.SetActive(false);
            return;
        }
        Piece piece = m_placementGhost.GetComponent<Piece>();
        bool water = piece && (piece.m_waterPiece || piece.m_noInWater);
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap, out Collider waterSurface, water))
        {
            m_placementStatus = PlacementStatus.NoRayHits;
            m_placementGhost.SetActive(false);
            if (m_placementMarkerInstance) m_placementMarkerInstance.SetActive(false);
            return;
        }
        m_placementStatus = PlacementStatus.Valid;
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f));
        if (piece)
        {
            if (piece.m_waterPiece && !waterSurface) m_placementStatus = PlacementStatus.Invalid;
            else if (piece.m_noInWater && waterSurface) m_placementStatus = PlacementStatus.Invalid;
            else if (piece.m_groundPiece && !heightmap) m_placementStatus = PlacementStatus.NeedDirt;
        }
        // Only the ray hit, water, ground, nearby characters, no-build locations and ward access
        // are tested, so MoreSpace, ExtensionMissingStation, WrongBiome, NeedCultivated and
        // NotInDungeon never arise here, unlike in the game.
        List<Character> near = new List<Character>();
        Character.GetCharactersInRange(point, 0.75f, near);
        if (m_placementStatus == PlacementStatus.Valid && near.Exists(c => c && c != this)) m_placementStatus = PlacementStatus.BlockedbyPlayer;
        if (m_placementStatus == PlacementStatus.Valid && Location.IsInsideNoBuildLocation(point)) m_placementStatus = PlacementStatus.NoBuildZone;
        if (m_placementStatus == PlacementStatus.Valid && !PrivateArea.CheckAccess(point, 0f, flashGuardStone, false)) m_placementStatus = PlacementStatus.PrivateZone;
        if (!m_placementMarkerInstance && m_placeMarker) m_placementMarkerInstance = Instantiate(m_placeMarker);
        if (m_placementMarkerInstance)
        {
            m_placementMarkerInstance.SetActive(true);
            m_placementMarkerInstance.transform.SetPositionAndRotation(point, Quaternion.LookRotation(normal.sqrMagnitude > 0f ? normal : Vector3.up));
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost) { Destroy(m_placementGhost); m_placementGhost = null; }
            if (m_placementMarkerInstance) m_placementMarkerInstance.SetActive(false);
            return;
        }
        Piece selected = GetSelectedPiece();
        if (selected && (!m_placementGhost || m_placementGhostLast != selected.gameObject.name)) SetupPlacementGhost();
        UpdatePlacementGhost(false);
        if (!takeInput || !selected) return;
        float scroll = Input.mouseScrollDelta.y;
        if (scroll != 0f && selected.m_canRotate) m_placeRotation += scroll > 0f ? 1 : -1;
        if (Input.GetMouseButtonDown(0) && m_placementGhost && m_placementGhost.activeSelf && m_placementStatus == PlacementStatus.Valid && HaveRequirements(selected, RequirementMode.CanBuild))
            PlacePiece(selected, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, true);
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool consumeResources)
    {
        if (!piece) return false;
        GameObject go;
        TerrainModifier.SetTriggerOnPlaced(true);
        try { go = Instantiate(piece.gameObject, pos, rot); }
        finally { TerrainModifier.SetTriggerOnPlaced(false); }
        Piece placed = go.GetComponent<Piece>();
        if (placed)
        {
            placed.SetCreator(GetPlayerID(), "");
            placed.m_placeEffect?.Create(pos, rot, go.transform, 1f, -1);
        }
        if (consumeResources && !m_noPlacementCost) ConsumeResources(piece.m_resources, 0, -1, 1);
        AddNoise(50f);
        return true;
    }

    // environment and death

    void ToggleEffect(int nameHash, bool on)
    {
        if (on) m_seman.AddStatusEffect(nameHash);
        else m_seman.RemoveStatusEffect(nameHash, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        Vector3 position = transform.position;
        Cover.GetCoverForPoint(GetCenterPoint(), out float cover, out bool underRoof, 0.5f);
        bool sheltered = underRoof && cover >= 0.8f;
        bool fire = EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea, 1f);
        EnvMan env = EnvMan.instance;
        bool freezing = env && env.IsFreezing() && !fire && !sheltered;
        bool cold = env && !freezing && env.IsCold() && !fire;
        m_comfortLevel = SE_Rested.CalculateComfortLevel(sheltered, position);
        ToggleEffect(SEMan.s_statusEffectShelter, sheltered);
        ToggleEffect(SEMan.s_statusEffectCampFire, fire);
        ToggleEffect("Freezing".GetStableHashCode(), freezing);
        ToggleEffect("Cold".GetStableHashCode(), cold);
        if (env && env.IsWet() && !underRoof) m_seman.AddStatusEffect("Wet".GetStableHashCode(), true);
        bool resting = fire && (sheltered || IsSitting()) && !cold && !freezing;
        ToggleEffect("Resting".GetStableHashCode(), resting);
        m_restingTime = resting ? m_restingTime + dt : 0f;
        if (m_restingTime >= 20f) m_seman.AddStatusEffect("Rested".GetStableHashCode(), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome(float dt)
    {
        m_biomeTimer += dt;
        if (m_biomeTimer < 1f || WorldGenerator.instance == null) return;
        m_biomeTimer = 0f;
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(transform.position);
        if (biome == m_currentBiome) return;
        m_currentBiome = biome;
        if (m_knownBiome.Add(biome)) Message(MessageHud.MessageType.Center, "$biome_" + biome.ToString().ToLowerInvariant());
    }

    // Death: the body stays (dead) until the game respawns it; skills drop on a hard death, foods are lost and the inventory goes to a tombstone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        bool hard = HardDeath();
        m_dead = true;
        if (m_clearSkillsOnDeath) m_skills.Clear();
        else if (hard) m_skills.OnDeath();
        m_timeSinceDeath = 0f;
        m_foods.Clear();
        AttachStop();
        m_deathEffects?.Create(transform.position, transform.rotation, null, 1f, -1);
        if (m_tombstone && m_inventory.NrOfItems() > 0)
        {
            GameObject grave = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
            TombStone stone = grave.GetComponent<TombStone>();
            if (stone) stone.Setup(GetPlayerName(), GetPlayerID());
            Container container = grave.GetComponent<Container>();
            if (container && container.GetInventory() != null)
            {
                UnequipAllItems();
                foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray()) container.GetInventory().MoveItemToThis(m_inventory, item);
            }
        }
        if (Minimap.instance) Minimap.instance.m_deathPin = Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "$hud_mapday", true, false);
        Message(MessageHud.MessageType.Center, hard ? "$msg_youdied" : "$msg_softdeath");
    }
}
