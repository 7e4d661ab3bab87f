/*
 * Keeps the game minimap's explored bits and an ExplorationMap in step, in both directions. Each
 * call resumes a round-robin pixel scan where the last one stopped. Pixels the minimap has
 * explored, locally or through others, are revealed in the ExplorationMap, and pixels explored
 * only there are cleared in the fog texture. Texture uploads are deferred and throttled, and Flush
 * forces out any pending one.
 */
using System.Collections;
using System.Diagnostics;
using HarmonyLib;
using Rallevik.Core;
using UnityEngine;

namespace Rallevik;

internal sealed class MapBridge
{
    // Cached field access.
    private static readonly AccessTools.FieldRef<Minimap, BitArray> Local =
        AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
    private static readonly AccessTools.FieldRef<Minimap, BitArray> Shared =
        AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
    private static readonly AccessTools.FieldRef<Minimap, bool> Generated =
        AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");
    private static readonly AccessTools.FieldRef<Minimap, Texture2D> Fog =
        AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
    private static readonly AccessTools.FieldRef<Minimap, int> Size =
        AccessTools.FieldRefAccess<Minimap, int>("m_textureSize");

    private readonly Stopwatch _watch = new();
    private Minimap? _boundMap;
    private Texture2D? _boundFog;
    private int _cursor;
    private bool _textureDirty;
    private float _nextApply;

    internal static bool Ready(Minimap? map)
    {
        // The texture size must equal ExplorationMap.DefaultSize so that the index-to-x,y split
        // below addresses the fog texture correctly.
        return map != null && Generated(map) && Size(map) == ExplorationMap.DefaultSize;
    }

    internal void Tick(ExplorationMap map, float budgetMs, float now)
    {
        if (!Player.m_localPlayer)
        {
            return;
        }

        TickNative(Minimap.instance, map, budgetMs, now);
    }

    internal void TickNative(Minimap? minimap, ExplorationMap map, float budgetMs, float now)
    {
        if (!Ready(minimap)) return;
        BitArray local = Local(minimap!);
        BitArray shared = Shared(minimap!);
        Texture2D fog = Fog(minimap!);
        if (local == null || shared == null || !fog || local.Length != map.PixelCount || shared.Length != map.PixelCount)
        {
            return;
        }

        // A new minimap or fog texture resets the cursor and pending state, since they belonged to
        // the old texture.
        if (_boundMap != minimap || _boundFog != fog)
        {
            _boundMap = minimap;
            _boundFog = fog;
            _cursor = 0;
            _textureDirty = false;
            _nextApply = 0f;
        }

        _watch.Restart();
        for (int processed = 0; processed < 32768; processed++)
        {
            int i = _cursor;
            // The cursor wraps, so an index of PixelCount-1 is followed by 0.
            _cursor = (_cursor + 1) % map.PixelCount;

            if (local[i] || shared[i]) map.Reveal(i);

            // The local bit is set as well, so later passes skip this pixel.
            if (!local[i] && map.IsExplored(i))
            {
                int x = i % ExplorationMap.DefaultSize;
                int y = i / ExplorationMap.DefaultSize;
                Color color = fog.GetPixel(x, y);
                color.r = 0f; // clear
                fog.SetPixel(x, y, color);
                local[i] = true;
                _textureDirty = true;
            }

            // 256-pixel wall-clock checkpoint: budget is time, not count.
            if ((processed & 255) == 255 && _watch.Elapsed.TotalMilliseconds >= budgetMs)
            {
                break;
            }
        }

        // At most one upload every 0.25 units of now.
        if (_textureDirty && now >= _nextApply)
        {
            fog.Apply(false, false);
            _textureDirty = false;
            _nextApply = now + 0.25f;
        }
    }

    internal void Flush()
    {
        // Uploads regardless of the throttle.
        if (_textureDirty && _boundFog) _boundFog!.Apply(false, false);
        _textureDirty = false;
    }
}
