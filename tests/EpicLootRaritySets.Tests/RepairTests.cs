/*
 * Tests repairing worn set items. GiveWornSetPiece forces a set piece onto a magic roll, equips it
 * and takes a 5-point hit so its durability falls below full. The repair answer depends on the
 * station's kind and level, the item's recipe, the world level the item was made at and, for items
 * with no recipe, whether the item belongs to a set.
 */
using Lorvirix.EpicLootRaritySets;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class RepairTests : GameTest
    {
        private void GiveWornSetPiece(string legendaryId, string prefab)
        {
            Game.Run("cheatlegendary " + legendaryId);
            Game.Run("magicitem Magic " + prefab);
            Game.Run("equip " + prefab);
            // The hit wears the equipped piece, for example to 199/200 on the hood.
            Game.Run("hurt 5");
        }

        [Fact]
        public void WornSetPieceIsRepairedAtItsStationAndNotWithoutOne()
        {
            GiveWornSetPiece("MagicHelveigHood", "HelmetBronze");
            Assert.Contains("Bone-Spark Pact Hood [Magic MagicHelveigHood, set MagicHelveig] durability 199/200", Game.Run("inventory"));

            Assert.Contains("Nothing repaired: you are at no crafting station.", Game.Run("repair"));

            Game.Run("station forge 1");
            Assert.Contains("Repaired HelmetBronze: Bone-Spark Pact Hood [Magic MagicHelveigHood, set MagicHelveig] durability 200/200", Game.Run("repair"));
        }

        [Fact]
        public void StationBelowTheRecipeLevelOrOfAnotherKindRepairsNothing()
        {
            // The cape's recipe needs a level 2 workbench.
            GiveWornSetPiece("MagicHelveigMantle", "CapeDeerHide");

            // A forge of any level is the wrong kind of station, and a level 1 workbench is too
            // low.
            Game.Run("station forge 3");
            Assert.Contains("Nothing can be repaired at Forge level 3.", Game.Run("repair"));
            Game.Run("station piece_workbench 1");
            Assert.Contains("Nothing can be repaired at Workbench level 1.", Game.Run("repair"));
            Game.Run("station piece_workbench 2");
            Assert.Contains("durability 400/400", Game.Run("repair"));
        }

        [Fact]
        public void UnrepairableSetItemWithoutRecipeIsRepairedAtAnyStationButAPlainMagicItemIsNot()
        {
            EpicLootRaritySetsPlugin.EnableNaturalDrops.Value = false;
            foreach (string prefab in new[] { "HelmetBronze", "ArmorBronzeChest" })
            {
                ItemDrop.ItemData shared = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
                // Both bases are made unrepairable and their recipes removed, so the set helmet is
                // repaired through its set membership while the plain magic chest is not. A second
                // repair then finds nothing because the helmet is already full.
                shared.m_shared.m_canBeReparied = false;
                ObjectDB.instance.m_recipes.Remove(ObjectDB.instance.GetRecipe(shared));
            }

            Game.Run("magicitem Magic ArmorBronzeChest");
            Game.Run("equip ArmorBronzeChest");
            GiveWornSetPiece("MagicHelveigHood", "HelmetBronze");
            Game.Run("station piece_workbench 1");

            Assert.Contains("Repaired HelmetBronze", Game.Run("repair"));
            Assert.Contains("Nothing can be repaired at Workbench level 1.", Game.Run("repair"));
        }

        [Fact]
        public void ItemFromALowerWorldLevelIsRepairedAtAnotherStation()
        {
            // The helmet's recipe names the forge; the item was made at world level 0.
            GiveWornSetPiece("MagicHelveigHood", "HelmetBronze");
            Game.Run("station piece_workbench 1");
            Assert.Contains("Nothing can be repaired", Game.Run("repair"));

            // The test's own Game member hides the game's Game class, so global:: is needed to
            // raise the world level; after that the workbench repairs the item made at level 0.
            global::Game.m_worldLevel = 1;
            Assert.Contains("Repaired HelmetBronze", Game.Run("repair"));
        }
    }
}
