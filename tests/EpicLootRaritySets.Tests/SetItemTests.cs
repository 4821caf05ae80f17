/*
 * Tests the set items that RaritySetRegistry loads. Epic Loot's lookup helpers must answer for
 * them, set bonuses must switch on at their piece counts, and tooltips and names must follow
 * equipped pieces and the language. The legendary cheat must force only known items that fit the
 * base. Pieces come from GivePiece, which forces an ID with the cheat and returns the magicitem
 * reply naming rarity, legendary ID and set. The last test rewrites the registry's raritysets.json
 * under the config path and reloads it to check duplicate IDs and a missing file.
 */
using System.IO;
using System.Text.RegularExpressions;
using EpicLoot;
using EpicLoot.LegendarySystem;
using Lorvirix.EpicLootRaritySets;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class SetItemTests : GameTest
    {
        public SetItemTests()
        {
            // Plain rolls stay plain, so only the cheat can make a set item.
            EpicLootRaritySetsPlugin.MagicSetDropChance.Value = 0f;
        }

        private string GivePiece(string id, string prefab)
        {
            Game.Run("cheatlegendary " + id);
            // For a set item the reply reads "Got <prefab>: <name> [<rarity> <id>, set <set>]",
            // which the cheat tests match.
            return Game.Run("magicitem Magic " + prefab);
        }

        /// <summary>
        /// Escaping makes the part a literal, so colour tags and brackets count as plain text;
        /// matches do not overlap.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void EpicLootLookupsAnswerForRegistryItemsAndSets()
        {
            Assert.True(UniqueLegendaryHelper.TryGetLegendarySetInfo("RareHelveig", out LegendarySetInfo set, out ItemRarity rarity));
            Assert.Equal(ItemRarity.Rare, rarity);
            Assert.Equal(4, set.LegendaryIDs.Count);
            Assert.True(UniqueLegendaryHelper.TryGetLegendaryInfo("MagicHelveigHood", out LegendaryInfo hood));
            Assert.Equal("MagicHelveig", UniqueLegendaryHelper.GetSetForLegendaryItem(hood));
            Assert.Equal(5f, UniqueLegendaryHelper.GetLegendaryEffectValues("MagicHelveigHood", "AddHelveigSkill").MinValue);
            Assert.False(UniqueLegendaryHelper.TryGetLegendaryInfo("NoSuchItem", out _));
        }

        [Fact]
        public void SetBonusesCountOnlyFromTheirPieceThreshold()
        {
            GivePiece("MagicHelveigHood", "HelmetBronze");
            GivePiece("MagicHelveigRobe", "ArmorBronzeChest");
            GivePiece("MagicHelveigLeggings", "ArmorBronzeLegs");
            GivePiece("MagicHelveigMantle", "CapeDeerHide");

            Game.Run("equip HelmetBronze");
            string status = Game.Run("status");
            // With one of four pieces no bonus shows. The 2-piece Eitr bonus holds through 3
            // pieces, and the 4-piece Health bonus appears only once the cape is on.
            Assert.Contains("Set MagicHelveig: 1/4 pieces equipped", status);
            Assert.DoesNotContain("Set bonus", status);

            Game.Run("equip ArmorBronzeChest");
            Assert.Contains("Set bonus IncreaseEitr: 10", Game.Run("status"));

            Game.Run("equip ArmorBronzeLegs");
            status = Game.Run("status");
            Assert.Contains("Set bonus IncreaseEitr: 10", status);
            Assert.DoesNotContain("Set bonus IncreaseHealth", status);

            Game.Run("equip CapeDeerHide");
            Assert.Contains("Set bonus IncreaseHealth: 20", Game.Run("status"));
        }

        [Fact]
        public void TooltipShowsTheSetPiecesAndBonusesByEquippedCount()
        {
            GivePiece("MagicHelveigHood", "HelmetBronze");
            GivePiece("MagicHelveigRobe", "ArmorBronzeChest");
            Game.Run("equip HelmetBronze");

            string tooltip = Game.Run("tooltip HelmetBronze");
            Assert.Contains("Set: Bone-Spark Pact (1/4):", tooltip);
            // Equipped pieces are tagged white, and missing pieces and unreached bonuses
            // #808080ff; a bonus that is reached switches to #26ffff.
            Assert.Contains("<color=white>Bone-Spark Pact Hood</color>", tooltip);
            Assert.Contains("<color=#808080ff>Bone-Spark Pact Robe</color>", tooltip);
            Assert.Contains("<color=#808080ff>(2) ‣ +10 Eitr</color>", tooltip);
            Assert.Contains("<color=#808080ff>(4) ‣ +20 Health</color>", tooltip);

            Game.Run("equip ArmorBronzeChest");
            tooltip = Game.Run("tooltip HelmetBronze");
            Assert.Contains("Set: Bone-Spark Pact (2/4):", tooltip);
            Assert.Contains("<color=white>Bone-Spark Pact Robe</color>", tooltip);
            Assert.Contains("<color=#26ffff>(2) ‣ +10 Eitr</color>", tooltip);
        }

        [Fact]
        public void SetItemNamesFollowTheLanguage()
        {
            GivePiece("RareHelveigHood", "HelmetBronze");

            Game.Run("language Spanish");
            string inventory = Game.Run("inventory");
            // The Spanish set name replaces the English one in both the item name and the
            // "Conjunto" tooltip header, while the piece word "Hood" stays the same.
            Assert.Contains("HelmetBronze: Rito del invocamedula Hood [Rare RareHelveigHood, set RareHelveig]", inventory);
            Assert.Contains("Conjunto: Rito del invocamedula (0/4):", Game.Run("tooltip HelmetBronze"));

            Game.Run("language English");
            Assert.Contains("HelmetBronze: Marrowcaller Rite Hood [Rare", Game.Run("inventory"));

            // Estonian starts with "es" too, and is not Spanish.
            HarmonyLib.Traverse.Create(Localization.instance).Field("m_selectedLanguage").SetValue("Estonian");
            Assert.Contains("HelmetBronze: Marrowcaller Rite Hood [Rare", Game.Run("inventory"));
        }

        [Fact]
        public void MundaneSetTooltipListsEachGamePieceOnce()
        {
            Game.Run("magicitem Magic HelmetBronze");
            Game.Run("equip HelmetBronze");

            string tooltip = Game.Run("tooltip HelmetBronze");
            // The game's own bronze set has three pieces, and each must appear exactly once.
            Assert.Contains("Set: bronze (1/3):", tooltip);
            Assert.Equal(1, Count(tooltip, "<color=white>Bronze helmet</color>"));
            Assert.Equal(1, Count(tooltip, "<color=#808080ff>Bronze plate cuirass</color>"));
            Assert.Equal(1, Count(tooltip, "<color=#808080ff>Bronze plate leggings</color>"));
        }

        [Fact]
        public void CheatForcesTheSetItemAtItsOwnRarityAndUnknownOrUnfittingIdsRollPlainly()
        {
            // The cheat asks for a Magic roll, but the Rare ID keeps its own Rare rarity.
            Assert.Contains("Got ArmorBronzeChest: Marrowcaller Rite Robe [Rare RareHelveigRobe, set RareHelveig]", GivePiece("RareHelveigRobe", "ArmorBronzeChest"));

            // A robe ID on a sword, or an ID the registry lacks, gives a plain Magic sword.
            Assert.Matches(@"Got SwordBronze: Bronze sword \[Magic\] ", GivePiece("RareHelveigRobe", "SwordBronze"));
            Assert.Matches(@"Got SwordBronze: Bronze sword \[Magic\] ", GivePiece("NoSuchItem", "SwordBronze"));
        }

        [Fact]
        public void RegistryKeepsTheFirstOfDuplicateIdsAndSkipsAMissingFile()
        {
            string raritySets = Path.Combine(Game.ConfigPath, "EpicLoot", "raritysets.json");
            // The written file repeats IDs that already exist, and the registry keeps the first,
            // so the cape is still the Legendary Cloak of Last Hope with no set, not the impostor.
            File.WriteAllText(raritySets,
                "{ \"MagicItems\": [ { \"ID\": \"CloakOfLastHope\", \"Name\": \"Impostor Cloak\", \"IsSetItem\": true } ],"
                + " \"MagicSets\": [ { \"ID\": \"MeadowWarden\", \"Name\": \"Impostor Set\", \"LegendaryIDs\": [ \"CloakOfLastHope\" ] } ] }");
            RaritySetRegistry.Load();
            Assert.Matches(@"Got CapeDeerHide: Cloak of Last Hope \[Legendary CloakOfLastHope\] ", GivePiece("CloakOfLastHope", "CapeDeerHide"));

            // Deleting the file and reloading must not fail. The Helveig hood is no longer defined
            // and rolls plainly, while MeadowWarden pieces, loaded from elsewhere, remain.
            File.Delete(raritySets);
            RaritySetRegistry.Load();
            Assert.Matches(@"Got HelmetBronze: Bronze helmet \[Magic\] ", GivePiece("MagicHelveigHood", "HelmetBronze"));
            Assert.Contains("[Legendary MeadowWardenHelm, set MeadowWarden]", GivePiece("MeadowWardenHelm", "HelmetBronze"));
        }
    }
}
