// Stand-in for the game's network (ZNet, ZNetPeer, ZPackage, ZRoutedRpc, ZDOMan, ZDO, ZDOID,
// ZDOVars, ZNetView, World). The host accepts connections; a joining game says its uid, player
// name and player id and is answered with the host's uid and the world. The host keeps a ZDO for
// each joined player's character. Each frame ZNet reads what arrived, hands RPCs to the mod
// library's NetworkManager, and every 0.25 s a client sends its player's position and the host
// sends every player's name and position to all. A lost host shuts the client's game down.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>
/// Peers talk over plain TCP through IConnection and NetMessage frames, not the game's own
/// transport. ZDOs exist only on the host, one per joined character, and are never sent to clients,
/// unlike the game, which keeps ZDOs in sync on every peer. World data, saving and object streaming
/// are absent; only join, accept, positions, the player list and custom RPCs cross the wire.
/// </summary>
public sealed class World
{
    public string m_name;
    public long m_uid;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userId, uint id) { UserID = userId; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public sealed class ZDO
{
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    internal long m_owner;
    internal int m_prefab;

    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public long GetLong(int hash, long defaultValue = 0) => _longs.TryGetValue(hash, out long value) ? value : defaultValue;
    internal void Set(int hash, long value) => _longs[hash] = value;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _next;

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal ZDOID Create(long owner, int prefab, out ZDO zdo)
    {
        var id = new ZDOID(ZNet.GetUID(), ++_next);
        _objects[id] = zdo = new ZDO { m_owner = owner, m_prefab = prefab };
        return id;
    }

    internal void Destroy(ZDOID id) => _objects.Remove(id);
}

public sealed class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

/// <summary>
/// Unlike the game's ZRoutedRpc, this one carries no RPCs at all; custom RPCs travel through
/// ZNet.SendRpc and NetworkManager.Dispatch instead.
/// </summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
}

public sealed class ZPackage
{
    private readonly byte[] _data;
    public ZPackage(byte[] data) => _data = data;
    public int Size() => _data.Length;
    public byte[] GetArray() => _data;
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    internal IConnection m_connection;
    internal bool m_ready;
    internal Vector3 m_position;
    internal bool m_hasPosition;

    public bool IsReady() => m_ready;
}

public sealed class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public long m_uid;
        public string m_name;
        public Vector3 m_position;
    }

    public static ZNet instance;
    private static long s_uid;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<IConnection> _accepted = new ConcurrentQueue<IConnection>();
    private readonly List<PlayerInfo> _players = new List<PlayerInfo>();
    private TcpListener _listener;
    private World _world;
    private bool _server, _dedicated, _shutDown;
    private float _nextShare;

    public static long GetUID() => s_uid;
    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public World GetWorld() => _world;
    public long GetWorldUID() => _world?.m_uid ?? 0;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(_peers);
    public ZNetPeer GetPeer(long uid) => _peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => _server ? null : _peers.Count > 0 ? _peers[0] : null;

    /// <summary>Every player in the game with their last known position, this one included.</summary>
    public List<PlayerInfo> GetPlayerList() => _players;

    /// <summary>True once the game has left the network, as after Shutdown or a lost host.</summary>
    public bool IsShutDown => _shutDown;

    private void Awake()
    {
        instance = this;
        s_uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
    }

    /// <summary>Stand-in's own: this game hosts the world, which keeps its uid from its name.</summary>
    public void StartServer(string worldName, bool dedicated)
    {
        _server = true;
        _dedicated = dedicated;
        _world = new World { m_name = worldName, m_uid = (long)(uint)worldName.GetStableHashCode() << 16 | (uint)worldName.Length };
    }

    /// <summary>Stand-in's own: accepts joining games on a loopback socket.</summary>
    public void Listen(string address, int port)
    {
        _listener = new TcpListener(IPAddress.Parse(address), port);
        _listener.Start();
        TcpListener listener = _listener;
        new Thread(() =>
        {
            try { while (true) _accepted.Enqueue(new TcpConnection(listener.AcceptTcpClient())); }
            catch (Exception error) when (error is SocketException || error is ObjectDisposedException || error is InvalidOperationException) { }
        }) { IsBackground = true, Name = "listener" }.Start();
    }

    /// <summary>Stand-in's own: a joining game's connection, as the listener hands it on.</summary>
    public void Accept(IConnection connection) => _accepted.Enqueue(connection);

    /// <summary>Stand-in's own: joins the host at the other end and says who plays here.</summary>
    public void Connect(IConnection connection)
    {
        _peers.Add(new ZNetPeer { m_connection = connection });
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        connection.Send(new NetMessage { Kind = NetMessage.Type.Join, Uid = s_uid, Name = profile.GetName(), PlayerId = profile.GetPlayerID() }.Encode());
    }

    internal void SendRpc(long target, string name, byte[] data)
    {
        ZNetPeer peer = GetPeer(target);
        if (peer != null && peer.m_ready)
            peer.m_connection.Send(new NetMessage { Kind = NetMessage.Type.Rpc, Name = name, Data = data }.Encode());
    }

    /// <summary>
    /// The save argument is never read and nothing is written, unlike the game's Shutdown, which
    /// saves the world when it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        _shutDown = true;
        _listener?.Stop();
        foreach (ZNetPeer peer in _peers) peer.m_connection.Close();
        _peers.Clear();
        _players.Clear();
        while (_accepted.TryDequeue(out IConnection connection)) connection.Close();
        enabled = false;
    }

    private void Update()
    {
        while (_accepted.TryDequeue(out IConnection connection)) _peers.Add(new ZNetPeer { m_connection = connection });
        foreach (ZNetPeer peer in _peers.ToArray())
        {
            while (peer.m_connection.TryReceive(out byte[] frame))
                if (NetMessage.Decode(frame) is NetMessage message) Handle(peer, message);
            if (peer.m_connection.IsOpen) continue;
            if (!_server)
            {
                Shutdown();
                return;
            }
            _peers.Remove(peer);
            ZDOMan.instance.Destroy(peer.m_characterID);
        }
        if (Time.unscaledTime < _nextShare) return;
        _nextShare = Time.unscaledTime + .25f;
        if (_server) SharePlayers();
        else if (Player.m_localPlayer && GetServerPeer() is ZNetPeer host && host.m_ready)
        {
            Vector3 position = Player.m_localPlayer.transform.position;
            host.m_connection.Send(new NetMessage { Kind = NetMessage.Type.Position, X = position.x, Y = position.y, Z = position.z }.Encode());
        }
    }

    private void SharePlayers()
    {
        _players.Clear();
        if (Player.m_localPlayer)
            _players.Add(new PlayerInfo { m_uid = s_uid, m_name = Player.m_localPlayer.GetPlayerName(), m_position = Player.m_localPlayer.transform.position });
        foreach (ZNetPeer peer in _peers)
            if (peer.m_ready && peer.m_hasPosition)
                _players.Add(new PlayerInfo { m_uid = peer.m_uid, m_name = peer.m_playerName, m_position = peer.m_position });
        byte[] frame = new NetMessage { Kind = NetMessage.Type.PlayerList, Players = _players }.Encode();
        foreach (ZNetPeer peer in _peers) if (peer.m_ready) peer.m_connection.Send(frame);
    }

    private void Handle(ZNetPeer peer, NetMessage message)
    {
        switch (message.Kind)
        {
            case NetMessage.Type.Join when _server && !peer.m_ready:
                peer.m_uid = message.Uid;
                peer.m_playerName = message.Name;
                peer.m_characterID = ZDOMan.instance.Create(message.Uid, Game.instance.m_playerPrefab.name.GetStableHashCode(), out ZDO character);
                character.Set(ZDOVars.s_playerID, message.PlayerId);
                peer.m_ready = true;
                string host = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "";
                peer.m_connection.Send(new NetMessage { Kind = NetMessage.Type.Accept, Uid = s_uid, Name = host, WorldName = _world.m_name, WorldUid = _world.m_uid }.Encode());
                break;
            case NetMessage.Type.Accept when !_server:
                peer.m_uid = message.Uid;
                peer.m_playerName = message.Name;
                peer.m_ready = true;
                _world = new World { m_name = message.WorldName, m_uid = message.WorldUid };
                break;
            case NetMessage.Type.Position when _server && peer.m_ready:
                peer.m_position = new Vector3(message.X, message.Y, message.Z);
                peer.m_hasPosition = true;
                break;
            case NetMessage.Type.PlayerList when !_server:
                _players.Clear();
                _players.AddRange(message.Players);
                break;
            case NetMessage.Type.Rpc when peer.m_ready:
                Jotunn.Managers.NetworkManager.Instance.Dispatch(peer.m_uid, message.Name, message.Data);
                break;
        }
    }

    private void OnDestroy()
    {
        if (!_shutDown) Shutdown();
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }
}
