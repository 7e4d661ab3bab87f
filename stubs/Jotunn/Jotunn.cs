// Stand-in for the mod library (Jotunn): its GUID, the network compatibility attribute, and
// custom RPCs. AddRPC registers a name with a server and a client handler; SendPackage hands the
// bytes to ZNet for the target peer. On arrival, in the receiver's frame, the server handler runs
// on the host and the client handler elsewhere, and the returned enumerator is run to its end.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Entities
{
    public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

    public sealed class CustomRPC
    {
        internal CustomRPC(string name, CoroutineHandler server, CoroutineHandler client)
        { Name = name; OnServerReceive = server; OnClientReceive = client; }

        public string Name { get; }
        internal CoroutineHandler OnServerReceive { get; }
        internal CoroutineHandler OnClientReceive { get; }

        /// <summary>Sends to the peer with that uid; nothing for an unknown target.</summary>
        public void SendPackage(long target, ZPackage package) => ZNet.instance?.SendRpc(target, Name, package.GetArray());
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public sealed class NetworkManager
    {
        private readonly Dictionary<string, CustomRPC> _rpcs = new Dictionary<string, CustomRPC>();
        public static NetworkManager Instance { get; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive) =>
            _rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);

        internal void Dispatch(long sender, string name, byte[] data)
        {
            if (!_rpcs.TryGetValue(name, out CustomRPC rpc)) return;
            CoroutineHandler handler = ZNet.instance.IsServer() ? rpc.OnServerReceive : rpc.OnClientReceive;
            Run(handler?.Invoke(sender, new ZPackage(data)));
        }

        private static void Run(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
                if (routine.Current is IEnumerator inner) Run(inner);
        }
    }
}
