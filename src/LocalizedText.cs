/*
 * Chooses Spanish or English text for the mod's UI by reading the game's selected language through
 * reflection, and translates a fixed set of ability names. GetLanguageName tries a method, then a
 * property, then a field on Localization.instance. IsSpanish matches the result against Spanish
 * codes and names, and Select returns one of two strings from that answer. AbilityName translates
 * one name, keeping a "CD" marker, through a lowercase switch. LocalizeAbilityTerms applies the
 * same translations to every known term inside longer text via ReplaceIgnoreCase. Only the
 * reflection handles are cached; the language is read again on every call.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class LocalizedText
    {
        /// <summary>
        /// Resolved once when the type initializes. AccessTools yields null when Localization has
        /// no member by that name, and GetLanguageName then skips this source.
        /// </summary>
        private static readonly MethodInfo GetSelectedLanguageMethod =
            AccessTools.Method(typeof(Localization), "GetSelectedLanguage");

        /// <summary>
        /// The second property name is looked up only when the first is not found, so at most one
        /// property is ever used.
        /// </summary>
        private static readonly PropertyInfo SelectedLanguageProperty =
            AccessTools.Property(typeof(Localization), "SelectedLanguage") ??
            AccessTools.Property(typeof(Localization), "CurrentLanguage");

        /// <summary>
        /// Three candidate field names, tried in order; the first that exists is kept.
        /// </summary>
        private static readonly FieldInfo SelectedLanguageField =
            AccessTools.Field(typeof(Localization), "m_selectedLanguage") ??
            AccessTools.Field(typeof(Localization), "m_currentLanguage") ??
            AccessTools.Field(typeof(Localization), "m_language");

        /// <summary>
        /// Searched inside free text by LocalizeAbilityTerms in array order. Matching is a
        /// case-insensitive substring search with no word-boundary check, so a phrase must come
        /// before any shorter term it contains. For example, "Frostbrand Recharge" is replaced
        /// whole with "Recarga Frostbrand" before "Recharge" is tried, and "Undead Bodyguards"
        /// comes before "Undead Bodyguard".
        /// </summary>
        private static readonly string[] AbilityTerms =
        {
            "Elemental Shield de Surt",
            "Lightning Strike de Thor",
            "Water Sphere de Njord",
            "Surt Elemental Shield",
            "Thor Lightning Strike",
            "Njord Water Sphere",
            "Frostbrand Recharge",
            "Frostbrand Charge",
            "Spirit Wolf",
            "Arcane Shots",
            "Blood Aegis",
            "Sanguine Devotion",
            "Bodyguard Respawn",
            "Undead Bodyguards",
            "Undead Bodyguard",
            "Elemental Shield",
            "Lightning Strike",
            "Abyssal Harpoon",
            "Shadow Momentum",
            "Bat Regeneration",
            "Frost Nova Slow",
            "Charged Shots",
            "Summon Beasts",
            "Predator Focus",
            "Silver Verdict",
            "Silver Bullets",
            "Hellsyng Pets",
            "Pet Attack",
            "Pet Follow",
            "Pet Free",
            "Werewolf Form",
            "Burning Ground",
            "Rapid Volley",
            "Tame Beast",
            "Tornado Shot",
            "Tornado Slow",
            "Holy Strike",
            "Holy Heal",
            "Blood Rite",
            "Summon Monster",
            "Decay Aura",
            "Blood Surge",
            "Blood Frenzy",
            "Ragnar Fury",
            "Ragnar Crush",
            "Lightning Storm",
            "Stone Shield",
            "Nanocube Power",
            "Stone Golem",
            "Frost Nova",
            "Water Sphere",
            "Chain Lightning",
            "Blackpowder Bomb",
            "Infused Bolt",
            "Infused Slow",
            "Acid Bolt",
            "Lightning Bolt",
            "Fire Ball",
            "Fireball",
            "Headshot",
            "Sneaky",
            "Trap Charges",
            "Trap Damage",
            "Armed Trap",
            "Freyja Dash",
            "Witchmark",
            "Bat Form",
            "Bat Horde",
            "Rapid Fire",
            "Shadow Mark",
            "Warp Strike Slow",
            "Warp Strike",
            "Warp Guard",
            "Knife Strike Slow",
            "Knife Strike",
            "Poison Edge",
            "Executor",
            "Last Hope",
            "Recharge",
            "Meteor",
            "Traps",
            "Slash",
            "Crush",
            "Bite",
            "Claw",
            "Hunt",
            "Warp",
            "Nanocube",
            "Fury",
            "T.N.T."
        };

        /// <summary>
        /// Returns true when the language name cannot be read (null or empty), so text defaults to
        /// Spanish before Localization exists or when no reflected member yields a value.
        /// </summary>
        internal static bool IsSpanish()
        {
            string language = GetLanguageName();
            if (string.IsNullOrEmpty(language))
            {
                return true;
            }

            // Examples: "es-MX" matches the "es-" prefix, "Español" lowercases to contain "españ",
            // "Spanish" contains "spanish", while "Estonian" fails every test and gives false.
            string normalized = language.Trim().ToLowerInvariant();
            return normalized == "es" ||
                   normalized.StartsWith("es-", StringComparison.Ordinal) ||
                   normalized.StartsWith("es_", StringComparison.Ordinal) ||
                   normalized.IndexOf("spanish", StringComparison.Ordinal) >= 0 ||
                   normalized.IndexOf("espan", StringComparison.Ordinal) >= 0 ||
                   normalized.IndexOf("españ", StringComparison.Ordinal) >= 0 ||
                   normalized.IndexOf("castell", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Calls IsSpanish, and so repeats the reflection lookup, on every call. Both strings are
        /// already built by the caller whichever one is returned.
        /// </summary>
        internal static string Select(string spanish, string english)
        {
            return IsSpanish() ? spanish : english;
        }

        /// <summary>
        /// Trims the input, then peels off a leading "CD " or trailing " CD", translates the rest
        /// recursively and puts the marker back as uppercase "CD". Example in Spanish: " fury cd"
        /// trims to "fury cd", the suffix is stripped, "fury" becomes "Furia", and the result is
        /// "Furia CD".
        /// </summary>
        internal static string AbilityName(string value)
        {
            // Null or empty input comes back unchanged. Whitespace-only input passes this check
            // and trims to an empty string, which reaches the default case.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            string trimmed = value.Trim();
            if (trimmed.StartsWith("CD ", StringComparison.OrdinalIgnoreCase))
            {
                return "CD " + AbilityName(trimmed.Substring(3));
            }

            if (trimmed.EndsWith(" CD", StringComparison.OrdinalIgnoreCase))
            {
                return AbilityName(trimmed.Substring(0, trimmed.Length - 3)) + " CD";
            }

            // Case-insensitive because the key is lowercased. Some Spanish spellings ("recarga",
            // "trampas", "mordisco", "zarpazo", "ejecutor", "fuego rapido") are keys too, so
            // already-Spanish names map to English in English mode. A few English results differ
            // from the input, such as "pet attack" giving "Attack".
            switch (trimmed.ToLowerInvariant())
            {
                case "dash": return Select("Dash", "Dash");
                case "fury": return Select("Furia", "Fury");
                case "water sphere": return Select("Esfera de agua", "Water Sphere");
                case "water sphere de njord": return Select("Esfera de agua de Njord", "Water Sphere of Njord");
                case "njord water sphere": return Select("Esfera de agua de Njord", "Njord Water Sphere");
                case "slash": return Select("Tajo", "Slash");
                case "slash de surt": return Select("Tajo de Surt", "Surt Slash");
                case "surt slash": return Select("Tajo de Surt", "Surt Slash");
                case "crush": return Select("Crush", "Crush");
                case "elemental shield": return Select("Escudo elemental", "Elemental Shield");
                case "elemental shield de surt": return Select("Escudo elemental de Surt", "Surt Elemental Shield");
                case "surt elemental shield": return Select("Escudo elemental de Surt", "Surt Elemental Shield");
                case "lightning strike": return Select("Golpe de rayo", "Lightning Strike");
                case "lightning strike de thor": return Select("Golpe de rayo de Thor", "Thor Lightning Strike");
                case "thor lightning strike": return Select("Golpe de rayo de Thor", "Thor Lightning Strike");
                case "chain lightning": return Select("Cadena de rayos", "Chain Lightning");
                case "acid bolt": return Select("Proyectil acido", "Acid Bolt");
                case "lightning bolt": return Select("Proyectil de rayo", "Lightning Bolt");
                case "fire ball": return Select("Bola de fuego", "Fire Ball");
                case "fireball": return Select("Bola de fuego", "Fireball");
                case "frostbrand charge": return Select("Carga Frostbrand", "Frostbrand Charge");
                case "recharge": return Select("Recarga", "Recharge");
                case "recarga": return Select("Recarga", "Recharge");
                case "frostbrand recharge": return Select("Recarga Frostbrand", "Frostbrand Recharge");
                case "spirit wolf": return Select("Lobo espiritual", "Spirit Wolf");
                case "arcane shots": return Select("Disparos arcanos", "Arcane Shots");
                case "burning ground": return Select("Suelo ardiente", "Burning Ground");
                case "charged shots": return Select("Disparos cargados", "Charged Shots");
                case "rapid volley": return Select("Rafaga rapida", "Rapid Volley");
                case "summon beasts": return Select("Invocar bestias", "Summon Beasts");
                case "tame beast": return Select("Domar bestia", "Tame Beast");
                case "armed trap": return Select("Trampa armada", "Armed Trap");
                case "freyja dash": return Select("Dash de Freyja", "Freyja Dash");
                case "predator focus": return Select("Foco del depredador", "Predator Focus");
                case "keen shot": return Select("Disparo certero", "Keen Shot");
                case "headshot": return Select("Disparo certero", "Headshot");
                case "traps": return Select("Trampas", "Traps");
                case "trampas": return Select("Trampas", "Traps");
                case "trap charges": return Select("Cargas de trampa", "Trap Charges");
                case "trap damage": return Select("Dano de trampa", "Trap Damage");
                case "sneaky": return Select("Sigilo", "Sneaky");
                case "hraesvelgr sneaky": return Select("Sigilo Hraesvelgr", "Hraesvelgr Sneaky");
                case "hraesvelgr trap": return Select("Trampa Hraesvelgr", "Hraesvelgr Trap");
                case "infused bolt": return Select("Virote imbuido", "Infused Bolt");
                case "blackpowder bomb": return Select("Bomba de polvora", "Blackpowder Bomb");
                case "silver verdict": return Select("Veredicto de plata", "Silver Verdict");
                case "silver bullets": return Select("Balas de plata", "Silver Bullets");
                case "witchmark": return Select("Marca de bruja", "Witchmark");
                case "infused slow": return Select("Ralentizacion imbuida", "Infused Slow");
                case "pet attack": return Select("Atacar", "Attack");
                case "pet follow": return Select("Seguir", "Follow");
                case "pet free": return Select("Libre", "Free");
                case "werewolf form": return Select("Forma de hombre lobo", "Werewolf Form");
                case "bat form": return Select("Forma de murcielago", "Bat Form");
                case "bite": return Select("Mordisco", "Bite");
                case "mordisco": return Select("Mordisco", "Bite");
                case "claw": return Select("Zarpazo", "Claw");
                case "zarpazo": return Select("Zarpazo", "Claw");
                case "bat horde": return Select("Horda de murcielagos", "Bat Horde");
                case "fuego rapido": return Select("Fuego rapido", "Rapid Fire");
                case "rapid fire": return Select("Fuego rapido", "Rapid Fire");
                case "hellsyng pets": return Select("Mascotas Hellsyng", "Hellsyng Pets");
                case "bat regeneration": return Select("Regeneracion de murcielago", "Bat Regeneration");
                case "t.n.t.": return Select("T.N.T.", "T.N.T.");
                case "hunt": return Select("Caceria", "Hunt");
                case "shadow mark": return Select("Marca de sombra", "Shadow Mark");
                case "warp": return Select("Warp", "Warp");
                case "nott sneaky": return Select("Sigilo Nott", "Nott Sneaky");
                case "warp strike": return Select("Golpe de Warp", "Warp Strike");
                case "warp strike slow": return Select("Ralentizacion de Warp", "Warp Strike Slow");
                case "warp guard": return Select("Guardia de Warp", "Warp Guard");
                case "knife strike": return Select("Golpe de cuchillo", "Knife Strike");
                case "knife strike slow": return Select("Ralentizacion de cuchillo", "Knife Strike Slow");
                case "shadow momentum": return Select("Momentum sombrio", "Shadow Momentum");
                case "poison edge": return Select("Filo venenoso", "Poison Edge");
                case "executor": return Select("Ejecutor", "Executor");
                case "ejecutor": return Select("Ejecutor", "Executor");
                case "moonvein": return Select("Moonvein", "Moonvein");
                case "meteor": return Select("Meteoro", "Meteor");
                case "tornado shot": return Select("Disparo tornado", "Tornado Shot");
                case "tornado slow": return Select("Ralentizacion de tornado", "Tornado Slow");
                case "holy heal": return Select("Curacion sagrada", "Holy Heal");
                case "holy strike": return Select("Golpe sagrado", "Holy Strike");
                case "blood rite": return Select("Rito de sangre", "Blood Rite");
                case "blood aegis": return Select("Egida de sangre", "Blood Aegis");
                case "sanguine devotion": return Select("Devocion sanguinea", "Sanguine Devotion");
                case "summon monster": return Select("Invocar monstruo", "Summon Monster");
                case "undead bodyguards": return Select("Guardaespaldas no muerto", "Undead Bodyguards");
                case "undead bodyguard": return Select("Guardaespaldas no muerto", "Undead Bodyguard");
                case "bodyguard respawn": return Select("Reaparicion del guardaespaldas", "Bodyguard Respawn");
                case "decay aura": return Select("Aura de decadencia", "Decay Aura");
                case "blood surge": return Select("Oleada de sangre", "Blood Surge");
                case "blood frenzy": return Select("Frenesi de sangre", "Blood Frenzy");
                case "ragnar fury": return Select("Furia de Ragnar", "Ragnar Fury");
                case "ragnar crush": return Select("Crush de Ragnar", "Ragnar Crush");
                case "lightning storm": return Select("Tormenta de rayos", "Lightning Storm");
                case "abyssal harpoon": return Select("Arpon abisal", "Abyssal Harpoon");
                case "stone shield": return Select("Escudo de piedra", "Stone Shield");
                case "heimdall guard": return Select("Guardia de Heimdall", "Heimdall Guard");
                case "nanocube": return Select("Nanocubo", "Nanocube");
                case "nanocube power": return Select("Poder del Nanocubo", "Nanocube Power");
                case "stone golem": return Select("Golem de piedra", "Stone Golem");
                case "frost nova": return Select("Nova de escarcha", "Frost Nova");
                case "frost nova slow": return Select("Ralentizacion de Nova de escarcha", "Frost Nova Slow");
                case "last hope": return Select("Ultima esperanza", "Last Hope");
                // Unknown names are returned trimmed, so surrounding whitespace in the original is
                // lost.
                default: return trimmed;
            }
        }

        /// <summary>
        /// Works only in Spanish mode. In English the input is returned as is, so Spanish words
        /// already in the text are not turned back into English.
        /// </summary>
        internal static string LocalizeAbilityTerms(string value)
        {
            if (string.IsNullOrEmpty(value) || !IsSpanish())
            {
                return value;
            }

            string result = value;
            // Each replacement runs on the output of the previous one. Terms whose translation
            // equals them ignoring case, such as "Crush", "Warp" and "T.N.T.", are skipped, which
            // also stops them rewriting Spanish text inserted earlier like "Crush de Ragnar".
            foreach (string term in AbilityTerms)
            {
                string localized = AbilityName(term);
                if (!string.IsNullOrEmpty(localized) && !string.Equals(localized, term, StringComparison.OrdinalIgnoreCase))
                {
                    result = ReplaceIgnoreCase(result, term, localized);
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces every non-overlapping case-insensitive occurrence from left to right. The
        /// search resumes after each match, so inserted text is never scanned again. When nothing
        /// matches, the original instance is returned.
        /// </summary>
        private static string ReplaceIgnoreCase(string value, string oldValue, string newValue)
        {
            // The empty-oldValue guard matters: IndexOf of an empty string always finds it at
            // start, so the loop below would never end.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(oldValue) || newValue == null)
            {
                return value;
            }

            int index = value.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return value;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(value.Length);
            int start = 0;
            // Trace for "Bite and bite", "bite" and "Mordisco": a match at 0 appends "Mordisco"
            // and sets start to 4; a match at 9 appends " and Mordisco" and sets start to 13; no
            // further match, so the result is "Mordisco and Mordisco".
            while (index >= 0)
            {
                builder.Append(value, start, index - start);
                builder.Append(newValue);
                start = index + oldValue.Length;
                index = value.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase);
            }

            builder.Append(value, start, value.Length - start);
            return builder.ToString();
        }

        /// <summary>
        /// The name goes through AbilityName first, which keeps any existing CD marker. The suffix
        /// is added only when "CD" appears nowhere in the name, ignoring case. Example in Spanish:
        /// "Meteor" gives "Meteoro CD", while "CD Meteor" stays "CD Meteoro". Null or empty input
        /// gives just "CD".
        /// </summary>
        internal static string CooldownName(string displayName)
        {
            string name = AbilityName(displayName);
            if (string.IsNullOrEmpty(name))
            {
                return "CD";
            }

            return name.IndexOf("CD", StringComparison.OrdinalIgnoreCase) < 0 ? name + " CD" : name;
        }

        /// <summary>
        /// Negative remaining time is clamped to 0. The "0.#" format shows at most one decimal and
        /// drops a zero one, so 4 shows as "4" and 2.5 as "2.5", using the current culture's
        /// decimal separator.
        /// </summary>
        internal static string CooldownTooltip(string displayName, float remaining)
        {
            string name = AbilityName(displayName);
            return Select(
                name + " en cooldown.\n\nTiempo restante: " + Mathf.Max(0f, remaining).ToString("0.#") + "s.",
                name + " is on cooldown.\n\nTime remaining: " + Mathf.Max(0f, remaining).ToString("0.#") + "s.");
        }

        /// <summary>
        /// Each source is tried only when the previous one gave null. Any exception ends the whole
        /// chain with null rather than moving to the next source, and IsSpanish then treats the
        /// language as Spanish.
        /// </summary>
        private static string GetLanguageName()
        {
            try
            {
                // Localization.instance is null until the game creates it, so early calls get null
                // here.
                Localization localization = Localization.instance;
                if (localization == null)
                {
                    return null;
                }

                // Invoked with no arguments; a same-named method that needs parameters throws and
                // lands in the catch.
                object value = GetSelectedLanguageMethod != null ? GetSelectedLanguageMethod.Invoke(localization, null) : null;
                if (value == null && SelectedLanguageProperty != null)
                {
                    value = SelectedLanguageProperty.GetValue(localization, null);
                }

                if (value == null && SelectedLanguageField != null)
                {
                    value = SelectedLanguageField.GetValue(localization);
                }

                // ToString lets the member return a string or any other object, such as an enum
                // value, which is turned into its text.
                return value == null ? null : value.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
