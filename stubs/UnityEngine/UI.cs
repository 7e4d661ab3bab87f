// Stand-in for the engine's UI module (UnityEngine.UI, UnityEngine.Events): graphics that build
// their mesh through OnPopulateMesh when marked dirty (rebuilt at the end of a frame by
// EngineLoop), images, masks, buttons with click listeners, canvas scaler and raycaster settings.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction action) => _listeners.Add(action);
        public void Invoke() { foreach (UnityAction action in _listeners.ToArray()) action(); }
    }
}

namespace UnityEngine.UI
{
    public sealed class VertexHelper
    {
        internal readonly List<Vector3> m_positions = new List<Vector3>();
        internal readonly List<int> m_indices = new List<int>();
        public int currentVertCount => m_positions.Count;
        public void Clear() { m_positions.Clear(); m_indices.Clear(); }
        /// <summary>
        /// Colour and uv0 are dropped and only positions are kept, unlike Unity's VertexHelper.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => m_positions.Add(position);
        public void AddTriangle(int a, int b, int c) { m_indices.Add(a); m_indices.Add(b); m_indices.Add(c); }
    }

    public abstract class Graphic : Behaviour
    {
        private static readonly HashSet<Graphic> s_dirty = new HashSet<Graphic>();
        private Color _color = Color.white;

        protected Graphic() => SetVerticesDirty();

        /// <summary>
        /// The mesh is marked dirty on every set, even to the same colour; Unity's Graphic does so
        /// only when the colour changes.
        /// </summary>
        public virtual Color color { get => _color; set { _color = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>Stand-in's own: the vertex count of the mesh built last.</summary>
        public int meshVertexCount { get; private set; }

        public void SetVerticesDirty() => s_dirty.Add(this);

        /// <summary>A plain quad over the rect.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect area = rectTransform ? rectTransform.rect : default;
            vh.AddVert(new Vector2(area.xMin, area.yMin), color, Vector2.zero);
            vh.AddVert(new Vector2(area.xMin, area.yMax), color, Vector2.zero);
            vh.AddVert(new Vector2(area.xMax, area.yMax), color, Vector2.zero);
            vh.AddVert(new Vector2(area.xMax, area.yMin), color, Vector2.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(0, 2, 3);
        }

        /// <summary>Rebuilds each dirty graphic that is active; inactive ones wait.</summary>
        internal static void RebuildDirty()
        {
            var helper = new VertexHelper();
            foreach (Graphic graphic in new List<Graphic>(s_dirty))
            {
                if (!graphic) { s_dirty.Remove(graphic); continue; }
                if (!graphic.isActiveAndEnabled) continue;
                s_dirty.Remove(graphic);
                graphic.OnPopulateMesh(helper);
                graphic.meshVertexCount = helper.currentVertCount;
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }
    /// <summary>
    /// Image builds the plain quad of Graphic here, with no sprite, slicing or fill.
    /// </summary>
    public sealed class Image : MaskableGraphic { }
    public sealed class RawImage : MaskableGraphic { }
    /// <summary>
    /// RectMask2D and Mask have empty bodies and clip nothing, unlike Unity's.
    /// </summary>
    public sealed class RectMask2D : Behaviour { }
    public sealed class Mask : Behaviour { }
    public sealed class GraphicRaycaster : Behaviour { }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }
        public Mode mode { get; set; }
    }

    public struct ColorBlock
    {
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public sealed class Button : Behaviour
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; }
        public ColorBlock colors { get; set; } = new ColorBlock { disabledColor = new Color(.78f, .78f, .78f, .5f), fadeDuration = .1f };
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { MidlineLeft, Center, MidlineRight }
    public enum TextWrappingModes { NoWrap }
    public enum TextOverflowModes { Ellipsis }

    public sealed class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public static class ShaderUtilities
    {
        /// <summary>
        /// Fixed ids here; TextMesh Pro gets these from Shader.PropertyToID.
        /// </summary>
        public static readonly int ID_OutlineColor = 1, ID_OutlineWidth = 2;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        public string text { get => _text; set { _text = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    /// <summary>
    /// The mesh stays one quad whatever the text, where TextMesh Pro builds a quad for each visible
    /// character.
    /// </summary>
    public sealed class TextMeshProUGUI : TMP_Text { }
}
