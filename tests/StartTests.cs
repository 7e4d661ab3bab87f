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
            foreach (string key in new[] { "WorldRange", "MaximumWorldRange", "LabelScale", "Opacity", "MapWorkMilliseconds", "NameESP",
                "MapPins", "EdgeIndicators", "ShowDistance", "ReducedMotion", "AdaptiveQuality", "AutosaveSeconds", "ToggleWorldLabels", "PlayerLegend" })
                Assert.Contains("\n" + key + " = ", config);
            Assert.Contains("[Server]", config);
            Assert.StartsWith("Waybound 0.2.0: host; 0 game peers, 0 Waybound peers; 0 friends;", game.Status());
            Assert.Equal(game.Status(), game.Type("rallevik").Single());
            Assert.Contains(game.Logged, line => line.Contains("Waybound session started for world"));
        }
    }
}
