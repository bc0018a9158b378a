// Stand-in for the host game: StoreGui, a trader's buy and sell window.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// In this store stub, Show and Hide only set or clear the trader, so IsVisible means a trader is
/// set. Nothing is drawn, bought or sold.
/// </summary>
public class StoreGui : MonoBehaviour
{
    public RectTransform m_tooltipAnchor;
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public TMP_Text m_coinText;
    public ItemDrop m_coinPrefab;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    private List<GameObject> m_itemList = new List<GameObject>();
    private Trader m_trader;

    public void Awake() => instance = this;
    public void Update() { }

    public static bool IsVisible() => instance != null && instance.m_trader != null;

    public void Show(Trader trader) => m_trader = trader;
    public void Hide() => m_trader = null;
    public void FillList() { }
    public void SelectItem(int index, bool center) { }
    public void UpdateBuyButton() { }
    public void BuySelectedItem() { }
    public void OnBuyItem() => BuySelectedItem();
}
