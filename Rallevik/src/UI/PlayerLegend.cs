/*
 * Draws a paged player legend over the large minimap and tints the local player's minimap markers
 * with that player's colour. Tick drives it each frame: it hides the panel unless the map is open
 * and there are entries, builds the UI lazily, refreshes rows at most every 0.2 s or when the
 * entry count changes, and moves the panel into the top-left of the visible map area. The panel
 * has its own overlay canvas, sorted just above the canvas hosting the map.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Rallevik.UI
{
    public sealed class PlayerLegend : IDisposable
    {
        /// <summary>
        /// Ten rows are built once and reused for every page; RenderPage hides the ones a page does
        /// not fill.
        /// </summary>
        private const int PageSize = 10;
        private const float Width = 270f;
        private readonly List<LegendEntry> _entries = new List<LegendEntry>();
        private readonly Row[] _rows = new Row[PageSize];
        /// <summary>
        /// Reused by TryGetLocalBounds for the four world corners of each rect it measures.
        /// </summary>
        private readonly Vector3[] _mapCorners = new Vector3[4];
        private RectTransform? _root, _panel, _pager; private Canvas? _canvas; private TextMeshProUGUI? _summary, _pageLabel; private Button? _previous, _next;
        private TMP_FontAsset? _font; private Material? _textMaterial; private MarkerTint _smallMarker, _largeMarker;
        private int _page; private float _nextRefresh; private bool _wasVisible;
        private static readonly Color Muted = new Color(.69f, .76f, .75f, 1f);
        public void Tick(IReadOnlyList<LegendEntry> entries, bool enabled, int localColorIndex = -1)
        {
            // Tinting runs before the visibility check, so markers stay tinted, or get restored,
            // while the legend itself is hidden.
            UpdateLocalMarkers(Minimap.instance, enabled, localColorIndex);
            var visibleMap = enabled && entries.Count > 0 && Hud.instance && !Hud.IsUserHidden() && Minimap.IsOpen();
            if (!visibleMap) { if (_root) _root.gameObject.SetActive(false); _wasVisible = false; return; }
            if (!_root && !Build()) return;
            _root.gameObject.SetActive(true);
            // Rows are rebuilt when the legend has just become visible, every 0.2 s of unscaled
            // time, or at once when the entry count changes.
            if (!_wasVisible || Time.unscaledTime >= _nextRefresh || entries.Count != _entries.Count) { SetEntries(entries); _nextRefresh = Time.unscaledTime + .2f; }
            UpdatePanelPosition(Minimap.instance); _wasVisible = true;
        }
        /// <summary>
        /// Puts the panel 16 units inside the top-left corner of the visible map area in _root's
        /// local space, or at (26, 126) when the map cannot be measured.
        /// </summary>
        private void UpdatePanelPosition(Minimap? map)
        {
            if (!_root || !_panel) return;
            UpdateSorting(map);
            var target = new Vector2(26f, 126f);
            if (map)
            {
                var image = map.m_mapImageLarge ? map.m_mapImageLarge.rectTransform : null;
                var scope = map.m_largeRoot ? map.m_largeRoot.transform as RectTransform : image;
                if (scope && TryGetLocalBounds(scope, out var visibleMap))
                {
                    // The area is narrowed to the map image and to each enabled RectMask2D or Mask
                    // above it, because map parts clipped by a mask are not shown.
                    if (image) { if (TryGetLocalBounds(image, out var visibleImage)) visibleMap = Intersect(visibleMap, visibleImage); for (var parent = image.transform; parent; parent = parent.parent) { var mask = parent.GetComponent<RectMask2D>(); var legacyMask = parent.GetComponent<Mask>(); if ((mask && mask.enabled) || (legacyMask && legacyMask.enabled)) if (parent is RectTransform rect && TryGetLocalBounds(rect, out var visibleParent)) visibleMap = Intersect(visibleMap, visibleParent); } }
                    visibleMap = Intersect(visibleMap, _root.rect);
                    // target is an offset from _root's top-left: x grows right from xMin and y
                    // grows down from yMax, matching the top-left anchor set by Rect.
                    if (visibleMap.width > 0f && visibleMap.height > 0f) target = new Vector2(visibleMap.xMin - _root.rect.xMin + 16f, _root.rect.yMax - visibleMap.yMax + 16f);
                }
            }
            // Keeps the panel at least 16 units inside the root; if the root is too small the
            // upper bound falls back to 16. For a 1920-wide root, x stays within 16..1634.
            target.x = Mathf.Clamp(target.x, 16f, Mathf.Max(16f, _root.rect.width - Width - 16f));
            target.y = Mathf.Clamp(target.y, 16f, Mathf.Max(16f, _root.rect.height - _panel.rect.height - 16f));
            _panel.anchoredPosition = new Vector2(target.x, -target.y);
        }
        /// <summary>
        /// Projects source's world corners through screen space into _root's local space, so rects
        /// under different canvases compare in one space. Returns false if any corner fails to
        /// project or is not finite, or if the result has no area.
        /// </summary>
        private bool TryGetLocalBounds(RectTransform source, out Rect bounds)
        {
            bounds = default; var sourceCamera = CanvasCamera(source); var rootCamera = CanvasCamera(_root);
            source.GetWorldCorners(_mapCorners);
            var minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (var i = 0; i < _mapCorners.Length; i++)
            {
                var screen = RectTransformUtility.WorldToScreenPoint(sourceCamera, _mapCorners[i]);
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_root!, screen, rootCamera, out var local) || !MapPins.Finite(new Vector3(local.x, local.y, 0f))) return false;
                minimum = Vector2.Min(minimum, local); maximum = Vector2.Max(maximum, local);
            }
            bounds = UnityEngine.Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y); return bounds.width > 0f && bounds.height > 0f;
        }
        /// <summary>
        /// Overlay canvases map to the screen without a camera, so they give null; other canvases
        /// use their root canvas's world camera.
        /// </summary>
        private static Camera? CanvasCamera(RectTransform rect) { var canvas = rect.GetComponentInParent<Canvas>(); if (!canvas) return null; var root = canvas.rootCanvas; return root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera; }
        /// <summary>
        /// Rects that do not overlap give a negative width or height; the size check before the
        /// panel is placed rejects them.
        /// </summary>
        private static Rect Intersect(Rect first, Rect second) { return UnityEngine.Rect.MinMaxRect(Mathf.Max(first.xMin, second.xMin), Mathf.Max(first.yMin, second.yMin), Mathf.Min(first.xMax, second.xMax), Mathf.Min(first.yMax, second.yMax)); }
        /// <summary>
        /// Sorts the legend canvas one order above whichever ranks higher, its parent's sorting
        /// canvas or the map's. Layer value is compared first, then order. With neither found it
        /// uses the default layer at order 26.
        /// </summary>
        private void UpdateSorting(Minimap? map)
        {
            if (!_canvas || !_root) return;
            var parentCanvas = SortingCanvas(_root.parent); var mapAreaCanvas = map ? SortingCanvas(map.m_largeRoot ? map.m_largeRoot.transform : map.m_mapImageLarge ? map.m_mapImageLarge.transform : null) : null;
            if (mapAreaCanvas == _canvas) mapAreaCanvas = null;
            var host = parentCanvas; if (mapAreaCanvas && (!host || SortingLayer.GetLayerValueFromID(mapAreaCanvas.sortingLayerID) > SortingLayer.GetLayerValueFromID(host.sortingLayerID) || (mapAreaCanvas.sortingLayerID == host.sortingLayerID && mapAreaCanvas.sortingOrder > host.sortingOrder))) host = mapAreaCanvas;
            // Unity keeps canvas sorting orders in 16-bit range, hence the cap at short.MaxValue.
            _canvas.overrideSorting = true; _canvas.sortingLayerID = host ? host.sortingLayerID : 0; _canvas.sortingOrder = host ? Mathf.Min(short.MaxValue, host.sortingOrder + 1) : 26;
        }
        /// <summary>
        /// Walks up to the nearest canvas that decides sorting, meaning a root canvas or one with
        /// overrideSorting; nested canvases without an override inherit their parent's sorting.
        /// </summary>
        private static Canvas? SortingCanvas(Transform? transform) { var canvas = transform ? transform.GetComponentInParent<Canvas>() : null; while (canvas && !canvas.isRootCanvas && !canvas.overrideSorting) canvas = canvas.transform.parent ? canvas.transform.parent.GetComponentInParent<Canvas>() : null; return canvas; }
        private void UpdateLocalMarkers(Minimap? map, bool enabled, int colorIndex)
        {
            if (!enabled || colorIndex < 0 || !map) { Restore(ref _smallMarker); Restore(ref _largeMarker); return; }
            var color = PlayerColors.Get(colorIndex); var small = map.m_smallMarker ? map.m_smallMarker.GetComponent<Image>() : null; var large = map.m_largeMarker ? map.m_largeMarker.GetComponent<Image>() : null;
            Apply(ref _smallMarker, small, color); Apply(ref _largeMarker, large, color);
        }
        /// <summary>
        /// On a new image it restores the previous one and saves the new one's original colour. It
        /// then tints the image, keeps its current alpha and records the applied colour.
        /// </summary>
        private static void Apply(ref MarkerTint state, Image? image, Color color)
        { if (state.Image != image) { Restore(ref state); state.Image = image; if (image) state.Original = image.color; } if (!image) return; color.a = image.color.a; image.color = color; state.Applied = color; }
        /// <summary>
        /// Restores only while the image still shows the applied colour, so a colour set elsewhere
        /// meanwhile is kept; the state is cleared either way.
        /// </summary>
        private static void Restore(ref MarkerTint state) { if (state.Image && state.Image.color == state.Applied) state.Image.color = state.Original; state = default; }
        private void SetEntries(IReadOnlyList<LegendEntry> entries)
        {
            _entries.Clear();
            for (var i = 0; i < entries.Count; i++) _entries.Add(entries[i]);
            _entries.Sort(CompareEntries); var online = 0;
            for (var i = 0; i < _entries.Count; i++) if (_entries[i].Online) online++;
            _summary!.text = online.ToString(CultureInfo.InvariantCulture) + " / " + _entries.Count.ToString(CultureInfo.InvariantCulture) + " online";
            // The last page is (count − 1) / PageSize: 25 entries give pages 0–2, and 0 entries
            // give page 0 because -1 / 10 is 0.
            _page = Mathf.Clamp(_page, 0, Mathf.Max(0, (_entries.Count - 1) / PageSize)); RenderPage();
        }
        /// <summary>
        /// Online entries first, then ascending colour index, then Id, so rows keep their places
        /// across refreshes when Ids differ.
        /// </summary>
        private static int CompareEntries(LegendEntry left, LegendEntry right) { var state = right.Online.CompareTo(left.Online); if (state != 0) return state; var color = left.ColorIndex.CompareTo(right.ColorIndex); return color == 0 ? left.Id.CompareTo(right.Id) : color; }
        private void ChangePage(int direction) { _page = Mathf.Clamp(_page + direction, 0, Mathf.Max(0, (_entries.Count - 1) / PageSize)); RenderPage(); }
        private void RenderPage()
        {
            // count is the rows shown on this page: with 25 entries, page 2 starts at 20 and shows
            // 5.
            var start = _page * PageSize; var count = Math.Min(PageSize, Math.Max(0, _entries.Count - start));
            for (var index = 0; index < _rows.Length; index++) { var row = _rows[index]; row.Root.gameObject.SetActive(index < count); if (index >= count) continue; var entry = _entries[start + index]; var color = PlayerColors.Get(entry.ColorIndex); row.Swatch.color = color; row.Name.color = color; row.Name.text = string.IsNullOrEmpty(entry.Name) ? "—" : entry.Name; row.State.text = entry.Online ? "" : "offline"; }
            var paging = _entries.Count > PageSize;
            // Height is 62 for the heading, 26 per row, then 42 with the pager or a 12 margin
            // without it; 10 rows with paging give 364.
            _panel!.sizeDelta = new Vector2(Width, 62 + count * 26 + (paging ? 42 : 12));
            _pager!.gameObject.SetActive(paging);
            // The pager sits just below the last row, its label shows the 1-based range such as
            // 11–20 / 25, and each button is disabled at its end.
            if (paging) { _pager.anchoredPosition = new Vector2(14, -(68 + count * 26)); _pageLabel!.text = (start + 1).ToString(CultureInfo.InvariantCulture) + "–" + (start + count).ToString(CultureInfo.InvariantCulture) + " / " + _entries.Count.ToString(CultureInfo.InvariantCulture); _previous!.interactable = _page > 0; _next!.interactable = start + count < _entries.Count; }
        }
        /// <summary>
        /// Builds the legend under the HUD, or the given parent, on its own overlay canvas scaled
        /// from 1920×1080. Returns false without a host or usable font, leaving _root unset so a
        /// later Tick tries again.
        /// </summary>
        private bool Build(Transform? parent = null, TMP_FontAsset? font = null)
        {
            // A material from an earlier build is destroyed before a new one is made.
            var host = parent; if (!host && Hud.instance) host = Hud.instance.transform; if (!host) return false; if (_textMaterial) Object.Destroy(_textMaterial);
            _font = font;
            // Prefers the first HUD font whose name contains "Averia", otherwise keeps the last
            // font found.
            if (!_font && Hud.instance) { var texts = Hud.instance.GetComponentsInChildren<TMP_Text>(true); for (var i = 0; i < texts.Length; i++) { if (!texts[i].font) continue; _font = texts[i].font; if (_font.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0) break; } }
            if (!_font) _font = TMP_Settings.defaultFontAsset;
            if (!_font || !_font.material) return false;
            // The outline goes on a copy, so the shared font material is left unchanged.
            _textMaterial = new Material(_font.material) { name = "Waybound legend outlined text" };
            if (_textMaterial.HasProperty(ShaderUtilities.ID_OutlineColor)) _textMaterial.SetColor(ShaderUtilities.ID_OutlineColor, new Color(.02f, .035f, .037f, 1f));
            if (_textMaterial.HasProperty(ShaderUtilities.ID_OutlineWidth)) _textMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, .14f);
            _root = Rect("WayboundPlayerLegend", host, 0, 0, 0, 0); _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one; _root.pivot = new Vector2(.5f, .5f); _root.offsetMin = _root.offsetMax = Vector2.zero;
            // Sorting starts without a map; UpdatePanelPosition reapplies it against the map's
            // canvas on every visible frame.
            _canvas = _root.gameObject.AddComponent<Canvas>(); _canvas.renderMode = RenderMode.ScreenSpaceOverlay; UpdateSorting(null);
            var scaler = _root.gameObject.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
            _root.gameObject.AddComponent<GraphicRaycaster>();
            _panel = Rect("PlayerLegendPanel", _root, 26, 126, Width, 334); var panelImage = _panel.gameObject.AddComponent<Image>(); panelImage.color = new Color(.022f, .041f, .045f, .88f); panelImage.raycastTarget = false;
            Label("Heading", _panel, "SPIELER", 14, 10, 242, 25, 18, new Color(.93f, .91f, .81f)); _summary = Label("OnlineCount", _panel, "", 14, 35, 242, 18, 12, Muted);
            for (var i = 0; i < _rows.Length; i++) { var row = new Row { Root = Rect("PlayerRow" + i, _panel, 14, 62 + i * 26, 242, 24) }; var swatch = Rect("Color", row.Root, 0, 8, 8, 8); row.Swatch = swatch.gameObject.AddComponent<Image>(); row.Swatch.raycastTarget = false; row.Name = Label("Name", row.Root, "", 18, 0, 166, 24, 16, Color.white); row.State = Label("State", row.Root, "", 187, 1, 55, 22, 11, Muted); row.State.alignment = TextAlignmentOptions.MidlineRight; _rows[i] = row; }
            _pager = Rect("Pages", _panel, 14, 328, 242, 26); _pageLabel = Label("PageNumber", _pager, "", 0, 0, 132, 26, 13, Muted); _previous = PageButton(_pager, "Previous", "<", 154, () => ChangePage(-1)); _next = PageButton(_pager, "Next", ">", 201, () => ChangePage(1));
            // Makes the next Tick fill the rows at once.
            _wasVisible = false; _nextRefresh = 0;
            return true;
        }
        private Button PageButton(Transform parent, string name, string text, float x, System.Action action)
        {
            // Only button images take raycasts; the panel and labels do not, so the rest of the
            // panel lets clicks through to the map.
            var rect = Rect(name, parent, x, 0, 41, 26); var image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.11f, .17f, .17f, .9f); image.raycastTarget = true;
            var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.navigation = new Navigation { mode = Navigation.Mode.None }; var colors = button.colors; colors.fadeDuration = .1f; colors.disabledColor = new Color(.45f, .45f, .45f, .5f); button.colors = colors;
            button.onClick.AddListener(() => action());
            var label = Label("Label", rect, text, 0, 0, 41, 26, 18, new Color(.94f, .9f, .76f)); label.alignment = TextAlignmentOptions.Center; return button;
        }
        private TextMeshProUGUI Label(string name, Transform parent, string value, float x, float y, float width, float height, float size, Color color)
        {
            // Rich text is off, so names show exactly as given, and long names end in an ellipsis
            // instead of wrapping.
            var rect = Rect(name, parent, x, y, width, height); rect.gameObject.SetActive(false); var label = rect.gameObject.AddComponent<TextMeshProUGUI>(); label.font = _font; label.fontSharedMaterial = _textMaterial; label.text = value; label.fontSize = size; label.color = color; label.richText = false; label.raycastTarget = false; label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Ellipsis; label.alignment = TextAlignmentOptions.MidlineLeft; rect.gameObject.SetActive(true); return label;
        }
        private static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            // Layer 5 is Unity's built-in UI layer. Anchor and pivot sit at the top-left, so y is
            // given downward and negated into anchoredPosition.
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.gameObject.layer = 5; rect.SetParent(parent, false); rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height); return rect;
        }
        /// <summary>
        /// After this, a later Tick rebuilds everything from scratch, starting on page 0.
        /// </summary>
        public void Dispose()
        { Restore(ref _smallMarker); Restore(ref _largeMarker); if (_root) Object.Destroy(_root.gameObject); if (_textMaterial) Object.Destroy(_textMaterial); _root = null; _panel = null; _pager = null; _canvas = null; _font = null; _textMaterial = null; _entries.Clear(); _wasVisible = false; _page = 0; }

        private sealed class Row { internal RectTransform Root = null!; internal Image Swatch = null!; internal TextMeshProUGUI Name = null!; internal TextMeshProUGUI State = null!; }
        private struct MarkerTint { internal Image? Image; internal Color Original; internal Color Applied; }
    }
}
