using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Rallevik.Networking;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rallevik.Tests
{
    /// <summary>
    /// One running game in this process, built through the stand-ins as the example builds it,
    /// with the plugin loaded as the mod loader loads it. The other side of the network is a
    /// scripted peer or host on an in-memory connection. Frames are stepped with chosen times.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rallevik-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Printed = new List<string>();
        public readonly List<string> Logged = new List<string>();
        public ZNet Net;
        public Plugin Plugin;

        private GameFixture()
        {
            EngineLoop.Reset();
            Paths.ConfigPath = Path.Combine(Folder, "BepInEx", "config");
            Terminal.Output = Printed.Add;
            ManualLogSource.Output = Logged.Add;
        }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
        public string WorldFolder => Path.Combine(Paths.ConfigPath, "Rallevik", "worlds");

        public static GameFixture Host(string name = "Scout", string world = "Meadows", bool dedicated = false, string folder = null)
        {
            var game = new GameFixture();
            if (folder != null) Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            game.Net = GameLauncher.Host(name, world, dedicated);
            game.Load();
            return game;
        }

        /// <summary>A client game whose host is scripted by the test.</summary>
        public static GameFixture Join(out ScriptedPeer host, string name = "Ranger")
        {
            var game = new GameFixture();
            var (local, remote) = MemoryConnection.CreatePair();
            game.Net = GameLauncher.Join(name, local);
            game.Load();
            host = new ScriptedPeer(remote);
            return game;
        }

        /// <summary>A scripted client that joins this host with the given name and player id.</summary>
        public ScriptedPeer AddPeer(string name, long playerId, long uid)
        {
            var (local, remote) = MemoryConnection.CreatePair();
            Net.Accept(local);
            var peer = new ScriptedPeer(remote) { Uid = uid };
            remote.Send(new NetMessage { Kind = NetMessage.Type.Join, Uid = uid, Name = name, PlayerId = playerId }.Encode());
            return peer;
        }

        private void Load() => Plugin = (Plugin)Chainloader.LoadPlugins(typeof(Plugin).Assembly).Single();

        public void Frames(int count, float seconds = .1f)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame(seconds);
        }

        /// <summary>Types a line into the game's console and returns what it printed.</summary>
        public List<string> Type(string line)
        {
            int start = Printed.Count;
            global::Console.instance.TryRunCommand(line);
            return Printed.GetRange(start, Printed.Count - start);
        }

        public string Status() => Type("waybound").Single();

        public void Dispose()
        {
            if (Net && !Net.IsShutDown) Net.Shutdown();
            EngineLoop.Quit();
            Terminal.Output = line => System.Console.WriteLine(line);
            ManualLogSource.Output = line => System.Console.WriteLine(line);
            try { Directory.Delete(Folder, true); } catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>The far end of an in-memory connection, speaking the game's frames and the
    /// plugin's packets (made and read with Wire).</summary>
    public sealed class ScriptedPeer
    {
        private readonly MemoryConnection _connection;
        public long Uid, World, Epoch, Client;

        public ScriptedPeer(MemoryConnection connection) => _connection = connection;

        public void Send(NetMessage message) => _connection.Send(message.Encode());

        /// <summary>Stamps World, Epoch and Client unless the packet already has them.</summary>
        internal void Send(Packet packet)
        {
            if (packet.World == 0) packet.World = World;
            if (packet.Epoch == 0) packet.Epoch = Epoch;
            if (packet.Client == 0) packet.Client = Client;
            Send(new NetMessage { Kind = NetMessage.Type.Rpc, Name = "Rallevik_v1", Data = Wire.Encode(packet) });
        }

        /// <summary>Everything that arrived since the last call.</summary>
        public List<NetMessage> Messages()
        {
            var list = new List<NetMessage>();
            while (_connection.TryReceive(out byte[] frame)) list.Add(NetMessage.Decode(frame));
            return list;
        }

        /// <summary>The plugin's packets among what arrived since the last call.</summary>
        internal List<Packet> Packets() =>
            Messages().Where(m => m.Kind == NetMessage.Type.Rpc).Select(m => Wire.Decode(m.Data)).ToList();

        public void Close() => _connection.Close();
    }
}
