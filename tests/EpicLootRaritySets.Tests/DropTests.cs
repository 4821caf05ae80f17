/*
 * Checks how the plug-in turns Epic Loot's magic drops into set items. It covers the configured
 * drop chance, the Eikthyr boss rule's guaranteed set drop, and the adventure feature. It also
 * covers BossSetDropController's loot contexts, which are opened with EnterLootTable and the push
 * calls and closed with ExitLootTable and the pop calls. Kills go through the kill command, and
 * SetDrops counts the Helveig set tag in its output. Other tests call LootRoller directly and
 * check the returned drops. The controller must stay balanced with no context, with pops on an
 * empty stack, with nested tables, and when a roll throws; after each of these the next kill still
 * gives exactly one guaranteed set drop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EpicLoot;
using HarmonyLib;
using Lorvirix.EpicLootRaritySets;
using UnityEngine;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class DropTests : GameTest
    {
        /// <summary>
        /// The tag that the kill output prints for a Magic drop that became a MagicHelveig set
        /// item.
        /// </summary>
        private const string HelveigSetDrop = "[Magic, set MagicHelveig]";

        private static int SetDrops(string killOutput) => Regex.Matches(killOutput, Regex.Escape(HelveigSetDrop)).Count;

        /// <summary>The drops that are items of the Eikthyr rule's set (the table may also roll Epic Loot's own legendary set items).</summary>
        private static List<MagicItem> RuleSetItems(List<GameObject> drops) =>
            drops.Select(drop => drop.GetComponent<ItemDrop>().m_itemData.GetMagicItem())
                .Where(magicItem => magicItem != null && magicItem.SetID == "MagicHelveig")
                .ToList();

        /// <summary>A kill whose two loot tables give nothing, so only the guaranteed drop can come.</summary>
        private static List<GameObject> RollEmptyEikthyrTables() =>
            LootRoller.RollLootTableInternal(new[] { new LootTable { Object = "Eikthyr" }, new LootTable { Object = "Eikthyr" } }, 1, "Eikthyr(Clone)", Vector3.zero, true);

        [Fact]
        public void MagicDropsBecomeSetItemsAtTheConfiguredChance()
        {
            // At chance 1 each Boar kill gives exactly one set drop.
            EpicLootRaritySetsPlugin.MagicSetDropChance.Value = 1f;
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(1, SetDrops(Game.Run("kill Boar")));
            }

            // At chance 0 the magic drops stay plain Magic items with no set.
            EpicLootRaritySetsPlugin.MagicSetDropChance.Value = 0f;
            for (int i = 0; i < 10; i++)
            {
                string output = Game.Run("kill Boar");
                Assert.Contains("[Magic]", output);
                Assert.DoesNotContain(", set ", output);
            }
        }

        [Fact]
        public void EveryBossKillGivesTheRulesGuaranteedSetDropOnce()
        {
            // With the chance at 0, the one set drop per kill can only come from the boss rule.
            EpicLootRaritySetsPlugin.MagicSetDropChance.Value = 0f;
            for (int i = 0; i < 5; i++)
            {
                string output = Game.Run("kill Eikthyr");
                Assert.Contains("Eikthyr died.", output);
                Assert.Equal(1, SetDrops(output));
            }
        }

        [Fact]
        public void AdventureFeatureCreatesSampleSetItemsAndNothingForUnknownIds()
        {
            Assert.Contains("Got HelmetBronze: Bone-Spark Pact Hood [Magic MagicHelveigHood, set MagicHelveig]", Game.Run("adventure MagicHelveigHood"));
            Assert.Contains("Bone-Spark Pact Hood", Game.Run("inventory"));
            Assert.Contains("The adventure feature created nothing for NoSuchItem.", Game.Run("adventure NoSuchItem"));
        }

        [Fact]
        public void WithoutAnActiveRuleNothingChanges()
        {
            ItemDrop.ItemData helmet = ObjectDB.instance.GetItemPrefab("HelmetBronze").GetComponent<ItemDrop>().m_itemData;
            LootDrop drop = new LootDrop { Item = "ShieldWood", Rarity = new float[] { 0f, 1f, 0f, 0f, 0f, 0f } };
            List<GameObject> result = null;

            // No context at all.
            Assert.False(BossSetDropController.HasActiveBossRule());
            // With no loot context, every call below does nothing: the result stays null and the
            // drop keeps its item and rarity table.
            Assert.False(BossSetDropController.TryGetBossSetDropChance(helmet, out _));
            BossSetDropController.RecordSetDrop();
            BossSetDropController.EnsureGuaranteedSetDrops(ref result, Vector3.zero, true);
            BossSetDropController.PushResolveLootDrop(drop);
            BossSetDropController.ForceResolvedBossLootDrop(drop);
            BossSetDropController.PopResolveLootDrop();
            Assert.Null(result);
            Assert.Equal("ShieldWood", drop.Item);
            Assert.Equal(1f, drop.Rarity[(int)ItemRarity.Rare]);

            // A context for a creature without a rule.
            BossSetDropController.EnterLootTable("Boar", 1);
            Assert.False(BossSetDropController.HasActiveBossRule());
            BossSetDropController.EnsureGuaranteedSetDrops(ref result, Vector3.zero, true);
            BossSetDropController.ExitLootTable();
            Assert.Null(result);

            // With natural drops off the boss rules are off too.
            EpicLootRaritySetsPlugin.EnableNaturalDrops.Value = false;
            for (int i = 0; i < 3; i++)
            {
                Assert.DoesNotContain("set MagicHelveig", Game.Run("kill Eikthyr"));
            }
        }

        [Fact]
        public void GuaranteedSetDropIsSettledOncePerKillEvenWithNestedTables()
        {
            List<LootTable> tables = LootRoller.GetLootTables("Eikthyr");
            // Rolling the Eikthyr tables twice in one kill gives four drops, but only one of them
            // is the rule's set item, so the guarantee is paid once per kill.
            List<GameObject> rolled = LootRoller.RollLootTableInternal(tables.Concat(tables), 1, "Eikthyr", Vector3.zero, true);
            Assert.Equal(4, rolled.Count);
            Assert.Single(RuleSetItems(rolled));

            // Both tables give nothing, so the single drop is the guaranteed set item that is
            // still owed.
            List<GameObject> owed = RollEmptyEikthyrTables();
            Assert.Single(owed);
            Assert.Single(RuleSetItems(owed));
        }

        [Fact]
        public void PopsOnAnEmptyStackAreHarmless()
        {
            // Each of these pops runs on an empty stack, and the kill and roll after them still
            // behave normally.
            BossSetDropController.ExitLootTable();
            BossSetDropController.PopLootDrop();
            BossSetDropController.PopResolveLootDrop();

            Assert.Equal(1, SetDrops(Game.Run("kill Eikthyr")));
            Assert.Single(RollEmptyEikthyrTables());
        }

        [Fact]
        public void ARollThatThrowsLeavesTheStacksBalanced()
        {
            Harmony harmony = new Harmony("DropTests.Throwing");
            // The prefix runs before each RollMagicItem call and throws, so the kill fails partway
            // through a roll.
            harmony.Patch(
                AccessTools.Method(typeof(LootRoller), "RollMagicItem", new[] { typeof(ItemRarity), typeof(ItemDrop.ItemData), typeof(float), typeof(float) }),
                prefix: new HarmonyMethod(typeof(DropTests), nameof(ThrowingRoll)));
            try
            {
                Assert.ThrowsAny<Exception>(() => Game.Run("kill Eikthyr"));
            }
            finally
            {
                // Removing the patch by its id keeps later tests from throwing.
                harmony.UnpatchAll("DropTests.Throwing");
            }

            // Even after the throw no boss rule is left active, and the following rolls still give
            // exactly one set drop.
            Assert.False(BossSetDropController.HasActiveBossRule());
            Assert.Single(RollEmptyEikthyrTables());
            Assert.Equal(1, SetDrops(Game.Run("kill Eikthyr")));
        }

        private static void ThrowingRoll()
        {
            throw new InvalidOperationException("roll failed");
        }
    }
}
