// The stand-in game's combat printout: the blocker's block power and deflection force while block is held.
using System;
using System.Globalization;
using EpicLoot;

namespace StandInGame
{
    internal static class CombatCommands
    {
        [StatusPart]
        private static void Blocking(GameHost host)
        {
            Player player = host.Player;
            if (player == null || !player.IsBlocking())
            {
                return;
            }

            ItemDrop.ItemData blocker = player.GetCurrentBlocker();
            float blockPower = blocker.GetBlockPower(blocker.m_quality, player.GetSkills().GetSkillFactor(Skills.SkillType.Blocking));
            Console.WriteLine("Blocking with " + blocker.GetDisplayName() + ": block power " + blockPower.ToString("0.#", CultureInfo.InvariantCulture)
                + ", deflection force " + blocker.GetDeflectionForce(blocker.m_quality).ToString("0.#", CultureInfo.InvariantCulture));
        }
    }
}
