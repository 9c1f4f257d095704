// Stand-in for the engine's UI (UnityEngine.UI) and text (TMPro) components: they keep what is set on
// them; nothing is drawn.
using System;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        /// <summary>
        /// Starts as transparent black here, while the engine's Graphic starts white.
        /// </summary>
        public Color color { get; set; }

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }

        /// <summary>
        /// Starts at zero here, while the engine's outline starts at (1, -1).
        /// </summary>
        public Vector2 effectDistance { get; set; }

        public bool useGraphicAlpha { get; set; }
    }

    public class Toggle : MonoBehaviour
    {
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        Left,
        Center,
        Right
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; }

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; }

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
