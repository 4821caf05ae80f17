/*
 * Tests the Last Hope effect that the MagicHeimdallGirdle legendary grants, and the Duelist magic
 * effect on blocking weapons. Items come either from the cheatlegendary and magicitem commands,
 * which put the named legendary on the next rolled item, or from a MagicItem built directly and
 * saved onto a clone of a prefab's item data. Results are read from the "health a -> b" text in
 * the hurt reply, the hud's ability icon and the blocking line in status.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class LastHopeDuelistTests : GameTest
    {
        private void EquipGirdle()
        {
            // The cheat must come first so the magic roll on the quiver carries the girdle's
            // legendary effect.
            Game.Run("cheatlegendary MagicHeimdallGirdle");
            Game.Run("magicitem Magic QuiverLeather");
            Assert.Contains("Equipped", Game.Run("equip QuiverLeather"));
        }

        private void GivePlain(string prefabName, MagicItem magicItem = null)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // The prefab's item data is cloned so the changes go on a new ItemData and not on the
            // prefab's template; m_dropPrefab ties the copy back to its prefab.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (magicItem != null)
            {
                item.SaveMagicItem(magicItem);
            }

            Game.Player.GetInventory().AddItem(item);
        }

        /// <summary>Gives a magic item on that base with only the Duelist effect, equips it and blocks with it.</summary>
        private void BlockWithDuelist(string prefabName, float value)
        {
            // The MagicItem holds only the Duelist effect at the given value, so no other effect
            // alters the block numbers.
            MagicItem magicItem = new MagicItem { Rarity = ItemRarity.Magic };
            magicItem.Effects.Add(new MagicItemEffect(MagicEffectType.Duelist, value));
            GivePlain(prefabName, magicItem);
            Game.Run("equip " + prefabName);
            // Holding Mouse1 keeps the player blocking, which is when Duelist applies.
            Game.Run("hold Mouse1");
        }

        [Fact]
        public void LastHopeCancelsACriticalHitAndHealsToFull()
        {
            EquipGirdle();
            Game.Run("spawn Troll");

            // A 30-point hit from full health leaves 70 and does not trigger the effect.
            string light = Game.Run("hurt 30");
            Assert.Contains("health 100 -> 70", light);
            Assert.DoesNotContain("Last Hope", light);

            // A 60-point hit at 70 would leave 10; Last Hope cancels it and restores health to
            // 100.
            string critical = Game.Run("hurt 60");
            Assert.Contains("[Message] Last Hope", critical);
            Assert.Contains("health 70 -> 100", critical);
        }

        [Fact]
        public void EpicLootsAbilityBarShowsThePluginsLastHopeIconGreyedOnCooldown()
        {
            Assert.DoesNotContain("AbilityIcon", Game.Run("hud"));
            EquipGirdle();
            Assert.Contains("AbilityIcon [sprite LastHopeIcon]", Game.Run("hud"));

            Game.Run("spawn Troll");
            Game.Run("hurt 80");
            // After use the icon stays on the bar but is greyed for the cooldown.
            Assert.Contains("AbilityIcon [sprite LastHopeIcon, greyed]", Game.Run("hud"));
        }

        [Fact]
        public void LastHopeOnCooldownDoesNotFireEvenAfterReequipping()
        {
            EquipGirdle();
            Game.Run("spawn Troll");
            Assert.Contains("Last Hope", Game.Run("hurt 80"));

            // Unequipping and re-equipping does not reset the cooldown, so the second 80-point hit
            // lands and takes health from 100 to 20.
            Game.Run("unequip QuiverLeather");
            Game.Run("equip QuiverLeather");
            string second = Game.Run("hurt 80");
            Assert.DoesNotContain("Last Hope", second);
            Assert.Contains("health 100 -> 20", second);
        }

        [Fact]
        public void LastHopeFiresFromLowHealthWhenTheEffectComesOn()
        {
            Game.Run("spawn Troll");
            Assert.Contains("health 100 -> 20", Game.Run("hurt 80"));

            Game.Run("cheatlegendary MagicHeimdallGirdle");
            Game.Run("magicitem Magic QuiverLeather");
            // The player is already at 20 when the effect comes on, and it fires within a second
            // of equipping with no new hit.
            string later = Game.Run("equip QuiverLeather") + Game.Run("wait 1");
            Assert.Contains("[Message] Last Hope", later);
            Assert.Equal(100f, Game.Player.GetHealth());
        }

        [Fact]
        public void DuelistRaisesTheTwoHandedBlockersBlockPowerWhileBlocking()
        {
            BlockWithDuelist("SledgeIron", 40f);
            Game.Run("spawn Boar");

            // SledgeIron: block power 30, deflection force 50, damage 45 (35 blunt + 10 lightning).
            string status = Game.Run("status");
            Assert.Contains("Magic effect Duelist: 40", status);
            // With Duelist 40 the line reads 48 power and 59 force instead of 30 and 50, enough to
            // take a 40-point hit with no loss; the plain sledge afterwards loses 10.
            Assert.Matches("Blocking with [^:]+: block power 48, deflection force 59", status);
            Assert.Contains("health 100 -> 100", Game.Run("hurt 40"));

            GivePlain("SledgeIron");
            Game.Run("equip Iron sledge");
            Assert.Contains("block power 30, deflection force 50", Game.Run("status"));
            Assert.Contains("health 100 -> 90", Game.Run("hurt 40"));
        }

        [Fact]
        public void DuelistRaisesALeftHandedTwoHandedBlockerToo()
        {
            // A two-handed weapon held in the left hand is the game's left item itself.
            ObjectDB.instance.GetItemPrefab("SledgeIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            // The left-handed item shows the same 48 and 59 as the right-handed one.
            BlockWithDuelist("SledgeIron", 40f);

            Assert.Matches("Blocking with [^:]+: block power 48, deflection force 59", Game.Run("status"));
        }

        [Fact]
        public void DuelistGivesNothingToAOneHandedBlocker()
        {
            BlockWithDuelist("SwordBronze", 50f);

            string status = Game.Run("status");
            Assert.Contains("Magic effect Duelist: 50", status);
            // A one-handed sword keeps its 10 power and 20 force even though the effect is listed
            // at 50.
            Assert.Contains("block power 10, deflection force 20", status);
        }
    }
}
