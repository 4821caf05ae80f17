// Stand-in for Epic Loot's magic effect helpers: low and critical health, weapon damage with its
// magic effects, and effects carried by a weapon.
namespace EpicLoot.MagicItemEffects
{
    public static partial class ModifyWithLowHealth
    {
        /// <summary>Health below this share of the maximum counts as low.</summary>
        public const float LowHealthPercentage = 0.3f;

        public static bool PlayerHasLowHealth(Player player)
        {
            if (player == null || player.GetMaxHealth() <= 0f)
            {
                return false;
            }

            return player.GetHealth() / player.GetMaxHealth() < LowHealthPercentage;
        }

        /// <summary>Whether the hit's damage would leave the player below the low-health share.</summary>
        public static bool PlayerWillBecomeHealthCritical(Player player, HitData hit)
        {
            if (player == null || hit == null || player.GetMaxHealth() <= 0f)
            {
                return false;
            }

            float remaining = player.GetHealth() - hit.GetTotalDamage();
            return remaining / player.GetMaxHealth() < LowHealthPercentage;
        }
    }

    public static partial class ModifyDamage
    {
        private static readonly string[] ElementEffects =
        {
            "AddFireDamage", "AddFrostDamage", "AddLightningDamage", "AddPoisonDamage", "AddSpiritDamage"
        };

        /// <summary>The weapon's damage with its own magic effects applied.</summary>
        public static HitData.DamageTypes GetDamageWithMagicEffects(ItemDrop.ItemData item)
        {
            HitData.DamageTypes damages = item.GetDamage();
            ApplyMagicDamageModifiers(null, item, ref damages);
            return damages;
        }

        /// <summary>
        /// Applies the weapon's effects and, with a player, the player's other active effects:
        /// ModifyDamage raises every damage type by its percent; Add&lt;Element&gt;Damage adds that
        /// percent of the physical damage as the element.
        /// </summary>
        private static void ApplyMagicDamageModifiers(Player player, ItemDrop.ItemData weapon, ref HitData.DamageTypes damages)
        {
            if (weapon == null)
            {
                return;
            }

            float physical = damages.m_blunt + damages.m_slash + damages.m_pierce;
            foreach (string element in ElementEffects)
            {
                float percent = GetEffectValue(player, weapon, element);
                if (percent <= 0f)
                {
                    continue;
                }

                float added = physical * percent / 100f;
                switch (element)
                {
                    case "AddFireDamage":
                        damages.m_fire += added;
                        break;
                    case "AddFrostDamage":
                        damages.m_frost += added;
                        break;
                    case "AddLightningDamage":
                        damages.m_lightning += added;
                        break;
                    case "AddPoisonDamage":
                        damages.m_poison += added;
                        break;
                    case "AddSpiritDamage":
                        damages.m_spirit += added;
                        break;
                }
            }

            float modify = GetEffectValue(player, weapon, MagicEffectType.ModifyDamage);
            if (modify != 0f)
            {
                damages.Modify(1f + modify / 100f);
            }
        }

        private static float GetEffectValue(Player player, ItemDrop.ItemData weapon, string effectType)
        {
            MagicItem magicItem = weapon.GetMagicItem();
            float value = magicItem != null ? magicItem.GetTotalEffectValue(effectType) : 0f;
            if (player != null)
            {
                value += player.GetTotalActiveMagicEffectValue(effectType, 1f, weapon);
            }

            return value;
        }
    }
}

namespace EpicLoot.src.Magic.MagicItemEffects.Helpers
{
    public static partial class MagicEffectsHelper
    {
        /// <summary>Whether the weapon, equipped by the player, carries the effect; the value is its total times scale.</summary>
        public static bool HasActiveMagicEffectOnWeapon(Player player, ItemDrop.ItemData item, string effectType, out float effectValue, float scale = 1f)
        {
            effectValue = 0f;
            if (player == null || item == null || string.IsNullOrEmpty(effectType) || !player.GetEquippedItems().Contains(item))
            {
                return false;
            }

            MagicItem magicItem = item.GetMagicItem();
            if (magicItem == null || !magicItem.HasEffect(effectType))
            {
                return false;
            }

            effectValue = magicItem.GetTotalEffectValue(effectType, scale);
            return true;
        }
    }
}
