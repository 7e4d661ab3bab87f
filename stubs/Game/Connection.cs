// Stand-in for the game's transport under ZNet: a connection carries whole frames (byte arrays)
// both ways. TcpConnection runs over a loopback socket, with a reader thread that queues the
// frames it gets; MemoryConnection.CreatePair gives two joined ends in one process, so a test can
// play the other side. NetMessage is the stand-in's own frame format for what ZNet says.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public interface IConnection
{
    bool IsOpen { get; }
    void Send(byte[] frame);
    bool TryReceive(out byte[] frame);
    void Close();
}

public sealed class MemoryConnection : IConnection
{
    private readonly ConcurrentQueue<byte[]> _inbox = new ConcurrentQueue<byte[]>();
    private MemoryConnection _other;
    private volatile bool _open = true;

    public static (MemoryConnection, MemoryConnection) CreatePair()
    {
        var a = new MemoryConnection();
        var b = new MemoryConnection { _other = a };
        a._other = b;
        return (a, b);
    }

    /// <summary>Open until either end closes; frames already sent can still be read.</summary>
    public bool IsOpen => _open && _other._open || !_inbox.IsEmpty;
    public void Send(byte[] frame) { if (_open && _other._open) _other._inbox.Enqueue(frame); }
    public bool TryReceive(out byte[] frame) => _inbox.TryDequeue(out frame);
    public void Close() => _open = false;
}

public sealed class TcpConnection : IConnection
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly ConcurrentQueue<byte[]> _inbox = new ConcurrentQueue<byte[]>();
    private readonly object _sendLock = new object();
    private volatile bool _open = true;

    public TcpConnection(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "connection reader" }.Start();
    }

    public static TcpConnection Connect(string address, int port) => new TcpConnection(new TcpClient(address, port));

    public bool IsOpen => _open || !_inbox.IsEmpty;

    public void Send(byte[] frame)
    {
        if (!_open) return;
        try
        {
            lock (_sendLock)
            {
                _stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                _stream.Write(frame, 0, frame.Length);
            }
        }
        catch (Exception error) when (error is IOException || error is ObjectDisposedException) { Close(); }
    }

    public bool TryReceive(out byte[] frame) => _inbox.TryDequeue(out frame);

    public void Close()
    {
        _open = false;
        _client.Close();
    }

    private void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (_open && Fill(header))
            {
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0 || length > 1 << 24) break;
                var frame = new byte[length];
                if (!Fill(frame)) break;
                _inbox.Enqueue(frame);
            }
        }
        catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is SocketException) { }
        _open = false;
    }

    private bool Fill(byte[] buffer)
    {
        for (int offset = 0; offset < buffer.Length;)
        {
            int read = _stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}

/// <summary>What ZNet says over a connection: a kind, then the fields that kind uses.</summary>
public sealed class NetMessage
{
    public enum Type : byte { Join = 1, Accept = 2, Position = 3, PlayerList = 4, Rpc = 5 }

    public Type Kind;
    public long Uid, PlayerId, WorldUid;
    public string Name = "", WorldName = "";
    public float X, Y, Z;
    public byte[] Data = Array.Empty<byte>();
    public List<ZNet.PlayerInfo> Players = new List<ZNet.PlayerInfo>();

    public byte[] Encode()
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory, Encoding.UTF8);
        writer.Write((byte)Kind);
        switch (Kind)
        {
            case Type.Join: writer.Write(Uid); writer.Write(Name); writer.Write(PlayerId); break;
            case Type.Accept: writer.Write(Uid); writer.Write(Name); writer.Write(WorldName); writer.Write(WorldUid); break;
            case Type.Position: writer.Write(X); writer.Write(Y); writer.Write(Z); break;
            case Type.PlayerList:
                writer.Write(Players.Count);
                foreach (ZNet.PlayerInfo player in Players)
                {
                    writer.Write(player.m_uid); writer.Write(player.m_name);
                    writer.Write(player.m_position.x); writer.Write(player.m_position.y); writer.Write(player.m_position.z);
                }
                break;
            case Type.Rpc: writer.Write(Name); writer.Write(Data.Length); writer.Write(Data); break;
        }
        writer.Flush();
        return memory.ToArray();
    }

    /// <summary>Null for a frame that can't be read.</summary>
    public static NetMessage Decode(byte[] frame)
    {
        try
        {
            using var reader = new BinaryReader(new MemoryStream(frame), Encoding.UTF8);
            var message = new NetMessage { Kind = (Type)reader.ReadByte() };
            switch (message.Kind)
            {
                case Type.Join: message.Uid = reader.ReadInt64(); message.Name = reader.ReadString(); message.PlayerId = reader.ReadInt64(); break;
                case Type.Accept:
                    message.Uid = reader.ReadInt64(); message.Name = reader.ReadString();
                    message.WorldName = reader.ReadString(); message.WorldUid = reader.ReadInt64();
                    break;
                case Type.Position: message.X = reader.ReadSingle(); message.Y = reader.ReadSingle(); message.Z = reader.ReadSingle(); break;
                case Type.PlayerList:
                    for (int count = reader.ReadInt32(); count > 0; count--)
                        message.Players.Add(new ZNet.PlayerInfo
                        {
                            m_uid = reader.ReadInt64(), m_name = reader.ReadString(),
                            m_position = new UnityEngine.Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
                        });
                    break;
                case Type.Rpc: message.Name = reader.ReadString(); message.Data = reader.ReadBytes(reader.ReadInt32()); break;
                default: return null;
            }
            return message;
        }
        catch (Exception error) when (error is IOException || error is ArgumentException) { return null; }
    }
}
