/*
 * Tests the Ctrl plus mouse button pet commands: Mouse4 sends pets at the aimed enemy, Mouse3
 * makes them follow and Mouse2 sets them free. Each command answers with a message and shows its
 * mode in the hud as the highlighted pet cell. The pets are the Helveig set's bodyguard, and
 * without the set each command only reports that there are no pets. HitFrom measures how the mode
 * affects damage by applying one fixed hit credited to the pet.
 */
using System.Linq;
using StandInGame;
using UnityEngine;
using Xunit;

namespace EpicLootRaritySets.Tests
{
    public class PetCommandTests : GameTest
    {
        private const string NoPets = "Mascotas: no hay mascotas activas.";

        /// <summary>
        /// Unlike an exact match, any live creature whose name starts with the prefab matches, so
        /// clone suffixes need no stripping.
        /// </summary>
        private static Character Creature(string prefab) =>
            Character.GetAllCharacters().First(c => c.gameObject.name.StartsWith(prefab) && !c.IsDead());

        private static string HighlightedPetCell(string hud)
        {
            // The highlighted cell sits on the line just above "ActiveFrame", so that line is
            // returned, for example "Pet Follow". The result is null when there is no frame or the
            // frame is on the first line.
            string[] lines = hud.Split('\n').Select(line => line.Trim()).ToArray();
            int frame = System.Array.IndexOf(lines, "ActiveFrame");
            return frame > 0 ? lines[frame - 1] : null;
        }

        [Fact]
        public void CtrlMouseButtonsCommandTheBodyguardToAttackFollowAndGoFree()
        {
            EquipHelveigSet();
            Game.Run("spawn Troll");
            Assert.Equal("Pet Free", HighlightedPetCell(Game.Run("hud")));
            // Without Ctrl held, the mouse button is not a pet command.
            Assert.DoesNotContain("Mascotas", Game.Run("key Mouse4"));

            Game.Run("hold LeftControl");
            Assert.Contains("[Message] Mascotas: atacad Troll.", Game.Run("key Mouse4"));
            Assert.Contains("target Troll, following nobody", Game.Run("pets"));
            Assert.Equal("Pet Attack", HighlightedPetCell(Game.Run("hud")));

            Assert.Contains("[Message] Mascotas: seguidme.", Game.Run("key Mouse3"));
            Assert.Contains("target none, following Player", Game.Run("pets"));
            Assert.Equal("Pet Follow", HighlightedPetCell(Game.Run("hud")));

            Assert.Contains("[Message] Mascotas: modo libre.", Game.Run("key Mouse2"));
            Assert.Contains("following nobody", Game.Run("pets"));
            Assert.Equal("Pet Free", HighlightedPetCell(Game.Run("hud")));
        }

        [Fact]
        public void EachCommandSaysThereAreNoPetsWithoutTheHelveigSet()
        {
            Game.Run("spawn Troll");
            Game.Run("hold LeftControl");
            Assert.Contains(NoPets, Game.Run("key Mouse4"));
            Assert.Contains(NoPets, Game.Run("key Mouse3"));
            Assert.Contains(NoPets, Game.Run("key Mouse2"));
            Assert.Null(HighlightedPetCell(Game.Run("hud")));
        }

        [Fact]
        public void AnEnemyOffTheAimLineIsNotAttacked()
        {
            EquipHelveigSet();
            Game.Run("spawn Troll");
            Player player = Game.Player;
            // Twelve metres ahead and four to the right puts the Troll off the aim line, so no
            // target is found.
            Creature("Troll").transform.position = player.transform.position + player.transform.forward * 12f + player.transform.right * 4f;

            Game.Run("hold LeftControl");
            Assert.Contains("[Message] Mascotas: no hay enemigo apuntado.", Game.Run("key Mouse4"));
            Assert.Contains("target none", Game.Run("pets"));
        }

        [Fact]
        public void ForcedTargetThatDiesReturnsThePetsToFollow()
        {
            EquipHelveigSet();
            Game.Run("spawn Boar");
            Game.Run("hold LeftControl");
            Assert.Contains("atacad Boar", Game.Run("key Mouse4"));

            Game.Run("kill Boar");
            // The forced target's death is noticed within a tenth of a second, and the pets go
            // back to following.
            Assert.Contains("[Message] Mascotas: objetivo eliminado, seguidme.", Game.Run("wait 0.1"));
            Assert.Contains("target none, following Player", Game.Run("pets"));
        }

        [Fact]
        public void PetsToldToFollowDoNoDamageButAttackingPetsDo()
        {
            EquipHelveigSet();
            Game.Run("spawn Troll");
            Character troll = Creature("Troll");
            Character bodyguard = Creature("Charred_Melee_Dyrnwyn");
            Game.Run("hold LeftControl");

            Game.Run("key Mouse4");
            Assert.True(HitFrom(bodyguard, troll) > 0f);

            Game.Run("key Mouse3");
            // After the follow command the same hit does no damage.
            Assert.Equal(0f, HitFrom(bodyguard, troll));
        }

        private static float HitFrom(Character attacker, Character target)
        {
            float before = target.GetHealth();
            HitData hit = new HitData();
            // The hit is 30 slash credited to the attacker, and the health lost is returned, so 0
            // means the pet's hit did nothing.
            hit.m_damage.m_slash = 30f;
            hit.SetAttacker(attacker);
            target.Damage(hit);
            return before - target.GetHealth();
        }
    }
}
