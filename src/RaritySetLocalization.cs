/*
 * Gives rarity-set names in Spanish or English and swaps English set names at the start of item
 * names for their Spanish forms. A fixed table of id, English and Spanish names is indexed by id,
 * ignoring case. Item names first go through the game's Localization. In Spanish mode, the item's
 * set is found from its SetID or legendary id via RaritySetRegistry, and that set's English prefix
 * is replaced. When no set can be identified, every English set name is tried as a prefix, longest
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using EpicLoot;
using EpicLoot.LegendarySystem;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class RaritySetLocalization
    {
        /// <summary>
        /// For a known id, Spanish mode returns the Spanish name directly, and English mode passes
        /// the English name through the game's Localization. An empty or unknown id falls back to
        /// matching set-name prefixes in the fallback text.
        /// </summary>
        internal static string GetSetDisplayName(string setId, string fallback)
        {
            if (!string.IsNullOrEmpty(setId) && SetNamesById.TryGetValue(setId, out var set))
            {
                return LocalizedText.IsSpanish() ? set.Spanish : Localize(set.English);
            }

            return LocalizeKnownSetName(fallback);
        }

        /// <summary>
        /// itemId is not read; the result depends only on fallback.
        /// </summary>
        internal static string LocalizeSetPieceDisplayName(string itemId, string fallback)
        {
            return LocalizeKnownSetName(fallback);
        }

        /// <summary>
        /// Game tokens are resolved before any prefix matching. When the set id is found, only that
        /// set's English name is tried as a prefix, and a mismatch leaves the name as is without a
        /// scan of the other sets. Example: "Ragnar's Fury Helmet" with set "Ragnar" becomes "Furia
        /// de Ragnar Helmet".
        /// </summary>
        internal static string LocalizeItemDisplayName(ItemDrop.ItemData itemData, string displayName)
        {
            string localized = Localize(displayName);
            if (!LocalizedText.IsSpanish())
            {
                return localized;
            }

            if (TryGetSetId(itemData, out string setId) && SetNamesById.TryGetValue(setId, out var set))
            {
                return ReplaceSetNamePrefix(localized, set.English, set.Spanish);
            }

            return LocalizeKnownSetName(localized);
        }

        /// <summary>
        /// Ids here are unique. Each English name also serves as the prefix pattern for name
        /// rewriting. "EpicHellsyng" has the same English and Spanish text, so its replacement
        /// never changes a string.
        /// </summary>
        private static readonly RaritySetName[] SetNames =
        {
            new RaritySetName("MagicHeimdall", "Gate-Spark Ward", "Amparo de chispa del portal"),
            new RaritySetName("RareHeimdall", "Stonewatch Oath", "Juramento del vigia de piedra"),
            new RaritySetName("EpicHeimdall", "Sunwall Aegis", "Egida del muro solar"),
            new RaritySetName("Heimdall", "Heimdall's Watch", "Vigilia de Heimdall"),
            new RaritySetName("MythicHeimdall", "Gjallarhorn Guard", "Guardia de Gjallarhorn"),
            new RaritySetName("AncientHeimdall", "Bifrost Bastion", "Bastion de Bifrost"),
            new RaritySetName("MagicRagnar", "Ember-Axe Reavers", "Saqueadores del hacha ascua"),
            new RaritySetName("RareRagnar", "Storm-Bitten Raiders", "Asaltantes mordidos por la tormenta"),
            new RaritySetName("EpicRagnar", "Frostfang Fury", "Furia colmillo de escarcha"),
            new RaritySetName("Ragnar", "Ragnar's Fury", "Furia de Ragnar"),
            new RaritySetName("MythicRagnar", "Ragnarok Bloodwake", "Estela sangrienta del Ragnarok"),
            new RaritySetName("AncientRagnar", "World-End Berserkers", "Berserkers del fin del mundo"),
            new RaritySetName("MagicHraesvelgr", "Pinewind Fletchers", "Flecheros de pino y viento"),
            new RaritySetName("RareHraesvelgr", "Skyline Hunters", "Cazadores del horizonte"),
            new RaritySetName("EpicHraesvelgr", "Gale-Eye Stalkers", "Acechadores ojo de vendaval"),
            new RaritySetName("Hraesvelgr", "Hraesvelgr's Hunt", "Caceria de Hraesvelgr"),
            new RaritySetName("MythicHraesvelgr", "Stormfeather Pursuit", "Persecucion pluma de tormenta"),
            new RaritySetName("AncientHraesvelgr", "Eagle-Wind Sovereigns", "Soberanos viento de aguila"),
            new RaritySetName("MagicHellsyng", "Powder-Spark Watch", "Guardia de chispa de polvora"),
            new RaritySetName("RareHellsyng", "Iron Bolt Vigil", "Vigilia del virote de hierro"),
            new RaritySetName("EpicHellsyng", "Hellsyng", "Hellsyng"),
            new RaritySetName("Hellsyng", "Blackpowder Judgment", "Juicio de polvora negra"),
            new RaritySetName("MythicHellsyng", "Witchfinder Verdict", "Veredicto del cazabrujas"),
            new RaritySetName("AncientHellsyng", "Last-Rite Arbalests", "Arbalestas del ultimo rito"),
            new RaritySetName("MagicNott", "Duskstep Veil", "Velo del paso crepuscular"),
            new RaritySetName("RareNott", "Blackglass Silence", "Silencio de cristal negro"),
            new RaritySetName("EpicNott", "Umbral Knives", "Cuchillos umbrales"),
            new RaritySetName("Nott", "Nott's Silence", "Silencio de Nott"),
            new RaritySetName("MythicNott", "Night-Court Execution", "Ejecucion de la corte nocturna"),
            new RaritySetName("AncientNott", "Starless Covenant", "Pacto sin estrellas"),
            new RaritySetName("MagicSeidr", "Rune-Spark Weave", "Tejido de chispa runica"),
            new RaritySetName("RareSeidr", "Mist-Eitr Regalia", "Regalia de niebla y eitr"),
            new RaritySetName("EpicSeidr", "Starfall Vestments", "Vestiduras de lluvia estelar"),
            new RaritySetName("Seidr", "Seidr Starfall", "Lluvia estelar Seidr"),
            new RaritySetName("MythicSeidr", "World-Root Arcanum", "Arcanum de la raiz del mundo"),
            new RaritySetName("AncientSeidr", "Ninefold Seidr", "Seidr noveno"),
            new RaritySetName("MagicHelveig", "Bone-Spark Pact", "Pacto de chispa osea"),
            new RaritySetName("RareHelveig", "Marrowcaller Rite", "Rito del invocamedula"),
            new RaritySetName("EpicHelveig", "Draugr Choir", "Coro draugr"),
            new RaritySetName("Helveig", "Helveig Covenant", "Pacto de Helveig"),
            new RaritySetName("MythicHelveig", "Blood-Moon Conclave", "Conclave de luna sangrienta"),
            new RaritySetName("AncientHelveig", "Helheim Dominion", "Dominio de Helheim"),
            new RaritySetName("MagicMoonvein", "Moonlit Nock", "Muesca lunar"),
            new RaritySetName("RareMoonvein", "Eitrstring Path", "Camino de cuerda de eitr"),
            new RaritySetName("EpicMoonvein", "Spellbow Meridian", "Meridiano del arcohechizo"),
            new RaritySetName("Moonvein", "Moonvein Arcana", "Arcana Moonvein"),
            new RaritySetName("MythicMoonvein", "Lunar Spellshot", "Disparo lunar hechizado"),
            new RaritySetName("AncientMoonvein", "Celestial Bow-Rite", "Rito del arco celestial"),
            new RaritySetName("MagicFrostbrand", "Frost-Touched Blades", "Filos tocados por la escarcha"),
            new RaritySetName("RareFrostbrand", "Runeblade Accord", "Acuerdo de la hoja runica"),
            new RaritySetName("EpicFrostbrand", "Cold Star Blades", "Filos de estrella fria"),
            new RaritySetName("Frostbrand", "Frostbrand Covenant", "Pacto Frostbrand"),
            new RaritySetName("MythicFrostbrand", "Glacierbrand Oath", "Juramento marca glacial"),
            new RaritySetName("AncientFrostbrand", "Fimbulwinter Blades", "Filos del Fimbulwinter")
        };

        /// <summary>
        /// Static field initializers run in textual order, so SetNames must stay declared above
        /// this line. Otherwise BuildSetNameMap would see a null array and the type initializer
        /// would fail.
        /// </summary>
        private static readonly Dictionary<string, RaritySetName> SetNamesById = BuildSetNameMap();

        private sealed class RaritySetName
        {
            internal readonly string Id;
            internal readonly string English;
            internal readonly string Spanish;

            internal RaritySetName(string id, string english, string spanish)
            {
                Id = id;
                English = english;
                Spanish = spanish;
            }
        }

        private static Dictionary<string, RaritySetName> BuildSetNameMap()
        {
            // The case-insensitive comparer lets "ragnar" find "Ragnar". Assigning through the
            // indexer means a repeated id keeps the later entry instead of throwing.
            Dictionary<string, RaritySetName> map = new Dictionary<string, RaritySetName>(System.StringComparer.OrdinalIgnoreCase);
            foreach (RaritySetName set in SetNames)
            {
                map[set.Id] = set;
            }

            return map;
        }

        /// <summary>
        /// The item's own SetID is used only when the registry knows it. Otherwise the legendary id
        /// is mapped to a set. Non-magic items, and items where neither lookup succeeds, give false
        /// with setId null.
        /// </summary>
        private static bool TryGetSetId(ItemDrop.ItemData itemData, out string setId)
        {
            setId = null;
            if (itemData == null || !itemData.IsMagic(out MagicItem magicItem) || magicItem == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(magicItem.SetID) && RaritySetRegistry.TryGetSetInfo(magicItem.SetID, out _, out _))
            {
                setId = magicItem.SetID;
                return true;
            }

            if (!string.IsNullOrEmpty(magicItem.LegendaryID) && RaritySetRegistry.TryGetInfo(magicItem.LegendaryID, out LegendaryInfo legendaryInfo))
            {
                setId = RaritySetRegistry.GetSetForItem(legendaryInfo);
                return !string.IsNullOrEmpty(setId);
            }

            return false;
        }

        private static string LocalizeKnownSetName(string value)
        {
            string localized = Localize(value);
            if (!LocalizedText.IsSpanish() || string.IsNullOrEmpty(localized))
            {
                return localized;
            }

            // The table is sorted on every call, so longer English names are tried before shorter
            // ones and the first name that changes the text decides the result. A set whose
            // replacement leaves the text unchanged, like "Hellsyng", does not stop the scan.
            foreach (RaritySetName set in SetNames.OrderByDescending(x => x.English.Length))
            {
                string result = ReplaceSetNamePrefix(localized, set.English, set.Spanish);
                if (!string.Equals(result, localized, System.StringComparison.Ordinal))
                {
                    return result;
                }
            }

            return localized;
        }

        /// <summary>
        /// Matches the whole value, or the English name followed by whitespace, ignoring case. The
        /// rest of the string is kept as written. Example: "Sunwall Aegis Chest" becomes "Egida del
        /// muro solar Chest", while "Sunwall Aegisx" is unchanged because the next character is not
        /// whitespace.
        /// </summary>
        private static string ReplaceSetNamePrefix(string value, string english, string spanish)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(english) || string.IsNullOrEmpty(spanish))
            {
                return value;
            }

            if (string.Equals(value, english, System.StringComparison.OrdinalIgnoreCase))
            {
                return spanish;
            }

            if (value.Length > english.Length &&
                value.StartsWith(english, System.StringComparison.OrdinalIgnoreCase) &&
                char.IsWhiteSpace(value[english.Length]))
            {
                return spanish + value.Substring(english.Length);
            }

            return value;
        }

        /// <summary>
        /// Before the game creates Localization.instance, text is returned untranslated.
        /// </summary>
        private static string Localize(string value)
        {
            return Localization.instance == null ? value : Localization.instance.Localize(value);
        }
    }
}
