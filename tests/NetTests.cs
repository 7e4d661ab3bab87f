/*
 * Drives a hosted or joined game through GameFixture and ScriptedPeer, feeding it frames and
 * packets, then reading back the status line, the packets it sent and the files it wrote. Host
 * tests first run Handshake so the peer has a world, a client nonce and an epoch before it sends
 * anything, because packets with a wrong value in any of these are ignored. Client tests start
 * from Connected, which plays the host's side of the same exchange. Position and Roster build
 * packets, and RangerIn picks the ranger from the newest roster. Settle blocks on the plugin's
 * save tasks so that file checks do not race them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Rallevik.Core;
using Rallevik.Networking;

namespace Rallevik.Tests
{
    public sealed class NetTests
    {
        /// <summary>
        /// RangerId comes back as the ranger's OwnerId and RangerUid as its Id in host rosters,
        /// while HostUid and World describe the scripted host in the client tests.
        /// </summary>
        private const long RangerId = 77, RangerUid = 5001, HostUid = 7000, World = 4242;

        [Fact]
        public void HostWelcomesAPeerAndSharesItsPositionInTheRoster()
        {
            using var game = GameFixture.Host();
            ScriptedPeer peer = Handshake(game, RangerId, out Packet welcome);
            // The Welcome echoes the nonce 9 that Handshake set, and its color index 1 is the one
            // that later appears on the ranger's roster entry.
            Assert.Equal((2000f, 1, 9L), (welcome.Range, welcome.ColorIndex, welcome.Client));
            // The host keeps its own identity fields, whatever the client claims.
            peer.Send(Position(1, 300, new Presence { Id = 1, OwnerId = 2, ColorIndex = 9, Name = "Liar" }));
            game.Frames(3);
            Packet roster = peer.Packets().Last(p => p.Kind == MessageKind.Roster);
            Assert.Equal(2, roster.Friends.Length);
            Presence ranger = roster.Friends.Single(f => f.Id == RangerUid);
            // Only the coordinates come from the packet: X is 300 and Z is the 400 that Position
            // always sets.
            Assert.Equal(("Ranger", RangerId, 1, 300f, 400f), (ranger.Name, ranger.OwnerId, ranger.ColorIndex, ranger.X, ranger.Z));
            // The status counts one friend even though the roster holds two entries.
            Assert.StartsWith("Waybound 0.2.0: host; 1 game peers, 1 Waybound peers; 1 friends;", game.Status());
        }

        [Fact]
        public void HostAnswersNothingToAPeerWhoseIdentityCannotBeResolved()
        {
            using var game = GameFixture.Host();
            // With player id 0 no Welcome comes back, so Handshake leaves the epoch at 0.
            ScriptedPeer peer = Handshake(game, 0, out Packet welcome);
            // Waiting 25 frames and then sending a second Hello shows that the silence lasts,
            // rather than the answer simply arriving late.
            game.Frames(25);
            peer.Send(new Packet { Kind = MessageKind.Hello });
            game.Frames(3);
            Assert.Null(welcome);
            Assert.Empty(peer.Packets());
            // The peer counts as a game peer but never becomes a Waybound peer.
            Assert.StartsWith("Waybound 0.2.0: host; 1 game peers, 0 Waybound peers; 0 friends;", game.Status());
        }

        [Theory]
        [InlineData("epoch")]
        [InlineData("client")]
        [InlineData("world")]
        public void HostIgnoresAPacketFromAnotherEpochClientOrWorld(string wrong)
        {
            using var game = GameFixture.Host();
            ScriptedPeer peer = Handshake(game, RangerId, out _);
            Packet position = Position(1, 300);
            // Each case changes one of the three values Handshake set, so the host drops the
            // position and the ranger stays out of the roster.
            if (wrong == "epoch") position.Epoch = peer.Epoch + 1;
            if (wrong == "client") position.Client = peer.Client + 1;
            if (wrong == "world") position.World = peer.World + 1;
            peer.Send(position);
            game.Frames(3);
            Assert.DoesNotContain(peer.Packets().Last(p => p.Kind == MessageKind.Roster).Friends, f => f.Id == RangerUid);
            Assert.Contains("; 0 friends;", game.Status());
        }

        [Fact]
        public void HostDropsPacketsBeyondFortyASecond()
        {
            using var game = GameFixture.Host();
            ScriptedPeer peer = Handshake(game, RangerId, out _);
            // Each of sequences 1 to 41 sets X to its own number, so the X that survives names the
            // last accepted packet: 40, which means the 41st was dropped.
            for (int i = 1; i <= 41; i++) peer.Send(Position(i, i));
            game.Frames(3);
            Assert.Equal(40f, RangerIn(peer.Packets()).X);
            // After eight more frames the limit has room again and sequence 42 goes through.
            game.Frames(8);
            peer.Send(Position(42, 42));
            game.Frames(3);
            Assert.Equal(42f, RangerIn(peer.Packets()).X);
        }

        [Fact]
        public void ClientConnectsOnWelcomeAndANewEpochResetsIt()
        {
            using var game = Connected(out ScriptedPeer host);
            // Roster sequence 1 with one friend brings the count to 1, and the status still shows
            // the range 100 from the epoch 11 Welcome.
            host.Send(Roster(1, 1));
            game.Frames(1);
            Assert.StartsWith("Waybound 0.2.0: connected to host; 1 friends;", game.Status());
            Assert.EndsWith("range 100 m. ", game.Status());
            // A Welcome in epoch 12 clears the friend list, and the status then shows 200 m even
            // though this Welcome offers 2000.
            host.Epoch = 12;
            host.Send(new Packet { Kind = MessageKind.Welcome, Range = 2000 });
            game.Frames(1);
            Assert.Contains("connected to host; 0 friends;", game.Status());
            Assert.EndsWith("range 200 m. ", game.Status());
            // The roster count starts again with the new epoch.
            host.Send(Roster(1, 2));
            game.Frames(1);
            // Sequence 1, already used in epoch 11, is accepted here.
            Assert.Contains("; 2 friends;", game.Status());
        }

        [Fact]
        public void ClientKeepsTheNewerRosterWhenAnOlderOneArrivesLate()
        {
            using var game = Connected(out ScriptedPeer host);
            // Both rosters arrive before the single frame, newer sequence 5 first, so the client
            // has to compare sequences rather than keep whichever roster came last.
            host.Send(Roster(5, 2));
            host.Send(Roster(4, 1));
            game.Frames(1);
            Assert.Contains("; 2 friends;", game.Status());
        }

        [Fact]
        public void HostLoadsAutosavesOnlyChangesAndSavesOnLeaving()
        {
            // A unique temp folder keeps runs apart, and the finally block deletes it even when an
            // assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "rallevik-" + Guid.NewGuid().ToString("N"));
            try
            {
                string map;
                using (var game = GameFixture.Host(folder: folder))
                {
                    // The map file name holds the world UID as sixteen uppercase hex digits.
                    map = Path.Combine(game.WorldFolder, $"world-{game.Net.GetWorldUID():X16}.rbmap");
                    // Few frames: the plugin's scan of the game's own map reaches the spawn area only after about 64.
                    game.Frames(1);
                    game.Type("move 500 500");
                    game.Type("pin Camp 50 60");
                    game.Frames(3);
                    Assert.False(File.Exists(map));
                    // A single long frame (31f) lets the autosave run, and Settle then waits for
                    // both background writes.
                    game.Frames(1, 31f);
                    Settle(game);
                    Assert.True(File.Exists(map));
                    Assert.True(File.Exists(Path.ChangeExtension(map, ".rbpins")));
                    game.Frames(1, 31f);
                    // A second autosave with no change in between leaves no .bak, so an unchanged
                    // map is not rewritten; only a rewrite produces the backup.
                    Settle(game);
                    Assert.False(File.Exists(map + ".bak"));
                    // This move leaves a change unsaved, so disposing the game must write it and
                    // create the .bak.
                    game.Type("move -500 -500");
                    game.Frames(1);
                }
                Assert.True(File.Exists(map + ".bak"));
                // A fresh host on the same folder loads both files back and reports the saved
                // pixel and pin counts.
                using (var game = GameFixture.Host(folder: folder))
                {
                    game.Frames(1);
                    Assert.Contains("; 394 shared pixels; 1 shared pins (0 pending);", game.Status());
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void HostRecoversTheMapFromItsBackupWithAWarning()
        {
            using var game = GameFixture.Host(dedicated: true);
            long world = game.Net.GetWorldUID();
            var store = new WorldExplorationStore(game.WorldFolder);
            var older = new ExplorationMap(2048, 2048);
            older.Reveal(1);
            store.Save(world, older);
            // The second save over an existing file keeps the first snapshot, with one revealed
            // pixel, as the backup.
            older.Reveal(2);
            store.Save(world, older);
            string path = store.GetPath(world);
            byte[] bytes = File.ReadAllBytes(path);
            // Flipping every bit of one byte breaks the current file's checksum.
            bytes[100] ^= 0xFF;
            File.WriteAllBytes(path, bytes);
            game.Frames(1);
            string status = game.Status();
            // One shared pixel means the one-pixel backup was loaded rather than the two-pixel
            // current file.
            Assert.Contains(" 1 shared pixels;", status);
            Assert.EndsWith($"Recovered shared exploration from backup. world-{world:X16}.rbmap: Snapshot checksum does not match.", status);
        }

        /// <summary>A scripted peer joins and says Hello with client nonce 9; the Welcome, if any, sets its epoch.</summary>
        private static ScriptedPeer Handshake(GameFixture game, long playerId, out Packet welcome)
        {
            ScriptedPeer peer = game.AddPeer("Ranger", playerId, RangerUid);
            peer.World = game.Net.GetWorldUID();
            peer.Client = 9;
            // Two frames let the host register the new peer before the Hello goes out.
            game.Frames(2);
            peer.Send(new Packet { Kind = MessageKind.Hello });
            game.Frames(1);
            // SingleOrDefault throws if the host sends more than one Welcome, so a duplicate
            // Welcome fails the test.
            welcome = peer.Packets().SingleOrDefault(p => p.Kind == MessageKind.Welcome);
            peer.Epoch = welcome?.Epoch ?? 0;
            return peer;
        }

        /// <summary>A client game whose scripted host has accepted it and welcomed it in epoch 11 with range 100.</summary>
        private static GameFixture Connected(out ScriptedPeer host)
        {
            GameFixture game = GameFixture.Join(out host);
            host.Send(new NetMessage { Kind = NetMessage.Type.Accept, Uid = HostUid, Name = "Scout", WorldName = "Meadows", WorldUid = World });
            game.Frames(2);
            host.World = World;
            // The scripted host copies the nonce from the client's Hello so that its packets carry
            // the client they belong to; at this point the client is still waiting for a Welcome.
            host.Client = host.Packets().First(p => p.Kind == MessageKind.Hello).Client;
            Assert.StartsWith("Waybound 0.2.0: waiting for Waybound handshake", game.Status());
            host.Epoch = 11;
            host.Send(new Packet { Kind = MessageKind.Welcome, Range = 100, ColorIndex = 5 });
            game.Frames(1);
            return game;
        }

        /// <summary>
        /// Builds a Position packet with one presence, the given X and Z fixed at 400; a presence
        /// that is passed in is changed in place.
        /// </summary>
        private static Packet Position(long sequence, float x, Presence presence = null)
        {
            presence ??= new Presence();
            presence.X = x;
            presence.Z = 400;
            return new Packet { Kind = MessageKind.Position, Sequence = sequence, Friends = new[] { presence } };
        }

        /// <summary>
        /// Friends get ids counting up from HostUid and owner ids counting up from 1.
        /// </summary>
        private static Packet Roster(long sequence, int count) => new Packet
        {
            Kind = MessageKind.Roster,
            Sequence = sequence,
            Friends = Enumerable.Range(0, count).Select(i => new Presence { Id = HostUid + i, OwnerId = 1 + i, Name = "Friend" + i }).ToArray()
        };

        /// <summary>
        /// Reads the ranger's entry from the newest roster; Single throws if the entry is missing.
        /// </summary>
        private static Presence RangerIn(System.Collections.Generic.List<Packet> packets) =>
            packets.Last(p => p.Kind == MessageKind.Roster).Friends.Single(f => f.Id == RangerUid);

        /// <summary>Waits for the plugin's background map and pin saves, as leaving the game does.</summary>
        private static void Settle(GameFixture game)
        {
            // The save tasks are private fields read by reflection; a field that is still null
            // means no save started, and the null-conditional skips it.
            foreach (string name in new[] { "_saveTask", "_pinSaveTask" })
                (typeof(Plugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game.Plugin) as Task)?.Wait();
        }
    }
}
