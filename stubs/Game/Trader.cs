// Stand-in for the host game: Trader, a merchant who sells and buys items.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public EffectList m_randomStartTradeFX = new EffectList();
    public void Say(List<string> texts, string trigger) { }
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public Sprite m_icon;
        public string m_tooltip = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_setsGlobalKey = "";
        public string m_dialog = "";
    }

    [Serializable]
    public class ConditionalDialog
    {
        public string m_keyCondition = "";
        public List<string> m_dialog = new List<string>();
    }

    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public float m_dialogHeight = 1.5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public List<string> m_randomGiveItemNo = new List<string>();

    /// <summary>
    /// Copies every item and ignores m_requiredGlobalKey; the game leaves out items whose required
    /// global key is not yet set.
    /// </summary>
    public List<TradeItem> GetAvailableItems() => new List<TradeItem>(m_items);
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    /// <summary>
    /// Does nothing here; the game opens the store for the interacting player.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void OnBought(TradeItem item) { }
    public void OnSold() { }
    public void RandomTalk() { }
}
