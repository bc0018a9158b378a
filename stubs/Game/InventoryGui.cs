// Stand-in for the host game: InventoryGui, the inventory, container and crafting screen.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;

    public Animator m_animator;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public TMP_Text m_containerName;
    public TMP_Text m_armor;
    public TMP_Text m_weight;
    public RectTransform m_info;
    public Button m_dropButton;
    public Button m_stackAllButton;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_repairButton;
    public Image m_repairButtonGlow;
    public Transform m_repairPanel;
    public Transform m_repairPanelSelection;
    public Button m_variantButton;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize;
    public GameObject m_recipeElementPrefab;
    public Image m_recipeIcon;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public TMP_Text m_craftingStationName;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public RectTransform m_craftProgressPanel;
    public GuiBar m_craftProgressBar;
    public SplitDialog m_splitDialog;
    public float m_craftDuration = 2f;
    public float m_playerHeight = 340f;
    public float m_invGridHeight = 70f;
    public float m_craftDurationSkillMaxDecrease = 0.5f;
    public float m_autoCloseDistance = 4f;
    public EffectList m_moveItemEffects = new EffectList();
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_openInventoryEffects = new EffectList();
    public EffectList m_closeInventoryEffects = new EffectList();
    public EffectList m_setActiveGroupEffects = new EffectList();

    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public int m_selectedVariant;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public float m_craftTimer = -1f;
    public Container m_currentContainer;
    public bool m_waitForContainerStack;
    public int m_shownFrames;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    private bool m_visible;

    public int ActiveGroup { get; set; }

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Update is empty here, so crafting never progresses on a timer. The game counts down the
    /// craft timer each frame and calls DoCrafting when it runs out.
    /// </summary>
    public void Update() { }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (m_animator != null) m_animator.SetBool("visible", true);
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        if (m_animator != null) m_animator.SetBool("visible", false);
        CloseContainer();
    }

    public void CloseContainer() => m_currentContainer = null;
    public void UpdateContainer(Player player) { }
    public void UpdateCharacterStats(Player player) { }
    public void UpdateCraftingPanel(bool focusView = false) { }
    public void UpdateRecipeList(List<Recipe> recipes) { }
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) { }
    public void UpdateRecipe(Player player, float dt) { }
    public void UpdateRecipeGamepadInput() { }
    public void UpdateGamepad() { }
    public void UpdateItemDrag() { }
    public void SetRecipe(int index, bool center) { }
    /// <summary>
    /// These two tab checks are fixed here, always craft and never upgrade. The game reports
    /// whichever tab is selected.
    /// </summary>
    public bool InCraftTab() => true;
    public bool InUpradeTab() => false;
    public void OnTabCraftPressed() { }
    public void OnTabUpgradePressed() { }
    public void OnCraftPressed() { }
    public void OnCraftCancelPressed() { }
    public void OnTakeAll() { }
    public void OnStackAll() { }
    public void OnDropOutside() { }
    // The game's craft of a new item: with the requirements met, the result goes into the pack and
    // the requirements are taken (upgrades are not made here).
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftUpgradeItem != null) return;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, 1, amount)) return;
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount * amount, 1, m_craftVariant, player.GetPlayerID(), player.GetPlayerName());
        player.ConsumeResources(m_craftRecipe.m_resources, 1, -1, amount);
    }
    public bool UseButtonHeld() => false;
    /// <summary>
    /// This stub never allows a repair. The game checks the item against the crafting station in
    /// use.
    /// </summary>
    public bool CanRepair(ItemDrop.ItemData item) => false;
    public bool HaveRepairableItems() => false;
    public void RepairOneItem() { }
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod) { }
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }
    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromIventory) { }
    public void HideSplitDialog() { }
    public void SetInventorySize(int rows) { }
    public void SetupRequirementList(int quality, Player player, bool allowedQuality, int craftMultiplier = 1) { }
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1) => true;
}
