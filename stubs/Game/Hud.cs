// Stand-in for the host game: Hud, the in-game heads-up display (bars, food, crosshair, build menu).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public const string PREFIX = "PT_";
    public static Hud instance;

    public GameObject m_rootObject;
    public bool m_userHidden;
    public RectTransform m_healthPanel;
    public RectTransform m_healthBarRoot;
    public GuiBar m_healthBarFast;
    public GuiBar m_healthBarSlow;
    public TMP_Text m_healthText;
    public RectTransform m_staminaBar2Root;
    public Animator m_staminaAnimator;
    public RectTransform m_eitrBarRoot;
    public Animator m_eitrAnimator;
    public GuiBar m_eitrBarFast;
    public GuiBar m_eitrBarSlow;
    public RectTransform m_adrenalineBarRoot;
    public Image[] m_foodIcons = new Image[0];
    public TMP_Text[] m_foodTime = new TMP_Text[0];
    public RectTransform m_foodBarRoot;
    public RectTransform m_statusEffectListRoot;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public Image m_crosshair;
    public TextMeshProUGUI m_hoverName;
    public CanvasGroup m_loadingScreen;
    public TMP_Text m_pieceDescription;
    public Image m_damageScreen;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_buildHud;
    public GameObject m_buildUi;
    public GameObject m_mountPanel;
    public RectTransform m_gpRoot;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// This stub's Update is empty, so no bar, food icon or crosshair ever changes. The game's Hud
    /// updates them every frame.
    /// </summary>
    public void Update() { }

    /// <summary>
    /// This always gives false, even while the build menu is open. In the game it reports whether
    /// the piece-selection window is showing.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool InRadial() => false;

    public bool IsVisible() => !m_userHidden;
    public void TogglePieceSelection() { }
    public void SetupPieceInfo(Piece piece) { }
    public void DamageFlash() { }
    public void FlashHealthBar() { }
    public void StaminaBarEmptyFlash() { }
    public void StaminaBarUppgradeFlash() { }
    public void EitrBarEmptyFlash() { }
    public void AdrenalineBarFlash() { }
    public void UpdateCrosshair(Player player, float bowDrawPercentage) { }
    public void SetHealthBarSize(float size) { }
    public void SetStaminaBarSize(float size) { }
    public void SetEitrBarSize(float size) { }
    public void UpdateHealth(Player player) { }
    public void UpdateStamina(Player player, float dt) { }
    public void UpdateEitr(Player player, float dt) { }
    public void UpdateFood(Player player) { }
    public void UpdateStatusEffects(List<StatusEffect> statusEffects) { }
}
