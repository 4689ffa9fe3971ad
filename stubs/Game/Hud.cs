// Stand-in for the game's Hud class (host): the in-game HUD (vitals, food, crosshair, stealth, status effects, build info, ship, black screen) driven from Update.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public Image m_crosshair;
    public Image m_crosshairBow;
    public TMP_Text m_hoverName;
    public RectTransform m_healthPanel;
    public RectTransform m_healthBarRoot;
    public RectTransform m_staminaBar2Root;
    public TMP_Text m_healthText;
    public TMP_Text m_staminaText;
    public RectTransform m_foodBarRoot;
    public Image[] m_foodBars;
    public Image[] m_foodIcons;
    public TMP_Text[] m_foodTime;
    public Image m_foodIcon;
    public TMP_Text m_foodText;
    public RectTransform m_gpRoot;
    public RectTransform m_statusEffectListRoot;
    public GameObject m_hidden;
    public GameObject m_targeted;
    public GameObject m_targetedAlert;
    public GameObject m_stealthBar;
    public CanvasGroup m_loadingScreen;
    public GameObject m_buildHud;
    public BuildUi m_buildUi;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public Image m_buildIcon;
    public GameObject[] m_requirementItems;
    public GameObject m_shipHudRoot;
    public List<StatusEffect> m_hudStatusEffects = new List<StatusEffect>();
    public Piece m_pieceInfo;

    public void Awake()
    {
        instance = this;
        m_rootObject = Part("Root").gameObject;
        m_crosshair = Part("Crosshair").gameObject.AddComponent<Image>();
        m_crosshairBow = Part("CrosshairBow").gameObject.AddComponent<Image>();
        m_hoverName = Part("HoverName").gameObject.AddComponent<TMP_Text>();
        m_healthPanel = Part("HealthPanel");
        m_healthBarRoot = Part("HealthBar", m_healthPanel);
        m_staminaBar2Root = Part("StaminaBar");
        m_healthText = Part("HealthText", m_healthPanel).gameObject.AddComponent<TMP_Text>();
        m_staminaText = Part("StaminaText", m_staminaBar2Root).gameObject.AddComponent<TMP_Text>();
        m_foodBarRoot = Part("FoodBars");
        m_foodBars = new Image[3];
        m_foodIcons = new Image[3];
        m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            m_foodBars[i] = Part("FoodBar" + i, m_foodBarRoot).gameObject.AddComponent<Image>();
            m_foodIcons[i] = Part("FoodIcon" + i, m_foodBarRoot).gameObject.AddComponent<Image>();
            m_foodTime[i] = Part("FoodTime" + i, m_foodBarRoot).gameObject.AddComponent<TMP_Text>();
        }
        m_foodIcon = Part("FoodIcon", m_foodBarRoot).gameObject.AddComponent<Image>();
        m_foodText = Part("FoodText", m_foodBarRoot).gameObject.AddComponent<TMP_Text>();
        m_gpRoot = Part("GuardianPower");
        m_statusEffectListRoot = Part("StatusEffects");
        m_hidden = Part("Hidden").gameObject;
        m_targeted = Part("Targeted").gameObject;
        m_targetedAlert = Part("TargetedAlert").gameObject;
        m_stealthBar = Part("StealthBar").gameObject;
        m_loadingScreen = Part("LoadingScreen").gameObject.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        m_buildHud = Part("BuildHud").gameObject;
        m_buildUi = Part("BuildUi").gameObject.AddComponent<BuildUi>();
        m_buildUi.gameObject.SetActive(false);
        m_buildSelection = Part("BuildSelection", m_buildHud.transform).gameObject.AddComponent<TMP_Text>();
        m_pieceDescription = Part("PieceDescription", m_buildHud.transform).gameObject.AddComponent<TMP_Text>();
        m_buildIcon = Part("BuildIcon", m_buildHud.transform).gameObject.AddComponent<Image>();
        m_requirementItems = new GameObject[6];
        for (int i = 0; i < m_requirementItems.Length; i++) m_requirementItems[i] = Part("Requirement" + i, m_buildHud.transform).gameObject;
        m_shipHudRoot = Part("ShipHud").gameObject;
        m_buildHud.SetActive(false);
        m_shipHudRoot.SetActive(false);
    }

    private RectTransform Part(string name, Transform parent = null)
    {
        var part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(parent ? parent : transform, false);
        return (RectTransform)part.transform;
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateBlackScreen(player, Time.deltaTime);
        m_rootObject.SetActive(player && !player.IsDead());
        if (!player) return;
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
        m_staminaText.text = Mathf.CeilToInt(player.GetStamina()).ToString();
        var effects = new List<StatusEffect>();
        player.GetSEMan()?.GetHUDStatusEffects(effects);
        UpdateStatusEffects(effects);
        float draw = player.GetAttackDrawPercentage();
        UpdateCrosshair(player, draw);
        UpdateStealth(player, draw);
        UpdateBuild(player, false);
        UpdateShipHud(player, Time.deltaTime);
    }

    public void UpdateBlackScreen(Player player, float dt)
    {
        bool black = !player || player.IsDead() || player.IsTeleporting() || player.IsSleeping();
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, black ? 1f : 0f, dt * 2f);
    }

    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        m_hudStatusEffects.Clear();
        m_hudStatusEffects.AddRange(statusEffects);
    }

    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        bool aiming = bowDrawPercentage > 0f;
        m_crosshair.gameObject.SetActive(!aiming);
        m_crosshairBow.gameObject.SetActive(aiming);
        // The hover name is always cleared in this stub, while the game's Hud shows the name of
        // the object under the crosshair.
        m_hoverName.text = "";
    }

    public void UpdateStealth(Player player, float bowDrawPercentage)
    {
        bool sneaking = player.IsCrouching() && bowDrawPercentage <= 0f;
        m_stealthBar.SetActive(sneaking);
        m_hidden.SetActive(sneaking && player.GetStealthFactor() < 0.5f);
        // The targeted indicators are always off in this stub, while the game's Hud turns them on
        // when creatures are targeting the player.
        m_targeted.SetActive(false);
        m_targetedAlert.SetActive(false);
    }

    public void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        Piece piece = player.GetSelectedPiece();
        m_buildHud.SetActive(piece);
        if (piece && (piece != m_pieceInfo || forceUpdateAllBuildStatuses)) SetupPieceInfo(piece);
    }

    public void SetupPieceInfo(Piece piece)
    {
        m_pieceInfo = piece;
        m_buildSelection.text = piece ? piece.m_name : "";
        m_pieceDescription.text = piece ? piece.m_description : "";
        int count = piece && piece.m_resources != null ? piece.m_resources.Length : 0;
        for (int i = 0; i < m_requirementItems.Length; i++) m_requirementItems[i].SetActive(i < count);
        for (int i = 0; i < count && i < m_requirementItems.Length; i++)
        {
            Piece.Requirement requirement = piece.m_resources[i];
            if (requirement == null || !requirement.m_resItem) continue;
            string item = requirement.m_resItem.m_itemData.m_shared.m_name;
            TMP_Text text = m_requirementItems[i].GetComponent<TMP_Text>() ?? m_requirementItems[i].AddComponent<TMP_Text>();
            text.text = Localization.instance.Localize(item) + " " + Player.m_localPlayer.GetInventory().CountItems(item) + "/" + requirement.m_amount;
        }
    }

    public void UpdateShipHud(Player player, float dt)
    {
        // This stub only shows or hides the ship HUD root, while the game's Hud also updates the
        // ship's steering and speed displays.
        m_shipHudRoot.SetActive(player.GetControlledShip());
    }
}
