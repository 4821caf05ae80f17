/*
 * Drives Helveig's four hotkey abilities, the summoned Abomination, the Undead Bodyguard pet and
 * the buffs that healing grants, all through the text command harness. Results are checked by
 * reply text, health, eitr, the hud and the pets and status listings. Each ability test first
 * equips the full Helveig set, since the gate test shows abilities and pets stay off without it.
 * The numbers assume a player starting at 100 health and 100 eitr, so "hurt 40" leaves 60. The
 * Creature helper finds live creatures by prefab name so their health can be compared before and
 * after an ability.
 */
using System;
using System.Linq;
using Lorvirix.EpicLootRaritySets;
using UnityEngine;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    /// <summary>Helveig's abilities and pets (jobs J15-J20) and the gates in front of them, played with the config's keys.</summary>
    public class HelveigTests : GameTest
    {
        [Fact]
        public void HolyHealHealsCostsEitrAndStartsItsCooldown()
        {
            EquipHelveigSet();
            Game.Run("hurt 40");

            // From 60 health the 33-point heal gives 93, eitr drops from 100 to 80, and the hud
            // shows a 12-second cooldown.
            Assert.Contains("Holy Heal: +33 vida.", Game.Run("key F1"));
            Assert.Equal(93f, Game.Player.GetHealth(), 1);
            Assert.Equal(80f, Game.Player.GetEitr(), 1);
            Assert.Contains("CooldownText: \"12s\"", Game.Run("hud"));
        }

        [Fact]
        public void HolyHealHealsTheWoundedAllyAheadAndNotThePlayer()
        {
            EquipHelveigSet();
            Game.Run("raiseskill Helveig 30");
            // The summon hotkey is pressed while Mouse1 is held, as in every summon these tests
            // make.
            Game.Run("hold Mouse1");
            Game.Run("key F4");
            Game.Run("release Mouse1");
            Game.Run("spawn Troll");
            // The three-second wait beside a Troll has to leave the Abomination below full health,
            // because the assertion needs the heal to raise it. The player is then hurt as well,
            // so the test shows the ally ahead is chosen over the wounded player.
            Game.Run("wait 3");
            Game.Run("hurt 40");
            float monsterHealth = Creature("Abomination").GetHealth();
            float playerHealth = Game.Player.GetHealth();

            Assert.Contains("Holy Heal: aliado +", Game.Run("key F1"));
            Assert.True(Creature("Abomination").GetHealth() > monsterHealth);
            Assert.Equal(playerHealth, Game.Player.GetHealth(), 1);
        }

        [Fact]
        public void HolyStrikeHitsTheTrollWithFireAndSpirit()
        {
            EquipHelveigSet();
            Game.Run("spawn Troll");
            float level = ClassSkillManager.GetSkillLevel(Game.Player, "Helveig");

            Assert.Contains("Holy Strike.", Game.Run("key F3"));
            // Fire plus spirit damage scales with the skill level L as 20 + 0.5L + 15 + 0.4L, so
            // at level 10 the 600-health Troll would lose 44 and drop to 556. The eitr line
            // expects 15 spent and 5 returned, a net 90.
            float fireAndSpirit = 20f + 0.5f * level + 15f + 0.4f * level;
            Assert.Equal(600f - fireAndSpirit, Creature("Troll").GetHealth(), 1);
            Assert.Equal(100f - 15f + 5f, Game.Player.GetEitr(), 1);
        }

        [Fact]
        public void BloodRiteHealsInPulsesShowsItsBarAndMovingCancelsIt()
        {
            EquipHelveigSet();
            Game.Run("hurt 50");

            Assert.Contains("Blood Rite: canalizando curacion.", Game.Run("key F2"));
            Assert.Contains("LorvirixHelveigBloodRiteChannelBar", Game.Run("hud"));
            float health = Game.Player.GetHealth();
            // Two seconds of channelling must already raise health, so the rite pulses within that
            // window.
            Game.Run("wait 2");
            Assert.True(Game.Player.GetHealth() > health);

            // One second of movement with W held breaks the channel, and both the hud bar and the
            // status entry must then be gone.
            Game.Run("hold W");
            Assert.Contains("Blood Rite: cancelado al moverte.", Game.Run("wait 1"));
            Game.Run("release W");
            Assert.DoesNotContain("LorvirixHelveigBloodRiteChannelBar", Game.Run("hud"));
            Assert.DoesNotContain("LorvirixHelveigBloodRite ", Game.Run("status"));
        }

        [Fact]
        public void SummonMonsterAtHelveigLevel25IsAScaledAbominationThatLeavesAfterItsDuration()
        {
            EquipHelveigSet();
            Game.Run("raiseskill Helveig 25");
            float level = ClassSkillManager.GetSkillLevel(Game.Player, "Helveig");

            Game.Run("hold Mouse1");
            Assert.Contains("Summon Monster: Abomination.", Game.Run("key F4"));
            Game.Run("release Mouse1");
            // Max health grows by 2 per skill level from 260, giving 310 at level 25. The summon
            // costs 50 of the 100 eitr.
            Assert.Equal(260f + 2f * level, Creature("Abomination").GetMaxHealth(), 1);
            Assert.Contains("Abomination health", Game.Run("pets"));
            Assert.Contains("Invocacion: Abomination.", Game.Run("status"));
            Assert.Equal(50f, Game.Player.GetEitr(), 1);

            // Sixty seconds is enough for the summon's duration to run out and take it off the
            // pets list.
            Game.Run("wait 60");
            Assert.DoesNotContain("Abomination", Game.Run("pets"));
        }

        [Fact]
        public void UndeadBodyguardDefendsAndComesBackAfterItsRespawnCooldown()
        {
            EquipHelveigSet();
            // The bodyguard appears as soon as the set is complete, at 149 health and following
            // the player.
            Assert.Contains("Charred_Melee_Dyrnwyn health 149/149, target none, following Player", Game.Run("pets"));

            Game.Run("spawn Troll");
            Game.Run("wait 1");
            Assert.Matches("Charred_Melee_Dyrnwyn health [0-9.]+/149, target Troll", Game.Run("pets"));

            Game.Run("kill Troll");
            Game.Run("kill Charred_Melee_Dyrnwyn");
            // The respawn cooldown falls between 55 and 61 seconds after death: the bodyguard is
            // absent after 55 and back after 6 more.
            Game.Run("wait 55");
            Assert.Contains("No pets.", Game.Run("pets"));
            Game.Run("wait 6");
            Assert.Contains("Charred_Melee_Dyrnwyn health", Game.Run("pets"));
        }

        [Fact]
        public void HealingGivesABloodAegisThatAbsorbsAndASanguineDevotionStack()
        {
            EquipHelveigSet();
            Game.Run("hurt 40");
            Game.Run("key F1");

            string status = Game.Run("status");
            Assert.Contains("Helveig Blood Aegis. |  | Absorbs 5 damage.", status);
            Assert.Contains("Helveig Sanguine Devotion. |  | Stacks: 1/3.", status);
            float health = Game.Player.GetHealth();
            Game.Run("hurt 30");
            // The aegis absorbs 15% of the 33-point heal, which is 4.95 and shows in status as 5.
            // A 30-point hit then costs 25.05 health, and the aegis leaves status.
            Assert.Equal(health - (30f - 33f * 0.15f), Game.Player.GetHealth(), 1);
            Assert.DoesNotContain("Blood Aegis", Game.Run("status"));
        }

        [Fact]
        public void AbilitiesNeedTheCompleteSetAndTheConfigSwitch()
        {
            Game.Run("hurt 40");
            Assert.DoesNotContain("Holy Heal", Game.Run("key F1"));
            Assert.Contains("No pets.", Game.Run("pets"));

            EquipHelveigSet();
            Assert.Contains("Charred_Melee_Dyrnwyn", Game.Run("pets"));
            // Turning the config switch off while equipped dismisses the bodyguard within a second
            // and makes F1 do nothing, so health stays at 60 and eitr at 100.
            EpicLootRaritySetsPlugin.EnableHelveigAbilities.Value = false;
            Game.Run("wait 1");
            Assert.Contains("No pets.", Game.Run("pets"));
            Assert.DoesNotContain("Holy Heal", Game.Run("key F1"));
            Assert.Equal(60f, Game.Player.GetHealth(), 1);
            Assert.Equal(100f, Game.Player.GetEitr(), 1);
        }

        [Fact]
        public void WithoutEnoughEitrEachAbilitySaysSoAndSpendsNothing()
        {
            EquipHelveigSet();
            // This leaves 5 eitr, below the cost of every ability here.
            Game.Player.UseEitr(95f);

            Assert.Contains("Holy Heal: no tienes eitr suficiente.", Game.Run("key F1"));
            Assert.Contains("Blood Rite: no tienes eitr suficiente.", Game.Run("key F2"));
            Assert.Contains("Holy Strike: no tienes eitr suficiente.", Game.Run("key F3"));
            Game.Run("hold Mouse1");
            Assert.Contains("Summon Monster: no tienes eitr suficiente.", Game.Run("key F4"));
            Game.Run("release Mouse1");
            Assert.True(Game.Player.GetEitr() >= 5f);
            // The bodyguard status entry is stripped first because it stays while the set is worn;
            // no other Helveig status may appear.
            Assert.DoesNotContain("LorvirixHelveig", Game.Run("status").Replace("LorvirixHelveigBodyguards", string.Empty));
            Assert.DoesNotContain("Ent", Game.Run("pets"));
        }

        [Fact]
        public void HolyStrikeWithoutATargetSpendsNothingAndOnCooldownDoesNotFire()
        {
            EquipHelveigSet();
            // With no target the strike fails before any eitr is spent.
            Assert.Contains("Holy Strike: no hay objetivo.", Game.Run("key F3"));
            Assert.Equal(100f, Game.Player.GetEitr(), 1);

            Game.Run("spawn Troll");
            Assert.Contains("Holy Strike.", Game.Run("key F3"));
            float trollHealth = Creature("Troll").GetHealth();
            // A second press within the 6-second cooldown neither damages the Troll nor spends
            // more, leaving the single cast's net 90 eitr.
            Assert.Contains("Holy Strike: 6s cooldown.", Game.Run("key F3"));
            Assert.Equal(trollHealth, Creature("Troll").GetHealth());
            Assert.Equal(90f, Game.Player.GetEitr(), 1);
        }

        private static Character Creature(string prefab)
        {
            // Matches the exact prefab name after Unity's "(Clone)" suffix is removed, and skips
            // dead creatures; First throws if no live match exists.
            return Character.GetAllCharacters().First(c => !c.IsDead() && c.gameObject.name.Replace("(Clone)", string.Empty) == prefab);
        }
    }
}
