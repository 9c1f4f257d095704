// Stand-in for the game's interface: Minimap (its map images, roots and pins), Chat (the last NPC text
// shown), Localization (gives its text back) and InventoryGui (its PvP toggle). Nothing is drawn.
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4
    }

    public sealed class PinData
    {
        public Vector3 m_pos;
        public PinType m_type;
        public string m_name;
        public bool m_save;
    }

    public static Minimap instance;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public GameObject m_smallRoot;
    public TMP_Text m_biomeNameSmall;
    public float m_pixelSize = 64f;
    public int m_textureSize = 256;
    public System.Collections.Generic.List<PinData> m_pins = new();

    /// <summary>
    /// Builds what the game's map prefab holds: a small map in its root, a large map, and a pin
    /// root over each.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_mapImageSmall = Create<RawImage>("map_small", m_smallRoot.transform, 200f);
        m_pinRootSmall = Create<RectTransform>("pin_root_small", m_mapImageSmall.transform, 200f);
        m_biomeNameSmall = Create<TextMeshProUGUI>("biome_small", m_smallRoot.transform, 200f);
        m_biomeNameSmall.font = new TMP_FontAsset { name = "Norse" };
        m_biomeNameSmall.fontSize = 18f;
        m_mapImageLarge = Create<RawImage>("map_large", new GameObject("large", typeof(RectTransform)).transform, 1000f);
        m_pinRootLarge = Create<RectTransform>("pin_root_large", m_mapImageLarge.transform, 1000f);
    }

    private static T Create<T>(string name, Transform parent, float size) where T : Component
    {
        GameObject child = new(name, typeof(RectTransform), typeof(T));
        child.transform.SetParent(parent, false);
        ((RectTransform)child.transform).sizeDelta = new Vector2(size, size);
        return child.GetComponent<T>();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        PinData pin = new() { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void ExploreAll()
    {
        // The stand-in keeps no fog of war, so there is nothing to reveal.
    }

    public void Reset()
    {
        // The stand-in keeps no fog of war, so there is nothing to cover again.
    }

    public void UpdatePins()
    {
        // The stand-in's own pins are kept as data and not drawn.
    }
}

public sealed class Chat
{
    public static Chat instance;

    public Chat()
    {
        instance = this;
    }

    public GameObject NpcTalker { get; private set; }

    public string NpcText { get; private set; }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        NpcTalker = talker;
        NpcText = text;
    }
}

public sealed class Localization
{
    public static Localization instance { get; } = new();

    public string Localize(string text) => text;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Toggle m_pvp;

    private void Awake()
    {
        instance = this;
    }
}
