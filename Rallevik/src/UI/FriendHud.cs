/*
 * Draws floating name and distance labels over friends in the 3D view, and turns them into arrows
 * on the screen border when friends are off screen, on an overlay canvas that is built the first
 * time it is needed. Each Tick updates minimap pins first, then decides whether labels are
 * visible, and TickMarkers moves every marker. Roster reconciliation and text refresh run on
 * timers whose interval grows when the frame rate drops. Markers live in _active keyed by friend
 * id, fade out when their friend leaves the roster, and are then recycled through _pool.
 * _wasVisible links frames: when it is false, the next visible frame reconciles at once and snaps
 * positions instead of easing them.
 */
namespace Rallevik.UI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;

    public sealed class FriendHud : IDisposable
    {
        /// <summary>
        /// Reusable per-friend UI state; the cached fields keep the last values written to the text
        /// components, so UpdateText only touches a component when its value changed.
        /// </summary>
        sealed class Marker
        {
            public RectTransform Root, IconRoot, Plate;
            public CanvasGroup Group;
            public TextMeshProUGUI Name, Distance;
            public MarkerGraphic Icon;
            public FriendView Friend;
            public Transform LiveTransform;
            public Vector3 WorldPosition;
            public float CaptionOffset;
            public bool Present, HasPosition, Dead;
            public bool DistanceVisible, NeedsText;
            public string DisplayName = "";
            /// <summary>
            /// DistanceMetres starts at -1, which no rounded distance can equal, so the first
            /// refresh always writes the text; ColorIndex -1 forces a colour write unless the
            /// friend itself reports -1.
            /// </summary>
            public int DistanceMetres = -1, ColorIndex = -1;
        }

        /// <summary>
        /// Cap on markers alive at once; Reconcile skips further friends until a retired marker
        /// frees a slot.
        /// </summary>
        const int MaximumLabels = 64;
        internal static readonly Color Teal = new Color(.48f, .88f, .78f, 1);
        static readonly Color Gold = new Color(.91f, .77f, .48f, 1);
        internal static readonly Color Fallen = new Color(.85f, .57f, .49f, 1);
        readonly MapPins _mapPins = new MapPins();
        /// <summary>
        /// Ids to remove are gathered in _retired and handled after the loop, because the
        /// dictionary can't change while it is being enumerated.
        /// </summary>
        readonly Dictionary<long, Marker> _active = new Dictionary<long, Marker>();
        readonly Stack<Marker> _pool = new Stack<Marker>();
        readonly List<long> _retired = new List<long>();
        /// <summary>
        /// Rebuilt on every reconcile, mapping the owner id of each loaded remote player's network
        /// object to that player's transform.
        /// </summary>
        readonly Dictionary<long, Transform> _loadedPlayers = new Dictionary<long, Transform>();
        /// <summary>
        /// Screen rectangles of captions already placed this frame; PlaceCaption tests each new
        /// caption against them.
        /// </summary>
        readonly List<Rect> _captionBounds = new List<Rect>(MaximumLabels);
        RectTransform _root;
        TMP_FontAsset _font;
        Material _textMaterial;
        GameCamera _gameCamera;
        Camera _camera;
        /// <summary>
        /// Smoothed frame time, seeded at 60 fps.
        /// </summary>
        float _averageDelta = 1f / 60f;
        float _nextRoster, _nextText;
        bool _wasVisible;

        public void Tick(IReadOnlyList<FriendView> friends, HudSettings settings, float now, float dt)
        {
            // Pins are ticked before any visibility check, so the map keeps updating while world
            // labels are hidden.
            _mapPins.Tick(friends, settings, now, dt);
            Player local = Player.m_localPlayer;
            bool show = settings.Enabled && settings.ShowWorldLabels && local && Hud.instance &&
                        !Hud.IsUserHidden() && !local.IsDead() && !local.InCutscene() && !local.IsTeleporting();
            if (show && settings.HideWhenUiOpen && UiBusy()) show = false;
            if (!show)
            {
                // Clearing _wasVisible makes the next shown frame reconcile at once and snap
                // markers to their true positions instead of sliding from where they were last
                // drawn.
                if (_root) _root.gameObject.SetActive(false);
                _wasVisible = false;
                return;
            }
            // If Build fails (no HUD parent or no usable font), nothing is drawn and the build is
            // tried again next tick.
            if (!_root && !Build()) return;
            // The Camera is looked up again when the game camera instance changes or the cached
            // one was destroyed; with no game camera it falls back to Camera.main.
            if (_gameCamera != GameCamera.instance || !_camera)
            {
                _gameCamera = GameCamera.instance;
                _camera = _gameCamera ? _gameCamera.GetComponent<Camera>() : Camera.main;
            }
            if (!_camera)
            {
                _root.gameObject.SetActive(false);
                _wasVisible = false;
                return;
            }
            _root.gameObject.SetActive(true);
            TickMarkers(friends, settings, now, dt, local.transform.position, _camera);
        }

        void TickMarkers(IReadOnlyList<FriendView> friends, HudSettings settings, float now, float dt, Vector3 observer, Camera camera)
        {
            // A negative dt would make every 1 - exp(-k·dt) blend factor below negative, so the
            // lerps would move away from their targets.
            dt = Mathf.Clamp(dt, 0f, 1f);
            // Each sample is capped at 0.1 s, so a single hitch can't drag the average far.
            _averageDelta = Mathf.Lerp(_averageDelta, Mathf.Min(dt, .1f), 1f - Mathf.Exp(-2f * dt));
            // With AdaptiveQuality the interval is 0.12 s, or 0.24 s above a 25 ms average frame,
            // or 0.4 s above 42 ms; at 30 fps (0.033 s) it is 0.24 s.
            float rate = !settings.AdaptiveQuality ? .12f : _averageDelta > .042f ? .4f : _averageDelta > .025f ? .24f : .12f;
            if (now >= _nextRoster || !_wasVisible)
            {
                Reconcile(friends);
                // The roster interval never drops below 0.25 s, even when text refreshes every
                // 0.12 s.
                _nextRoster = now + Mathf.Max(.25f, rate);
            }
            else
                for (int i = 0; i < friends.Count; i++)
                    if (_active.TryGetValue(friends[i].Id, out Marker existing)) existing.Friend = friends[i];
            bool updateText = now >= _nextText || !_wasVisible;
            if (updateText) _nextText = now + rate;

            // Size in the scaler's reference units; anchoredPosition values below are offsets from
            // the canvas centre.
            Vector2 size = _root.rect.size;
            float scale = Mathf.Clamp(settings.LabelScale, .65f, 1.8f);
            float range = Mathf.Clamp(settings.WorldRange, 10f, 10000f);
            // With sharpness 14 at 60 fps the factor is 1 - exp(-0.233) ≈ 0.21, so the marker
            // covers about 21% of the remaining gap each frame.
            float positionRate = 1f - Mathf.Exp(-Mathf.Clamp(settings.PositionSharpness, 1f, 40f) * dt);
            float motionBlend = settings.ReducedMotion ? 1f : 1f - Mathf.Exp(-12f * dt);
            _retired.Clear();
            _captionBounds.Clear();
            foreach (var pair in _active)
            {
                Marker marker = pair.Value;
                FriendView view = marker.Friend;
                // A loaded, living friend is followed by its transform; dead or unloaded friends
                // use the reported position.
                Vector3 live = marker.LiveTransform && !view.Dead ? marker.LiveTransform.position : view.Position;
                // The marker is hidden for this frame only; it is neither moved nor retired.
                if (!MapPins.Finite(live))
                {
                    marker.Group.alpha = 0f;
                    continue;
                }
                // Snaps instead of easing when the marker has no position yet, labels were just
                // hidden, or the target jumped more than 40 m.
                bool teleported = !marker.HasPosition || !_wasVisible || (live - marker.WorldPosition).sqrMagnitude > 40f * 40f;
                marker.WorldPosition = teleported ? live : Vector3.Lerp(marker.WorldPosition, live, positionRate);
                marker.HasPosition = true;
                float distance = Vector3.Distance(observer, marker.WorldPosition);
                // The label sits 2.2 m above a living friend's position and lower, at 0.65 m, over
                // a dead one.
                Vector3 vp = camera.WorldToViewportPoint(marker.WorldPosition + Vector3.up * (view.Dead ? .65f : 2.2f));
                // Viewport 0–1 becomes a centred offset: on a 1920×1080 canvas, vp.x 0.75 gives
                // p.x = 0.25 × 1920 = 480.
                Vector2 p = new Vector2((vp.x - .5f) * size.x, (vp.y - .5f) * size.y);
                // At scale 1 on 1920×1080 the box is ±838 wide, 434 up and 436 down, never
                // narrower than 15.
                float marginX = Mathf.Max(15f, size.x * .5f - 122f * scale);
                float topY = Mathf.Max(15f, size.y * .5f - 106f * scale);
                float bottomY = Mathf.Max(15f, size.y * .5f - 104f * scale);
                bool onEdge = vp.z <= 0f || p.x < -marginX || p.x > marginX || p.y > topY || p.y < -bottomY;
                float angle = 0f;
                if (onEdge)
                {
                    // Points behind the camera project mirrored through the centre, so they are
                    // flipped to point the right way.
                    if (vp.z <= 0f) p = -p;
                    // A point at the exact centre has no direction, so it falls back to pointing
                    // down.
                    if (p.sqrMagnitude < .01f) p = Vector2.down;
                    // Subtracting 90° turns the icon's up axis toward the target.
                    angle = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg - 90f;
                    // The larger ratio to the box edge puts the point on the border: p = (1676,
                    // 217) gives ratios 2 and 0.5, so p becomes (838, 108.5); a ratio below 1, as
                    // with a flipped point, pushes it outward instead.
                    float edgeScale = Mathf.Max(Mathf.Abs(p.x) / marginX, p.y > 0f ? p.y / topY : -p.y / bottomY);
                    p /= Mathf.Max(.0001f, edgeScale);
                }
                marker.Root.anchoredPosition = p;
                marker.Root.localScale = Vector3.one * scale;
                marker.IconRoot.localRotation = Quaternion.Euler(0, 0, onEdge ? angle : 0f);
                marker.Icon.SetState(onEdge, view.Dead);
                float silent = Mathf.Max(0f, now - view.LastSeen);
                // Fades over 3 s starting at max(2, StaleSeconds - 3) of silence; with 12 s it is
                // full until 9 s, 0.5 at 10.5 s and 0 at 12 s.
                float freshness = 1f - Mathf.Clamp01((silent - Mathf.Max(2f, settings.StaleSeconds - 3f)) / 3f);
                // Fades over the last tenth of the range; with 200 m it is full to 180 m and 0.5
                // at 190 m.
                float inside = 1f - Mathf.Clamp01((distance - range * .9f) / Mathf.Max(1f, range * .1f));
                // Zero when the friend left the roster, when the marker is on the edge with
                // indicators off, or when the friend is within 1.2 m.
                float target = marker.Present && (!onEdge || settings.ShowEdgeIndicators) && distance > 1.2f
                    ? Mathf.Clamp01(settings.Opacity) * inside * freshness : 0f;
                // Only visible markers claim caption space; the others ease back to no offset.
                float captionTarget = target > .01f ? PlaceCaption(p, size, scale) : 0f;
                marker.CaptionOffset = Mathf.Lerp(marker.CaptionOffset, captionTarget, settings.ReducedMotion ? 1f : motionBlend);
                // The lift is in the marker's local units, which are already multiplied by scale
                // through Root.localScale.
                marker.Plate.anchoredPosition = new Vector2(0f, 31f + marker.CaptionOffset);
                marker.Group.alpha = Mathf.Lerp(marker.Group.alpha, target, motionBlend);
                bool shouldRender = marker.Group.alpha > .005f;
                // Nearly invisible markers are deactivated so they aren't drawn; SetActive is
                // called only when the state changes.
                if (marker.Root.gameObject.activeSelf != shouldRender) marker.Root.gameObject.SetActive(shouldRender);
                if (updateText || marker.NeedsText) { UpdateText(marker, distance, settings.ShowDistance); marker.NeedsText = false; }
                // Markers of departed friends are retired only after fading out, so they never
                // vanish abruptly.
                if (!marker.Present && marker.Group.alpha <= .005f) _retired.Add(pair.Key);
            }
            for (int i = 0; i < _retired.Count; i++)
            {
                long id = _retired[i];
                Marker marker = _active[id];
                marker.Root.gameObject.SetActive(false);
                // Reset so a marker pulled from the pool snaps to its new friend and holds no
                // stale transform.
                marker.HasPosition = false;
                marker.LiveTransform = null;
                _active.Remove(id);
                _pool.Push(marker);
            }
            // From now on frames ease positions and follow the throttled timers.
            _wasVisible = true;
        }

        /// <summary>
        /// True while any of the listed panels is visible or chat has focus; Menu and Chat are
        /// checked for a live instance first.
        /// </summary>
        static bool UiBusy()
        {
            return Minimap.IsOpen() || InventoryGui.IsVisible() || global::Console.IsVisible() || TextInput.IsVisible() ||
                   (Menu.instance && Menu.IsVisible()) || (Chat.instance && Chat.instance.HasFocus());
        }

        void Reconcile(IReadOnlyList<FriendView> friends)
        {
            // Friend ids are matched against these owner ids; a match gives the marker a live
            // transform.
            _loadedPlayers.Clear();
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (!player || player == Player.m_localPlayer) continue;
                ZNetView view = player.GetComponent<ZNetView>();
                ZDO zdo = view ? view.GetZDO() : null;
                if (zdo != null) _loadedPlayers[zdo.GetOwner()] = player.transform;
            }
            // Every marker is marked absent, then friends still in the list mark theirs present
            // again; the rest fade out and retire.
            foreach (var marker in _active.Values) marker.Present = false;
            for (int i = 0; i < friends.Count; i++)
            {
                FriendView view = friends[i];
                // Friends with a non-finite position are treated as absent.
                if (!MapPins.Finite(view.Position)) continue;
                if (!_active.TryGetValue(view.Id, out Marker marker))
                {
                    if (_active.Count >= MaximumLabels) continue;
                    marker = _pool.Count > 0 ? _pool.Pop() : CreateMarker();
                    _active.Add(view.Id, marker);
                    // New or reused markers start invisible and fade in; NeedsText forces their
                    // text to be written on the first frame.
                    marker.Group.alpha = 0f;
                    marker.HasPosition = false;
                    marker.DistanceMetres = -1;
                    marker.CaptionOffset = 0f;
                    marker.NeedsText = true;
                }
                marker.Friend = view;
                marker.Present = true;
                // TryGetValue writes null when the id has no loaded player, which clears a stale
                // transform.
                _loadedPlayers.TryGetValue(view.Id, out marker.LiveTransform);
            }
        }

        /// <summary>
        /// Returns a vertical lift for the caption: first in place, then alternately above and
        /// below until it fits on screen without overlapping captions placed earlier this frame,
        /// which depends on dictionary order. Returns 0, accepting overlap, when all nine tries
        /// fail.
        /// </summary>
        float PlaceCaption(Vector2 projected, Vector2 canvasSize, float scale)
        {
            const float width = 208f, height = 44f;
            for (int attempt = 0; attempt < 9; attempt++)
            {
                // The tries give lifts 0, +48, -48, +96, -96, +144, -144, +192, -192.
                float lift = attempt == 0 ? 0f : ((attempt + 1) / 2) * 48f * (attempt % 2 == 1 ? 1f : -1f);
                Rect candidate = new Rect(projected.x - width * scale * .5f, projected.y + (9f + lift) * scale,
                    width * scale, height * scale);
                // A candidate that comes within 12 units of the canvas top or bottom is rejected.
                if (candidate.yMin < -canvasSize.y * .5f + 12f || candidate.yMax > canvasSize.y * .5f - 12f) continue;
                bool free = true;
                for (int i = 0; i < _captionBounds.Count; i++)
                    if (_captionBounds[i].Overlaps(candidate)) { free = false; break; }
                if (!free) continue;
                _captionBounds.Add(candidate);
                return lift;
            }
            return 0f;
        }

        /// <summary>
        /// Names and colours change only when the snapshot differs; distance text is written only
        /// when it is shown and its rounded value changed.
        /// </summary>
        static void UpdateText(Marker marker, float distance, bool showDistance)
        {
            FriendView view = marker.Friend;
            if (marker.DisplayName != view.Name) { marker.DisplayName = view.Name; marker.Name.text = view.Name; }
            if (marker.ColorIndex != view.ColorIndex || marker.Dead != view.Dead)
            {
                marker.Dead = view.Dead;
                marker.ColorIndex = view.ColorIndex;
                // Death overrides the friend's palette colour for both name and icon.
                Color color = view.Dead ? Fallen : PlayerColors.Get(view.ColorIndex);
                marker.Name.color = color;
                marker.Icon.color = color;
            }
            if (marker.DistanceVisible != showDistance) { marker.DistanceVisible = showDistance; marker.Distance.gameObject.SetActive(showDistance); }
            // Mathf.RoundToInt rounds halves to even, so 12.5 m shows as 12; invariant culture
            // keeps the digits unlocalised.
            int rounded = Mathf.RoundToInt(distance);
            if (showDistance && rounded != marker.DistanceMetres)
            {
                marker.DistanceMetres = rounded;
                marker.Distance.text = rounded.ToString(CultureInfo.InvariantCulture) + " m";
            }
        }

        /// <summary>
        /// Returns false, leaving _root unset so Tick retries, when no parent or no font with a
        /// material is found.
        /// </summary>
        bool Build(Transform parent = null, TMP_FontAsset font = null)
        {
            Transform target = parent;
            if (!target && Hud.instance) target = Hud.instance.transform;
            if (!target) return false;
            // Forgets all markers and loaded players, since they belong to the canvas being
            // replaced.
            _active.Clear(); _pool.Clear(); _loadedPlayers.Clear();
            if (_textMaterial) UnityEngine.Object.Destroy(_textMaterial);
            _font = font;
            // Prefers a HUD font whose name contains "Averia"; without a match the last HUD text
            // font found is used, then the TMP default.
            if (!_font && Hud.instance)
            {
                TMP_Text[] texts = Hud.instance.GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    if (!texts[i].font) continue;
                    _font = texts[i].font;
                    if (_font.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0) break;
                }
            }
            if (!_font) _font = TMP_Settings.defaultFontAsset;
            if (!_font || !_font.material) return false;
            // One copy of the font material is shared by every label, so the outline is set once;
            // each property is set only if the shader has it.
            _textMaterial = new Material(_font.material) { name = "Rallevik shared outlined labels" };
            if (_textMaterial.HasProperty(ShaderUtilities.ID_OutlineColor))
                _textMaterial.SetColor(ShaderUtilities.ID_OutlineColor, new Color(.02f, .035f, .037f, 1f));
            if (_textMaterial.HasProperty(ShaderUtilities.ID_OutlineWidth))
                _textMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, .17f);
            _root = Rect("RallevikFriendHud", target, Vector2.zero, Vector2.zero);
            Canvas canvas = _root.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvas scaled from a 1920×1080 reference, so the offsets in TickMarkers are
            // in reference units.
            canvas.sortingOrder = 25;
            canvas.pixelPerfect = false;
            CanvasScaler scaler = _root.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = .5f;
            CanvasGroup group = _root.gameObject.AddComponent<CanvasGroup>();
            // The HUD never takes input or blocks raycasts.
            group.interactable = false; group.blocksRaycasts = false;
            _wasVisible = false;
            // Zero timers make the first visible tick reconcile and refresh text at once.
            _nextRoster = _nextText = 0f;
            return true;
        }

        /// <summary>
        /// Builds Root with a Caption holding Name and Distance, plus an IconRoot carrying the
        /// marker graphic; the marker starts inactive until TickMarkers shows it.
        /// </summary>
        Marker CreateMarker()
        {
            Marker marker = new Marker
            {
                Root = Rect("Friend", _root, Vector2.zero, new Vector2(220, 74))
            };
            marker.Group = marker.Root.gameObject.AddComponent<CanvasGroup>();
            marker.Group.interactable = false; marker.Group.blocksRaycasts = false;
            RectTransform caption = Rect("Caption", marker.Root, new Vector2(0, 31), new Vector2(204, 42));
            marker.Plate = caption;
            marker.Name = Label("Name", caption, new Vector2(0, 7), new Vector2(192, 23), 17, new Color(.95f, .96f, .9f));
            marker.Distance = Label("Distance", caption, new Vector2(0, -12), new Vector2(186, 18), 12, Gold);
            // Matches the Distance label, which starts active.
            marker.DistanceVisible = true;
            marker.IconRoot = Rect("FriendMarker", marker.Root, Vector2.zero, new Vector2(20, 20));
            marker.Icon = marker.IconRoot.gameObject.AddComponent<MarkerGraphic>();
            marker.Icon.raycastTarget = false;
            marker.Icon.color = Teal;
            marker.Root.gameObject.SetActive(false);
            return marker;
        }

        TextMeshProUGUI Label(string name, Transform parent, Vector2 position, Vector2 size, float fontSize, Color color)
        {
            RectTransform rect = Rect(name, parent, position, size);
            rect.gameObject.SetActive(false);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = _font;
            label.fontSharedMaterial = _textMaterial;
            label.fontSize = fontSize;
            label.color = color;
            label.raycastTarget = false;
            // Friend names are shown literally, with no tag parsing; names that are too long end
            // in an ellipsis.
            label.richText = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.alignment = TextAlignmentOptions.Center;
            rect.gameObject.SetActive(true);
            return label;
        }

        /// <summary>
        /// Centred anchors and pivot make anchoredPosition an offset from the parent's centre;
        /// SetParent with false keeps those local values.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.layer = 5;
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = position; rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Destroying the root removes every marker, since markers are its children; with _root
        /// null, a later Tick builds everything again.
        /// </summary>
        public void Dispose()
        {
            _mapPins.Dispose();
            if (_root) UnityEngine.Object.Destroy(_root.gameObject);
            if (_textMaterial) UnityEngine.Object.Destroy(_textMaterial);
            _root = null; _textMaterial = null; _font = null; _camera = null; _gameCamera = null;
            _active.Clear(); _pool.Clear(); _loadedPlayers.Clear(); _retired.Clear(); _wasVisible = false;
        }
    }
}
