/*
 * Checks the plugin's shared map against the game's Minimap: explored pixels and fog, shared pins
 * sent, committed, applied and deleted, the closest-pin lookup and the game's own player pins.
 * Each test runs one game with a scripted other side: Client plays a host that accepts and
 * welcomes the game, ClientWithPin adds one shared pin through a PinBatch, and HostWithPeer plays
 * a client that has said Hello and been welcomed. Private Minimap state is read through Harmony
 * field references, and counts of shared pixels and pins come from the status line of the waybound
 * command.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Rallevik.Core;
using Rallevik.Networking;
using UnityEngine;

namespace Rallevik.Tests
{
    public sealed class MapTests
    {
        /// <summary>
        /// Field references into Minimap's private explored bits, fog texture and list of the
        /// game's own player pins.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> Explored = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> Fog = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PlayerPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_playerPins");

        [Fact]
        public void ExploringRecordsEachNewPixelInTheSharedMap()
        {
            using var game = GameFixture.Host();
            game.Frames(2);
            // Both counts are taken before moving, so only the growth is compared.
            int shared = Pixels(game), native = Minimap.instance.ExploredCount;
            game.Type("move -5000 7000");
            game.Frames(1);
            Assert.True(Minimap.instance.ExploredCount > native);
            // Every pixel the game newly explored must be added once to the shared map.
            Assert.Equal(Minimap.instance.ExploredCount - native, Pixels(game) - shared);
        }

        [Fact]
        public void APixelExploredElsewhereIsWrittenToTheMapAndItsFogCleared()
        {
            using var game = Client(out var host);
            // 34 * 2048 + 368 = 70000, read back below as column 368, row 34 of the fog texture;
            // it lies in byte 70000 >> 3 = 8750, bit 70000 & 7 = 0.
            const int pixel = 34 * 2048 + 368;
            var data = new byte[ExplorationMap.ChunkBytes];
            // The packet is chunk 1, so the byte index is counted from that chunk's start at
            // ChunkBytes, and the bit is set as 1 << 0 = 1.
            data[(pixel >> 3) - ExplorationMap.ChunkBytes] = (byte)(1 << (pixel & 7));
            host.Send(new Packet { Kind = MessageKind.MapChunk, Chunk = 1, Sequence = 1, Data = data });
            // Waits up to 3000 frames for the bit to land, then three more for the fog and the
            // acknowledgement.
            for (int i = 0; i < 3000 && !Explored(Minimap.instance)[pixel]; i++) game.Frames(1);
            game.Frames(3);
            Assert.True(Explored(Minimap.instance)[pixel]);
            Assert.Equal(0f, Fog(Minimap.instance).GetPixel(368, 34).r);
            // Fog must have been cleared for every explored pixel, the new one included.
            Assert.Equal(Minimap.instance.ExploredCount, Minimap.instance.FogClearedCount);
            Assert.Contains(host.Packets(), p => p.Kind == MessageKind.MapAck && p.Chunk == 1 && p.Sequence == 1);
        }

        [Fact]
        public void AClientSendsANewPinToTheHostOnceItsNameIsTyped()
        {
            using var game = Client(out var host);
            // Names are looked for every 0.15 s, the network runs every 0.1 s: the pin is placed just
            // after a look, so the host answers the unnamed capture before the typed name is seen.
            game.Frames(1, .06f);
            game.Type("pin Camp 50 60 3");
            game.Frames(1, .05f);
            // The first edit captures the pin before its name is seen: empty name, expected
            // revision 0.
            var capture = host.Packets().Single(p => p.Kind == MessageKind.PinEdit);
            Assert.Equal(("", 0L), (capture.PinEdit.Name, capture.PinEdit.ExpectedRevision));
            // The scripted host accepts it at revision 2, which the next edit must expect.
            host.Send(Result(capture, 2));
            game.Frames(1, .02f);
            game.Frames(1);
            var named = host.Packets().Single(p => p.Kind == MessageKind.PinEdit);
            var edit = named.PinEdit;
            // The named edit carries type 3 and the position 50, 60 typed in the console, and is
            // not a delete.
            Assert.Equal(("Camp", 2L, 3, 50f, 60f, false), (edit.Name, edit.ExpectedRevision, edit.Type, edit.X, edit.Z, edit.Deleted));
            host.Send(Result(named, 3));
            game.Frames(3);
            Assert.Contains("1 shared pins (0 pending)", game.Status());
            // Shared pins are added to the map with m_save false.
            Assert.False(Minimap.instance.Pins.Single(p => p.m_name == "Camp").m_save);
        }

        /// <summary>
        /// Echoes the sent edit's sequence, id, name, type and position as an accepted result, with
        /// owner 5 and the given revision.
        /// </summary>
        private static Packet Result(Packet sent, long revision) => new Packet { Kind = MessageKind.PinResult, Sequence = sent.Sequence, Accepted = true,
            Pins = new[] { new SharedPin { Id = sent.PinEdit.Id, OwnerId = 5, Revision = revision, Name = sent.PinEdit.Name, Type = sent.PinEdit.Type,
                X = sent.PinEdit.X, Z = sent.PinEdit.Z } } };

        [Fact]
        public void TheHostCommitsAPinEditAndItsBatchPutsThePinOnAClientMap()
        {
            List<Packet> answers;
            // The host is disposed before the client game starts, since both would use the static
            // Minimap.instance and engine loop.
            using (var game = HostWithPeer(out var peer))
            {
                peer.Send(new Packet { Kind = MessageKind.PinEdit, Sequence = 1, PinEdit = new PinEdit { Id = 7, Name = "Camp", X = 50, Z = 60 } });
                game.Frames(3);
                answers = peer.Packets();
                Assert.False(Minimap.instance.Pins.Single(p => p.m_name == "Camp").m_save);
                Assert.Contains("1 shared pins (0 pending)", game.Status());
            }
            var result = answers.Single(p => p.Kind == MessageKind.PinResult);
            var batch = answers.Single(p => p.Kind == MessageKind.PinBatch);
            Assert.True(result.Accepted);
            // The owner name is the name the peer joined with.
            Assert.Equal((1L, 7L, "Camp", "Ranger"), (result.Sequence, result.Pins.Single().Id, result.Pins[0].Name, result.Pins[0].OwnerName));
            Assert.Equal(result.Pins[0].Revision, batch.Pins.Single(p => p.Id == 7).Revision);

            using var client = Client(out var host);
            // Clearing the stamps lets ScriptedPeer.Send fill in the new host side's world, epoch
            // and client id.
            batch.World = batch.Epoch = batch.Client = 0;
            host.Send(batch);
            client.Frames(2);
            var pin = Minimap.instance.Pins.Single(p => p.m_name == "Camp");
            Assert.Equal((false, new Vector3(50, 0, 60)), (pin.m_save, pin.m_pos));
            // The pin is tinted by the colour index the host gave it.
            Assert.Equal(Rallevik.UI.PlayerColors.Get(result.Pins[0].ColorIndex), pin.m_iconElement.color);
            Assert.Contains(host.Packets(), p => p.Kind == MessageKind.PinAck && p.Sequence == batch.Sequence);
        }

        [Fact]
        public void RemovingASharedPinSendsADelete()
        {
            using var game = ClientWithPin(out var host);
            // unpin prints nothing; the point 52, 58 is near Camp at 50, 60.
            Assert.Empty(game.Type("unpin 52 58"));
            game.Frames(3);
            var edit = host.Packets().Single(p => p.Kind == MessageKind.PinEdit).PinEdit;
            // The delete carries id 7 and revision 4, the last revision the client saw.
            Assert.Equal((7L, 4L, true), (edit.Id, edit.ExpectedRevision, edit.Deleted));
            Assert.DoesNotContain(Minimap.instance.Pins, p => p.m_name == "Camp");
        }

        /// <summary>The shared pin "Camp" is at (50, 60), the player's own "Home" at (80, 60); radius 50.</summary>
        [Theory]
        [InlineData(55, 60, true, false, "Camp")]
        [InlineData(75, 60, true, false, "Home")]
        [InlineData(50, 100, true, false, "Camp")]
        [InlineData(50, 200, true, false, null)]
        [InlineData(55, 60, true, true, "Home")]
        [InlineData(55, 60, false, true, "Camp")]
        public void TheClosestPinIncludesSharedPins(float x, float z, bool mustBeVisible, bool hideShared, string expected)
        {
            // Traces: from (55, 60) Camp is 5 away and Home 25; from (75, 60) Home is 5 away; from
            // (50, 100) Camp is 40 and Home 50; from (50, 200) both lie beyond 50. A hidden Camp
            // drops out only when mustBeVisible is true.
            using var game = ClientWithPin(out _);
            Minimap map = Minimap.instance;
            map.AddPin(new Vector3(80, 0, 60), Minimap.PinType.Icon0, "Home", true, false);
            if (hideShared) map.Pins.Single(p => p.m_name == "Camp").m_uiElement.gameObject.SetActive(false);
            // GetClosestPin is private, so it is called by reflection with the query point, radius
            // 50 and the visibility flag.
            var pin = (Minimap.PinData)AccessTools.Method(typeof(Minimap), "GetClosestPin").Invoke(map, new object[] { new Vector3(x, 5, z), 50f, mustBeVisible });
            Assert.Equal(expected, pin?.m_name);
        }

        [Fact]
        public void TheGamesPlayerPinsGoWhileTheRosterIsFreshAndComeBackWhenItIsStale()
        {
            using var game = Client(out var host);
            // The game's own player list places Scout at (30, 0, 40), where its native pin is
            // expected later.
            host.Send(new NetMessage { Kind = NetMessage.Type.PlayerList, Players = { new ZNet.PlayerInfo { m_uid = 77, m_name = "Scout", m_position = new Vector3(30, 0, 40) } } });
            // Ten roster packets, one per frame, keep the roster fresh.
            for (int i = 1; i <= 10; i++)
            {
                host.Send(new Packet { Kind = MessageKind.Roster, Sequence = i, Friends = new[] { new Presence { Id = 77, Name = "Scout", X = 30, Z = 40, ColorIndex = 2 } } });
                game.Frames(1);
            }
            // While the roster is fresh the game's player pin list is empty and the only Player
            // pin is the plugin's, in colour index 2.
            Assert.Empty(PlayerPins(Minimap.instance));
            var own = Minimap.instance.Pins.Single(p => p.m_type == Minimap.PinType.Player);
            Assert.Equal(("Scout", Rallevik.UI.PlayerColors.Get(2)), (own.m_name, own.m_iconElement.color));

            // Sixty frames of 0.1 s with no roster let it go stale, and the game's own pin for
            // Scout returns as the only Player pin.
            game.Frames(60);
            var native = PlayerPins(Minimap.instance).Single();
            Assert.Equal(("Scout", new Vector3(30, 0, 40)), (native.m_name, native.m_pos));
            Assert.Same(native, Minimap.instance.Pins.Single(p => p.m_type == Minimap.PinType.Player));
        }

        /// <summary>
        /// Reads the shared pixel count from the status line.
        /// </summary>
        private static int Pixels(GameFixture game) => int.Parse(Regex.Match(game.Status(), @"(\d+) shared pixels").Groups[1].Value);

        /// <summary>A client whose scripted host has accepted it and answered its Hello with Welcome.</summary>
        private static GameFixture Client(out ScriptedPeer host)
        {
            var game = GameFixture.Join(out host);
            // The scripted host accepts the client as uid 77 with world uid 5.
            host.Send(new NetMessage { Kind = NetMessage.Type.Accept, Uid = 77, Name = "Scout", WorldName = "Meadows", WorldUid = 5 });
            game.Frames(2);
            // The host copies world and client id from the client's Hello and chooses epoch 9 for
            // its own packets.
            var hello = host.Packets().First(p => p.Kind == MessageKind.Hello);
            (host.World, host.Client, host.Epoch) = (hello.World, hello.Client, 9);
            // Welcome assigns the client colour index 1.
            host.Send(new Packet { Kind = MessageKind.Welcome, ColorIndex = 1 });
            game.Frames(2);
            return game;
        }

        /// <summary>A client whose map holds the shared pin "Camp" (id 7, revision 4) of another player.</summary>
        private static GameFixture ClientWithPin(out ScriptedPeer host)
        {
            var game = Client(out host);
            host.Send(new Packet { Kind = MessageKind.PinBatch, Sequence = 4, Pins = new[] { new SharedPin { Id = 7, Revision = 4, OwnerId = 4242, OwnerName = "Scout", Name = "Camp", X = 50, Z = 60 } } });
            game.Frames(2);
            // Draining the queue drops what the client sent for the batch, so tests see only later
            // packets.
            host.Packets();
            return game;
        }

        /// <summary>A host with a scripted client "Ranger" that has said Hello and got Welcome.</summary>
        private static GameFixture HostWithPeer(out ScriptedPeer peer)
        {
            var game = GameFixture.Host();
            peer = game.AddPeer("Ranger", 4242, 99);
            game.Frames(2);
            (peer.World, peer.Client) = (game.Net.GetWorldUID(), 31);
            peer.Send(new Packet { Kind = MessageKind.Hello });
            game.Frames(2);
            peer.Epoch = peer.Packets().First(p => p.Kind == MessageKind.Welcome).Epoch;
            return game;
        }
    }
}
