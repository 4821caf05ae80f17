/*
 * Manages nine custom class skills: it registers them in the game's skill tables, reads and raises
 * their levels, and supplies their icons, localized names and descriptions. A set or skill name is
 * first reduced by Normalize and then matched against each definition's alias set in
 * TryGetDefinition. That match drives the level, icon, raise and console-command entry points.
 * Those entry points call EnsureRegistered, which calls Initialize and then adds a SkillDef and a
 * Skill entry per definition to the player's Skills through reflection. Initialize loads the icons
 * once, re-registers localization words on every call, and hooks language changes so that words
 * and panel text refresh.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using HarmonyLib;

using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class ClassSkillManager
    {
        /// <summary>
        /// Custom skill types cast from integers. GetSkillToken turns each numeric value into the
        /// token used in the "skill_" localization key and as an extra alias.
        /// </summary>
        internal static readonly Skills.SkillType Heimdall = (Skills.SkillType)1101;
        internal static readonly Skills.SkillType Ragnar = (Skills.SkillType)1102;
        internal static readonly Skills.SkillType Hraesvelgr = (Skills.SkillType)1103;
        internal static readonly Skills.SkillType SolomonKane = (Skills.SkillType)1104;
        internal static readonly Skills.SkillType Nott = (Skills.SkillType)1105;
        internal static readonly Skills.SkillType Seidr = (Skills.SkillType)1106;
        internal static readonly Skills.SkillType Helveig = (Skills.SkillType)1107;
        internal static readonly Skills.SkillType Moonvein = (Skills.SkillType)1108;
        internal static readonly Skills.SkillType Frostbrand = (Skills.SkillType)1109;

        /// <summary>
        /// Manifest resource names are this prefix plus the icon file name, for example
        /// "Lorvirix.EpicLootRaritySets.SkillIcons.Heimdall_tank.png".
        /// </summary>
        private const string IconResourcePrefix = "Lorvirix.EpicLootRaritySets.SkillIcons.";
        /// <summary>
        /// Reflection handle to the private skill-level dictionary inside Skills. If the field is
        /// not found it is null, and every reader then returns without touching skill data.
        /// </summary>
        private static readonly FieldInfo SkillDataField = AccessTools.Field(typeof(Skills), "m_skillData");
        /// <summary>
        /// Reflection handle used to add localization words. RegisterLocalization checks it for
        /// null before any call to Invoke.
        /// </summary>
        private static readonly MethodInfo AddWordMethod = AccessTools.Method(typeof(Localization), "AddWord");

        /// <summary>
        /// Set on the first Initialize so that icons are loaded only once. Later calls only
        /// re-register localization.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Tracks whether OnLanguageChanged is subscribed, so the handler is added at most once and
        /// removed only if it was added.
        /// </summary>
        private static bool _languageHooked;

        /// <summary>
        /// Lookup table searched in order by every method. TryGetDefinition returns the first
        /// definition whose aliases contain the normalized input, so this order decides the winner
        /// if aliases ever overlap.
        /// </summary>
        private static readonly ClassSkillDefinition[] Definitions = new ClassSkillDefinition[]
        {
            new ClassSkillDefinition("Heimdall", "Heimdall", Heimdall, "Heimdall_tank.png", "Habilidad de clase Heimdall. Escala Tormenta de rayos, Escudo de piedra, Arpon abisal y la mitigacion/reflejo del set.", "Heimdall class skill. Scales Lightning Storm, Stone Shield, Abyssal Harpoon and the set mitigation/reflection effects.", "AddHeimdallSkill", "tank", "escudo", "shield"),
            new ClassSkillDefinition("Ragnar", "Ragnar", Ragnar, "Ragnar_berserker.png", "Habilidad de clase Ragnar. Escala Aura de decadencia y el dano propio de las habilidades del berserker.", "Ragnar class skill. Scales Decay Aura and the berserker's direct ability damage.", "AddRagnarSkill", "berserker", "hachas", "axes"),
            new ClassSkillDefinition("Hraesvelgr", "Hraesvelgr", Hraesvelgr, "Hraesvelgr_archer.png", "Habilidad de clase Hraesvelgr. Representa el dominio del arquero fisico, sus disparos especiales, trampas y bestias.", "Hraesvelgr class skill. Represents mastery of physical archery, special shots, traps and beasts.", "AddHraesvelgrSkill", "hraes", "arquero", "archer"),
            new ClassSkillDefinition("Hellsyng", "Hellsyng", SolomonKane, "Hellsyng_crossbow.png", "Habilidad de clase Hellsyng. Escala T.N.T., mordisco, zarpazo, drenaje, Horda de murcielagos y las mascotas del cazador.", "Hellsyng class skill. Scales T.N.T., bite, claw, drain, Bat Horde and hunter pets.", "AddHellsyngSkill", "solomon", "solomonkane", "witchfinder", "ballestero", "crossbow"),
            new ClassSkillDefinition("Nott", "Nott", Nott, "Nott_assassin.png", "Habilidad de clase Nott. Escala Filo venenoso, Golpe de cuchillo y representa Warp, sigilo e impulso de asesino.", "Nott class skill. Scales Poison Edge, Knife Strike and represents Warp, stealth and assassin momentum.", "AddNottSkill", "assassin", "asesino", "duelist", "duelista"),
            new ClassSkillDefinition("Seidr", "Seidr", Seidr, "Seidr_elemental_mage.png", "Habilidad de clase Seidr. Escala Nova de escarcha y las habilidades propias del mago elemental.", "Seidr class skill. Scales Frost Nova and the elemental mage class abilities.", "AddSeidrSkill", "seiðr", "elemental", "magoelemental"),
            new ClassSkillDefinition("Helveig", "Helveig", Helveig, "Helveig_blood_mage.png", "Habilidad de clase Helveig. Escala Curacion sagrada, Rito de sangre, Golpe sagrado, su guardaespaldas Charred Dyrnwyn y su invocacion monstruosa.", "Helveig class skill. Scales Holy Heal, Blood Rite, Holy Strike, the Charred Dyrnwyn bodyguard and monster summon.", "AddHelveigSkill", "blood", "sangre", "magodesangre"),
            new ClassSkillDefinition("Moonvein", "Moonvein", Moonvein, "Moonvein_magic_archer.png", "Habilidad de clase Moonvein. Escala los disparos cargados, Meteoro y Disparo tornado.", "Moonvein class skill. Scales charged shots, Meteor and Tornado Shot.", "AddMoonveinSkill", "moon", "spellbow", "arqueromagico"),
            new ClassSkillDefinition("Frostbrand", "Frostbrand", Frostbrand, "Frostbrand_spellblade.png", "Habilidad de clase Frostbrand. Escala Dash, Bola de fuego, Tajo, Golpe de rayo y Escudo elemental.", "Frostbrand class skill. Scales Dash, Fire Ball, Slash, Lightning Strike and Elemental Shield.", "AddFrostbrandSkill", "spellblade", "runeblade", "espada")
        };

        /// <summary>
        /// One class skill: its names, skill type, icon file, two descriptions, the magic-effect
        /// type that grants bonus levels, and the normalized names that resolve to it.
        /// </summary>
        private sealed class ClassSkillDefinition
        {
            internal readonly string BaseSetName;
            internal readonly string DisplayName;
            internal readonly Skills.SkillType SkillType;
            internal readonly string IconFile;
            internal readonly string DescriptionSpanish;
            internal readonly string DescriptionEnglish;
            internal readonly string MagicEffectType;
            internal readonly HashSet<string> Aliases;
            /// <summary>
            /// Filled by Initialize from LoadIcon. It stays null until then, so GetIcon calls
            /// Initialize first.
            /// </summary>
            internal Sprite Icon;

            internal ClassSkillDefinition(
                string baseSetName,
                string displayName,
                Skills.SkillType skillType,
                string iconFile,
                string descriptionSpanish,
                string descriptionEnglish,
                string magicEffectType,
                params string[] aliases)
            {
                BaseSetName = baseSetName;
                DisplayName = displayName;
                SkillType = skillType;
                IconFile = iconFile;
                DescriptionSpanish = descriptionSpanish;
                DescriptionEnglish = descriptionEnglish;
                MagicEffectType = magicEffectType;

                // The set is case-insensitive, but every entry is already lower-cased by
                // Normalize. Duplicate aliases, such as equal base and display names, collapse
                // into one entry.
                HashSet<string> values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                values.Add(Normalize(baseSetName));
                values.Add(Normalize(displayName));
                // The numeric token lets a raw number resolve too: Normalize("1104") gives "1104",
                // which matches the Hellsyng definition.
                values.Add(GetSkillToken(skillType));
                Aliases = values;

                // A null params array is treated as empty. A null or punctuation-only alias
                // normalizes to "", which Matches never accepts.
                foreach (string alias in aliases ?? new string[0])
                {
                    Aliases.Add(Normalize(alias));
                }
            }

            internal bool Matches(string normalized)
            {
                // Empty input is rejected before the lookup, so a null, empty or symbol-only name
                // never resolves to a definition.
                return !string.IsNullOrEmpty(normalized) && Aliases.Contains(normalized);
            }

            internal string LocalizedDescription
            {
                // Re-evaluated on each read, so the SkillDef description follows the language that
                // LocalizedText reports at the time FindOrCreateSkillDef runs.
                get { return LocalizedText.Select(DescriptionSpanish, DescriptionEnglish); }
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Only the first call loads icons and subscribes to language
        /// changes, while every call pushes the localization words again.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                RegisterLocalization();
                return;
            }

            _initialized = true;
            foreach (ClassSkillDefinition definition in Definitions)
            {
                definition.Icon = LoadIcon(definition.IconFile);
            }

            RegisterLocalization();
            if (!_languageHooked)
            {
                Localization.OnLanguageChange += OnLanguageChanged;
                _languageHooked = true;
            }
        }

        /// <summary>
        /// Unsubscribes the language handler but leaves _initialized set, so loaded icons are kept.
        /// </summary>
        internal static void Uninitialize()
        {
            if (!_languageHooked)
            {
                return;
            }

            Localization.OnLanguageChange -= OnLanguageChanged;
            _languageHooked = false;
        }

        /// <summary>
        /// Re-adds the words for the new language and then refreshes the ability panel text.
        /// </summary>
        private static void OnLanguageChanged()
        {
            RegisterLocalization();
            AbilityPanelController.RefreshLocalization();
        }

        /// <summary>
        /// Makes sure every class skill has a SkillDef in m_skills and a Skill entry in the private
        /// dictionary. A null Skills is ignored.
        /// </summary>
        internal static void EnsureRegistered(Skills skills)
        {
            if (skills == null)
            {
                return;
            }

            Initialize();
            foreach (ClassSkillDefinition definition in Definitions)
            {
                // Finding an existing SkillDef also refreshes its icon, description and increase
                // step.
                Skills.SkillDef skillDef = FindOrCreateSkillDef(skills, definition);
                EnsureSkillData(skills, definition.SkillType, skillDef);
            }
        }

        /// <summary>
        /// Linear scan over the nine definitions, comparing skill types only.
        /// </summary>
        internal static bool IsClassSkill(Skills.SkillType skillType)
        {
            foreach (ClassSkillDefinition definition in Definitions)
            {
                if (definition.SkillType == skillType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns Skills.SkillType.None for unknown or empty names.
        /// </summary>
        internal static Skills.SkillType GetSkillType(string baseSetName)
        {
            ClassSkillDefinition definition;
            return TryGetDefinition(baseSetName, out definition)
                ? definition.SkillType
                : Skills.SkillType.None;
        }

        /// <summary>
        /// Effective level is the stored skill level plus active magic-effect bonus, floored at 0.
        /// For example, a stored level of 40 plus a bonus of 15 gives 55, and 100 plus 20 gives
        /// 120, so the result can exceed 100.
        /// </summary>
        internal static float GetSkillLevel(Player player, string baseSetName)
        {
            if (player == null)
            {
                return 0f;
            }

            ClassSkillDefinition definition;
            if (!TryGetDefinition(baseSetName, out definition))
            {
                return 0f;
            }

            Skills skills = player.GetSkills();
            // Registration runs before the read so that the custom skill exists in this player's
            // tables.
            EnsureRegistered(skills);
            return Mathf.Max(0f, skills.GetSkillLevel(definition.SkillType) + GetActiveMagicSkillBonus(player, definition));
        }

        internal static float GetLocalSkillLevel(string baseSetName)
        {
            return GetSkillLevel(Player.m_localPlayer, baseSetName);
        }

        /// <summary>
        /// Returns null for an unknown name. For a known name the icon is either the embedded image
        /// or the generated fallback.
        /// </summary>
        internal static Sprite GetIcon(string baseSetName)
        {
            Initialize();
            ClassSkillDefinition definition;
            return TryGetDefinition(baseSetName, out definition) ? definition.Icon : null;
        }

        /// <summary>
        /// Non-positive factors and unknown names are ignored. The skill is registered before
        /// player.RaiseSkill so that its SkillDef and data entry are present.
        /// </summary>
        internal static void RaiseSkill(Player player, string baseSetName, float factor)
        {
            if (player == null || factor <= 0f)
            {
                return;
            }

            ClassSkillDefinition definition;
            if (!TryGetDefinition(baseSetName, out definition))
            {
                return;
            }

            Skills skills = player.GetSkills();
            EnsureRegistered(skills);
            player.RaiseSkill(definition.SkillType, factor);
        }

        /// <summary>
        /// Reports false both for a non-class skill and for a definition without an effect type. In
        /// the second case effectType still holds that empty value.
        /// </summary>
        internal static bool TryGetMagicEffectType(Skills.SkillType skillType, out string effectType)
        {
            foreach (ClassSkillDefinition definition in Definitions)
            {
                if (definition.SkillType == skillType)
                {
                    effectType = definition.MagicEffectType;
                    return !string.IsNullOrEmpty(effectType);
                }
            }

            effectType = null;
            return false;
        }

        /// <summary>
        /// Overload keyed by skill type. It returns 0 for skills outside the table, otherwise it
        /// uses the definition-based lookup.
        /// </summary>
        internal static float GetActiveMagicSkillBonus(Player player, Skills.SkillType skillType)
        {
            foreach (ClassSkillDefinition definition in Definitions)
            {
                if (definition.SkillType == skillType)
                {
                    return GetActiveMagicSkillBonus(player, definition);
                }
            }

            return 0f;
        }

        /// <summary>
        /// Console raise for a single named class skill. It returns false only when the name
        /// matches no definition, so the caller can fall back to normal skill handling. A matched
        /// name returns true even if the skill entry could not be obtained.
        /// </summary>
        internal static bool TryCheatRaiseSkill(Skills skills, string name, float value, bool showMessage)
        {
            ClassSkillDefinition definition;
            if (!TryGetDefinition(name, out definition))
            {
                return false;
            }

            Skills.Skill skill = GetOrCreateSkill(skills, definition);
            if (skill == null)
            {
                return true;
            }

            // Stored levels stay within 0–100. For example, 95 + 10 becomes 100, and 3 + (−5)
            // becomes 0.
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            // Clearing the accumulator drops partial progress toward the next level after a forced
            // change.
            skill.m_accumulator = 0f;
            if (showMessage)
            {
                // Shows a top-left player message and writes a console log line.
                ShowSkillChangedMessage(skills, definition, skill, "Skill increased {0}: {1}", "Skill {0} = {1:0.#}");
            }

            return true;
        }

        internal static bool TryCheatResetSkill(Skills skills, string name)
        {
            ClassSkillDefinition definition;
            if (!TryGetDefinition(name, out definition))
            {
                return false;
            }

            ResetSkill(skills, definition, true);
            return true;
        }

        /// <summary>
        /// Applies the same clamped change to every class skill without per-skill messages, then
        /// logs one summary line.
        /// </summary>
        internal static void CheatRaiseAll(Skills skills, float value)
        {
            if (skills == null)
            {
                return;
            }

            foreach (ClassSkillDefinition definition in Definitions)
            {
                Skills.Skill skill = GetOrCreateSkill(skills, definition);
                if (skill != null)
                {
                    skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
                    skill.m_accumulator = 0f;
                }
            }

            Terminal.Log(string.Format("Class skills increased by {0:0.#}", value));
        }

        /// <summary>
        /// Zeroes every class skill quietly and logs a single line.
        /// </summary>
        internal static void ResetAll(Skills skills)
        {
            if (skills == null)
            {
                return;
            }

            foreach (ClassSkillDefinition definition in Definitions)
            {
                ResetSkill(skills, definition, false);
            }

            Terminal.Log("Class skills reset");
        }

        /// <summary>
        /// Normalizes once and scans definitions in table order. For example, "Solomon Kane"
        /// becomes "solomonkane", which hits the Hellsyng alias list.
        /// </summary>
        private static bool TryGetDefinition(string value, out ClassSkillDefinition definition)
        {
            string normalized = Normalize(value);
            foreach (ClassSkillDefinition candidate in Definitions)
            {
                if (candidate.Matches(normalized))
                {
                    definition = candidate;
                    return true;
                }
            }

            definition = null;
            return false;
        }

        /// <summary>
        /// Returns the live Skill object from the private dictionary, creating it if absent. The
        /// result is null when Skills, the definition or the reflected dictionary is missing.
        /// </summary>
        private static Skills.Skill GetOrCreateSkill(Skills skills, ClassSkillDefinition definition)
        {
            if (skills == null || definition == null)
            {
                return null;
            }

            EnsureRegistered(skills);
            Dictionary<Skills.SkillType, Skills.Skill> skillData = SkillDataField != null
                ? SkillDataField.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>
                : null;
            if (skillData == null)
            {
                return null;
            }

            Skills.Skill skill;
            if (skillData.TryGetValue(definition.SkillType, out skill))
            {
                // Entries loaded without a SkillDef get one attached so later UI and level code
                // can read the icon and description.
                if (skill.m_info == null)
                {
                    skill.m_info = FindOrCreateSkillDef(skills, definition);
                }

                return skill;
            }

            Skills.SkillDef skillDef = FindOrCreateSkillDef(skills, definition);
            skill = new Skills.Skill(skillDef);
            skillData[definition.SkillType] = skill;
            return skill;
        }

        /// <summary>
        /// Creates m_skills if it is null. An existing matching SkillDef is updated in place;
        /// otherwise a new one is appended.
        /// </summary>
        private static Skills.SkillDef FindOrCreateSkillDef(Skills skills, ClassSkillDefinition definition)
        {
            if (skills.m_skills == null)
            {
                skills.m_skills = new List<Skills.SkillDef>();
            }

            foreach (Skills.SkillDef candidate in skills.m_skills)
            {
                if (candidate != null && candidate.m_skill == definition.SkillType)
                {
                    candidate.m_icon = definition.Icon;
                    candidate.m_description = definition.LocalizedDescription;
                    // The class skill levels at the same rate as the reference skill found by
                    // GetReferenceIncreaseStep.
                    candidate.m_increseStep = GetReferenceIncreaseStep(skills);
                    return candidate;
                }
            }

            Skills.SkillDef created = new Skills.SkillDef
            {
                m_skill = definition.SkillType,
                m_icon = definition.Icon,
                m_description = definition.LocalizedDescription,
                m_increseStep = GetReferenceIncreaseStep(skills)
            };
            skills.m_skills.Add(created);
            return created;
        }

        /// <summary>
        /// Uses the first Swords SkillDef with a positive step, and 1 when none is found.
        /// </summary>
        private static float GetReferenceIncreaseStep(Skills skills)
        {
            if (skills != null && skills.m_skills != null)
            {
                foreach (Skills.SkillDef candidate in skills.m_skills)
                {
                    if (candidate != null && candidate.m_skill == Skills.SkillType.Swords && candidate.m_increseStep > 0f)
                    {
                        return candidate.m_increseStep;
                    }
                }
            }

            return 1f;
        }

        /// <summary>
        /// Adds a Skill entry keyed by skill type if none exists. An existing entry keeps its level
        /// and only gains an m_info if it lacked one.
        /// </summary>
        private static void EnsureSkillData(Skills skills, Skills.SkillType skillType, Skills.SkillDef skillDef)
        {
            Dictionary<Skills.SkillType, Skills.Skill> skillData = SkillDataField != null
                ? SkillDataField.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>
                : null;

            if (skillData == null || skillDef == null)
            {
                return;
            }

            Skills.Skill existing;
            if (skillData.TryGetValue(skillType, out existing))
            {
                if (existing.m_info == null)
                {
                    existing.m_info = skillDef;
                }

                return;
            }

            skillData[skillType] = new Skills.Skill(skillDef);
        }

        /// <summary>
        /// Sets level and progress to zero. The message only appears for the single-skill console
        /// reset.
        /// </summary>
        private static void ResetSkill(Skills skills, ClassSkillDefinition definition, bool showMessage)
        {
            Skills.Skill skill = GetOrCreateSkill(skills, definition);
            if (skill == null)
            {
                return;
            }

            skill.m_level = 0f;
            skill.m_accumulator = 0f;
            if (showMessage)
            {
                ShowSkillChangedMessage(skills, definition, skill, "{0} reset", "Skill {0} reset");
            }
        }

        /// <summary>
        /// The player message truncates the level to an integer, while the console line shows one
        /// decimal. For example, a level of 37.8 is shown as "37" and "37.8".
        /// </summary>
        private static void ShowSkillChangedMessage(Skills skills, ClassSkillDefinition definition, Skills.Skill skill, string playerFormat, string consoleFormat)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, string.Format(playerFormat, definition.DisplayName, (int)skill.m_level), 0, definition.Icon);
            }

            Terminal.Log(string.Format(consoleFormat, definition.DisplayName, skill.m_level));
        }

        /// <summary>
        /// Adds a "skill_&lt;number&gt;" word per class skill, its magic-effect words, and the
        /// fixed Last Hope entries. Any reflection or call failure is logged as a warning and stops
        /// the remaining registrations.
        /// </summary>
        private static void RegisterLocalization()
        {
            try
            {
                Localization localization = Localization.instance;
                if (localization == null || AddWordMethod == null)
                {
                    return;
                }

                foreach (ClassSkillDefinition definition in Definitions)
                {
                    AddWordMethod.Invoke(localization, new object[] { "skill_" + GetSkillToken(definition.SkillType), definition.DisplayName });
                    RegisterMagicEffectLocalization(localization, definition);
                }

                AddWordMethod.Invoke(localization, new object[] { "mod_epicloot_me_lasthope_name", "Last Hope" });
                AddWordMethod.Invoke(localization, new object[] { "mod_epicloot_me_lasthope_display", "Last Hope" });
                AddWordMethod.Invoke(localization, new object[] { "mod_epicloot_me_lasthope_desc", LocalizedText.Select(
                    "Cuando tu salud entra en estado critico, activa Last Hope, evita ese golpe y te cura el 100% de tu salud maxima. Cooldown: 60 segundos.",
                    "When your health becomes critical, activates Last Hope, prevents that hit and heals you for 100% of your maximum health. Cooldown: 60 seconds.") });
                AddWordMethod.Invoke(localization, new object[] { "mod_epicloot_me_lasthope_prefix1", "Last Hope" });
                AddWordMethod.Invoke(localization, new object[] { "mod_epicloot_me_lasthope_suffix1", "Last Hope" });
            }
            catch (Exception exception)
            {
                if (EpicLootRaritySetsPlugin.Log != null)
                {
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not register class skill localization. " + exception.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Builds keys from the lower-cased effect type. For example, "AddHeimdallSkill" yields
        /// "mod_epicloot_me_addheimdallskill_name", "_display", "_desc", "_prefix1" and "_suffix1".
        /// This method relies on its caller having checked AddWordMethod.
        /// </summary>
        private static void RegisterMagicEffectLocalization(Localization localization, ClassSkillDefinition definition)
        {
            if (localization == null || definition == null || string.IsNullOrEmpty(definition.MagicEffectType))
            {
                return;
            }

            string key = "mod_epicloot_me_" + definition.MagicEffectType.ToLowerInvariant();
            AddWordMethod.Invoke(localization, new object[] { key + "_name", LocalizedText.Select("Anadir skill " + definition.DisplayName, "Add " + definition.DisplayName + " Skill") });
            // The "+{0}" placeholder is left in the text for whatever formats the display string.
            AddWordMethod.Invoke(localization, new object[] { key + "_display", LocalizedText.Select("Habilidad " + definition.DisplayName + " +{0}", definition.DisplayName + " Skill +{0}") });
            AddWordMethod.Invoke(localization, new object[] { key + "_desc", LocalizedText.Select(
                "Aumenta el nivel efectivo de la skill de clase " + definition.DisplayName + " en +<b><color=yellow>X</color></b>. Esto puede hacer que el escalado de clase supere el nivel 100.",
                "Increases the effective " + definition.DisplayName + " class skill by +<b><color=yellow>X</color></b>. This can make class scaling exceed level 100.") });
            AddWordMethod.Invoke(localization, new object[] { key + "_prefix1", LocalizedText.Select("de " + definition.DisplayName, "of " + definition.DisplayName) });
            AddWordMethod.Invoke(localization, new object[] { key + "_suffix1", definition.DisplayName });
        }

        /// <summary>
        /// Sums the active Epic Loot magic-effect value for this definition's effect type, passing
        /// 1f and null, and floors the result at 0. Any exception is logged and treated as no
        /// bonus, so level reads keep working.
        /// </summary>
        private static float GetActiveMagicSkillBonus(Player player, ClassSkillDefinition definition)
        {
            if (player == null || definition == null || string.IsNullOrEmpty(definition.MagicEffectType))
            {
                return 0f;
            }

            try
            {
                return Mathf.Max(0f, EpicLoot.PlayerExtensions.GetTotalActiveMagicEffectValue(player, definition.MagicEffectType, 1f, null));
            }
            catch (Exception exception)
            {
                if (EpicLootRaritySetsPlugin.Log != null)
                {
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not read class skill magic effect " + definition.MagicEffectType + ". " + exception.GetBaseException().Message);
                }

                return 0f;
            }
        }

        /// <summary>
        /// Loads an embedded PNG into a sprite. A missing resource, an image that fails to decode,
        /// or any exception returns the generated fallback instead.
        /// </summary>
        private static Sprite LoadIcon(string fileName)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(IconResourcePrefix + fileName))
                {
                    if (stream == null)
                    {
                        return CreateFallbackIcon(fileName);
                    }

                    byte[] data = new byte[stream.Length];
                    int total = 0;
                    // Read may return fewer bytes than requested, so reading loops until the
                    // buffer is full or the stream ends.
                    while (total < data.Length)
                    {
                        int read = stream.Read(data, total, data.Length - total);
                        if (read <= 0)
                        {
                            break;
                        }

                        total += read;
                    }

                    // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image. Point filtering keeps pixel edges sharp.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = Path.GetFileNameWithoutExtension(fileName);
                    texture.filterMode = FilterMode.Point;
                    if (!texture.LoadImage(data))
                    {
                        return CreateFallbackIcon(fileName);
                    }

                    // The sprite covers the whole texture with a centered pivot.
                    return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception exception)
            {
                if (EpicLootRaritySetsPlugin.Log != null)
                {
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not load class skill icon " + fileName + ". " + exception.GetBaseException().Message);
                }

                return CreateFallbackIcon(fileName);
            }
        }

        /// <summary>
        /// Builds a 16×16 solid-colour sprite. The requested name is put into the texture name so
        /// the fallback can be traced back to its icon.
        /// </summary>
        private static Sprite CreateFallbackIcon(string name)
        {
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[16 * 16];
            for (int index = 0; index < pixels.Length; index++)
            {
                pixels[index] = new Color32(90, 140, 210, 220);
            }

            texture.SetPixels32(pixels);
            // Apply uploads the pixels set above so the texture shows them.
            texture.Apply();
            texture.name = "ClassSkillFallback_" + name;
            return Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        }

        private static string GetSkillToken(Skills.SkillType skillType)
        {
            return ((int)skillType).ToString();
        }

        /// <summary>
        /// Keeps only letters and digits and lower-cases them invariantly. For example,
        /// "Mago-Elemental" becomes "magoelemental", and null or empty input gives "".
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            char[] characters = value.Where(char.IsLetterOrDigit).ToArray();
            return new string(characters).ToLowerInvariant();
        }
    }
}
