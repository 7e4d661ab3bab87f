/*
 * Checks the plugin's HUD on a host game: name captions and markers for friends, friend pins on
 * the map, the player legend on the large map and the palette of player colours. Most tests read
 * the rendered screen as text lines through PlayerCommands.Screen, picking one line by a path
 * fragment with Line, legend rows with Rows and a screen position with At. Tests of the whole
 * plugin start from HostWithRanger, where a scripted client reports a position at Z = 60. The
 * others use Bare and call Tick on FriendHud, MapPins or PlayerLegend themselves, choosing the
 * times and inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Rallevik.Networking;
using Rallevik.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Rallevik.Tests
{
    public class HudTests
    {
        [Fact]
        public void NameEspShowsAFriendAheadWithNameDistanceDiamondAndPin()
        {
            // The checks below take Ranger's colour as palette index 1 and the host's own as index
            // 0.
            using var game = HostWithRanger();
            game.Type("waybound esp on");
            game.Frames(10);
            string colour = PlayerColors.Get(1).ToString();
            string name = Line("/Caption/Name");
            Assert.Contains($"\"Ranger\" {colour}", name);
            // The caption's horizontal screen position, read from its " at (x, y)" text, must fall
            // between 950 and 970.
            Assert.InRange(At(name).x, 950, 970);
            Assert.Contains("\"60 m\"", Line("/Caption/Distance"));
            // A 22-vertex marker is the diamond for a living friend ahead; the theory below covers
            // the other shapes.
            Assert.Contains($"verts 22 {colour}", Line("MarkerGraphic"));
            // The friend also appears as an unsaved Player pin at (0, 60), tinted in the same
            // colour.
            Assert.Contains($"pin Player \"Ranger\" at (0, 60) checked False saved False icon {colour}", PlayerCommands.Screen());
        }

        [Fact]
        public void LegendOnTheOpenMapListsBothPlayersAndTintsTheLocalMarkers()
        {
            using var game = HostWithRanger();
            // The console command opens the large map, and the legend is drawn only while it is
            // open.
            game.Type("map");
            game.Frames(3);
            Assert.Contains("\"SPIELER\"", Line("/Heading"));
            Assert.Contains("\"2 / 2 online\"", Line("/OnlineCount"));
            Assert.Contains($"\"Scout\" {PlayerColors.Get(0)}", Line("PlayerRow0/Name"));
            Assert.Contains($"\"Ranger\" {PlayerColors.Get(1)}", Line("PlayerRow1/Name"));
            // Both of the local player's own map markers take the host's colour, index 0.
            Assert.Contains($"verts 4 {PlayerColors.Get(0)}", Line("small/player_marker"));
            Assert.Contains($"verts 4 {PlayerColors.Get(0)}", Line("large/map/player_marker"));
        }

        /// <summary>
        /// Cases: a living friend ahead is a 22-vertex diamond, any friend behind is a 6-vertex
        /// edge arrow, and a dead friend ahead is an 8-vertex cross.
        /// </summary>
        [Theory]
        [InlineData(60f, false, 22)]
        [InlineData(-60f, false, 6)]
        [InlineData(60f, true, 8)]
        [InlineData(-60f, true, 6)]
        public void MarkerIsADiamondAheadAnEdgeArrowBehindAndACrossWhenDead(float z, bool dead, int verts)
        {
            using var game = Bare();
            using var hud = new FriendHud();
            // Passing the current time as the last-seen time keeps the friend fresh on every
            // frame; its palette index is 3.
            Run(hud, new HudSettings { ShowWorldLabels = true }, now => new FriendView(7, "Ranger", new Vector3(0, 0, z), dead, now, 3), 10);
            // A dead friend is drawn in FriendHud.Fallen instead of its palette colour, in both
            // caption and marker.
            string colour = (dead ? FriendHud.Fallen : PlayerColors.Get(3)).ToString();
            Assert.Matches($"\"Ranger\" {colour} .* alpha 0.9", Line("/Caption/Name"));
            Assert.Contains("\"60 m\"", Line("/Caption/Distance"));
            string marker = Line("MarkerGraphic");
            Assert.Contains($"verts {verts} {colour}", marker);
            // Behind the camera the arrow sits at the bottom edge, pointing down.
            Assert.Equal(z < 0, At(marker).y < 120);
            Assert.EndsWith(z < 0 ? "rot 180" : "rot 0", marker);
        }

        /// <summary>
        /// Three ways the label must go: the friend moves out to 300, its last-seen time stops at
        /// the end of the warm-up, or the large map is opened.
        /// </summary>
        [Theory]
        [InlineData(300f, false, false)]
        [InlineData(60f, true, false)]
        [InlineData(60f, false, true)]
        public void LabelFadesPastTheRangeAfterSilenceAndHidesUnderTheMap(float z, bool silent, bool openMap)
        {
            using var game = Bare();
            using var hud = new FriendHud();
            var settings = new HudSettings { ShowWorldLabels = true };
            // Five frames at 60 first, so the caption exists before the condition is applied.
            Run(hud, settings, now => new FriendView(7, "Ranger", new Vector3(0, 0, 60), false, now), 5);
            Assert.NotNull(Line("/Caption/Name"));
            float last = Time.unscaledTime;
            if (openMap) Minimap.instance.ToggleLargeMap();
            var alphas = new List<float>();
            // 150 frames of 0.1 s give 15 s for the label to fade out, and alphas gathers one
            // sample per frame.
            Run(hud, settings, now => new FriendView(7, "Ranger", new Vector3(0, 0, z), false, silent ? last : now), 150, alphas);
            Assert.Null(Line("/Caption/Name"));
            // It fades rather than vanishing at once (the open map hides it at once).
            Assert.Equal(!openMap, alphas.Any(a => a > .05f && a < .9f));
        }

        [Fact]
        public void FriendPinTakesTheColourMarksDeathAndGoesWhenStale()
        {
            using var game = Bare();
            using var pins = new MapPins();
            var settings = new HudSettings();
            Minimap.PinData Pin() => Minimap.instance.Pins.SingleOrDefault(p => p.m_type == Minimap.PinType.Player);
            FriendView Friend(bool dead, float seen) => new FriendView(7, "Ranger", new Vector3(10, 0, 60), dead, seen, 3);
            // Tick is given the current time directly, so the age of the last sighting is set
            // exactly.
            pins.Tick(new[] { Friend(false, 1f) }, settings, 1f, .1f);
            Assert.Equal("Ranger", Pin().m_name);
            Assert.Equal(new Vector3(10, 0, 60), Pin().m_pos);
            Assert.Equal(PlayerColors.Get(3), Pin().m_iconElement.color);
            pins.Tick(new[] { Friend(true, 2f) }, settings, 2f, .1f);
            // Death is shown by a † in front of the pin's name.
            Assert.Equal("† Ranger", Pin().m_name);
            // At 9.5 s the friend was last seen 7.5 s ago, and the pin must be partly faded, alpha
            // between 0.6 and 0.8.
            pins.Tick(new[] { Friend(true, 2f) }, settings, 9.5f, .1f);
            Assert.InRange(Pin().m_iconElement.color.a, .6f, .8f);
            // At 14.5 s, 12.5 s after the last sighting, the pin must be gone.
            pins.Tick(new[] { Friend(true, 2f) }, settings, 14.5f, .1f);
            Assert.Null(Pin());
        }

        [Fact]
        public void PaletteHas4096DistinctColoursAndClampsOtherIndices()
        {
            // Only red, green and blue are compared, so colours differing in alpha alone would
            // count as one.
            var keys = Enumerable.Range(0, PlayerColors.MaximumColors).Select(i => { Color32 c = PlayerColors.Get(i); return (c.r, c.g, c.b); });
            Assert.Equal(4096, keys.Distinct().Count());
            // Indices above the range give the last colour and negative ones the first.
            Assert.Equal(PlayerColors.Get(4095), PlayerColors.Get(5000));
            Assert.Equal(PlayerColors.Get(0), PlayerColors.Get(-3));
        }

        [Fact]
        public void LegendSortsOnlineFirstThenByColourThenIdAndPagesPastTen()
        {
            using var game = Bare();
            using var legend = new PlayerLegend();
            var entries = new List<LegendEntry> { new(5, "Eve", 3, false), new(9, "Ivy", 1, true), new(2, "Bo", 1, true), new(7, "Gus", 0, false) };
            // P0 to P7 get ids 20 down to 13 and colour indices 11 down to 4, making 10 online and
            // 2 offline players.
            for (int i = 0; i < 8; i++) entries.Add(new LegendEntry(20 - i, "P" + i, 11 - i, true));
            Minimap.instance.ToggleLargeMap();
            legend.Tick(entries, true, 4);
            // Trace: online first; Bo and Ivy share colour 1 and Bo's id 2 sorts before Ivy's id
            // 9; then P7 (colour 4) through P0 (colour 11) fill the page of ten.
            Assert.Equal(new[] { "Bo", "Ivy", "P7", "P6", "P5", "P4", "P3", "P2", "P1", "P0" }, Rows("Name"));
            Assert.Contains($"\"Bo\" {PlayerColors.Get(1)}", Line("PlayerRow0/Name"));
            Assert.Contains("\"10 / 12 online\"", Line("/OnlineCount"));
            Assert.Contains("\"1–10 / 12\"", Line("/PageNumber"));
            // The first page has no Previous button, so the console prints its refusal; a click
            // that works prints nothing.
            Assert.Equal("No button to click.", game.Type("click Previous").Single());
            Assert.Empty(game.Type("click Next"));
            // Page two holds the offline players, Gus (colour 0) before Eve (colour 3).
            Assert.Equal(new[] { "Gus", "Eve" }, Rows("Name"));
            Assert.Equal(new[] { "offline", "offline" }, Rows("State"));
            Assert.Contains("\"11–12 / 12\"", Line("/PageNumber"));
            Assert.Equal("No button to click.", game.Type("click Next").Single());
            Assert.Empty(game.Type("click Previous"));
            Assert.Equal(10, Rows("Name").Length);
            Minimap.instance.ToggleLargeMap();
            // With the map closed the same Tick draws no legend.
            legend.Tick(entries, true, 4);
            Assert.Null(Line("/OnlineCount"));
        }

        [Fact]
        public void LocalMarkersGetTheirOwnColourBackUnlessChangedElsewhere()
        {
            using var game = Bare();
            using var legend = new PlayerLegend();
            Image small = Minimap.instance.m_smallMarker.GetComponent<Image>(), large = Minimap.instance.m_largeMarker.GetComponent<Image>();
            // The small marker starts with its own half-transparent white, which the legend must
            // give back later.
            var own = new Color(1, 1, 1, .5f);
            small.color = own;
            var entries = new[] { new LegendEntry(1, "Scout", 4, true) };
            legend.Tick(entries, true, 4);
            // The tint keeps the small marker's alpha of 0.5, while the large marker takes the
            // palette colour unchanged.
            Assert.Equal(PlayerColors.Get(4) with { a = .5f }, small.color);
            Assert.Equal(PlayerColors.Get(4), large.color);
            large.color = new Color(1, 0, 0);
            // Ticking with false restores the small marker's earlier colour but leaves the large
            // one, whose colour was changed after the tint.
            legend.Tick(entries, false, 4);
            Assert.Equal(own, small.color);
            Assert.Equal(new Color(1, 0, 0), large.color);
        }

        /// <summary>A host with the plugin, joined by a scripted Ranger who stands at (0, 60).</summary>
        private static GameFixture HostWithRanger()
        {
            var game = GameFixture.Host();
            game.Frames(2);
            ScriptedPeer peer = game.AddPeer("Ranger", 42, 7);
            game.Frames(2);
            // ScriptedPeer.Send stamps this world id, client id 99 and later the epoch on every
            // packet that leaves them at zero.
            peer.World = game.Net.GetWorldUID();
            peer.Client = 99;
            peer.Send(new Packet { Kind = MessageKind.Hello });
            game.Frames(2);
            // The host's Welcome answer to Hello carries the epoch the peer must use from now on.
            peer.Epoch = peer.Packets().Single(p => p.Kind == MessageKind.Welcome).Epoch;
            // Five numbered Position reports, one frame apart, place Ranger at Z = 60.
            for (int i = 1; i <= 5; i++)
            {
                peer.Send(new Packet { Kind = MessageKind.Position, Sequence = i, Friends = new[] { new Presence { Z = 60 } } });
                game.Frames(1);
            }
            return game;
        }

        /// <summary>A host whose plugin is switched off, so the test drives the HUD parts itself.</summary>
        private static GameFixture Bare()
        {
            var game = GameFixture.Host();
            game.Plugin.enabled = false;
            game.Frames(1);
            return game;
        }

        private static void Run(FriendHud hud, HudSettings settings, Func<float, FriendView> friend, int frames, List<float> alphas = null)
        {
            for (int i = 0; i < frames; i++)
            {
                // The engine frame runs before the HUD tick, and the extra frame after the loop
                // lets the last tick reach the screen read by Line.
                EngineLoop.Frame(.1f);
                hud.Tick(new[] { friend(Time.unscaledTime) }, settings, Time.unscaledTime, .1f);
                // Only the last CanvasGroup under the HUD is sampled; when there is none, as once
                // the label is gone, nothing is recorded.
                CanvasGroup group = Hud.instance.GetComponentsInChildren<CanvasGroup>(true).LastOrDefault();
                if (group) alphas?.Add(group.alpha);
            }
            EngineLoop.Frame(.1f);
        }

        /// <summary>
        /// Returns null when no screen line contains the fragment, and throws if more than one
        /// does.
        /// </summary>
        private static string Line(string part) => PlayerCommands.Screen().SingleOrDefault(line => line.Contains(part));

        /// <summary>
        /// The pattern takes a single digit after PlayerRow, so it matches rows 0 to 9 of a ten-row
        /// page.
        /// </summary>
        private static string[] Rows(string label) => PlayerCommands.Screen()
            .Select(line => Regex.Match(line, $"PlayerRow\\d/{label} \"([^\"]*)\"")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToArray();

        private static Vector2 At(string line)
        {
            // A line without " at (x, y)" leaves the groups empty and float.Parse throws.
            Match match = Regex.Match(line, @" at \((-?\d+), (-?\d+)\)");
            return new Vector2(float.Parse(match.Groups[1].Value), float.Parse(match.Groups[2].Value));
        }
    }
}
