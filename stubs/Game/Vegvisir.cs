// Stand-in for the host game: Vegvisir, a rune stone that shows a location on the map.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class VegvisrLocation
    {
        public string m_locationName = "";
        public string m_pinName = "Pin";
        public Minimap.PinType m_pinType;
        public bool m_discoverAll;
        public bool m_showMap = true;
    }

    public string m_name = "$piece_vegvisir";
    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
