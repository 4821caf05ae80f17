/*
 * Adds nine extra skill types to every Skills instance so they show, level and count as valid like
 * the built-in skills, and finds each one by set name, display name, number or alias. Harmony
 * patches on Awake, Load and GetSkillList call EnsureRegistered, which adds a SkillDef to m_skills
 * and a Skill to the private m_skillData dictionary reached by reflection. Initialize loads the
 * embedded icons once and registers translations again on each language change. Level reads add
 * the player's active Epic Loot effect value, and console raise and reset commands are routed here
 * when the name matches a class skill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class ClassSkillManager
    {
        /// <summary>
        /// Put before each icon file name to form the manifest resource name, so icons must be
        /// embedded under this exact path.
        /// </summary>
        private const string IconResourcePrefix = "Lorvirix.EpicLootRaritySets.SkillIcons.";
        /// <summary>
        /// The integer behind each type also becomes its translation key ("skill_1101") and a
        /// lookup alias ("1101"), so changing a value changes both.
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
        /// Reflected handle to the private skill dictionary; if it resolves to null,
        /// GetOrCreateSkill and EnsureSkillData quietly do nothing.
        /// </summary>
        private static readonly FieldInfo SkillDataField = AccessTools.Field(typeof(Skills), "m_skillData");
        /// <summary>
        /// AddWord is called by reflection; RegisterLocalization returns early when this is null,
        /// and it is the only caller of RegisterMagicEffectLocalization.
        /// </summary>
        private static readonly MethodInfo AddWordMethod = AccessTools.Method(typeof(Localization), "AddWord");
        /// <summary>
        /// _initialized guards the one-time icon load, while _languageHooked tracks the
        /// OnLanguageChange subscription so Uninitialize can remove it.
        /// </summary>
        private static bool _initialized;
        private static bool _languageHooked;
        /// <summary>
        /// Fields in order: base set name, display name, skill type, icon file, description, Epic
        /// Loot effect type, then extra aliases. TryGetDefinition returns the first entry whose
        /// aliases match, so array order decides any overlap.
        /// </summary>
        private static readonly ClassSkillDefinition[] Definitions =
        {
            new ClassSkillDefinition("Heimdall", "Heimdall", Heimdall, "Heimdall_tank.png", "Skill de clase Heimdall. Escala Lightning Storm, Stone Shield, Abyssal Harpoon y la mitigacion/reflejo del set.", "AddHeimdallSkill", "tank", "escudo", "shield"),
            new ClassSkillDefinition("Ragnar", "Ragnar", Ragnar, "Ragnar_berserker.png", "Skill de clase Ragnar. Escala Decay Aura y el dano propio de las habilidades del berserker.", "AddRagnarSkill", "berserker", "hachas", "axes"),
            new ClassSkillDefinition("Hraesvelgr", "Hraesvelgr", Hraesvelgr, "Hraesvelgr_archer.png", "Skill de clase Hraesvelgr. Representa el dominio del arquero fisico, sus disparos especiales, trampas y bestias.", "AddHraesvelgrSkill", "hraes", "arquero", "archer"),
            new ClassSkillDefinition("Hellsyng", "Hellsyng", SolomonKane, "Hellsyng_crossbow.png", "Skill de clase Hellsyng. Escala Infused Bolt, Blackpowder Bomb, Silver Verdict y Werewolf Form.", "AddHellsyngSkill", "solomon", "solomonkane", "witchfinder", "ballestero", "crossbow"),
            new ClassSkillDefinition("Nott", "Nott", Nott, "Nott_assassin.png", "Skill de clase Nott. Escala Poison Edge y representa Warp, sigilo y momentum de asesino.", "AddNottSkill", "assassin", "asesino", "duelist", "duelista"),
            new ClassSkillDefinition("Seidr", "Seidr", Seidr, "Seidr_elemental_mage.png", "Skill de clase Seidr. Escala Frost Nova y las habilidades propias del mago elemental.", "AddSeidrSkill", "seiðr", "elemental", "magoelemental"),
            new ClassSkillDefinition("Helveig", "Helveig", Helveig, "Helveig_blood_mage.png", "Skill de clase Helveig. Escala Holy Heal, Blood Rite, Holy Strike y el tier de Summon Undead.", "AddHelveigSkill", "blood", "sangre", "magodesangre"),
            new ClassSkillDefinition("Moonvein", "Moonvein", Moonvein, "Moonvein_magic_archer.png", "Skill de clase Moonvein. Escala los disparos cargados, Meteor y Tornado Shot.", "AddMoonveinSkill", "moon", "spellbow", "arqueromagico"),
            new ClassSkillDefinition("Frostbrand", "Frostbrand", Frostbrand, "Frostbrand_spellblade.png", "Skill de clase Frostbrand. Escala Fire Ball, Slash, Lightning Strike y Elemental Shield.", "AddFrostbrandSkill", "spellblade", "runeblade", "espada")
        };

        /// <summary>
        /// Runs from every EnsureRegistered call. Calls after the first only repeat
        /// RegisterLocalization, so a first attempt made before Localization.instance exists is
        /// retried later.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                RegisterLocalization();
                return;
            }

            _initialized = true;
            // Icons must load before any SkillDef is built, because FindOrCreateSkillDef copies
            // definition.Icon into it.
            foreach (var definition in Definitions)
                definition.Icon = LoadIcon(definition.IconFile);

            RegisterLocalization();

            if (!_languageHooked)
            {
                Localization.OnLanguageChange += RegisterLocalization;
                _languageHooked = true;
            }
        }

        /// <summary>
        /// Removes only the language hook; loaded icons and the _initialized flag stay as they are.
        /// </summary>
        internal static void Uninitialize()
        {
            if (!_languageHooked) return;
            Localization.OnLanguageChange -= RegisterLocalization;
            _languageHooked = false;
        }

        /// <summary>
        /// Can be called many times: an existing SkillDef or Skill is reused, never duplicated. It
        /// runs on Awake, after Load, before GetSkillList and before every level read or raise, so
        /// the entries exist whichever path reaches them first.
        /// </summary>
        internal static void EnsureRegistered(Skills skills)
        {
            if (skills == null) return;
            Initialize();

            foreach (var definition in Definitions)
            {
                var skillDef = FindOrCreateSkillDef(skills, definition);
                EnsureSkillData(skills, definition.SkillType, skillDef);
            }
        }

        internal static bool IsClassSkill(Skills.SkillType skillType)
        {
            foreach (var definition in Definitions)
                if (definition.SkillType == skillType) return true;
            return false;
        }

        /// <summary>
        /// Unknown, null or empty names give SkillType.None, because Normalize turns them into a
        /// string that no alias matches.
        /// </summary>
        internal static Skills.SkillType GetSkillType(string baseSetName)
        {
            if (!TryGetDefinition(baseSetName, out var definition)) return Skills.SkillType.None;
            return definition.SkillType;
        }

        /// <summary>
        /// Effective level is the stored level plus the magic bonus, floored at 0 with no upper
        /// cap. For example, a stored 95 plus a bonus of 12 returns 107. A null player or unknown
        /// set returns 0.
        /// </summary>
        internal static float GetSkillLevel(Player player, string baseSetName)
        {
            if (player == null) return 0f;
            if (!TryGetDefinition(baseSetName, out var definition)) return 0f;

            var skills = player.GetSkills();
            EnsureRegistered(skills);
            return Mathf.Max(0f, skills.GetSkillLevel(definition.SkillType) + GetActiveMagicSkillBonus(player, definition));
        }

        internal static float GetLocalSkillLevel(string baseSetName)
        {
            return GetSkillLevel(Player.m_localPlayer, baseSetName);
        }

        /// <summary>
        /// Zero or negative factors and unknown names are ignored. Registration runs first so
        /// player.RaiseSkill finds a skill entry for the type.
        /// </summary>
        internal static void RaiseSkill(Player player, string baseSetName, float factor)
        {
            if (player == null || factor <= 0f) return;
            if (!TryGetDefinition(baseSetName, out var definition)) return;

            var skills = player.GetSkills();
            EnsureRegistered(skills);
            player.RaiseSkill(definition.SkillType, factor);
        }

        /// <summary>
        /// True only when the matched definition has a non-empty effect type; a type that matches
        /// no definition gives null and false.
        /// </summary>
        internal static bool TryGetMagicEffectType(Skills.SkillType skillType, out string effectType)
        {
            foreach (var definition in Definitions)
            {
                if (definition.SkillType != skillType) continue;
                effectType = definition.MagicEffectType;
                return !string.IsNullOrEmpty(effectType);
            }

            effectType = null;
            return false;
        }

        /// <summary>
        /// Overload by skill type; any type that is not a class skill returns 0.
        /// </summary>
        internal static float GetActiveMagicSkillBonus(Player player, Skills.SkillType skillType)
        {
            foreach (var definition in Definitions)
                if (definition.SkillType == skillType) return GetActiveMagicSkillBonus(player, definition);
            return 0f;
        }

        /// <summary>
        /// Returns true for any matching name, even if the skill could not be created, so the
        /// Harmony prefix still skips the game's handler for that name. The level is clamped to
        /// 0–100: 95 + 20 gives 100, and 10 − 30 gives 0. The accumulator is cleared, so partial
        /// progress toward the next level is lost.
        /// </summary>
        internal static bool TryCheatRaiseSkill(Skills skills, string name, float value, bool showMessage)
        {
            if (!TryGetDefinition(name, out var definition)) return false;

            var skill = GetOrCreateSkill(skills, definition);
            if (skill == null) return true;
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            skill.m_accumulator = 0f;

            // The on-screen message shows the level cut to an integer, while the console line
            // shows one decimal.
            if (showMessage) ShowSkillChangedMessage(skills, definition, skill, "Skill increased {0}: {1}", "Skill {0} = {1:0.#}");
            return true;
        }

        /// <summary>
        /// Same return rule as TryCheatRaiseSkill: true for a matching name, so the game's reset is
        /// skipped for it.
        /// </summary>
        internal static bool TryCheatResetSkill(Skills skills, string name)
        {
            if (!TryGetDefinition(name, out var definition)) return false;
            ResetSkill(skills, definition, true);
            return true;
        }

        /// <summary>
        /// Called from the postfix after the game's own "all" handling. It uses the same 0–100
        /// clamp as a single raise but writes one console line instead of a message per skill.
        /// </summary>
        internal static void CheatRaiseAll(Skills skills, float value)
        {
            if (skills == null) return;
            foreach (var definition in Definitions)
            {
                var skill = GetOrCreateSkill(skills, definition);
                if (skill == null) continue;
                skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
                skill.m_accumulator = 0f;
            }

            Terminal.Log($"Class skills increased by {value:0.#}");
        }

        /// <summary>
        /// Resets each class skill without per-skill messages, then writes one console line.
        /// </summary>
        internal static void ResetAll(Skills skills)
        {
            if (skills == null) return;
            foreach (var definition in Definitions)
                ResetSkill(skills, definition, false);

            Terminal.Log("Class skills reset");
        }

        /// <summary>
        /// Input is normalized like the aliases, so "Solomon Kane", "solomon-kane" and
        /// "SOLOMONKANE" all become "solomonkane" and match the Hellsyng entry.
        /// </summary>
        private static bool TryGetDefinition(string value, out ClassSkillDefinition definition)
        {
            var normalized = Normalize(value);
            foreach (var candidate in Definitions)
            {
                if (!candidate.Matches(normalized)) continue;
                definition = candidate;
                return true;
            }

            definition = null;
            return false;
        }

        /// <summary>
        /// Returns null when either argument is null or the private dictionary cannot be read. An
        /// entry that exists with a null m_info is repaired in place, not replaced.
        /// </summary>
        private static Skills.Skill GetOrCreateSkill(Skills skills, ClassSkillDefinition definition)
        {
            if (skills == null || definition == null) return null;
            EnsureRegistered(skills);

            var skillData = SkillDataField != null ? SkillDataField.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill> : null;
            if (skillData == null) return null;
            if (skillData.TryGetValue(definition.SkillType, out var skill))
            {
                if (skill.m_info == null) skill.m_info = FindOrCreateSkillDef(skills, definition);
                return skill;
            }

            var skillDef = FindOrCreateSkillDef(skills, definition);
            skill = new Skills.Skill(skillDef);
            skillData[definition.SkillType] = skill;
            return skill;
        }

        /// <summary>
        /// On an existing def, the icon, description and increase step are overwritten on every
        /// call, so they follow the current icons and the current Swords step. A null m_skills list
        /// is created first.
        /// </summary>
        private static Skills.SkillDef FindOrCreateSkillDef(Skills skills, ClassSkillDefinition definition)
        {
            if (skills.m_skills == null) skills.m_skills = new List<Skills.SkillDef>();

            foreach (var existing in skills.m_skills)
            {
                if (existing == null || existing.m_skill != definition.SkillType) continue;
                existing.m_icon = definition.Icon;
                existing.m_description = definition.Description;
                existing.m_increseStep = GetReferenceIncreaseStep(skills);
                return existing;
            }

            var skillDef = new Skills.SkillDef
            {
                m_skill = definition.SkillType,
                m_icon = definition.Icon,
                m_description = definition.Description,
                m_increseStep = GetReferenceIncreaseStep(skills)
            };

            skills.m_skills.Add(skillDef);
            return skillDef;
        }

        /// <summary>
        /// Class skills copy the Swords increase step so they level at the same rate. When Swords
        /// is missing or its step is not positive, the step is 1.
        /// </summary>
        private static float GetReferenceIncreaseStep(Skills skills)
        {
            if (skills != null && skills.m_skills != null)
            {
                foreach (var skill in skills.m_skills)
                {
                    if (skill == null || skill.m_skill != Skills.SkillType.Swords || skill.m_increseStep <= 0f) continue;
                    return skill.m_increseStep;
                }
            }

            return 1f;
        }

        /// <summary>
        /// An existing Skill is never replaced, so its stored level and accumulator are kept; only
        /// a missing m_info is filled in.
        /// </summary>
        private static void EnsureSkillData(Skills skills, Skills.SkillType skillType, Skills.SkillDef skillDef)
        {
            var skillData = SkillDataField != null ? SkillDataField.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill> : null;
            if (skillData == null || skillDef == null) return;
            if (skillData.TryGetValue(skillType, out var skill))
            {
                if (skill.m_info == null) skill.m_info = skillDef;
                return;
            }

            skillData[skillType] = new Skills.Skill(skillDef);
        }

        /// <summary>
        /// Zeroes both level and accumulator, so no partial progress remains after a reset.
        /// </summary>
        private static void ResetSkill(Skills skills, ClassSkillDefinition definition, bool showMessage)
        {
            var skill = GetOrCreateSkill(skills, definition);
            if (skill == null) return;
            skill.m_level = 0f;
            skill.m_accumulator = 0f;

            if (showMessage) ShowSkillChangedMessage(skills, definition, skill, "{0} reset", "Skill {0} reset");
        }

        /// <summary>
        /// The top-left message appears only when a local player exists; the console line is always
        /// written.
        /// </summary>
        private static void ShowSkillChangedMessage(Skills skills, ClassSkillDefinition definition, Skills.Skill skill, string playerFormat, string consoleFormat)
        {
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, string.Format(playerFormat, definition.DisplayName, (int)skill.m_level), 0, definition.Icon, false);

            Terminal.Log(string.Format(consoleFormat, definition.DisplayName, skill.m_level));
        }

        /// <summary>
        /// Maps "skill_" plus the type number to the display name; for example, "skill_1104"
        /// becomes "Hellsyng". Any exception, including one thrown by the reflected call, is logged
        /// as a warning and caught, so a failure leaves names untranslated without throwing to the
        /// caller.
        /// </summary>
        private static void RegisterLocalization()
        {
            try
            {
                var localization = Localization.instance;
                if (localization == null || AddWordMethod == null) return;

                foreach (var definition in Definitions)
                {
                    AddWordMethod.Invoke(localization, new object[] { "skill_" + GetSkillToken(definition.SkillType), definition.DisplayName });
                    RegisterMagicEffectLocalization(localization, definition);
                }
            }
            catch (Exception ex)
            {
                if (EpicLootRaritySetsPlugin.Log != null)
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not register class skill localization. " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Keys use the effect type in lower case; for example, AddHeimdallSkill gives
        /// "mod_epicloot_me_addheimdallskill_name". The display text keeps a {0} placeholder for
        /// the effect value.
        /// </summary>
        private static void RegisterMagicEffectLocalization(Localization localization, ClassSkillDefinition definition)
        {
            if (localization == null || definition == null || string.IsNullOrEmpty(definition.MagicEffectType)) return;

            var prefix = "mod_epicloot_me_" + definition.MagicEffectType.ToLowerInvariant();
            AddWordMethod.Invoke(localization, new object[] { prefix + "_name", "Add " + definition.DisplayName + " Skill" });
            AddWordMethod.Invoke(localization, new object[] { prefix + "_display", "Habilidad " + definition.DisplayName + " +{0}" });
            AddWordMethod.Invoke(localization, new object[] { prefix + "_desc", "Aumenta el nivel efectivo de la skill de clase " + definition.DisplayName + " en +<b><color=yellow>X</color></b>. Esto puede hacer que el escalado de clase supere el nivel 100." });
            AddWordMethod.Invoke(localization, new object[] { prefix + "_prefix1", "de " + definition.DisplayName });
            AddWordMethod.Invoke(localization, new object[] { prefix + "_suffix1", definition.DisplayName });
        }

        /// <summary>
        /// Asks Epic Loot for the player's total active value of this effect with scale 1. Negative
        /// totals are floored at 0, and any exception is logged and counted as 0, so a level read
        /// never fails because of the bonus.
        /// </summary>
        private static float GetActiveMagicSkillBonus(Player player, ClassSkillDefinition definition)
        {
            if (player == null || definition == null || string.IsNullOrEmpty(definition.MagicEffectType)) return 0f;

            try
            {
                return Mathf.Max(0f, player.GetTotalActiveMagicEffectValue(definition.MagicEffectType, 1f, null));
            }
            catch (Exception ex)
            {
                if (EpicLootRaritySetsPlugin.Log != null)
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not read class skill magic effect " + definition.MagicEffectType + ". " + ex.GetBaseException().Message);
                return 0f;
            }
        }

        /// <summary>
        /// A missing resource, bytes that will not decode, or any exception all produce the
        /// fallback icon instead of null.
        /// </summary>
        private static Sprite LoadIcon(string fileName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(IconResourcePrefix + fileName))
                {
                    if (stream == null) return CreateFallbackIcon(fileName);
                    var bytes = new byte[stream.Length];
                    var offset = 0;
                    // Read may return fewer bytes than asked for, so the loop continues until the
                    // buffer is full. It stops early if the stream returns no more bytes.
                    while (offset < bytes.Length)
                    {
                        var read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }

                    // The 2×2 size is only a placeholder, because LoadImage resizes the texture to
                    // the image. Point filtering keeps small icons from blurring when scaled.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = Path.GetFileNameWithoutExtension(fileName),
                        filterMode = FilterMode.Point
                    };

                    if (!ImageConversion.LoadImage(texture, bytes)) return CreateFallbackIcon(fileName);
                    return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                if (EpicLootRaritySetsPlugin.Log != null)
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not load class skill icon " + fileName + ". " + ex.GetBaseException().Message);
                return CreateFallbackIcon(fileName);
            }
        }

        /// <summary>
        /// Builds a 16×16 solid-colour square, named after the missing file so it can be told apart
        /// from a real icon.
        /// </summary>
        private static Sprite CreateFallbackIcon(string name)
        {
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            var pixels = new Color32[16 * 16];
            for (var i = 0; i < pixels.Length; ++i)
                pixels[i] = new Color32(90, 140, 210, 220);
            texture.SetPixels32(pixels);
            texture.Apply();
            texture.name = "ClassSkillFallback_" + name;
            return Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// The numeric value as text; for example, Moonvein gives "1108". This token is shared by
        /// translation keys and aliases.
        /// </summary>
        private static string GetSkillToken(Skills.SkillType skillType)
        {
            return ((int)skillType).ToString();
        }

        /// <summary>
        /// Keeps only letters and digits, with non-ASCII letters kept too, then lowercases. Null or
        /// empty input gives an empty string, which Matches always rejects.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var chars = value.Where(char.IsLetterOrDigit).ToArray();
            return new string(chars).ToLowerInvariant();
        }

        /// <summary>
        /// Icon is the one mutable field and is set by Initialize. The alias set always holds the
        /// normalized base set name, display name and numeric token, plus any extra aliases.
        /// </summary>
        private sealed class ClassSkillDefinition
        {
            internal readonly string BaseSetName;
            internal readonly string DisplayName;
            internal readonly Skills.SkillType SkillType;
            internal readonly string IconFile;
            internal readonly string Description;
            internal readonly string MagicEffectType;
            internal readonly HashSet<string> Aliases;
            internal Sprite Icon;

            internal ClassSkillDefinition(string baseSetName, string displayName, Skills.SkillType skillType, string iconFile, string description, string magicEffectType, params string[] aliases)
            {
                BaseSetName = baseSetName;
                DisplayName = displayName;
                SkillType = skillType;
                IconFile = iconFile;
                Description = description;
                MagicEffectType = magicEffectType;
                var aliasSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                aliasSet.Add(Normalize(baseSetName));
                aliasSet.Add(Normalize(displayName));
                aliasSet.Add(GetSkillToken(skillType));
                Aliases = aliasSet;
                // A null params array is treated as empty.
                foreach (var alias in aliases ?? new string[0])
                    Aliases.Add(Normalize(alias));
            }

            internal bool Matches(string normalized)
            {
                return !string.IsNullOrEmpty(normalized) && Aliases.Contains(normalized);
            }
        }
    }

    /// <summary>
    /// Runs after Awake so a fresh Skills instance already holds the class skill defs and entries.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "Awake")]
    internal static class ClassSkillRegistrationAwakePatch
    {
        private static void Postfix(Skills __instance)
        {
            ClassSkillManager.EnsureRegistered(__instance);
        }
    }

    /// <summary>
    /// Runs after Load so the class skill entries and their m_info exist once loading is done.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "Load")]
    internal static class ClassSkillRegistrationLoadPatch
    {
        private static void Postfix(Skills __instance)
        {
            ClassSkillManager.EnsureRegistered(__instance);
        }
    }

    /// <summary>
    /// Runs before the list is built, so class skills are registered before the list is read.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "GetSkillList")]
    internal static class ClassSkillRegistrationListPatch
    {
        private static void Prefix(Skills __instance)
        {
            ClassSkillManager.EnsureRegistered(__instance);
        }
    }

    [HarmonyPatch(typeof(Skills), "IsSkillValid")]
    internal static class ClassSkillValidityPatch
    {
        /// <summary>
        /// For class skill types, reports the type as valid and skips the original check; all other
        /// types run the original check unchanged.
        /// </summary>
        private static bool Prefix(Skills.SkillType type, ref bool __result)
        {
            if (!ClassSkillManager.IsClassSkill(type)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Skills), "CheatRaiseSkill")]
    internal static class ClassSkillCheatRaisePatch
    {
        /// <summary>
        /// Skips the game's handler only when the name matches a class skill. Other names,
        /// including "all", go to the game as before.
        /// </summary>
        private static bool Prefix(Skills __instance, string name, float value, bool showMessage)
        {
            return !ClassSkillManager.TryCheatRaiseSkill(__instance, name, value, showMessage);
        }

        /// <summary>
        /// "all" matches no class skill alias, so the game's handler has already run, and this then
        /// raises the class skills as well.
        /// </summary>
        private static void Postfix(Skills __instance, string name, float value)
        {
            if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
                ClassSkillManager.CheatRaiseAll(__instance, value);
        }
    }

    [HarmonyPatch(typeof(Skills), "CheatResetSkill")]
    internal static class ClassSkillCheatResetPatch
    {
        /// <summary>
        /// Same routing as the raise patch: a matching name is handled here and the game's reset is
        /// skipped.
        /// </summary>
        private static bool Prefix(Skills __instance, string name)
        {
            return !ClassSkillManager.TryCheatResetSkill(__instance, name);
        }

        private static void Postfix(Skills __instance, string name)
        {
            if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
                ClassSkillManager.ResetAll(__instance);
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillFactor))]
    internal static class ClassSkillMagicEffectSkillFactorPatch
    {
        /// <summary>
        /// Changes only the local player's Skills, and only for class skill types. It adds the
        /// bonus divided by 100 with no cap; for example, a factor of 0.40 with a bonus of 15
        /// becomes 0.55, and the result can go above 1.
        /// </summary>
        private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            var player = Player.m_localPlayer;
            if (__instance == null || player == null || player.GetSkills() != __instance) return;
            if (!ClassSkillManager.IsClassSkill(skillType)) return;
            __result += ClassSkillManager.GetActiveMagicSkillBonus(player, skillType) / 100f;
        }
    }
}
