// Stand-in for what the player does with keyboard and mouse, typed as console commands:
// move X Z, pin NAME X Z [TYPE], unpin X Z, check X Z, map, press KEY, die, screen, click NAME.
// `screen` prints what would be drawn: every active text and graphic, every map pin, and the
// explored and fog-cleared pixel counts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Arguments that do not parse as invariant-culture numbers make a command do nothing, and `screen`
/// reports what would be drawn from each Graphic's enabled flag, the CanvasGroup alphas and the
/// summed z-rotations up the parent chain, not from anything rendered.
/// </summary>
public static class PlayerCommands
{
    public static void Register()
    {
        new Terminal.ConsoleCommand("move", "move X Z: the local player stands there", args =>
        {
            if (Player.m_localPlayer && Number(args, 1, out float x) && Number(args, 2, out float z))
                Player.m_localPlayer.transform.position = new Vector3(x, 0, z);
        });
        new Terminal.ConsoleCommand("pin", "pin NAME X Z [TYPE]: double-click the map and type a name", args =>
        {
            if (Minimap.instance && args.Args.Length >= 4 && Number(args, 2, out float x) && Number(args, 3, out float z))
            {
                int type = args.Args.Length > 4 && int.TryParse(args.Args[4], out int given) ? given : 0;
                Minimap.instance.OnMapDoubleClick(new Vector3(x, 0, z), (Minimap.PinType)type, args.Args[1]);
            }
        });
        new Terminal.ConsoleCommand("unpin", "unpin X Z: right-click the map", args =>
        {
            if (Minimap.instance && Number(args, 1, out float x) && Number(args, 2, out float z) &&
                !Minimap.instance.OnMapRightClick(new Vector3(x, 0, z))) args.Context.AddString("No pin there.");
        });
        new Terminal.ConsoleCommand("check", "check X Z: left-click the map", args =>
        {
            if (Minimap.instance && Number(args, 1, out float x) && Number(args, 2, out float z) &&
                !Minimap.instance.OnMapLeftClick(new Vector3(x, 0, z))) args.Context.AddString("No pin there.");
        });
        new Terminal.ConsoleCommand("map", "opens or closes the large map", args => { if (Minimap.instance) Minimap.instance.ToggleLargeMap(); });
        new Terminal.ConsoleCommand("die", "the local player dies, or lives again", args =>
        {
            if (Player.m_localPlayer) Player.m_localPlayer.m_dead = !Player.m_localPlayer.m_dead;
        });
        new Terminal.ConsoleCommand("press", "press KEY: the key goes down in the next frame", args =>
        {
            if (args.Args.Length > 1 && Enum.TryParse(args.Args[1], true, out KeyCode key)) Input.Press(key);
            else args.Context.AddString("Unknown key.");
        });
        new Terminal.ConsoleCommand("click", "click NAME: clicks the active button of that name", args =>
        {
            foreach (GameObject obj in EngineLoop.Objects)
                if (args.Args.Length > 1 && obj.name == args.Args[1] && obj.activeInHierarchy &&
                    obj.GetComponent<Button>() is Button button && button.isActiveAndEnabled && button.interactable)
                {
                    button.onClick.Invoke();
                    return;
                }
            args.Context.AddString("No button to click.");
        });
        new Terminal.ConsoleCommand("screen", "prints what would be drawn", args => { foreach (string line in Screen()) args.Context.AddString(line); });
    }

    private static bool Number(Terminal.ConsoleEventArgs args, int index, out float value)
    {
        value = 0;
        return args.Args.Length > index && float.TryParse(args.Args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public static List<string> Screen()
    {
        var lines = new List<string> { Minimap.IsOpen() ? "map open" : "map closed" };
        foreach (GameObject obj in EngineLoop.Objects)
        {
            if (!obj.activeInHierarchy || !(obj.transform is RectTransform rect)) continue;
            Vector3 at = rect.position;
            foreach (Graphic graphic in obj.m_components.OfType<Graphic>())
            {
                if (!graphic.enabled) continue;
                if (graphic is TMP_Text text)
                    lines.Add(F($"text {Path(obj)} \"{text.text}\" {text.color} at ({at.x:0}, {at.y:0}) alpha {Alpha(obj):0.00}"));
                else
                    lines.Add(F($"graphic {graphic.GetType().Name} {Path(obj)} verts {graphic.meshVertexCount} {graphic.color} at ({at.x:0}, {at.y:0}) rot {Rotation(obj):0}"));
            }
        }
        if (Minimap.instance)
        {
            foreach (Minimap.PinData pin in Minimap.instance.Pins)
                lines.Add(F($"pin {pin.m_type} \"{pin.m_name}\" at ({pin.m_pos.x:0.#}, {pin.m_pos.z:0.#}) checked {pin.m_checked} saved {pin.m_save} icon {pin.m_iconElement.color}"));
            lines.Add(F($"explored {Minimap.instance.ExploredCount} fog cleared {Minimap.instance.FogClearedCount}"));
        }
        return lines;
    }

    private static string F(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    private static string Path(GameObject obj) => obj.transform.parent == null ? obj.name : Path(obj.transform.parent.gameObject) + "/" + obj.name;

    private static float Alpha(GameObject obj)
    {
        float alpha = 1f;
        for (Transform t = obj.transform; t != null; t = t.parent)
            if (t.GetComponent<CanvasGroup>() is CanvasGroup group && group.enabled) alpha *= group.alpha;
        return alpha;
    }

    private static float Rotation(GameObject obj)
    {
        float angle = 0f;
        for (Transform t = obj.transform; t != null; t = t.parent) angle += t.localRotation.zAngle;
        return Mathf.Repeat(angle, 360f);
    }
}
