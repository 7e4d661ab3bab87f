/*
 * Keeps minimap pins in step with shared pin records. Locally placed saved pins are captured under
 * a fresh id, and local edits or removals are reported through the change callback as PinEdit
 * values. Tick polls tracked pins about every 0.15 seconds and reports any that differ from their
 * last observed state. It then applies every incoming record, and it recolours icons and labels on
 * each call. Apply runs with _applying set, so Capture and Removed ignore the pin changes it
 * causes. Entries and the pin-to-id map belong to one Minimap, and binding a different map
 * disposes them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Rallevik.Core;
using UnityEngine;

namespace Rallevik
{
    internal sealed class SharedPinBridge : IDisposable
    {
        /// <summary>
        /// Write access to the map's private pin-refresh flag, which Apply sets after changing a
        /// pin.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, bool> NeedsUpdate = AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
        private readonly Dictionary<long, Entry> _entries = new Dictionary<long, Entry>();
        private readonly Dictionary<Minimap.PinData, long> _ids = new Dictionary<Minimap.PinData, long>();
        /// <summary>
        /// Reused buffer: changes are collected during the loop over _entries and reported only
        /// after that loop ends.
        /// </summary>
        private readonly List<PinEdit> _observedChanges = new List<PinEdit>();
        private readonly Action<PinEdit> _changed;
        private Minimap _map;
        /// <summary>
        /// Set while Apply or Dispose add or remove pins, so that Capture and Removed return early
        /// for those changes.
        /// </summary>
        private bool _applying;
        private float _nextObserve;
        internal SharedPinBridge(Action<PinEdit> changed) => _changed = changed;

        internal void Capture(Minimap map, Minimap.PinData pin, long ownerId, string ownerName, int color)
        {
            // Skips unsaved pins, pins already tracked, pins of types not accepted by Supported,
            // and maps that are not ready.
            if (_applying || !MapBridge.Ready(map) || !pin.m_save || _ids.ContainsKey(pin) || !Supported((int)pin.m_type)) return;
            Bind(map);
            long id;
            // Takes the first eight bytes of a new GUID and masks off the sign bit, so the id is
            // never negative; zero and ids already in use are drawn again.
            do id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
            while (id == 0 || _entries.ContainsKey(id));
            var edit = Read(id, pin);
            var record = new SharedPin { Id = id, OwnerId = ownerId, OwnerName = ownerName, ColorIndex = color };
            _entries.Add(id, new Entry { Pin = pin, Observed = edit, Record = record });
            _ids.Add(pin, id);
            pin.m_ownerID = 0;
            _changed(edit);
        }

        internal void Removed(Minimap map, Minimap.PinData pin)
        {
            if (_applying || map != _map || !_ids.TryGetValue(pin, out var id)) return;
            var entry = _entries[id];
            // A second removal of the same pin reports nothing.
            if (entry.Removed) return;
            entry.Removed = true;
            var edit = Read(id, pin);
            edit.Deleted = true;
            entry.Observed = edit;
            // The entry stays tracked after this. Only a Deleted record passed to Apply drops it
            // from both maps.
            edit.ExpectedRevision = entry.Record.Revision;
            _changed(edit);
        }

        internal void Tick(IReadOnlyDictionary<long, SharedPin> records, Func<long, bool> pending, float now)
        {
            var map = Minimap.instance;
            if (!Player.m_localPlayer || !MapBridge.Ready(map)) return;
            Bind(map);
            if (now >= _nextObserve)
            {
                // Throttles polling and record application; the recolouring loop below still runs
                // on every call.
                _nextObserve = now + 0.15f;
                _observedChanges.Clear();
                foreach (var item in _entries)
                {
                    if (item.Value.Removed) continue;
                    var edit = Read(item.Key, item.Value.Pin);
                    edit.ExpectedRevision = item.Value.Record.Revision;
                    if (Same(edit, item.Value.Observed)) continue;
                    item.Value.Observed = edit;
                    _observedChanges.Add(edit);
                }
                foreach (var change in _observedChanges) _changed(change);
                // Records with a pending local edit are applied with preserveLocal set, so they do
                // not overwrite the pin.
                foreach (var record in records.Values) Apply(record, pending(record.Id));
            }
            foreach (var item in _entries.Values)
            {
                if (item.Removed) continue;
                var pin = item.Pin; var color = Rallevik.UI.PlayerColors.Get(item.Record.ColorIndex);
                if (pin.m_iconElement) pin.m_iconElement.color = color;
                var label = pin.m_NamePinData?.PinNameText;
                if (!label) continue;
                label.richText = false; label.color = color;
                // Text is assigned only when it differs from the pin name.
                if (label.text != pin.m_name) label.text = pin.m_name;
            }
        }

        /// <summary>
        /// Writes one shared record onto the bound map, creating, replacing or deleting the pin as
        /// needed. If preserveLocal is false, a local edit not yet observed is reported first.
        /// </summary>
        internal void Apply(SharedPin record, bool preserveLocal)
        {
            if (!_map || !MapBridge.Ready(_map)) return;
            _applying = true;
            try
            {
                _entries.TryGetValue(record.Id, out var entry);
                if (record.Deleted)
                {
                    if (entry != null) { _map.RemovePin(entry.Pin); _ids.Remove(entry.Pin); _entries.Remove(record.Id); }
                    return;
                }
                if (entry != null)
                {
                    var local = Read(record.Id, entry.Pin);
                    // Example: the user dragged the pin after the last poll and no edit is
                    // pending. The drag is reported against this record's revision, and the record
                    // is not written over it.
                    if (!preserveLocal && !entry.Removed && !Same(local, entry.Observed))
                    {
                        local.ExpectedRevision = record.Revision;
                        entry.Observed = local;
                        _changed(local);
                        preserveLocal = true;
                    }
                    entry.Record = record;
                    entry.Pin.m_save = false;
                    // Stops here when local state wins or when the pin already matches the record.
                    if (preserveLocal || (!entry.Removed && Same(Read(record.Id, entry.Pin), Edit(record)))) return;
                }
                // A changed type cannot be edited in place, so the old pin is removed and a new
                // one is built below.
                if (entry != null && (int)entry.Pin.m_type != record.Type)
                { _map.RemovePin(entry.Pin); _ids.Remove(entry.Pin); entry.Removed = true; }
                if (entry == null || entry.Removed)
                {
                    // Drops the mapping for the old pin object before the new pin takes its id.
                    if (entry != null) _ids.Remove(entry.Pin);
                    entry = new Entry { Pin = _map.AddPin(new Vector3(record.X, record.Y, record.Z),
                        (Minimap.PinType)record.Type, record.Name, false, record.Checked), Record = record };
                    _entries[record.Id] = entry;
                    _ids[entry.Pin] = record.Id;
                }
                var pin = entry.Pin;
                pin.m_pos = new Vector3(record.X, record.Y, record.Z);
                pin.m_checked = record.Checked;
                pin.m_name = record.Name;
                pin.m_ownerID = 0;
                // Tracked shared pins stay unsaved; RestorePrivate sets the flag back.
                pin.m_save = false;
                if (pin.m_NamePinData == null && !string.IsNullOrEmpty(pin.m_name))
                    pin.m_NamePinData = new Minimap.PinNameData(pin);
                if (pin.m_NamePinData?.PinNameText)
                { pin.m_NamePinData.PinNameText.richText = false; pin.m_NamePinData.PinNameText.text = pin.m_name; }
                // Resets the baseline so the next poll does not mistake this write for a local
                // edit.
                entry.Observed = Read(record.Id, pin);
                entry.Removed = false;
                NeedsUpdate(_map) = true;
            }
            finally { _applying = false; }
        }

        /// <summary>
        /// Stops sharing a pin but leaves it on the map, saved again unless it was already removed.
        /// </summary>
        internal void RestorePrivate(long id)
        {
            if (!_entries.TryGetValue(id, out var entry)) return;
            if (!entry.Removed) entry.Pin.m_save = true;
            _ids.Remove(entry.Pin);
            _entries.Remove(id);
        }

        internal void IncludeClosest(Minimap map, Vector3 position, float radius, bool mustBeVisible,
            ref Minimap.PinData result)
        {
            if (map != _map) return;
            // The bound is the radius when there is no result yet, otherwise the current result's
            // distance. A tracked pin replaces the result only when it is strictly closer.
            var best = result == null ? radius : DistanceXZ(position, result.m_pos);
            foreach (var item in _entries.Values)
            {
                var pin = item.Pin;
                if (item.Removed || (mustBeVisible && (!pin.m_uiElement || !pin.m_uiElement.gameObject.activeInHierarchy))) continue;
                var distance = DistanceXZ(position, pin.m_pos);
                if (!(distance < best)) continue;
                best = distance;
                result = pin;
            }
        }

        /// <summary>
        /// Switching to a different Minimap removes all tracked pins from the old one and forces a
        /// poll on the next Tick.
        /// </summary>
        private void Bind(Minimap map)
        {
            if (_map == map) return;
            Dispose();
            _map = map;
            _nextObserve = 0;
        }

        /// <summary>
        /// Distance on the ground plane; height is ignored.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            var x = a.x - b.x; var z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }
        /// <summary>
        /// Only these pin type values are captured for sharing.
        /// </summary>
        private static bool Supported(int type) => type == 0 || type == 1 || type == 2 || type == 3 ||
            type == 4 || type == 6 || type == 9 || type == 14 || type == 15 || type == 16;
        /// <summary>
        /// Snapshots a pin with its name passed through SharedPinRules.CleanName; Deleted stays
        /// false.
        /// </summary>
        private static PinEdit Read(long id, Minimap.PinData pin) => new PinEdit
        {
            Id = id, Name = SharedPinRules.CleanName(pin.m_name),
            Type = (int)pin.m_type, X = pin.m_pos.x, Y = pin.m_pos.y, Z = pin.m_pos.z, Checked = pin.m_checked
        };
        private static PinEdit Edit(SharedPin pin) => new PinEdit
        { Id = pin.Id, Name = pin.Name, Type = pin.Type, X = pin.X, Y = pin.Y, Z = pin.Z, Checked = pin.Checked, Deleted = pin.Deleted };
        /// <summary>
        /// Compares content only, ignoring Id and ExpectedRevision; coordinates must match exactly.
        /// </summary>
        private static bool Same(PinEdit a, PinEdit b) => a.Name == b.Name && a.Type == b.Type &&
            a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.Checked == b.Checked && a.Deleted == b.Deleted;

        public void Dispose()
        {
            _applying = true;
            // The finally block empties both maps and unbinds even if removing a pin throws.
            try { if (_map) foreach (var entry in _entries.Values) _map.RemovePin(entry.Pin); }
            finally { _applying = false; _entries.Clear(); _ids.Clear(); _map = null; }
        }

        /// <summary>
        /// Tracking state for one shared id: the live pin, the latest record, the last observed pin
        /// state, and whether the user removed it.
        /// </summary>
        private sealed class Entry
        {
            internal Minimap.PinData Pin;
            internal SharedPin Record;
            internal PinEdit Observed;
            internal bool Removed;
        }
    }
}
