// The start: plays the host's part. Builds the game through the stand-ins (as host, or joining a
// host), loads the plugin the way the mod loader does, runs about 30 frames a second and hands
// each line typed on standard input to the game's console. `quit` or the end of input leaves the
// game as the engine does: ZNet.Shutdown, then OnApplicationQuit and OnDestroy.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

string Option(string name, string fallback)
{
    int index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
}

string mode = args.Length > 0 ? args[0] : "";
if (mode != "host" && mode != "join")
{
    System.Console.Error.WriteLine("usage: host --name NAME --world WORLD [--port P] [--dedicated] | join --name NAME [--address A] [--port P]");
    return 2;
}
string name = Option("--name", mode == "host" ? "Host" : "Player");
string address = Option("--address", "127.0.0.1");
int port = int.Parse(Option("--port", "2456"));
ZNet net;
if (mode == "host")
{
    net = GameLauncher.Host(name, Option("--world", "World"), Array.IndexOf(args, "--dedicated") >= 0);
    net.Listen(address, port);
}
else
{
    net = GameLauncher.Join(name, TcpConnection.Connect(address, port));
}
Chainloader.LoadPlugins(typeof(Rallevik.Plugin).Assembly);

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0;
while (true)
{
    if (lines.TryTake(out string line, 33))
    {
        if (line.Trim() == "quit") break;
        global::Console.instance.TryRunCommand(line);
    }
    else if (lines.IsCompleted) break;
    double now = clock.Elapsed.TotalSeconds;
    if (now - last < 1.0 / 30) continue;
    EngineLoop.Frame((float)(now - last));
    last = now;
    if (net.IsShutDown)
    {
        System.Console.WriteLine("The host has left the game; leaving.");
        break;
    }
}
if (!net.IsShutDown) net.Shutdown();
EngineLoop.Quit();
return 0;
