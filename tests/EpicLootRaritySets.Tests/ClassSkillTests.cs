/*
 * Checks the plug-in's nine class skills (ids 1101 to 1109), which are listed next to the game's
 * own skills, through the skills, raiseskill and resetskill commands. It covers how skill names
 * are matched, the "all" keyword, translated descriptions, and a magic item effect that adds class
 * skill levels. The tests read the level, and the bonus from magic effects, out of the skills
 * listing, and they read levels and skill factors through ClassSkillManager and the player's
 * Skills.
 */
using Lorvirix.EpicLootRaritySets;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class ClassSkillTests : GameTest
    {
        /// <summary>
        /// 1107 is the id the skills listing shows for Helveig.
        /// </summary>
        private static readonly Skills.SkillType Helveig = (Skills.SkillType)1107;

        [Fact]
        public void ClassSkillsAreListedRaisedResetAndDescribedInTheLanguage()
        {
            string skills = Game.Run("skills");
            // The game's own skill has no icon, while each class skill is listed with one.
            Assert.Contains("Swords (1): level 0, icon no", skills);
            foreach (string name in new[] { "Heimdall", "Ragnar", "Hraesvelgr", "Hellsyng", "Nott", "Seidr", "Helveig", "Moonvein", "Frostbrand" })
            {
                // The pattern accepts any id from 1100 to 1109, so the order of the names does not
                // depend on particular ids.
                Assert.Matches(name + @" \(110\d\): level 0, icon yes", skills);
            }

            Assert.Contains("[Message] Skill increased Helveig: 10", Game.Run("raiseskill Helveig 10"));
            Assert.Contains("Helveig (1107): level 10,", Game.Run("skills"));
            Game.Run("resetskill Helveig");
            Assert.Contains("Helveig (1107): level 0,", Game.Run("skills"));

            Game.Run("language Spanish");
            // After the language change, the skill description comes from the Spanish text.
            Assert.Contains("Habilidad de clase Helveig.", Game.Run("skills"));
        }

        [Fact]
        public void SkillNamesMatchAliasesIgnoringCaseAndPunctuationAndLeaveGameSkillsToTheGame()
        {
            // "blood" is an alias that resolves to Helveig, as the assertions below show.
            Game.Run("raiseskill blood 3");
            // The hyphenated alias resolves to Hellsyng and the upper-case name to Heimdall, so
            // case and punctuation are ignored.
            Game.Run("raiseskill Solomon-Kane 4");
            Game.Run("raiseskill HEIMDALL 6");
            // A numeric id selects the class skill with that id.
            Game.Run("raiseskill 1108 7");
            // A name of one of the game's own skills is left to the game and raises Swords.
            Game.Run("raiseskill swords 2");
            string skills = Game.Run("skills");
            Assert.Contains("Helveig (1107): level 3,", skills);
            Assert.Contains("Hellsyng (1104): level 4,", skills);
            Assert.Contains("Heimdall (1101): level 6,", skills);
            Assert.Contains("Moonvein (1108): level 7,", skills);
            Assert.Contains("Swords (1): level 2,", skills);
            // A misspelling one letter off matches nothing.
            Assert.Contains("Skill not found Helveigg", Game.Run("raiseskill Helveigg 1"));
        }

        [Fact]
        public void AllRaisesAndResetsTheClassSkillsWithTheGameSkills()
        {
            // "all" raises the game skills and the class skills together.
            Game.Run("raiseskill all 5");
            string raised = Game.Run("skills");
            Assert.Contains("Swords (1): level 5,", raised);
            Assert.Contains("Frostbrand (1109): level 5,", raised);
            Assert.Contains("Helveig (1107): level 5,", raised);

            Game.Run("resetskill all");
            string reset = Game.Run("skills");
            Assert.Contains("Swords (1): level 0,", reset);
            Assert.Contains("Frostbrand (1109): level 0,", reset);
        }

        [Fact]
        public void AnAddClassSkillEffectAddsToTheLevelAndTheSkillFactor()
        {
            Game.Run("raiseskill Helveig 10");
            // The Helveig hood's effect is rolled onto a bronze helmet as a Magic item.
            Game.Run("cheatlegendary MagicHelveigHood");
            Game.Run("magicitem Magic HelmetBronze");
            Game.Run("equip HelmetBronze");

            // The 10 raised levels plus 5 from the item's effect give a level of 15.
            Assert.Contains("Helveig (1107): level 15 (10 + 5 from magic effects)", Game.Run("skills"));
            Assert.Equal(15f, ClassSkillManager.GetSkillLevel(Game.Player, "Helveig"), 3);
            // The factor is the level divided by 100, so level 15 gives 0.15.
            Assert.Equal(0.15f, Game.Player.GetSkills().GetSkillFactor(Helveig), 3);
            // Heimdall's factor stays 0, so the effect adds only to its own class skill.
            Assert.Equal(0f, Game.Player.GetSkills().GetSkillFactor((Skills.SkillType)1101), 3);

            Game.Run("unequip HelmetBronze");
            // Unequipping takes the bonus away at once, without a wait.
            Assert.Equal(10f, ClassSkillManager.GetSkillLevel(Game.Player, "Helveig"), 3);
        }
    }
}
