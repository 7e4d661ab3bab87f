// Stand-in for the engine's rendering side: Texture2D (pixels kept in memory, Apply uploads the
// red channel that the fog uses), Material (a bag of shader properties), Camera (a pinhole
// projection looking along +z), and the UI layout: RectTransform, Canvas, CanvasGroup,
// SortingLayer and RectTransformUtility. Root overlay canvases cover a 1920 x 1080 screen whose
// world units are pixels. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Texture2D : Object
    {
        private readonly Color32[] _pixels;
        private readonly int _width;
        private byte[] _uploadedRed;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color32[width * height];
        }

        public Color GetPixel(int x, int y) => _pixels[y * _width + x];
        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
        public void SetPixels32(Color32[] colors) => colors.CopyTo(_pixels, 0);

        /// <summary>Uploads the pixels; what was uploaded last is what the screen shows.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            _uploadedRed ??= new byte[_pixels.Length];
            for (int i = 0; i < _pixels.Length; i++) _uploadedRed[i] = _pixels[i].r;
        }

        /// <summary>Stand-in's own: how many uploaded pixels have a red channel of zero.</summary>
        public int CountUploadedClear()
        {
            int count = 0;
            if (_uploadedRed != null) foreach (byte red in _uploadedRed) if (red == 0) count++;
            return count;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();

        /// <summary>Stand-in's own: a material whose shader declares the given property ids.</summary>
        public Material(string shader, params int[] properties)
        {
            name = shader;
            foreach (int id in properties) _properties[id] = null;
        }

        public Material(Material source)
        {
            name = source.name;
            foreach (var pair in source._properties) _properties[pair.Key] = pair.Value;
        }

        public bool HasProperty(int id) => _properties.ContainsKey(id);
        public void SetColor(int id, Color color) { if (HasProperty(id)) _properties[id] = color; }
        public void SetFloat(int id, float value) { if (HasProperty(id)) _properties[id] = value; }
    }

    public sealed class Camera : Behaviour
    {
        private const float FieldOfView = 60f, Aspect = RectTransform.ScreenWidth / RectTransform.ScreenHeight;

        public static Camera main
        {
            get
            {
                foreach (GameObject obj in EngineLoop.Objects)
                    if (obj.GetComponent<Camera>() is Camera camera && camera.isActiveAndEnabled) return camera;
                return null;
            }
        }

        /// <summary>Looks along +z from its position: x and y run 0 to 1 across the view, z is the
        /// depth in front of the camera (zero or less behind it).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            float tan = Mathf.Tan(FieldOfView * .5f * Mathf.Deg2Rad);
            return new Vector3(.5f + d.x / (d.z * 2f * tan * Aspect), .5f + d.y / (d.z * 2f * tan), d.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas canvas) root = canvas;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class SortingLayer
    {
        /// <summary>Only the default layer exists here: id 0, value 0.</summary>
        public static int GetLayerValueFromID(int id) => 0;
    }

    public sealed class RectTransform : Transform
    {
        public const float ScreenWidth = 1920f, ScreenHeight = 1080f;

        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        private bool IsScreen
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                return canvas && canvas.isRootCanvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay;
            }
        }

        /// <summary>The rectangle around the pivot, from the parent's rect, the anchors and sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                if (IsScreen) return new Rect(-ScreenWidth / 2, -ScreenHeight / 2, ScreenWidth, ScreenHeight);
                Vector2 size = sizeDelta;
                if (parent is RectTransform owner)
                {
                    Rect area = owner.rect;
                    size += Vector2.Scale(area.size, anchorMax - anchorMin);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Its own scale times that of each RectTransform above it.</summary>
        internal Vector3 WorldScale => Vector3.Scale(localScale, parent is RectTransform owner ? owner.WorldScale : Vector3.one);

        /// <summary>The pivot's world position, from the parent's rect, the anchors, the pivot and the
        /// scales above; rotation is kept but left out.</summary>
        public override Vector3 position
        {
            get
            {
                if (IsScreen) return new Vector3(ScreenWidth / 2, ScreenHeight / 2, 0);
                if (!(parent is RectTransform owner)) return (parent != null ? parent.position : Vector3.zero) + (Vector3)anchoredPosition;
                Rect area = owner.rect;
                Vector2 low = area.min + Vector2.Scale(area.size, anchorMin);
                Vector2 high = area.min + Vector2.Scale(area.size, anchorMax);
                Vector2 local = low + Vector2.Scale(high - low, pivot) + anchoredPosition;
                return owner.position + Vector3.Scale(local, owner.WorldScale);
            }
            set
            {
                // A root overlay canvas stays where the screen puts it; anything else moves its
                // anchored position by the change, measured in its parent's units.
                if (IsScreen) return;
                Vector3 change = value - position, scale = parent is RectTransform owner ? owner.WorldScale : Vector3.one;
                anchoredPosition += new Vector2(change.x / scale.x, change.y / scale.y);
            }
        }

        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect area = rect;
            Vector3 origin = position, scale = WorldScale;
            corners[0] = origin + Vector3.Scale(new Vector3(area.xMin, area.yMin, 0), scale);
            corners[1] = origin + Vector3.Scale(new Vector3(area.xMin, area.yMax, 0), scale);
            corners[2] = origin + Vector3.Scale(new Vector3(area.xMax, area.yMax, 0), scale);
            corners[3] = origin + Vector3.Scale(new Vector3(area.xMax, area.yMin, 0), scale);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>With no camera (an overlay canvas) world units are screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world)
        {
            if (!camera) return world;
            Vector3 view = camera.WorldToViewportPoint(world);
            return new Vector2(view.x * RectTransform.ScreenWidth, view.y * RectTransform.ScreenHeight);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera camera, out Vector2 local)
        {
            Vector3 scale = rect.WorldScale;
            Vector2 offset = screen - (Vector2)rect.position;
            local = new Vector2(offset.x / scale.x, offset.y / scale.y);
            return true;
        }
    }
}
