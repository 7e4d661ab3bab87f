/*
 * Links the game's session to a shared system for friend positions, the explored map and map pins,
 * sent over one Jotunn RPC. Each frame, Update calls EnsureSession to start or tear down per-world
 * state. Clients then send Hello and Position packets, and the host rebuilds and broadcasts the
 * roster every 0.2 s and autosaves. Every 0.1 s, map chunks and pin batches are pumped through
 * channels. ReceiveServer on the host and ReceiveClient on clients drop any packet whose world,
 * epoch or client nonce does not match the current session. Manual pin edits are queued, sent one
 * at a time, committed by the host's pin board and echoed back, while LateUpdate and Harmony
 * patches connect all this to the HUD and minimap.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Rallevik.Core;
using Rallevik.Networking;
using Rallevik.UI;
using UnityEngine;

namespace Rallevik {
  /// <summary>
  /// Jotunn enforces that the host and every client run this mod at a matching version down to the
  /// patch level; Jotunn itself is a hard dependency.
  /// </summary>
  [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
  [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
                        VersionStrictness.Patch)]
  public sealed class Plugin : BaseUnityPlugin {
    public const string PluginGuid = "peltafen.rallevik";
    public const string PluginName = "Waybound";
    public const string PluginVersion = "0.2.0";
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; the static Harmony patch classes reach plugin state
    /// only through it.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Host-side state keyed by the routed-RPC sender uid. Entries are created on Hello and pruned
    /// by BroadcastRoster once the game peer is gone or has been replaced by a new connection.
    /// </summary>
    private readonly Dictionary<long, PeerState> _peers = new();
    /// <summary>
    /// Scratch list so departed peers are removed after the enumeration of _peers, not during it.
    /// </summary>
    private readonly List<long> _departed = new();
    /// <summary>
    /// Everyone in the last applied roster except the local player; rebuilt by SetFriends.
    /// </summary>
    private readonly List<FriendView> _friends = new(16);
    private readonly List<Presence> _roster = new(16);
    private readonly HudSettings _settings = new HudSettings();
    private Harmony _harmony;
    private CustomRPC _rpc;
    private ConfigEntry<float> _range, _serverRange, _scale, _opacity,
                                _mapBudget;
    private ConfigEntry<bool> _labels, _pins, _edges, _distance, _reduced,
        _adaptive;
    private ConfigEntry<KeyboardShortcut> _toggle;
    private ConfigEntry<int> _saveInterval;
    private ExplorationMap _map;
    private MapBridge _bridge;
    private WorldExplorationStore _store;
    private ChunkChannel _upload;
    private FriendHud _hud;
    private ZNet _session;
    /// <summary>
    /// _client and _epoch are per-session random nonces stamped on every packet; the sequence
    /// fields only grow, so receivers can drop stale or duplicate packets.
    /// </summary>
    private long _world, _epoch, _client, _positionSequence, _rosterSequence,
        _receivedRosterSequence;
    /// <summary>
    /// Deadlines compared against Time.unscaledTime; zeroing one makes the matching action run on
    /// the next Update.
    /// </summary>
    private float _nextHello, _nextPosition, _nextNetwork, _nextRoster, _nextSave,
        _lastRoster, _nextWarning;
    private bool _connected;
    /// <summary>
    /// Explored-pixel count at the last successful map save. Save compares it with the live count
    /// to decide whether anything changed.
    /// </summary>
    private int _savedPixels;
    private Task<string> _saveTask;
    /// <summary>
    /// Count captured when the in-flight save started; it is copied into _savedPixels only if that
    /// save succeeds.
    /// </summary>
    private int _savingPixels;
    /// <summary>
    /// Range cap for world labels. On the host it comes from config every Update; on clients it
    /// comes from the Welcome packet.
    /// </summary>
    private float _hostRange = 2000f;
    private string _storageStatus = "";
    /// <summary>
    /// Latest revision seen for each pin id, tombstones included; ReceivePin ignores any incoming
    /// copy that is not newer.
    /// </summary>
    private readonly Dictionary<long, SharedPin> _knownPins = new();
    /// <summary>
    /// At most one queued edit per pin id. A newer edit replaces the older one but keeps its
    /// expected revision.
    /// </summary>
    private readonly Dictionary<long, QueuedEdit> _pinEdits = new();
    private readonly List<Presence> _legendRoster = new();
    private readonly List<LegendEntry> _legendEntries = new();
    private readonly HashSet<long> _legendOwners = new();
    private SharedPinBoard _pinBoard;
    private SharedPinStore _pinStore;
    private SharedPinBridge _pinBridge;
    private PlayerLegend _legend;
    private ConfigEntry<bool> _legendEnabled;
    /// <summary>
    /// The single in-flight pin edit. It is resent every 2 s with the same sequence until a
    /// PinResult with that sequence arrives.
    /// </summary>
    private Packet _pendingPin;
    /// <summary>
    /// _pinGeneration increases with every queued edit. _pendingGeneration records which generation
    /// the in-flight packet was built from, so ReceivePinResult can tell whether the user edited
    /// the pin again while it was in flight.
    /// </summary>
    private long _pinGeneration, _pendingGeneration, _pinSequence,
        _receivedPinRevision;
    private float _nextPinRetry;
    private int _localColorIndex;
    private bool _legendDirty;
    private Task<string> _pinSaveTask;
    /// <summary>
    /// Pin-board revision at the last successful pin save, and the revision being saved by the
    /// running task.
    /// </summary>
    private long _savedPinRevision, _savingPinRevision;

    /// <summary>
    /// True only while connected, with map pins enabled and a roster applied in the last 5 s.
    /// NativePinsPatch suppresses native player pins only while this holds, so they return when
    /// rosters stop arriving.
    /// </summary>
    internal bool OwnMapPins => _connected && _pins.Value &&
                                Time.unscaledTime - _lastRoster < 5f;

    /// <summary>
    /// Host-side record of one handshaken peer. Connection is the ZNetPeer that sent the Hello and
    /// is compared on every packet to detect reconnection. Window and Packets implement the
    /// per-second rate limit. Channel and Pins queue outgoing map chunks and pin batches for this
    /// peer.
    /// </summary>
    private sealed class PeerState {
      internal long Client, Owner, PositionSequence;
      internal ZNetPeer Connection;
      /// <summary>
      /// Highest pin-edit sequence committed for this peer, and the reply it produced. A retried
      /// edit gets the cached reply and is not applied twice.
      /// </summary>
      internal long PinOperation;
      internal Packet PinResult;
      internal Presence Presence;
      /// <summary>
      /// Seen is the time of the last accepted Position, which BroadcastRoster checks against 5 s.
      /// LastHello throttles Hello handling. Window is the start of the current one-second rate
      /// window.
      /// </summary>
      internal float Seen, LastHello, Window;
      internal int Packets;
      internal readonly ChunkChannel Channel = new(64);
      internal readonly PinChannel Pins = new();
    }

    /// <summary>
    /// Binds all config entries and registers the RPC with a server handler and a client handler.
    /// Applies every Harmony patch class in this assembly, and adds two console commands that both
    /// route to ShowStatus.
    /// </summary>
    private void Awake() {
      Instance = this;
      // The Float helper attaches a min/max AcceptableValueRange. The local WorldRange is later
      // capped again by the host range in LateUpdate and in the status line.
      _range = Float("HUD", "WorldRange", 200f, 25f, 2000f,
                     "World label range in metres, capped by the host. Map pins have no distance limit.");
      _serverRange = Float("Server", "MaximumWorldRange", 2000f, 25f, 2000f,
                           "Maximum permitted world ESP range. Shared with all clients.");
      _scale = Float("HUD", "LabelScale", 1f, .65f, 1.6f, "Friend label scale.");
      _opacity = Float("HUD", "Opacity", .95f, .25f, 1f, "Maximum label opacity.");
      _mapBudget = Float("Performance", "MapWorkMilliseconds", .6f, .1f, 3f,
                          "CPU scan budget per frame, excluding the coalesced native texture upload.");
      _labels = Config.Bind("HUD", "NameESP", false,
                            "Enable or disable friend names and world markers through obstacles. False keeps the world overlay hidden. Map pins and map sharing stay enabled independently. Toggle with F10 or waybound esp on/off.");
      _pins = Config.Bind("HUD", "MapPins", true,
                          "Show every connected friend on the map regardless of range or vanilla visibility toggle.");
      _edges = Config.Bind("HUD", "EdgeIndicators", true,
                           "Show a direction indicator for friends outside the camera view.");
      _distance = Config.Bind("HUD", "ShowDistance", true,
                              "Show metres below names.");
      _reduced = Config.Bind("HUD", "ReducedMotion", false,
                             "Resolve visibility and map transitions immediately, with reduced caption motion.");
      _adaptive = Config.Bind("Performance", "AdaptiveQuality", true,
                              "Reduce label/roster work at low FPS while retaining frame-time-based movement.");
      _saveInterval = Config.Bind<int>("Server", "AutosaveSeconds", 30,
          new ConfigDescription("Shared map autosave interval.",
          new AcceptableValueRange<int>(5, 300)));
      _toggle = Config.Bind("Controls", "ToggleWorldLabels",
                            new KeyboardShortcut(KeyCode.F10),
                            "Toggle NameESP without changing map pins or map sharing.");
      _legendEnabled = Config.Bind<bool>(
          "HUD", "PlayerLegend", true,
          "Show the player color legend in the corner of the large map.");
      // One RPC name serves both directions: Jotunn dispatches to ReceiveServer on the host and
      // ReceiveClient on clients.
      _rpc = NetworkManager.Instance.AddRPC("Rallevik_v1", ReceiveServer,
                                            ReceiveClient);
      _harmony = new Harmony(PluginGuid);
      _harmony.PatchAll(typeof(Plugin).Assembly);
      new Terminal.ConsoleCommand("waybound",
        "Waybound status; waybound reload; waybound esp on/off", ShowStatus);
      new Terminal.ConsoleCommand("rallevik",
        "Waybound legacy alias; supports reload and esp on/off", ShowStatus);
      Logger.LogInfo("Waybound loaded. Install on the server and every client. F10 toggles names. New manual map pins are shared automatically.");
    }

    /// <summary>
    /// Args[0] is the command word itself. "reload" reloads config and zeroes _nextHello so a
    /// client re-handshakes on the next Update. "esp" sets the label flag. The status line is
    /// printed afterwards in both cases, except after an unrecognised esp argument.
    /// </summary>
    private void ShowStatus(Terminal.ConsoleEventArgs args) {
      if (args.Args.Length > 1 &&
          string.Equals(args.Args[1], "reload",
                        StringComparison.OrdinalIgnoreCase)) {
        Config.Reload();
        _nextHello = 0;
      }
      if (args.Args.Length > 1 &&
          string.Equals(args.Args[1], "esp",
                        StringComparison.OrdinalIgnoreCase)) {
        // Only the three-word form is read, so a bare "waybound esp" yields an empty word and the
        // usage message.
        string word = args.Args.Length == 3 ? args.Args[2] : "";
        if (string.Equals(word, "on", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(word, "true", StringComparison.OrdinalIgnoreCase)) {
          _labels.Value = true;
        } else if (string.Equals(
            word, "off", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(word, "false",
                                 StringComparison.OrdinalIgnoreCase)) {
          _labels.Value = false;
        } else {
          args.Context.AddString("Use waybound esp on or waybound esp off (true/false also accepted).");
          return;
        }
      }
      // The range shown is the effective one. For example, a local 200 m with a host cap of 150 m
      // prints 150 m.
      args.Context.AddString($"Waybound {PluginVersion}: {ConnectionStatus()}; {_friends.Count} friends; {_map?.ExploredCount ?? 0} shared pixels; {SharedPinCount} shared pins ({_pinEdits.Count} pending); Name ESP {(_labels.Value ? "ON" : "OFF")}; range {Mathf.Min(_range.Value, _hostRange):0} m. {_storageStatus}");
    }

    /// <summary>
    /// On the host, counts ready game peers and how many of them completed a Waybound handshake on
    /// their current connection.
    /// </summary>
    private string ConnectionStatus() {
      if (!_session) {
        return "waiting for world/server";
      }
      if (!_session.IsServer()) {
        if (!_connected) {
          return "waiting for Waybound handshake / character spawn";
        }
        return "connected to host";
      }
      int peers = 0, handshakes = 0;
      foreach (var peer in _session.GetPeers()) {
        if (!peer.IsReady()) { continue; }
        ++peers;
        // Comparing Connection rejects a leftover PeerState from an earlier connection that reused
        // the same uid.
        if (_peers.TryGetValue(peer.m_uid, out var state) && state.Connection == peer) {
          ++handshakes;
        }
      }
      return $"host; {peers} game peers, {handshakes} Waybound peers";
    }

    private ConfigEntry<float> Float(string section, string key, float value,
                                     float min, float max, string description) {
      return Config.Bind(
          section, key, value,
          new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }

    /// <summary>
    /// Order per frame: validate the session, collect any finished background save, handle the
    /// client-side toggle and map scanning, run the role-specific timers, then do the network pump
    /// at most every 0.1 s.
    /// </summary>
    private void Update() {
      if (!EnsureSession()) { return; }
      float now = Time.unscaledTime;
      // Non-blocking; it only reaps a save task that has already finished.
      CompleteSave(false);
      if (!_session.IsDedicated()) {
        // The F10 toggle is ignored while the player is typing or a menu, the inventory or the map
        // is open.
        if (Player.m_localPlayer && !InputBusy()) {
          if (_toggle.Value.IsDown()) {
            _labels.Value = !_labels.Value;
          }
        }
        // Map scanning is limited to the configured milliseconds per frame.
        _bridge.Tick(_map, _mapBudget.Value, now);
      }
      if (_session.IsServer()) {
        _hostRange = _serverRange.Value;
        if (now >= _nextRoster) {
          _nextRoster = now + .2f;
          // Roster broadcast runs at 5 Hz. It also prunes departed peers and refreshes the host's
          // own friend list.
          BroadcastRoster(now);
        }
        if (now >= _nextSave) {
          _nextSave = now + _saveInterval.Value;
          Save();
        }
      } else {
        if (now >= _nextHello) {
          // Hello repeats every 2 s until a Welcome sets _connected, then every 15 s as a
          // keepalive.
          _nextHello = now + (_connected ? 15 : 2);
          Send(ServerId, new Packet { Kind = MessageKind.Hello }, _client);
        }
        // Positions need both the handshake and a spawned character. The increasing sequence lets
        // the host drop reordered packets.
        if (_connected && Player.m_localPlayer && now >= _nextPosition) {
          _nextPosition = now + .2f;
          Send(ServerId, new Packet {
            Kind = MessageKind.Position,
            Sequence = ++_positionSequence,
            Friends = new[] { LocalPresence() }
          }, _client);
        }
      }
      if (now < _nextNetwork) { return; }
      _nextNetwork = now + .1f;
      // Runs for the host too, which commits its own edits locally instead of sending them.
      PumpPinEdits(now);
      if (_session.IsServer()) {
        // Each peer gets at most one map tile and one pin batch per pump, so outbound traffic per
        // peer is bounded at 10 of each per second.
        foreach (var pair in _peers) {
          var tile = pair.Value.Channel.Next(_map, now);
          if (tile != null) { Send(pair.Key, tile, pair.Value.Client); }
          var pins = pair.Value.Pins.Next(_pinBoard, now);
          if (pins != null) { Send(pair.Key, pins, pair.Value.Client); }
        }
      } else if (_connected) {
        // A client uploads its explored map only to the host, through its single upload channel.
        var tile = _upload.Next(_map, now);
        if (tile != null) { Send(ServerId, tile, _client); }
      }
    }

    /// <summary>
    /// Dedicated servers draw nothing. Settings are copied every frame, so console toggles and
    /// config reloads take effect without further wiring.
    /// </summary>
    private void LateUpdate() {
      if (!_session || _session.IsDedicated()) { return; }
      _settings.Enabled = _connected;
      _settings.ShowMapPins = _pins.Value;
      _settings.ShowWorldLabels = _labels.Value;
      // Effective label range is the smaller of the local setting and the host cap.
      _settings.WorldRange = Mathf.Min(_range.Value, _hostRange);
      _settings.LabelScale = _scale.Value;
      _settings.Opacity = _opacity.Value;
      _settings.ReducedMotion = _reduced.Value;
      _settings.AdaptiveQuality = _adaptive.Value;
      _settings.ShowDistance = _distance.Value;
      _settings.ShowEdgeIndicators = _edges.Value;
      // The same 5 s staleness used by BroadcastRoster and OwnMapPins.
      _settings.StaleSeconds = 5f;
      _settings.ShowPlayerLegend = _legendEnabled.Value;
      // Created lazily; EndSession disposes and nulls it, so each session gets a fresh HUD.
      if (_hud == null) { _hud = new FriendHud(); }
      _hud.Tick(_friends, _settings, Time.unscaledTime, Time.unscaledDeltaTime);
      TickSharedPresentation(Time.unscaledTime);
    }

    /// <summary>
    /// Returns false while no world or ready server connection exists, and tears down any previous
    /// session. A changed ZNet or world id starts a fresh session with new nonces, so packets from
    /// the old one fail the world and nonce checks in ReceiveServer and ReceiveClient.
    /// </summary>
    private bool EnsureSession() {
      ZNet current = ZNet.instance;
      // A client also needs a ready server peer; the host only needs a loaded world.
      if (!current || !current.enabled || !Game.instance || current.GetWorld() == null ||
          !current.IsServer() && current.GetServerPeer()?.IsReady() != true) {
        // Tears down only when a session was actually running (_map set), so idle frames do no
        // save work.
        if (_map != null) { EndSession(); }
        return false;
      }
      long world = current.GetWorldUID();
      // Fast path: same ZNet, same world and session already built.
      if (_session == current && _world == world && _map != null) { return true; }
      EndSession();
      _session = current;
      _world = world;
      _client = NewNonce();
      // Clients start with epoch 0 and adopt the host's epoch from Welcome.
      _epoch = current.IsServer() ? NewNonce() : 0;
      // Starts empty; on the host it is replaced below by whatever the store loads.
      _map = new ExplorationMap(ExplorationMap.DefaultSize,
                                ExplorationMap.DefaultSize);
      _bridge = current.IsDedicated() ? null : new MapBridge();
      _upload = current.IsServer() ? null : new ChunkChannel(64);
      // The host is its own server, so it counts as connected at once; clients wait for Welcome.
      _connected = current.IsServer();
      // The first autosave is one full interval after the session starts.
      _nextSave = Time.unscaledTime + _saveInterval.Value;
      if (current.IsServer()) {
        _store = new WorldExplorationStore(Path.Combine(Paths.ConfigPath,
                                                       "Rallevik", "worlds"));
        try {
          ExplorationLoadResult load = _store.Load(
              world, ExplorationMap.DefaultSize, ExplorationMap.DefaultSize);
          _map = load.Map;
          _savedPixels = _map.ExploredCount;
          if (!string.IsNullOrEmpty(load.Warning)) {
            _storageStatus = load.Warning;
            Logger.LogWarning(load.Warning);
          }
          // A warning that came with a Primary-source load nulls _store, so Save never writes over
          // those files this session. A warning from any other source leaves autosave on.
          if (load.Source == ExplorationLoadSource.Primary &&
              !string.IsNullOrEmpty(load.Warning)) {
            _store = null;
            _storageStatus += " Autosave disabled for this session to preserve damaged files for recovery.";
            Logger.LogWarning(_storageStatus);
          }
        } catch (Exception error) {
          // A load exception also disables saving, but the session continues with the empty map
          // created above.
          _store = null;
          _storageStatus = "Shared map storage unavailable; existing files preserved.";
          Logger.LogError(_storageStatus + " " + error.Message);
        }
      }
      StartSharedPins();
      Logger.LogInfo("Waybound session started for world " + world);
      return true;
    }

    /// <summary>
    /// Random 64-bit value taken from the first 8 bytes of a fresh GUID.
    /// </summary>
    private static long NewNonce() {
      return BitConverter.ToInt64(System.Guid.NewGuid().ToByteArray(), 0);
    }

    private static long ServerId {
      // Yields 0 without a server peer, and Send ignores target 0.
      get { return ZNet.instance?.GetServerPeer()?.m_uid ?? 0; }
    }

    private static bool InputBusy() {
      return Console.IsVisible() ||
             Chat.instance && Chat.instance.HasFocus() ||
             TextInput.IsVisible() ||
             Menu.IsVisible() || InventoryGui.IsVisible() ||
             Minimap.IsOpen() || StoreGui.IsVisible() ||
             UnifiedPopup.IsVisible();
    }

    /// <summary>
    /// Callers check Player.m_localPlayer first. Id is this machine's ZNet uid, which SetFriends
    /// uses to find the local entry in a roster.
    /// </summary>
    private Presence LocalPresence() {
      var player = Player.m_localPlayer;
      var position = player.transform.position;
      return new Presence {
        Id = ZNet.GetUID(),
        OwnerId = LocalOwner,
        ColorIndex = _localColorIndex,
        Name = Wire.CleanName(player.GetPlayerName()),
        X = position.x,
        Y = position.y,
        Z = position.z,
        Dead = player.IsDead()
      };
    }

    /// <summary>
    /// Host only. The host's own presence goes first unless dedicated. Then each peer whose game
    /// connection is still the one that handshook and whose last position is under 5 s old is
    /// added, up to Wire.MaxFriends entries. Peers without recent positions stay in _peers but are
    /// left out. Disconnected or reconnected peers are removed after the loop.
    /// </summary>
    private void BroadcastRoster(float now) {
      _roster.Clear();
      _departed.Clear();
      if (!_session.IsDedicated() && Player.m_localPlayer) {
        _roster.Add(LocalPresence());
      }
      foreach (var pair in _peers) {
        ZNetPeer peer = _session.GetPeer(pair.Key);
        if (peer == null || !peer.IsReady() || peer != pair.Value.Connection) {
          _departed.Add(pair.Key);
        } else if (pair.Value.Presence is Presence value &&
                   now - pair.Value.Seen < 5f && _roster.Count < Wire.MaxFriends) {
          _roster.Add(value);
        }
      }
      foreach (long id in _departed) { _peers.Remove(id); }
      var roster = new Packet {
        Kind = MessageKind.Roster, Sequence = ++_rosterSequence,
        Friends = _roster.ToArray()
      };
      // The host applies the same roster to itself before sending it.
      SetFriends(roster.Friends, now);
      // One packet object is reused; Send stamps each peer's own client nonce before encoding it
      // for that peer.
      foreach (var pair in _peers) { Send(pair.Key, roster, pair.Value.Client); }
    }

    /// <summary>
    /// Rebuilds _friends from a roster, skipping the local entry, which only updates the local
    /// color index. Every entry, local included, feeds the legend. _lastRoster is refreshed here,
    /// which keeps OwnMapPins true.
    /// </summary>
    private void SetFriends(Presence[] roster, float now) {
      _friends.Clear();
      _lastRoster = now;
      _legendRoster.Clear();
      _legendRoster.AddRange(roster);
      _legendDirty = true;
      long local = ZNet.GetUID();
      foreach (var presence in roster) {
        if (presence.Id == local) {
          _localColorIndex = presence.ColorIndex;
        } else {
          _friends.Add(new FriendView(presence.Id, presence.Name,
              new Vector3(presence.X, presence.Y, presence.Z), presence.Dead, now,
              presence.ColorIndex));
        }
      }
    }

    /// <summary>
    /// Host-side handler. It has the coroutine shape the RPC registration expects, but all work is
    /// synchronous and ends in yield break. Checks run in order: host session, ready sender,
    /// size-limited decode, and world match.
    /// </summary>
    private IEnumerator ReceiveServer(long sender, ZPackage package) {
      if (!EnsureSession() || !_session.IsServer()) { yield break; }
      var peer = _session.GetPeer(sender);
      if (peer?.IsReady() != true) { yield break; }
      var packet = Decode(package);
      if (packet == null || packet.World != _world) { yield break; }
      float now = Time.unscaledTime;

      // Hello is handled before the epoch check because a client does not know the host's epoch
      // until it receives Welcome.
      if (packet.Kind == MessageKind.Hello) {
        _peers.TryGetValue(sender, out var existing);
        bool same = existing != null && existing.Connection == peer;
        // A repeat Hello on the same connection within 1 s gets no reply at all.
        if (same && now - existing.LastHello < 1f) { yield break; }
        // A new PeerState is built for a new connection or a changed client nonce, meaning the
        // client restarted its session. Its sequences start at 0, so the client's fresh counters
        // are accepted. Otherwise the existing state is kept and only LastHello is refreshed.
        if (!same || existing.Client != packet.Client) {
          // Caps tracked peers at 63; an already known uid can still be replaced at the cap.
          if (_peers.Count >= 63 && existing == null) { yield break; }
          long owner = PeerIdentity.Resolve(peer, Game.instance, ZDOMan.instance);
          // Owner 0 means the identity could not be resolved. The Hello is dropped and the client
          // retries after 2 s.
          if (owner == 0) { yield break; }
          existing = new PeerState {
            Client = packet.Client, Owner = owner, Connection = peer
          };
          _peers[sender] = existing;
          Logger.LogInfo("Waybound connected: " +
                         Wire.CleanName(peer.m_playerName));
        }
        existing.LastHello = now;
        // Welcome carries the host epoch (stamped by Send), the range cap and this owner's color
        // index. It is addressed with the client's own nonce so ReceiveClient accepts it.
        Send(sender, new Packet {
          Kind = MessageKind.Welcome, Range = _serverRange.Value,
          ColorIndex = _pinBoard.GetColorIndex(existing.Owner)
        }, packet.Client);
        yield break;
      }

      // Every other kind must match the host epoch, a known peer, that peer's client nonce and its
      // current connection.
      if (packet.Epoch != _epoch || !_peers.TryGetValue(sender, out var state) ||
          state.Client != packet.Client || state.Connection != peer) {
        yield break;
      }
      // Fixed one-second window. For example, the 41st packet within 0.5 s of the window start is
      // dropped, and the counter resets on the first packet at least 1 s after the window began.
      if (now - state.Window >= 1f) {
        state.Window = now;
        state.Packets = 0;
      }
      if (++state.Packets > 40) { yield break; }

      switch (packet.Kind) {
        case MessageKind.PinEdit:
          // Only a higher sequence is committed. A resend of the last sequence gets the cached
          // result again without being reapplied. Older sequences get no reply.
          if (packet.Sequence > state.PinOperation) {
            state.PinResult = CommitPinEdit(packet, state.Owner, peer.m_playerName);
            state.PinOperation = packet.Sequence;
          }
          if (packet.Sequence == state.PinOperation && state.PinResult != null) {
            Send(sender, state.PinResult, state.Client);
          }
          break;
        case MessageKind.PinAck:
          state.Pins.Acknowledge(packet.Sequence);
          break;
        case MessageKind.MapChunk:
          _map.MergeChunk(packet.Chunk, packet.Data);
          // Echoing chunk and sequence lets the client's upload channel stop resending that chunk.
          Send(sender, new Packet { Kind = MessageKind.MapAck,
                                    Chunk = packet.Chunk,
                                    Sequence = packet.Sequence }, state.Client);
          break;
        case MessageKind.MapAck:
          state.Channel.Acknowledge(packet.Chunk, packet.Sequence);
          break;
        case MessageKind.Position:
          // Older or duplicate positions are ignored. Id, name, owner and color are overwritten
          // with the host's own values for this peer, whatever the packet carried.
          if (packet.Sequence > state.PositionSequence) {
            Presence presence = packet.Friends[0];
            presence.Id = sender;
            presence.Name = Wire.CleanName(peer.m_playerName);
            presence.OwnerId = state.Owner;
            presence.ColorIndex = _pinBoard.GetColorIndex(presence.OwnerId);
            state.Presence = presence;
            state.Seen = now;
            state.PositionSequence = packet.Sequence;
          }
          break;
      }
    }

    /// <summary>
    /// Client-side handler. It accepts packets only from the current server peer, carrying this
    /// world and this session's client nonce.
    /// </summary>
    private IEnumerator ReceiveClient(long sender, ZPackage package) {
      if (!EnsureSession() || _session.IsServer() || sender != ServerId) {
        yield break;
      }
      var packet = Decode(package);
      if (packet == null || packet.World != _world || packet.Client != _client) {
        yield break;
      }
      if (packet.Kind == MessageKind.Welcome) {
        // A different epoch means the host started a new session. Upload progress, roster
        // ordering, friends and pin state are reset so nothing from the old host session is mixed
        // in.
        if (_epoch != packet.Epoch) {
          _upload = new ChunkChannel(64);
          _receivedRosterSequence = 0;
          _friends.Clear();
          ResetClientPins();
        }
        _epoch = packet.Epoch;
        _hostRange = packet.Range;
        _localColorIndex = packet.ColorIndex;
        _connected = true;
        _legendDirty = true;
        yield break;
      }
      // Everything except Welcome requires a completed handshake and the current host epoch.
      if (!_connected || packet.Epoch != _epoch) { yield break; }
      switch (packet.Kind) {
        case MessageKind.PinResult:
          ReceivePinResult(packet);
          break;
        case MessageKind.PinBatch:
          // A batch is applied only if it is newer than the last one, but the ack is always sent
          // so the host's pin channel stops resending it.
          if (packet.Sequence > _receivedPinRevision) {
            foreach (SharedPin pin in packet.Pins) {
              ReceivePin(pin);
            }
            _receivedPinRevision = packet.Sequence;
          }
          Send(ServerId, new Packet { Kind = MessageKind.PinAck,
                                      Sequence = packet.Sequence }, _client);
          break;
        case MessageKind.MapChunk:
          _map.MergeChunk(packet.Chunk, packet.Data);
          Send(sender, new Packet { Kind = MessageKind.MapAck,
                                    Chunk = packet.Chunk,
                                    Sequence = packet.Sequence }, _client);
          break;
        case MessageKind.MapAck:
          _upload.Acknowledge(packet.Chunk, packet.Sequence);
          break;
        case MessageKind.Roster:
          // Out-of-order rosters are skipped by sequence.
          if (packet.Sequence > _receivedRosterSequence) {
            _receivedRosterSequence = packet.Sequence;
            SetFriends(packet.Friends, Time.unscaledTime);
          }
          break;
      }
    }

    private Packet Decode(ZPackage package) {
      // Oversized packages are rejected before their bytes are read.
      return package.Size() > Wire.MaxBytes ? null : Wire.Decode(package.GetArray());
    }

    /// <summary>
    /// Stamps world, epoch and the target's client nonce on every outgoing packet, overwriting what
    /// the caller set. It silently drops the packet with no target, no routed RPC or no session.
    /// </summary>
    private void Send(long target, Packet packet, long client) {
      if (target == 0 || ZRoutedRpc.instance == null || !_session) { return; }
      packet.World = _world;
      packet.Epoch = _epoch;
      packet.Client = client;
      _rpc.SendPackage(target, new ZPackage(Wire.Encode(packet)));
    }

    /// <summary>
    /// Saves pins first, then the map. Only one map save runs at a time, and none starts if the
    /// explored count equals the last saved count. The background task works from a byte array
    /// taken here on the main thread and from local copies of store and world, because EndSession
    /// nulls those fields.
    /// </summary>
    private void Save() {
      SavePins(false);
      CompleteSave(false);
      if (_saveTask != null) { return; }
      if (_store == null || _map == null || _savedPixels == _map.ExploredCount) {
        return;
      }
      byte[] bytes = _map.CopyBytes();
      WorldExplorationStore store = _store;
      long world = _world;
      // For example, if 1000 pixels are explored at start and 1050 by completion, _savedPixels
      // becomes 1000 and the next Save writes again.
      _savingPixels = _map.ExploredCount;
      _saveTask = Task.Run(delegate {
        try {
          store.Save(world, ExplorationMap.FromBytes(ExplorationMap.DefaultSize,
              ExplorationMap.DefaultSize, bytes));
          return null;
        } catch (Exception error) {
          return error.Message;
        }
      });
    }

    /// <summary>
    /// With wait true it blocks until the task finishes, which the shutdown paths use. The task
    /// yields null on success or the exception message on failure.
    /// </summary>
    private void CompleteSave(bool wait) {
      if (_saveTask == null || !wait && !_saveTask.IsCompleted) { return; }
      string warning = _saveTask.GetAwaiter().GetResult();
      _saveTask = null;
      if (warning == null) {
        _savedPixels = _savingPixels;
        _storageStatus = "";
        return;
      }
      _storageStatus = "Map save failed; see BepInEx log.";
      // Failure logs are throttled to one per 30 s; the status line keeps the failure until a
      // later save succeeds.
      if (Time.unscaledTime >= _nextWarning) {
        Logger.LogError(_storageStatus + " " + warning);
        _nextWarning = Time.unscaledTime + 30;
      }
    }

    /// <summary>
    /// Ends pins first (saving and waiting), waits for any running map save, starts a final one and
    /// waits again, flushes the map bridge, then drops all session state. Called from
    /// EnsureSession, ShutdownPatch and OnDestroy; on already-cleared state each step finds nothing
    /// to do.
    /// </summary>
    private void EndSession() {
      EndSharedPins();
      CompleteSave(true);
      Save();
      CompleteSave(true);
      _bridge?.Flush();
      _hud?.Dispose();
      _hud = null;
      _bridge = null;
      _store = null;
      _map = null;
      _upload = null;
      _session = null;
      _friends.Clear();
      _peers.Clear();
      _connected = false;
      _savedPixels = 0;
      _storageStatus = "";
      _epoch = _world = _client = _positionSequence = _rosterSequence = 0;
      _receivedRosterSequence = 0;
      _nextHello = _nextPosition = _nextNetwork = _nextRoster = _nextSave = 0;
      _lastRoster = _nextWarning = 0;
    }

    private void OnDestroy() {
      EndSession();
      _harmony?.UnpatchSelf();
      if (Instance == this) { Instance = null; }
    }

    /// <summary>
    /// Flushes pins and map to disk synchronously without ending the session.
    /// </summary>
    private void OnApplicationQuit() {
      SavePins(true);
      CompleteSave(true);
      Save();
      CompleteSave(true);
    }

    /// <summary>
    /// Deleted pins stay in _knownPins as tombstones, so they are excluded here.
    /// </summary>
    private int SharedPinCount {
      get {
        int count = 0;
        foreach (SharedPin pin in _knownPins.Values) {
          if (!pin.Deleted) { ++count; }
        }
        return count;
      }
    }

    /// <summary>
    /// The player-profile id used as owner for the host's own edits and for the local legend entry.
    /// </summary>
    private static long LocalOwner {
      get { return Game.instance.GetPlayerProfile().GetPlayerID(); }
    }

    /// <summary>
    /// Creates the minimap pin bridge wherever a local map exists. On the host it loads the board,
    /// using the same warning rule as the map store, then seeds _knownPins with clones of every
    /// record. Clients start empty and fill from PinBatch packets.
    /// </summary>
    private void StartSharedPins() {
      _pinBridge = _session.IsDedicated()
          ? null : new SharedPinBridge(QueuePinEdit);
      if (_session.IsServer()) {
        _pinBoard = new SharedPinBoard();
        _pinStore = new SharedPinStore(Path.Combine(Paths.ConfigPath,
                                                    "Rallevik", "worlds"));
        try {
          SharedPinLoadResult load = _pinStore.Load(_world);
          _pinBoard = load.Board;
          _savedPinRevision = _pinBoard.Revision;
          if (!string.IsNullOrEmpty(load.Warning)) {
            Logger.LogWarning(load.Warning);
          }
          if (load.Source == ExplorationLoadSource.Primary &&
              !string.IsNullOrEmpty(load.Warning)) {
            _pinStore = null;
          }
        } catch (Exception error) {
          _pinStore = null;
          Logger.LogError("Shared pin storage unavailable; existing files preserved. " +
                          error.Message);
        }
        foreach (SharedPin pin in _pinBoard.Records) {
          _knownPins[pin.Id] = pin.Clone();
        }
        if (!_session.IsDedicated()) {
          // The host takes its color from its own board; clients get theirs from Welcome.
          _localColorIndex = _pinBoard.GetColorIndex(LocalOwner);
        }
      }
      _legendDirty = true;
    }

    /// <summary>
    /// Callback from the pin bridge, ignored until connected. When the queue already holds
    /// MaximumRecords distinct ids, a new id is refused and its marker reverts to a private pin.
    /// Re-editing a queued id keeps the earlier expected revision, since the host has confirmed
    /// nothing newer, and bumps the generation.
    /// </summary>
    private void QueuePinEdit(PinEdit edit) {
      if (!_connected) { return; }
      if (_pinEdits.Count >= SharedPinRules.MaximumRecords && !_pinEdits.ContainsKey(edit.Id)) {
        _pinBridge?.RestorePrivate(edit.Id);
        return;
      }
      if (_pinEdits.TryGetValue(edit.Id, out QueuedEdit previous)) {
        edit.ExpectedRevision = previous.Edit.ExpectedRevision;
      }
      _pinEdits[edit.Id] = new QueuedEdit {
        Edit = edit, Generation = ++_pinGeneration
      };
    }

    private bool PinPending(long id) {
      // Pending means queued or in flight.
      return _pinEdits.ContainsKey(id) || _pendingPin?.PinEdit?.Id == id;
    }

    /// <summary>
    /// Keeps exactly one edit in flight. When idle, it takes the first entry the dictionary
    /// enumerates, builds a packet with a new sequence and sets the retry time to 0 so it goes out
    /// now. The queued entry stays in _pinEdits until its result arrives.
    /// </summary>
    private void PumpPinEdits(float now) {
      CompletePinSave(false);
      if (!_connected) { return; }
      if (_pendingPin == null) {
        foreach (QueuedEdit queued in _pinEdits.Values) {
          PinEdit edit = queued.Edit;
          // The packet gets its own PinEdit, so later edits to the queued entry do not alter what
          // is being retried.
          _pendingPin = new Packet {
            Kind = MessageKind.PinEdit, Sequence = ++_pinSequence,
            PinEdit = new PinEdit {
              Id = edit.Id, ExpectedRevision = edit.ExpectedRevision,
              Name = edit.Name, Type = edit.Type,
              X = edit.X, Y = edit.Y, Z = edit.Z,
              Checked = edit.Checked, Deleted = edit.Deleted
            }
          };
          _pendingGeneration = queued.Generation;
          _nextPinRetry = 0;
          break;
        }
      }
      if (_pendingPin == null || now < _nextPinRetry) { return; }
      _nextPinRetry = now + 2f;
      if (_session.IsServer()) {
        ReceivePinResult(CommitPinEdit(
            _pendingPin, LocalOwner,
            Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "Host"));
      } else {
        Send(ServerId, _pendingPin, _client);
      }
    }

    /// <summary>
    /// Host only. The board decides acceptance and may return the pin's current state even when it
    /// refuses. That pin is applied to the host's own view, and a clone is returned in a PinResult
    /// that carries the request's sequence.
    /// </summary>
    private Packet CommitPinEdit(Packet packet, long owner, string name) {
      bool accepted = _pinBoard.TryApply(packet.PinEdit, owner, name,
                                        out SharedPin pin);
      if (pin != null) { ReceivePin(pin.Clone()); }
      return new Packet {
        Kind = MessageKind.PinResult, Sequence = packet.Sequence,
        Accepted = accepted,
        Pins = pin == null ? Array.Empty<SharedPin>()
                            : new[] { pin.Clone() }
      };
    }

    private void ReceivePinResult(Packet packet) {
      // Results for anything other than the in-flight sequence, such as late replies to resends,
      // are ignored.
      if (_pendingPin == null || packet.Sequence != _pendingPin.Sequence) {
        return;
      }
      PinEdit edit = _pendingPin.PinEdit;
      long id = edit.Id;
      // Still current when the queue holds the very generation that was sent; only then is it
      // removed from the queue.
      bool stillCurrent = _pinEdits.TryGetValue(id, out QueuedEdit current) &&
                          current.Generation == _pendingGeneration;
      if (stillCurrent) { _pinEdits.Remove(id); }
      _pendingPin = null;
      if (packet.Pins.Length == 1) {
        SharedPin delivered = packet.Pins[0];
        // Treated as accepted when the host's copy already equals the sent edit, even if the host
        // reported a refusal.
        bool accepted = packet.Accepted || SameEdit(delivered, edit);
        // The user edited again while this was in flight. An accepted, non-deleted result rebases
        // the newer edit on the delivered revision; otherwise the newer edit is dropped.
        if (!stillCurrent && current != null) {
          if (accepted && !delivered.Deleted) {
            current.Edit.ExpectedRevision = delivered.Revision;
          } else {
            _pinEdits.Remove(id);
          }
        }
        ReceivePin(packet.Pins[0]);
        if (_knownPins.TryGetValue(id, out SharedPin stored)) {
          _pinBridge?.Apply(stored, PinPending(id));
        }
      } else {
        // No pin came back: the edit is discarded and the marker reverts to a private pin.
        _pinEdits.Remove(id);
        _pinBridge?.RestorePrivate(id);
        if (!packet.Accepted) {
          Logger.LogWarning("A shared pin could not be accepted by the host; any surviving new marker was kept as a private pin.");
        }
      }
    }

    /// <summary>
    /// Deletions compare only id and the deleted flag. Otherwise the name is compared after the
    /// host's cleaning, with exact coordinate equality.
    /// </summary>
    private static bool SameEdit(SharedPin pin, PinEdit edit) {
      return pin.Id == edit.Id && pin.Deleted == edit.Deleted &&
             (pin.Deleted ||
              (pin.Name == SharedPinRules.CleanName(edit.Name) &&
               pin.Type == edit.Type && pin.X == edit.X &&
               pin.Y == edit.Y && pin.Z == edit.Z &&
               pin.Checked == edit.Checked));
    }

    /// <summary>
    /// Highest revision wins. For example, with revision 5 stored, an incoming 5 is ignored and a 6
    /// replaces it. A deletion also drops any queued local edit for that id.
    /// </summary>
    private void ReceivePin(SharedPin pin) {
      if (_knownPins.TryGetValue(pin.Id, out SharedPin old) &&
          old.Revision >= pin.Revision) {
        return;
      }
      _knownPins[pin.Id] = pin.Clone();
      if (pin.Deleted) { _pinEdits.Remove(pin.Id); }
      _pinBridge?.Apply(pin, PinPending(pin.Id));
      _legendDirty = true;
    }

    /// <summary>
    /// The pin bridge ticks every frame; the legend is rebuilt only when marked dirty. Entries come
    /// from the local player, then roster owners, then owners of non-deleted pins, with the owner
    /// set keeping the first entry for each owner. Roster-derived entries pass true, pin-only
    /// owners pass false.
    /// </summary>
    private void TickSharedPresentation(float now) {
      _pinBridge?.Tick(_knownPins, PinPending, now);
      if (_legendDirty) {
        _legendDirty = false;
        _legendEntries.Clear();
        _legendOwners.Clear();
        if (Player.m_localPlayer) {
          _legendOwners.Add(LocalOwner);
          _legendEntries.Add(new LegendEntry(
              LocalOwner, Player.m_localPlayer.GetPlayerName(),
              _localColorIndex, true));
        }
        foreach (Presence entry in _legendRoster) {
          if (_legendOwners.Add(entry.OwnerId)) {
            _legendEntries.Add(new LegendEntry(
                entry.OwnerId, entry.Name, entry.ColorIndex, true));
          }
        }
        foreach (SharedPin pin in _knownPins.Values) {
          if (!pin.Deleted && _legendOwners.Add(pin.OwnerId)) {
            _legendEntries.Add(new LegendEntry(
                pin.OwnerId, pin.OwnerName, pin.ColorIndex, false));
          }
        }
      }
      if (_legend == null) { _legend = new PlayerLegend(); }
      // Drawn only while connected and enabled in settings.
      _legend.Tick(_legendEntries,
                   _connected && _settings.ShowPlayerLegend,
                   _localColorIndex);
    }

    /// <summary>
    /// Host only, since only the host has a store. One task at a time, started only when the board
    /// revision changed since the last success. The board is cloned on the main thread and the task
    /// uses that snapshot.
    /// </summary>
    private void SavePins(bool wait) {
      CompletePinSave(wait);
      if (_pinSaveTask == null && _pinStore != null && _pinBoard != null &&
          _pinBoard.Revision != _savedPinRevision) {
        SharedPinBoard snapshot = _pinBoard.Clone();
        SharedPinStore store = _pinStore;
        long world = _world;
        _savingPinRevision = snapshot.Revision;
        _pinSaveTask = Task.Run(delegate {
          try {
            store.Save(world, snapshot);
            return null;
          } catch (Exception error) {
            return error.Message;
          }
        });
      }
      if (wait) { CompletePinSave(true); }
    }

    private void CompletePinSave(bool wait) {
      if (_pinSaveTask == null || !wait && !_pinSaveTask.IsCompleted) { return; }
      string warning = _pinSaveTask.GetAwaiter().GetResult();
      _pinSaveTask = null;
      // On failure _savedPinRevision is unchanged, so the next autosave tries again.
      if (warning == null) {
        _savedPinRevision = _savingPinRevision;
      } else {
        Logger.LogError("Shared pin save failed; previous snapshot preserved. " + warning);
      }
    }

    /// <summary>
    /// Queued edits that the host never confirmed are reverted to private pins before the bridge is
    /// disposed. Then all client pin state is cleared. Runs on a host epoch change and at session
    /// end.
    /// </summary>
    private void ResetClientPins() {
      foreach (long id in _pinEdits.Keys) {
        if (!_knownPins.ContainsKey(id)) { _pinBridge?.RestorePrivate(id); }
      }
      _pinBridge?.Dispose();
      _knownPins.Clear();
      _pinEdits.Clear();
      _pendingPin = null;
      _receivedPinRevision = 0;
      _pinGeneration = _pendingGeneration = _pinSequence = 0;
      _nextPinRetry = 0;
      _legendRoster.Clear();
      _legendDirty = true;
    }

    /// <summary>
    /// Saves and waits for the pin board before clearing it, then drops the bridge, the board, the
    /// store and the legend.
    /// </summary>
    private void EndSharedPins() {
      SavePins(true);
      ResetClientPins();
      _pinBridge = null;
      _pinBoard = null;
      _pinStore = null;
      _savedPinRevision = _savingPinRevision = 0;
      _legend?.Dispose();
      _legend = null;
      _legendEntries.Clear();
      _legendOwners.Clear();
      _localColorIndex = 0;
    }

    /// <summary>
    /// Runs before ZNet shutdown, so final saves happen while the session is still referenced.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Shutdown", typeof(bool))]
    private static class ShutdownPatch {
      private static void Prefix() { Instance?.EndSession(); }
    }

    /// <summary>
    /// Mirrors each cell the native minimap newly explores (result true) into the shared map once
    /// the bridge is ready. The index is row-major, e.g. x=3, y=2 gives 2 * DefaultSize + 3.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Explore", typeof(int), typeof(int))]
    private static class ExplorePatch {
      private static void Postfix(Minimap __instance, int x, int y, bool __result) {
        if (__result && MapBridge.Ready(__instance) &&
            x >= 0 && x < ExplorationMap.DefaultSize && y >= 0 &&
            y < ExplorationMap.DefaultSize) {
          Instance?._map?.Reveal(y * ExplorationMap.DefaultSize + x);
        }
      }
    }

    /// <summary>
    /// While OwnMapPins holds, removes every native player pin and skips the original method. When
    /// rosters stop for 5 s, the original runs again.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePlayerPins", typeof(float))]
    private static class NativePinsPatch {
      private static bool Prefix(Minimap __instance,
          List<Minimap.PinData> ___m_playerPins) {
        if (!(Instance?.OwnMapPins ?? false)) { return true; }
        foreach (Minimap.PinData pin in ___m_playerPins) {
          __instance.RemovePin(pin);
        }
        ___m_playerPins.Clear();
        return false;
      }
    }

    /// <summary>
    /// Generation comes from _pinGeneration at queue time and identifies which version of an edit
    /// was sent.
    /// </summary>
    private sealed class QueuedEdit {
      internal PinEdit Edit;
      internal long Generation;
    }

    /// <summary>
    /// After the native name input opens for a new manual pin, hands that pin to the bridge with
    /// the local owner, name and color. This happens only while connected.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "ShowPinNameInput", typeof(Vector3))]
    private static class ManualPinPatch {
      private static void Postfix(Minimap __instance, Minimap.PinData ___m_namePin) {
        Plugin instance = Instance;
        if (instance != null && instance._connected &&
            ___m_namePin != null && Player.m_localPlayer) {
          instance._pinBridge?.Capture(
              __instance, ___m_namePin, LocalOwner,
              Player.m_localPlayer.GetPlayerName(), instance._localColorIndex);
        }
      }
    }

    /// <summary>
    /// Every native pin removal is reported to the bridge, including those done by NativePinsPatch.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "RemovePin", typeof(Minimap.PinData))]
    private static class RemoveSharedPinPatch {
      private static void Postfix(Minimap __instance, Minimap.PinData pin) {
        Instance?._pinBridge?.Removed(__instance, pin);
      }
    }

    /// <summary>
    /// Lets the bridge replace the native closest-pin result through the ref parameter.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "GetClosestPin",
                  typeof(Vector3), typeof(float), typeof(bool))]
    private static class SelectSharedPinPatch {
      private static void Postfix(Minimap __instance, Vector3 pos, float radius,
                                  bool mustBeVisible, ref Minimap.PinData __result) {
        Instance?._pinBridge?.IncludeClosest(__instance, pos, radius,
                                            mustBeVisible, ref __result);
      }
    }
  }
}
