// Stand-in for Epic Loot (the mod this plug-in extends): rarities, colours, effect type names, the
// public API and the start-up that loads Epic Loot's own data from <ConfigPath>/EpicLoot/baseconfig.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using EpicLoot.Abilities;
using EpicLoot.Compendium;
using EpicLoot.LegendarySystem;
using HarmonyLib;

namespace EpicLoot
{
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Ancient
    }

    /// <summary>Names of the effect types that code refers to by constant.</summary>
    public static class MagicEffectType
    {
        public const string Duelist = "Duelist";
        public const string ModifyDamage = "ModifyDamage";
        public const string Luck = "Luck";
    }

    public partial class EpicLoot
    {
        public const string PluginId = "randyknapp.mods.epicloot";

        /// <summary>Epic Loot's own words: key, English, Spanish.</summary>
        private static readonly string[][] Words =
        {
            new[] { "mod_epicloot_set", "Set", "Conjunto" },
            new[] { "mod_epicloot_legendary_sets", "Legendary Sets", "Conjuntos legendarios" },
            new[] { "mod_epicloot_sockets", "Sockets", "Ranuras" },
            new[] { "mod_epicloot_unidentified", "Unidentified", "Sin identificar" }
        };

        private static Harmony _harmony;
        private static string _loadedConfigPath;
        private static bool _languageHooked;

        /// <summary>The folder Epic Loot reads its own data from.</summary>
        public static string BaseConfigPath => Path.Combine(Paths.ConfigPath, "EpicLoot", "baseconfig");

        /// <summary>
        /// Epic Loot's start: (re)loads its data from the current config folder, clears cheats and
        /// ability state, adds its words to the localization, hooks its compendium topics into the
        /// texts dialog and puts its ability bar on the Hud. The host calls it once the world's
        /// singletons exist.
        /// </summary>
        public static void Initialize()
        {
            _loadedConfigPath = null;
            EnsureLoaded();
            LootRoller.CheatForceLegendary = null;
            LootRoller.CheatForceMythic = null;
            PlayerExtensions.ClearAbilities();
            AddWords();
            PatchTextsDialog();
            AbilityBar.AddTo(Hud.instance);
        }

        /// <summary>Loads the data files when nothing, or another config folder, was loaded before.</summary>
        internal static void EnsureLoaded()
        {
            string path = BaseConfigPath;
            if (string.Equals(_loadedConfigPath, path, StringComparison.Ordinal))
            {
                return;
            }

            _loadedConfigPath = path;
            MagicItemEffectDefinitions.Load(Path.Combine(path, "magiceffects.json"));
            UniqueLegendaryHelper.Load(Path.Combine(path, "legendaries.json"));
            LootRoller.Load(Path.Combine(path, "loottables.json"));
            AbilityDefinitions.Load(Path.Combine(path, "abilities.json"));
        }

        public static string GetRarityColor(ItemRarity rarity)
        {
            switch (rarity)
            {
                case ItemRarity.Magic:
                    return "#00abff";
                case ItemRarity.Rare:
                    return "#ffff75";
                case ItemRarity.Epic:
                    return "#d078ff";
                case ItemRarity.Legendary:
                    return "#18e7a9";
                case ItemRarity.Mythic:
                    return "#ff9a3d";
                case ItemRarity.Ancient:
                    return "#e0403a";
                default:
                    return "#ffffff";
            }
        }

        public static string GetSetItemColor()
        {
            return "#26ffff";
        }

        public static string GetRarityDisplayName(ItemRarity rarity)
        {
            return rarity.ToString();
        }

        internal static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text) || Localization.instance == null)
            {
                return text;
            }

            return Localization.instance.Localize(text);
        }

        /// <summary>Adds Epic Loot's words in the selected language, again after each language change.</summary>
        private static void AddWords()
        {
            if (!_languageHooked)
            {
                _languageHooked = true;
                Localization.OnLanguageChange += AddWords;
            }

            Localization localization = Localization.instance;
            if (localization == null)
            {
                return;
            }

            int column = string.Equals(localization.GetSelectedLanguage(), "Spanish", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            foreach (string[] word in Words)
            {
                localization.AddWord(word[0], word[column]);
            }
        }

        /// <summary>
        /// Epic Loot adds its compendium topics with a postfix on the texts dialog's list update, under
        /// its own Harmony id, so other mods can order their postfixes after it.
        /// </summary>
        private static void PatchTextsDialog()
        {
            System.Reflection.MethodInfo target = AccessTools.Method(typeof(TextsDialog), "UpdateTextsList");
            if (target == null)
            {
                return;
            }

            Patches patches = Harmony.GetPatchInfo(target);
            if (patches != null)
            {
                foreach (Patch patch in patches.Postfixes)
                {
                    if (patch.owner == PluginId)
                    {
                        return;
                    }
                }
            }

            _harmony = _harmony ?? new Harmony(PluginId);
            _harmony.Patch(target, postfix: new HarmonyMethod(typeof(MagicPages), nameof(MagicPages.AddTopics)));
        }
    }

    /// <summary>Epic Loot's API for other mods.</summary>
    public static class API
    {
        private static readonly Dictionary<string, UnityEngine.Object> Assets = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);

        /// <summary>Registers an asset under a name; false when the name is empty or already taken.</summary>
        public static bool RegisterAsset(string name, UnityEngine.Object asset)
        {
            if (string.IsNullOrEmpty(name) || asset == null || Assets.ContainsKey(name))
            {
                return false;
            }

            Assets[name] = asset;
            return true;
        }

        public static T GetAsset<T>(string name) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(name) || !Assets.TryGetValue(name, out UnityEngine.Object asset))
            {
                return null;
            }

            return asset as T;
        }

        public static bool PlayerHasActiveMagicEffect(Player player, string effectType, ref float effectValue, float scale, ItemDrop.ItemData ignoreThisItem)
        {
            return PlayerExtensions.HasActiveMagicEffect(player, effectType, out effectValue, scale, ignoreThisItem);
        }
    }
}

namespace EpicLoot.CraftingV2
{
    /// <summary>The plug-in only names this namespace.</summary>
    public static class CraftingV2Namespace
    {
    }
}
