using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class StatusEffectIconHelper
    {
        /// <summary>The class buff icon of the base set (for example Helveig); null when there is none.</summary>
        internal static Sprite GetIcon(Player player, string baseSet)
        {
            return AbilityPanelIconCatalog.GetClassBuffIcon(baseSet);
        }

        /// <summary>
        /// Gives the status effect the given icon, else the ability or buff icon its name matches,
        /// else the class buff icon. An effect that already has an icon keeps it when nothing is found.
        /// </summary>
        internal static void Apply(StatusEffect effect, string baseSet, Sprite icon)
        {
            if (effect == null)
            {
                return;
            }

            Sprite resolved = icon
                ?? AbilityPanelIconCatalog.GetStatusEffectIcon(effect, baseSet)
                ?? AbilityPanelIconCatalog.GetClassBuffIcon(baseSet);
            if (resolved != null)
            {
                effect.m_icon = resolved;
            }
        }

        internal static void Apply(StatusEffect effect, Player player, string baseSet)
        {
            Apply(effect, baseSet, null);
        }
    }
}
