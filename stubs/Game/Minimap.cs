// Stand-in for the host game: Minimap, the small and large map with its pins and explored area.
using System;
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public float PinInteractRadius => 1f;
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_shouldDelete;
        public bool m_checked;
        public bool m_doubleSize;
        public bool m_animate;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public GameObject m_checkedElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public PinNameData(PinData pin) => ParentPin = pin;
        public PinData ParentPin { get; private set; }
        public TMP_Text PinNameText { get; set; }
        public GameObject PinNameGameObject { get; set; }
        public RectTransform PinNameRectTransform { get; set; }
    }

    [Serializable]
    public class LocationSpriteData
    {
        public string m_name = "";
        public Sprite m_icon;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public TMP_Text m_biomeNameSmall;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public Toggle m_publicPosition;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_largeZoom = 0.1f;
    public float m_exploreRadius = 100f;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public bool m_pinUpdateRequired;
    public int m_shownFrames;
    public MapMode m_mode;
    public bool[] m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
    public List<PinData> m_pins = new List<PinData>();
    public List<PinData> m_playerPins = new List<PinData>();
    public Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    public float LargeZoom { get => m_largeZoom; set => m_largeZoom = value; }
    public bool[] m_explored = new bool[256 * 256];
    public bool[] m_exploredOthers = new bool[256 * 256];
    public Texture2D m_fogTexture;
    private Vector3 m_mapOffset;

    public void Awake() => instance = this;
    public void Start() { }
    public void Update() { }
    public void UpdateMap(Player player, float dt, bool takeInput) { }
    public void UpdatePins() { }
    public void UpdatePlayerPins(float dt) { }
    public void UpdateLocationPins(float dt) { }
    public void UpdateExplore(float dt, Player player) { }
    public void OnMapLeftClick() { }
    public void OnMapDblClick() { }
    public void RemovePinUnderPointer() { }
    public void LoadMapData() { }
    public void SetMapData(byte[] data) { }
    /// <summary>
    /// GetMapData gives an empty array in this stub, unlike the game, which serializes the explored
    /// area and pins.
    /// </summary>
    public byte[] GetMapData() => new byte[0];

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public static bool InTextInput() => false;

    public void SetMapMode(MapMode mode) => m_mode = mode;
    public void ShowPointOnMap(Vector3 point) => SetMapMode(MapMode.Large);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_icon = GetSprite(type), m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    public void DestroyPinMarker(PinData pin)
    {
        if (pin?.m_uiElement != null) UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
        if (pin != null) pin.m_uiElement = null;
    }

    /// <summary>
    /// GetSprite returns null for every pin type here, so pins added through AddPin carry no icon;
    /// the game looks up the sprite for the type.
    /// </summary>
    public Sprite GetSprite(PinType type) => null;
    public Sprite GetLocationIcon(string name) => m_locationIcons.Find(d => d.m_name == name)?.m_icon;

    /// <summary>
    /// Exploring around a world point marks nothing in this stub, whereas the game reveals the map
    /// pixels within the radius.
    /// </summary>
    public void Explore(Vector3 p, float radius) { }
    public bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (i < 0 || i >= m_explored.Length || m_explored[i]) return false;
        m_explored[i] = true;
        return true;
    }
    public void ExploreAll() { for (int i = 0; i < m_explored.Length; i++) m_explored[i] = true; }

    public byte[] GetSharedMapData(byte[] oldMapData) => oldMapData ?? new byte[0];
    /// <summary>
    /// AddSharedMapData merges nothing here and returns false; the game merges another player's
    /// explored area and pins.
    /// </summary>
    public bool AddSharedMapData(byte[] dataArray) => false;

    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        px = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2);
        py = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2);
    }
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / m_pixelSize / m_textureSize + 0.5f;
        my = p.z / m_pixelSize / m_textureSize + 0.5f;
    }
    public Vector3 ScreenToWorldPoint(Vector3 mousePos) => Vector3.zero;
    public Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img) => MapPointToLocalGuiPos(mx, my, img.uvRect, img.rectTransform.rect);
    public Vector2 MapPointToLocalGuiPos(float mx, float my, Rect uvRect, Rect transformRect) =>
        new Vector2((mx - uvRect.xMin) / uvRect.width * transformRect.width, (my - uvRect.yMin) / uvRect.height * transformRect.height);
}
