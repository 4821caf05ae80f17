/*
 * Checks the plug-in's compendium topic. The topic is placed directly after "Legendary Sets", its
 * page lists the classes and their abilities, and the "Legendary Sets" page is extended with the
 * plug-in's sets. The tests check this in English and in Spanish, and check that an older topic of
 * the same name is replaced rather than added twice. Lines splits the command output into trimmed
 * lines and drops empty ones, so the topic list can be searched by exact title.
 */
using System;
using System.Linq;
using Lorvirix.EpicLootRaritySets;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class CompendiumTests : GameTest
    {
        private static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        [Fact]
        public void CompendiumAddsTheTopicAfterLegendarySetsAndExtendsThatPage()
        {
            string[] topics = Lines(Game.Run("compendium"));
            // The topic right after "Legendary Sets" must be this plug-in's topic.
            Assert.Equal("Epic Loot Rarity Sets", topics[Array.IndexOf(topics, "Legendary Sets") + 1]);

            string page = Game.Run("compendium Epic Loot Rarity Sets");
            Assert.StartsWith("Summary", page);
            Assert.Contains("Helveig\nRole: Helveig mage", page);
            Assert.Contains("Holy Heal: F1, 20 eitr, cooldown 12s", page);
            Assert.Contains("Frostbrand\nRole:", page);

            string sets = Game.Run("compendium Legendary Sets");
            Assert.Contains("Meadow Warden", sets);
            // A set's name is followed by its rarity line and then by its pieces, each indented by
            // two spaces.
            Assert.Contains("Bone-Spark Pact\nMagic\n  Bone-Spark Pact Hood", sets);
            // "(4)" marks the bonus that a set gives at four pieces.
            Assert.Contains("(4) ‣ +20 Health", sets);
            Assert.Contains("Marrowcaller Rite\nRare", sets);
        }

        [Fact]
        public void InSpanishThePagesAndTheLongerAbilityTermsAreTranslated()
        {
            Game.Run("language Spanish");
            string[] topics = Lines(Game.Run("compendium"));
            // The built-in topic title is translated, while this topic's title stays in English.
            Assert.Equal("Epic Loot Rarity Sets", topics[Array.IndexOf(topics, "Conjuntos legendarios") + 1]);

            string page = Game.Run("compendium Epic Loot Rarity Sets");
            Assert.StartsWith("Resumen", page);
            Assert.Contains("Curacion sagrada: F1, 20 eitr, enfriamiento 12s", page);

            // No command shows these class lines; the compendium's detail lines pass through this call.
            Assert.Equal("Ralentizacion de Warp: 2s", LocalizedText.LocalizeAbilityTerms("Warp Strike Slow: 2s"));
            // Both the longer term "Knife Strike Slow" and the shorter "Knife Strike" it contains
            // are translated, each at its own place in the text.
            Assert.Equal("Ralentizacion de cuchillo y Golpe de cuchillo", LocalizedText.LocalizeAbilityTerms("Knife Strike Slow y Knife Strike"));
        }

        [Fact]
        public void AnExistingTopicOfTheSameNameIsReplacedNotAddedTwice()
        {
            // A stale text is added first under the same topic title.
            Game.Player.AddKnownText("Epic Loot Rarity Sets", "stale text");
            Game.Run("compendium");
            TextsDialog dialog = InventoryGui.instance.m_textsDialog;
            // A second call, made after the compendium command has already added the topic, must
            // still leave one entry.
            RaritySetsCompendiumEntry.AddToTextsDialog(dialog);

            Assert.Single(dialog.GetTexts(), info => info.m_topic == "Epic Loot Rarity Sets");
            Assert.Single(Lines(Game.Run("compendium")), topic => topic == "Epic Loot Rarity Sets");
            string page = Game.Run("compendium Epic Loot Rarity Sets");
            Assert.StartsWith("Summary", page);
            // The remaining entry has the plug-in's own page, not the stale text.
            Assert.DoesNotContain("stale text", page);
        }
    }
}
