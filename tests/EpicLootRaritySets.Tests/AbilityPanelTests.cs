/*
 * Drives a fresh game through its text commands to check the Helveig class buff and the HUD
 * ability panel. Each test equips items through the base class helpers, which roll each set item
 * id onto its base item as a Magic item and equip it. It lets game time pass with "wait" and then
 * reads the "status" or "hud" output. Cell cuts one ability's lines out of the hud dump, so an
 * assertion about one ability cannot be satisfied by text that belongs to another. Drag moves,
 * holds, moves again and releases the mouse.
 */
using System.IO;
using System.Linq;
using Lorvirix.EpicLootRaritySets;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    /// <summary>The class activation buff (J14) and the ability panel with its cooldowns (J22), played through the typed commands.</summary>
    public class AbilityPanelTests : GameTest
    {
        private const string Panel = "LorvirixAbilityPanel";

        [Fact]
        public void CompleteHelveigSetGivesTheClassBuffWithItsTooltip()
        {
            // Three of the four Helveig pieces, each rolled onto the base item that follows it.
            GiveAndEquip("MagicHelveigHood", "HelmetBronze", "MagicHelveigRobe", "ArmorBronzeChest", "MagicHelveigLeggings", "ArmorBronzeLegs");
            Game.Run("wait 1");
            // An incomplete set must not give the class buff, even after a second of game time.
            Assert.DoesNotContain("Status effect Helveig:", Game.Run("status"));

            GiveAndEquip("MagicHelveigMantle", "CapeDeerHide");
            Game.Run("wait 1");
            // In the status output the tooltip's lines are joined by " | ", so "|  |" is the empty
            // line before the ability list.
            Assert.Contains("Status effect Helveig: Helveig full set active. |  | Abilities: | Holy Heal: F1, 20 eitr, cooldown 12s", Game.Run("status"));
        }

        [Fact]
        public void PanelShowsTheClassAbilitiesAndCountsHolyHealsCooldownDown()
        {
            EquipHelveigSet();

            string hud = Game.Run("hud");
            // This is the panel's position when it has not been dragged.
            Assert.Contains(Panel + " at (360, -115)", hud);
            Assert.Contains("ClassTitle: \"Helveig Level 5\"", hud);
            Assert.Contains("KeyText: \"F1\"", Cell(hud, "Holy Heal"));
            Assert.Contains("KeyText: \"F2\"", Cell(hud, "Blood Rite"));
            Assert.Contains("KeyText: \"Alt\"", Cell(hud, "Holy Strike"));
            // Combined bindings are shown as one label, with the parts joined by "+".
            Assert.Contains("KeyText: \"Blk+F4\"", Cell(hud, "Summon Monster"));
            // The cell is found by its name line, and here its icon sprite is checked instead of a
            // key label.
            Assert.Contains("Icon [sprite pet_attack]", Cell(hud, "Pet Attack"));

            Game.Run("key F1");
            // Pressing F1 starts Holy Heal's 12-second cooldown, the same value the tooltip shows.
            Assert.Contains("CooldownText: \"12s\"", Cell(Game.Run("hud"), "Holy Heal"));
            Game.Run("wait 5");
            // 12 s minus the 5 s waited leaves 7 s.
            Assert.Contains("CooldownText: \"7s\"", Cell(Game.Run("hud"), "Holy Heal"));
            Game.Run("wait 8");
            // 5 + 8 = 13 s have passed, which is more than the 12 s cooldown, so the cell no
            // longer has cooldown text.
            Assert.DoesNotContain("CooldownText", Cell(Game.Run("hud"), "Holy Heal"));
        }

        [Fact]
        public void DraggingMovesThePanelOnlyWithTheInventoryOpenAndSavesThePosition()
        {
            EquipHelveigSet();

            // The HUD fills the 1920x1080 screen, so the panel's centre is at (960 + 360, 540 - 115).
            Drag(1320, 425, 1120, 525);
            // The drag started on the panel, but with the inventory closed the panel stays where
            // it was.
            Assert.Contains(Panel + " at (360, -115)", Game.Run("hud"));

            Assert.Contains("Inventory open.", Game.Run("inventorygui open"));
            // With the inventory open, a drag that starts away from the panel moves nothing.
            Drag(100, 100, 300, 300);
            Assert.Contains(Panel + " at (360, -115)", Game.Run("hud"));

            // Moving from the panel centre by (-200, +100) on screen puts it at (360 - 200, -115 +
            // 100) = (160, -15).
            Drag(1320, 425, 1120, 525);
            Game.Run("inventorygui close");
            Game.Run("wait 1");
            Assert.Contains(Panel + " at (160, -15)", Game.Run("hud"));
            // The dragged position is also written to the plug-in's config file in this test's
            // config folder.
            string config = File.ReadAllText(Path.Combine(Game.ConfigPath, "Lorvirix.EpicLootRaritySets.cfg"));
            Assert.Contains("AbilityPanelPositionX = 160", config);
            Assert.Contains("AbilityPanelPositionY = -15", config);
        }

        [Fact]
        public void WithTwoCompleteSetsThePanelShowsTheFirstClassInItsOrder()
        {
            EquipHelveigSet();
            GiveAndEquip("MagicHeimdallBulwark", "ShieldWood", "MagicHeimdallGirdle", "QuiverLeather");
            Game.Run("wait 1");

            string status = Game.Run("status");
            Assert.Contains("Status effect Helveig: ", status);
            Assert.Contains("Status effect Heimdall: Heimdall full set active.", status);
            // The Heimdall set was equipped after the Helveig set, yet the panel shows Heimdall,
            // so the panel does not follow the order the sets were equipped in.
            Assert.Contains("ClassTitle: \"Heimdall Level 5\"", Game.Run("hud"));

            // Taking off the quiver breaks the Heimdall set, and the panel falls back to Helveig,
            // the class that is still active.
            Game.Run("unequip QuiverLeather");
            Game.Run("wait 1");
            Assert.DoesNotContain("Status effect Heimdall:", Game.Run("status"));
            Assert.Contains("ClassTitle: \"Helveig Level 5\"", Game.Run("hud"));
        }

        [Fact]
        public void PanelHidesWhenDisabledInTheConfigOrWhenNoClassIsActive()
        {
            EquipHelveigSet();
            Assert.Contains(Panel, Game.Run("hud"));

            // The config value is changed while the game runs; the wait gives the panel time to
            // react.
            EpicLootRaritySetsPlugin.EnableAbilityPanel.Value = false;
            Game.Run("wait 1");
            Assert.DoesNotContain(Panel, Game.Run("hud"));
            EpicLootRaritySetsPlugin.EnableAbilityPanel.Value = true;
            Game.Run("wait 1");
            Assert.Contains(Panel, Game.Run("hud"));

            // Taking off one Helveig piece leaves no class active, so both the panel and the buff
            // go away.
            Game.Run("unequip ArmorBronzeLegs");
            Game.Run("wait 1");
            Assert.DoesNotContain(Panel, Game.Run("hud"));
            Assert.DoesNotContain("Status effect Helveig:", Game.Run("status"));
        }

        private void Drag(int fromX, int fromY, int toX, int toY)
        {
            // The press happens at the start point, so that is the point that decides what gets
            // dragged.
            Game.Run("mouse " + fromX + " " + fromY);
            Game.Run("hold Mouse0");
            Game.Run("mouse " + toX + " " + toY);
            Game.Run("release Mouse0");
        }

        /// <summary>The hud lines of one panel cell: its name line and the deeper lines below it.</summary>
        private static string Cell(string hud, string name)
        {
            // Carriage returns are stripped so that lines can be compared exactly even if the
            // output uses CRLF.
            string[] lines = hud.Replace("\r", string.Empty).Split('\n');
            // A cell's name line is the name indented by exactly two spaces, and it must match the
            // whole line.
            int start = System.Array.IndexOf(lines, "  " + name);
            Assert.True(start >= 0, "No cell " + name + " in:\n" + hud);
            // This keeps the name line (index 0) and the lines indented by at least four spaces
            // after it, and stops at the next two-space cell line.
            return string.Join("\n", lines.Skip(start).TakeWhile((line, index) => index == 0 || line.StartsWith("    ")));
        }
    }
}
