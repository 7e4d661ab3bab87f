/*
 * Holds the per-friend snapshot and the settings that both HUD parts read, and mirrors friends
 * onto the minimap as player pins. MapPins.Tick adds a pin the first time an id appears, eases it
 * toward the reported position, updates its name and colour, and removes pins whose friend is
 * stale or missing. It tracks the current Minimap instance and drops its pins when that instance
 * changes or when pins are disabled.
 */
namespace Rallevik.UI
{
    using System;
    using System.Collections.Generic;
    using HarmonyLib;
    using Splatform;
    using UnityEngine;

    /// <summary>
    /// Immutable snapshot of one friend for one frame; Id is the key in both the label and pin
    /// dictionaries.
    /// </summary>
    public readonly struct FriendView
    {
        public readonly long Id;
        public readonly string Name;
        public readonly Vector3 Position;
        public readonly bool Dead;
        public readonly float LastSeen;
        public readonly int ColorIndex;
        public FriendView(long id, string name, Vector3 position, bool dead, float lastSeen, int colorIndex = 0)
        { Id = id; Name = name ?? string.Empty; Position = position; Dead = dead; LastSeen = lastSeen; ColorIndex = colorIndex; }
    }

    public sealed class HudSettings
    {
        /// <summary>
        /// World labels are off by default while map pins are on.
        /// </summary>
        public bool Enabled = true, ShowMapPins = true, ShowWorldLabels, ShowPlayerLegend = true, ShowEdgeIndicators = true;
        public bool ShowDistance = true, AdaptiveQuality = true, ReducedMotion, HideWhenUiOpen = true;
        public float WorldRange = 200f, LabelScale = 1f, PositionSharpness = 14f, Opacity = .95f, StaleSeconds = 12f;
    }

    internal sealed class MapPins : IDisposable
    {
        sealed class Entry { public Minimap.PinData Pin; public bool Present, Dead; public string Name = ""; }
        /// <summary>
        /// Reference to Minimap's private m_pinUpdateRequired flag, set at the end of Tick only
        /// when a pin moved or was renamed.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, bool> NeedsUpdate =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
        readonly Dictionary<long, Entry> _pins = new Dictionary<long, Entry>();
        readonly List<long> _removed = new List<long>();
        Minimap _map;

        internal void Tick(IReadOnlyList<FriendView> friends, HudSettings settings, float now, float dt)
        {
            Minimap current = Minimap.instance;
            // Pins belong to the map that created them, so they are removed from the old instance
            // before the new one is tracked.
            if (_map != current) { Clear(); _map = current; }
            if (!_map || !settings.Enabled || !settings.ShowMapPins || !Player.m_localPlayer) { Clear(); return; }
            foreach (Entry entry in _pins.Values) entry.Present = false;
            bool changed = false;
            float positionRate = settings.ReducedMotion ? 1f : 1f - Mathf.Exp(-Mathf.Clamp(settings.PositionSharpness, 1f, 40f) * Mathf.Max(0f, dt));
            for (int i = 0; i < friends.Count; i++)
            {
                FriendView view = friends[i];
                // Friends silent longer than max(2, StaleSeconds) get no pin; an existing pin is
                // removed below because it stays absent.
                if (!Finite(view.Position) || now - view.LastSeen > Mathf.Max(2f, settings.StaleSeconds)) continue;
                if (!_pins.TryGetValue(view.Id, out Entry entry))
                {
                    entry = new Entry { Pin = _map.AddPin(view.Position, Minimap.PinType.Player, view.Name, false, false, 0L, default(PlatformUserID)) };
                    _pins.Add(view.Id, entry);
                }
                entry.Present = true;
                Minimap.PinData pin = entry.Pin;
                // Jumps over 40 m snap; smaller ones ease with the same exponential factor as the
                // labels, or snap outright under ReducedMotion.
                Vector3 next = (view.Position - pin.m_pos).sqrMagnitude > 40f * 40f
                    ? view.Position : Vector3.Lerp(pin.m_pos, view.Position, positionRate);
                // Moves under a millimetre are ignored and don't request a map update.
                if ((next - pin.m_pos).sqrMagnitude > .000001f) { pin.m_pos = next; changed = true; }
                if (entry.Name != view.Name || entry.Dead != view.Dead)
                {
                    entry.Name = view.Name;
                    entry.Dead = view.Dead;
                    // A dead friend's pin name gets a dagger prefix.
                    pin.m_name = view.Dead ? "† " + view.Name : view.Name;
                    if (pin.m_NamePinData == null) pin.m_NamePinData = new Minimap.PinNameData(pin);
                    changed = true;
                }
                TMPro.TMP_Text text = pin.m_NamePinData == null ? null : pin.m_NamePinData.PinNameText;
                Color color = PlayerColors.Get(view.ColorIndex);
                float silent = Mathf.Max(0f, now - view.LastSeen);
                // Alpha falls from 1 to 0.38 between 3 s and StaleSeconds of silence; with 12 s,
                // 7.5 s gives t = 4.5 / 9 = 0.5, so alpha ≈ 0.69.
                color.a = Mathf.Lerp(1f, .38f, Mathf.Clamp01((silent - 3f) / Mathf.Max(1f, settings.StaleSeconds - 3f)));
                if (pin.m_iconElement) pin.m_iconElement.color = color;
                if (text)
                {
                    text.richText = false;
                    if (text.text != pin.m_name) text.text = pin.m_name;
                    text.color = color;
                }
            }
            _removed.Clear();
            // Pins left absent are collected first, then removed, since the dictionary can't
            // change while it is being enumerated.
            foreach (var pair in _pins) if (!pair.Value.Present) _removed.Add(pair.Key);
            for (int i = 0; i < _removed.Count; i++) { Entry entry = _pins[_removed[i]]; _map.RemovePin(entry.Pin); _pins.Remove(_removed[i]); }
            if (changed) NeedsUpdate(_map) = true;
        }

        internal static bool Finite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

        /// <summary>
        /// Pins are removed from the map only while the map still exists; the dictionary is emptied
        /// either way.
        /// </summary>
        void Clear()
        {
            if (_map) foreach (Entry entry in _pins.Values) _map.RemovePin(entry.Pin);
            _pins.Clear();
            _removed.Clear();
        }

        public void Dispose() { Clear(); _map = null; }
    }
}
