/*
 * The classes whose abilities this program does not hold. The panel, the pet commands, the damage
 * and block patches and the Norse bridges still ask them about their pets, dashes and wolves; they
 * answer for the only state this program can have: nothing summoned, nothing charged, nothing
 * running.
 */
namespace Lorvirix.EpicLootRaritySets
{
    internal static class MoonveinAbilityController
    {
        internal static int GetActivePetCount()
        {
            return 0;
        }

        internal static bool IsSpiritWolfForPetCommand(Character character)
        {
            return false;
        }

        internal static void ModifySummonedWolfDamage(HitData hit)
        {
        }

        internal static void ReleasePetFollow(Player owner)
        {
        }

        internal static bool TryGetSpiritWolfPanelState(out float remaining)
        {
            remaining = 0f;
            return false;
        }
    }

    internal static class SeidrAbilityController
    {
        internal static int GetActivePetCount()
        {
            return 0;
        }

        internal static bool IsStoneGolemForPetCommand(Character character)
        {
            return false;
        }

        internal static void ReleasePetFollow(Player owner)
        {
        }
    }

    internal static class HraesvelgrAbilityController
    {
        internal static int GetActivePetCount()
        {
            return 0;
        }

        internal static bool IsSummonedBeast(Character character)
        {
            return false;
        }

        internal static void ReleasePetFollow(Player owner)
        {
        }
    }

    internal static class HeimdallAbilityController
    {
        /// <summary>No Heimdall ability is running, so the block power stays as the game made it.</summary>
        internal static void ApplyBlockPower(ItemDrop.ItemData item, ref float result)
        {
        }
    }

    internal static class FrostbrandAbilityController
    {
        internal static bool TryGetDashPanelState(out int charges, out int maxCharges, out float rechargeRemaining, out bool skillActive)
        {
            charges = 0;
            maxCharges = 0;
            rechargeRemaining = 0f;
            skillActive = false;
            return false;
        }
    }

    internal static class NorseFenrirBloodSlashBridge
    {
        internal static bool IsBridgeExecuting => false;
    }
}
