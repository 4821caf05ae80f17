/*
 * Checks plugin start-up: the log reports how many Magic and Rare sets loaded, the config file is
 * written with its drop chance and hotkey keys, and both known and unknown console commands
 * answer.
 */
using System.IO;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void StartLoadsSetsWritesConfigAndAnswersCommands()
        {
            Assert.Matches(@"Loaded rarity sets: Magic=\d+, Rare=\d+", Game.StartupLog);
            string config = File.ReadAllText(Path.Combine(Game.ConfigPath, "Lorvirix.EpicLootRaritySets.cfg"));
            Assert.Contains("MagicSetDropChance = ", config);
            Assert.Contains("HelveigHolyHealHotkey = ", config);
            Assert.Contains("Eitr: ", Game.Run("status"));
            Assert.Contains("Unknown command: dance", Game.Run("dance"));
        }
    }
}
