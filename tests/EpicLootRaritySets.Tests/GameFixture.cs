using HarmonyLib;
using Lorvirix.EpicLootRaritySets;
using StandInGame;
using Xunit;

// The game's world and the plug-in's statics are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EpicLootRaritySets.Tests
{
    /// <summary>Each test starts its own game, as the stand-in game program does, in a fresh config folder.</summary>
    public abstract class GameTest : System.IDisposable
    {
        protected GameTest()
        {
            // The pet command mode and the ability cooldowns are the plug-in's statics and would outlive
            // a game in this process; each test starts as a freshly loaded plug-in would.
            Traverse.Create(typeof(PetCommandController)).Field("_mode").SetValue(PetCommandController.CommandMode.Default);
            Traverse helveig = Traverse.Create(typeof(HelveigAbilityController));
            foreach (string cooldown in new[] { "_holyHealCooldown", "_holyStrikeCooldown", "_bloodRiteCooldown", "_undeadSummonCooldown" })
            {
                helveig.Field(cooldown).SetValue(0f);
            }

            helveig.Field("_rpcsRegistered").SetValue(false);
            Game = GameHost.Start();
        }

        protected GameHost Game { get; }

        /// <summary>Has Epic Loot roll each (set item id, base) pair as a Magic item and equips it.</summary>
        protected void GiveAndEquip(params string[] idsAndBases)
        {
            for (int i = 0; i < idsAndBases.Length; i += 2)
            {
                Game.Run("cheatlegendary " + idsAndBases[i]);
                Game.Run("magicitem Magic " + idsAndBases[i + 1]);
                Game.Run("equip " + idsAndBases[i + 1]);
            }
        }

        /// <summary>Equips the sample's four Magic Helveig pieces and lets the class activate.</summary>
        protected void EquipHelveigSet()
        {
            GiveAndEquip("MagicHelveigHood", "HelmetBronze", "MagicHelveigRobe", "ArmorBronzeChest",
                "MagicHelveigLeggings", "ArmorBronzeLegs", "MagicHelveigMantle", "CapeDeerHide");
            Game.Run("wait 1");
        }

        public void Dispose() => Game.Dispose();
    }
}
