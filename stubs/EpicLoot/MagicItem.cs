// Stand-in for Epic Loot's magic item: the rarity, rolled effects, sockets and legendary/set ids
// that Epic Loot keeps on an item, and the text it shows for them.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EpicLoot
{
    public partial class MagicItem
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
        public int SocketCount;
        public bool IsUnidentified;
        public string TypeNameOverride;
        public string LegendaryID;
        public string DisplayName;
        public string SetID;

        /// <summary>One effect line: the definition's display text with the value filled in.</summary>
        public static string GetEffectText(MagicItemEffectDefinition effectDef, float value)
        {
            if (effectDef == null)
            {
                return string.Empty;
            }

            string format = EpicLoot.Localize(string.IsNullOrEmpty(effectDef.DisplayText) ? effectDef.Type : effectDef.DisplayText);
            string valueText = value.ToString("0.##", CultureInfo.InvariantCulture);
            return format.Contains("{0") ? string.Format(CultureInfo.InvariantCulture, format, valueText) : format;
        }

        public static string GetEffectText(MagicItemEffect effect)
        {
            if (effect == null)
            {
                return string.Empty;
            }

            MagicItemEffectDefinition definition = MagicItemEffectDefinitions.Get(effect.EffectType);
            return definition != null ? GetEffectText(definition, effect.EffectValue) : effect.EffectType + " " + effect.EffectValue.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public string GetColorString()
        {
            return EpicLoot.GetRarityColor(Rarity);
        }

        public List<MagicItemEffect> GetEffects(string effectType)
        {
            List<MagicItemEffect> result = new List<MagicItemEffect>();
            foreach (MagicItemEffect effect in Effects)
            {
                if (effect != null && string.Equals(effect.EffectType, effectType, System.StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(effect);
                }
            }

            return result;
        }

        public bool HasEffect(string effectType)
        {
            return GetEffects(effectType).Count > 0;
        }

        public float GetTotalEffectValue(string effectType, float scale = 1f)
        {
            float total = 0f;
            foreach (MagicItemEffect effect in GetEffects(effectType))
            {
                total += effect.EffectValue;
            }

            return total * scale;
        }

        /// <summary>The rarity line and one line per effect, as the tooltip shows them.</summary>
        public string GetTooltip()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<color=");
            sb.Append(GetColorString());
            sb.Append(">");
            sb.Append(EpicLoot.GetRarityDisplayName(Rarity));
            sb.Append("</color>");
            if (IsUnidentified)
            {
                sb.Append("\n");
                sb.Append(EpicLoot.Localize("$mod_epicloot_unidentified"));
                return sb.ToString();
            }

            foreach (MagicItemEffect effect in Effects)
            {
                sb.Append("\n<color=");
                sb.Append(GetColorString());
                sb.Append(">‣ ");
                sb.Append(GetEffectText(effect));
                sb.Append("</color>");
            }

            if (SocketCount > 0)
            {
                sb.Append("\n");
                sb.Append(EpicLoot.Localize("$mod_epicloot_sockets"));
                sb.Append(": ");
                sb.Append(SocketCount);
            }

            return sb.ToString();
        }
    }

    public partial class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;

        public MagicItemEffect()
        {
        }

        public MagicItemEffect(string type, float value)
        {
            EffectType = type;
            EffectValue = value;
        }
    }
}
