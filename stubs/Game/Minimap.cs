// Stand-in for the game's map (Minimap): a generated 2048 x 2048 exploration map with world (0, 0)
// at its centre, its fog texture, the player's map pins with their UI, the other players' pins
// from the game's player list, and the large map that can be opened. Each frame it explores a
// disc around the local player through Explore(x, y). The player's clicks on the map come in as
// the stand-in's own OnMapDoubleClick / OnMapRightClick / OnMapLeftClick.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class Minimap : MonoBehaviour
{
    public enum PinType { Icon0 = 0, Player = 10 }

    public sealed class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    /// <summary>The name label of a pin; its text is made by the map's next pin update.</summary>
    public sealed class PinNameData
    {
        public PinNameData(PinData pin) { }
        public TMP_Text PinNameText { get; internal set; }
    }

    public static Minimap instance;
    private const int TextureSize = 2048;
    private float m_pixelSize = 12f, m_exploreRadius = 100f, m_clickRadius = 50f;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public RectTransform m_smallMarker, m_largeMarker;

    private int m_textureSize = TextureSize;
    private bool m_hasGenerated;
    private Texture2D m_fogTexture;
    private BitArray m_explored, m_exploredOthers;
    private bool m_pinUpdateRequired;
    private readonly List<PinData> m_pins = new List<PinData>();
    private List<PinData> m_playerPins = new List<PinData>();
    private PinData m_namePin, _nameInput;
    private RectTransform _pinRoot;

    public static bool IsOpen() => instance && instance.m_largeRoot.activeSelf;

    /// <summary>Stand-in's own: every pin on the map.</summary>
    public IReadOnlyList<PinData> Pins => m_pins;

    /// <summary>Stand-in's own: how many pixels the player's map has explored.</summary>
    public int ExploredCount
    {
        get
        {
            var words = new int[m_explored.Length / 32];
            m_explored.CopyTo(words, 0);
            int count = 0;
            foreach (int word in words) count += System.Numerics.BitOperations.PopCount((uint)word);
            return count;
        }
    }

    /// <summary>Stand-in's own: how many pixels of the uploaded fog texture are cleared.</summary>
    public int FogClearedCount => m_fogTexture.CountUploadedClear();

    private void Awake()
    {
        instance = this;
        RectTransform canvas = Rect("MapCanvas", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        canvas.gameObject.AddComponent<Canvas>().sortingOrder = 10;
        RectTransform small = Rect("small", canvas, Vector2.one, Vector2.one, new Vector2(-150, -150), new Vector2(256, 256));
        small.gameObject.AddComponent<RawImage>();
        _pinRoot = Rect("pin_root", small, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_smallMarker = Rect("player_marker", small, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(16, 16));
        m_smallMarker.gameObject.AddComponent<Image>();
        RectTransform large = Rect("large", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_largeRoot = large.gameObject;
        RectTransform area = Rect("map", large, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-240, -160));
        area.gameObject.AddComponent<RectMask2D>();
        m_mapImageLarge = Rect("map_image", area, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<RawImage>();
        m_largeMarker = Rect("player_marker", area, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(24, 24));
        m_largeMarker.gameObject.AddComponent<Image>();
        m_largeRoot.SetActive(false);

        m_explored = new BitArray(TextureSize * TextureSize);
        m_exploredOthers = new BitArray(TextureSize * TextureSize);
        m_fogTexture = new Texture2D(TextureSize, TextureSize);
        var fog = new Color32[TextureSize * TextureSize];
        System.Array.Fill(fog, new Color32(255, 255, 255, 255));
        m_fogTexture.SetPixels32(fog);
        m_fogTexture.Apply(false, false);
        m_hasGenerated = true;
    }

    private void Update()
    {
        if (Player.m_localPlayer)
        {
            Vector3 position = Player.m_localPlayer.transform.position;
            int cx = Mathf.FloorToInt(position.x / m_pixelSize) + TextureSize / 2, cy = Mathf.FloorToInt(position.z / m_pixelSize) + TextureSize / 2;
            int radius = Mathf.FloorToInt(m_exploreRadius / m_pixelSize);
            bool changed = false;
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                    if (dx * dx + dy * dy <= radius * radius) changed |= Explore(cx + dx, cy + dy);
            if (changed) m_fogTexture.Apply(false, false);
        }
        UpdatePlayerPins(Time.deltaTime);
        if (m_pinUpdateRequired) UpdatePins();
    }

    /// <summary>True only for a pixel inside the map that was not explored yet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Explore(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize || m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        Color fog = m_fogTexture.GetPixel(x, y);
        fog.r = 0f;
        m_fogTexture.SetPixel(x, y, fog);
        return true;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        pin.m_uiElement = Rect("pin", _pinRoot, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(20, 20));
        pin.m_iconElement = pin.m_uiElement.gameObject.AddComponent<Image>();
        if (pin.m_name.Length > 0) NameText(pin);
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        if (!m_pins.Remove(pin)) return;
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
    }

    /// <summary>The nearest of the player's own saved pins on the ground plane, within radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save || mustBeVisible && !(pin.m_uiElement && pin.m_uiElement.gameObject.activeInHierarchy)) continue;
            float distance = new Vector2(pin.m_pos.x - pos.x, pin.m_pos.z - pos.z).magnitude;
            if (distance < bestDistance) { best = pin; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>Shown once a new pin is placed and m_namePin set: what the player types next names that pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowPinNameInput(Vector3 pos) => _nameInput = m_namePin;

    /// <summary>A Player pin for each other player in the game's player list, at their position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerPins(float dt)
    {
        var others = new List<ZNet.PlayerInfo>();
        if (ZNet.instance)
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                if (info.m_uid != ZNet.GetUID()) others.Add(info);
        while (m_playerPins.Count > others.Count)
        {
            RemovePin(m_playerPins[m_playerPins.Count - 1]);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        for (int i = m_playerPins.Count; i < others.Count; i++)
            m_playerPins.Add(AddPin(others[i].m_position, PinType.Player, others[i].m_name, false, false));
        for (int i = 0; i < others.Count; i++)
        {
            PinData pin = m_playerPins[i];
            if (pin.m_pos == others[i].m_position && pin.m_name == others[i].m_name) continue;
            pin.m_pos = others[i].m_position;
            pin.m_name = others[i].m_name;
            m_pinUpdateRequired = true;
        }
    }

    /// <summary>Places each pin's UI on the small map and gives named pins their label.</summary>
    private void UpdatePins()
    {
        m_pinUpdateRequired = false;
        foreach (PinData pin in m_pins)
        {
            pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x, pin.m_pos.z) / m_pixelSize / TextureSize * 256f;
            if (pin.m_NamePinData != null || pin.m_name.Length > 0) NameText(pin).text = pin.m_name;
        }
    }

    /// <summary>The pin's name label, made under its UI element when it has none yet.</summary>
    private static TMP_Text NameText(PinData pin)
    {
        pin.m_NamePinData ??= new PinNameData(pin);
        if (!pin.m_NamePinData.PinNameText)
        {
            RectTransform label = Rect("name", pin.m_uiElement, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, -10), new Vector2(160, 20));
            pin.m_NamePinData.PinNameText = label.gameObject.AddComponent<TextMeshProUGUI>();
            pin.m_NamePinData.PinNameText.text = pin.m_name;
        }
        return pin.m_NamePinData.PinNameText;
    }

    /// <summary>Stand-in's own, a double-click: a saved pin with an empty name, the name input,
    /// then the name typed into it.</summary>
    public PinData OnMapDoubleClick(Vector3 pos, PinType type, string typedName)
    {
        PinData pin = AddPin(pos, type, "", true, false);
        m_namePin = pin;
        ShowPinNameInput(pos);
        _nameInput.m_name = typedName;
        _nameInput = m_namePin = null;
        m_pinUpdateRequired = true;
        return pin;
    }

    /// <summary>Stand-in's own, a right-click: removes the nearest visible pin.</summary>
    public bool OnMapRightClick(Vector3 pos)
    {
        PinData pin = GetClosestPin(pos, m_clickRadius, true);
        if (pin != null) RemovePin(pin);
        return pin != null;
    }

    /// <summary>Stand-in's own, a left-click: flips the nearest visible pin's checked mark.</summary>
    public bool OnMapLeftClick(Vector3 pos)
    {
        PinData pin = GetClosestPin(pos, m_clickRadius, true);
        if (pin != null) pin.m_checked = !pin.m_checked;
        return pin != null;
    }

    /// <summary>Stand-in's own: opens or closes the large map.</summary>
    public void ToggleLargeMap() => m_largeRoot.SetActive(!m_largeRoot.activeSelf);

    private static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}
