// Stand-in for the game's own classes that the plugin reads: Game and its PlayerProfile, Player,
// Hud, GameCamera, the UI panels that can hold the input (Chat, Menu, InventoryGui, StoreGui,
// TextInput, UnifiedPopup: none of them is ever open here), the string hash GetStableHashCode,
// and Splatform's PlatformUserID. The world, its players and the map are built by GameLauncher.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char ch in text) hash = (hash ^ ch) * 16777619;
            return (int)hash;
        }
    }
}

public sealed class PlayerProfile
{
    private readonly long _playerId;

    /// <summary>The id is derived from the name, so a player keeps it from run to run.</summary>
    public PlayerProfile(string name)
    {
        m_playerName = name;
        unchecked { _playerId = ((long)name.GetStableHashCode() << 32 | (uint)(name + "#").GetStableHashCode()) & long.MaxValue; }
        if (_playerId == 0) _playerId = 1;
    }

    public string m_playerName;
    public long GetPlayerID() => _playerId;
    public string GetName() => m_playerName;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    internal PlayerProfile m_profile;

    public PlayerProfile GetPlayerProfile() => m_profile;

    private void Awake()
    {
        instance = this;
        m_playerPrefab = new GameObject("Player");
        m_playerPrefab.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    internal string m_name = "";
    internal bool m_dead;

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_name;
    public bool IsDead() => m_dead;
    public bool InCutscene() => false;
    public bool IsTeleporting() => false;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

/// <summary>The game's HUD root: an object under no canvas that holds a text with the game's font.</summary>
public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool IsUserHidden() => false;

    private void Awake()
    {
        instance = this;
        var font = new TMP_FontAsset
        {
            name = "AveriaSerifLibre-Bold SDF",
            material = new Material("TextMeshPro/Distance Field", ShaderUtilities.ID_OutlineColor, ShaderUtilities.ID_OutlineWidth)
        };
        var text = new GameObject("HealthText", typeof(RectTransform));
        text.transform.SetParent(transform, false);
        text.AddComponent<TextMeshProUGUI>().font = font;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Keeps its Camera 3 m above and 6 m behind the local player, looking north (+z).</summary>
public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        if (Player.m_localPlayer) transform.position = Player.m_localPlayer.transform.position + new Vector3(0, 3, -6);
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool HasFocus() => false;
}

public sealed class Menu : MonoBehaviour
{
    public static Menu instance;
    public static bool IsVisible() => false;
}

public static class TextInput { public static bool IsVisible() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }
public static class UnifiedPopup { public static bool IsVisible() => false; }

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
