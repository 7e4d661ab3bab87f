/*
 * Checks plugin start-up and its console commands on a hosted game. It covers the config file
 * being written with its keys and both command words working, and how Name ESP, reload and the F10
 * key change the settings and the status line.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace Rallevik.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingWritesTheConfigAndRegistersBothCommands()
        {
            using var game = GameFixture.Host();
            game.Frames(2);
            string config = File.ReadAllText(game.ConfigFile);
            // Each key must begin a line and be followed by " = ", so the key's name appearing
            // elsewhere in the file would not pass.
            foreach (string key in new[] { "WorldRange", "MaximumWorldRange", "LabelScale", "Opacity", "MapWorkMilliseconds", "NameESP",
                "MapPins", "EdgeIndicators", "ShowDistance", "ReducedMotion", "AdaptiveQuality", "AutosaveSeconds", "ToggleWorldLabels", "PlayerLegend" })
                Assert.Contains("\n" + key + " = ", config);
            Assert.Contains("[Server]", config);
            Assert.StartsWith("Waybound 0.2.0: host; 0 game peers, 0 Waybound peers; 0 friends;", game.Status());
            // The bare rallevik command prints exactly the status line.
            Assert.Equal(game.Status(), game.Type("rallevik").Single());
            Assert.Contains(game.Logged, line => line.Contains("Waybound session started for world"));
        }

        [Fact]
        public void EspWordsSetTheEntryAndAWrongWordPrintsTheUsage()
        {
            using var game = GameFixture.Host();
            game.Frames(1);
            Assert.Contains("Name ESP ON", game.Type("waybound esp on").Single());
            // Turning ESP on also writes NameESP = true back to the config file.
            Assert.Contains("NameESP = true", File.ReadAllText(game.ConfigFile));
            // The other command word, an upper-case ESP and the word false are accepted too.
            Assert.Contains("Name ESP OFF", game.Type("rallevik ESP false").Single());
            // An unknown word and a missing word both print the same usage line.
            Assert.Equal("Use waybound esp on or waybound esp off (true/false also accepted).", game.Type("waybound esp maybe").Single());
            Assert.Equal("Use waybound esp on or waybound esp off (true/false also accepted).", game.Type("waybound esp").Single());
            Assert.Contains("Name ESP OFF", game.Status());
        }

        [Theory]
        [InlineData("80", "range 80 m.")]
        [InlineData("5000", "range 2000 m.")]
        public void ReloadReadsAnEditedFileAndClampsToTheRange(string value, string expected)
        {
            using var game = GameFixture.Host();
            game.Frames(1);
            // The file changes on disk, but the status keeps 200 m until reload reads it; 80 is
            // kept and 5000 is clamped to 2000.
            File.WriteAllText(game.ConfigFile, File.ReadAllText(game.ConfigFile).Replace("WorldRange = 200", "WorldRange = " + value));
            Assert.Contains("range 200 m.", game.Status());
            Assert.Contains(expected, game.Type("waybound reload").Single());
        }

        [Fact]
        public void F10FlipsNameEspForOneFrameButNotWhileTheMapIsOpen()
        {
            using var game = GameFixture.Host();
            game.Frames(1);
            game.Type("press F10");
            game.Frames(1);
            Assert.Contains("Name ESP ON", game.Status());
            // A second frame leaves ESP on, so one press flips it once rather than on every frame.
            game.Frames(1);
            Assert.Contains("Name ESP ON", game.Status());
            // While the map is open the press is ignored and ESP stays as it was.
            game.Type("map");
            game.Type("press F10");
            game.Frames(1);
            Assert.Contains("Name ESP ON", game.Status());
        }
    }
}
