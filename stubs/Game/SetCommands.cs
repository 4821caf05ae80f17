// Status lines for Epic Loot's item sets: each equipped set with its worn piece count and the set bonuses now in effect.
using System;
using System.Globalization;
using System.Linq;
using EpicLoot;
using EpicLoot.LegendarySystem;

namespace StandInGame
{
    internal static class SetCommands
    {
        [StatusPart]
        private static void SetBonuses(GameHost host)
        {
            foreach (LegendarySetInfo set in host.Player.GetEquippedSets().OrderBy(s => s.ID, StringComparer.Ordinal))
            {
                int pieceCount = set.LegendaryIDs != null ? set.LegendaryIDs.Count : 0;
                Console.WriteLine("Set " + set.ID + ": " + host.Player.GetMagicEquippedSetPieces(set.ID).Count + "/" + pieceCount + " pieces equipped");
            }

            foreach (IGrouping<string, MagicItemEffect> bonus in host.Player.GetAllActiveSetMagicEffects(null).GroupBy(e => e.EffectType).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                Console.WriteLine("Set bonus " + bonus.Key + ": " + bonus.Sum(e => e.EffectValue).ToString("0.##", CultureInfo.InvariantCulture));
            }
        }
    }
}
