/*
 * Runs a Lightning Strike ability from the NorseDemigods types through reflection, with its costs
 * and cooldown zeroed, its damage entries set to zero, and its area and range taken from this
 * plugin's Frostbrand settings. EnsureInitialized resolves the needed types, fields and methods
 * once and records whether all of them exist. TryLightningStrike then builds an ability instance,
 * binds its config and clears its costs. It overwrites the ability's static config entries,
 * invokes the ability and restores the saved entries. While the invocation runs, a depth counter
 * lets other code detect the cast through IsBridgeExecuting, and failures are logged at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class NorseThorAbilityBridge
    {
        /// <summary>
        /// _initialized is set before resolution begins, so a failed or partial lookup is never
        /// retried; _available holds the result that every later call returns.
        /// </summary>
        private static bool _initialized;
        private static bool _available;
        private static bool _loggedFailure;
        /// <summary>
        /// A counter rather than a flag, so a nested run that ends inside another run does not
        /// clear the state the outer run still needs.
        /// </summary>
        private static int _bridgeExecutionDepth;
        private static Type _abilityLightningStrikeType;
        private static Type _abilityParametersType;
        private static Type _abilityTypeType;
        private static Type _demigodType;
        private static Type _demigodAbilityType;
        private static FieldInfo _parametersAbilityTypeField;
        private static FieldInfo _parametersSkillTypesField;
        private static FieldInfo _parametersPropertiesField;
        private static FieldInfo _energyRequiredField;
        private static FieldInfo _energyCostField;
        private static FieldInfo _eitrCostField;
        private static FieldInfo _cooldownField;
        private static MethodInfo _executeMethod;
        private static MethodInfo _startAttackMethod;
        /// <summary>
        /// Boxed value of the AbilityType enum picked by ParseAbilitySlot; it is held as object
        /// because that enum type is known only at run time.
        /// </summary>
        private static object _abilitySlotType;
        /// <summary>
        /// Cached only once the file has been opened; the fallback plugin config is not cached, so
        /// each call checks for the file again while it is absent.
        /// </summary>
        private static ConfigFile _norseConfig;

        internal static bool IsBridgeExecuting
        {
            get { return _bridgeExecutionDepth > 0; }
        }

        /// <summary>
        /// Returns true when the ability ran without throwing. A null player returns false with
        /// reason left null; any other failure sets a fixed message.
        /// </summary>
        internal static bool TryLightningStrike(Player player, out string reason)
        {
            reason = null;
            if (player == null || !EnsureInitialized(out reason))
            {
                return false;
            }

            try
            {
                object ability = CreateAbility(_abilityLightningStrikeType, _abilitySlotType);
                SetupConfigs(ability, _abilityLightningStrikeType, "Ability Lightning Strike");
                NeutralizeNorseCosts(ability);
                // Values are read before any overwrite so the finally block can put back what was
                // configured; entries that cannot be read are not captured and so are not
                // restored.
                Dictionary<string, object> savedConfigValues = CaptureConfigEntryValues(
                    _abilityLightningStrikeType,
                    "AoeExplosionDamageRange",
                    "BaseDamage",
                    "DamagePerLevel",
                    "LightningStrikeRange",
                    "AbilityEitrCost",
                    "EnergyRegenerationChance",
                    "InfusedAbilityEitrCostReduction",
                    "InfusedLightningStrikeChance");
                try
                {
                    // Radius and range settings are clamped to at least 1 and rounded, e.g. 3.6
                    // becomes 4 and 0.4 becomes 1; SetConfigEntryValue then converts the number to
                    // the entry's own type.
                    SetConfigEntryValue(_abilityLightningStrikeType, "AoeExplosionDamageRange", Mathf.RoundToInt(Mathf.Max(1f, EpicLootRaritySetsPlugin.FrostbrandLightningChannelRadius.Value)));
                    // Damage, eitr cost, regeneration chance and infused entries are set to zero
                    // only for the duration of this call; the outer finally restores them.
                    SetConfigEntryValue(_abilityLightningStrikeType, "BaseDamage", 0f);
                    SetConfigEntryValue(_abilityLightningStrikeType, "DamagePerLevel", 0f);
                    SetConfigEntryValue(_abilityLightningStrikeType, "LightningStrikeRange", Mathf.RoundToInt(Mathf.Max(1f, EpicLootRaritySetsPlugin.FrostbrandLightningChannelRange.Value)));
                    SetConfigEntryValue(_abilityLightningStrikeType, "AbilityEitrCost", 0);
                    SetConfigEntryValue(_abilityLightningStrikeType, "EnergyRegenerationChance", 0);
                    SetConfigEntryValue(_abilityLightningStrikeType, "InfusedAbilityEitrCostReduction", 0);
                    SetConfigEntryValue(_abilityLightningStrikeType, "InfusedLightningStrikeChance", 0);
                    // Depth is raised only around the invocation, and the inner finally lowers it
                    // even when Invoke throws, so IsBridgeExecuting cannot stay true after a
                    // failed cast.
                    _bridgeExecutionDepth++;
                    try
                    {
                        // StartAttack is preferred and receives a null Attack argument; the
                        // parameterless Execute is the fallback, and EnsureInitialized guarantees
                        // at least one of them was found.
                        if (_startAttackMethod != null)
                        {
                            _startAttackMethod.Invoke(ability, new object[] { null });
                        }
                        else
                        {
                            _executeMethod.Invoke(ability, null);
                        }
                    }
                    finally
                    {
                        _bridgeExecutionDepth--;
                    }
                }
                finally
                {
                    // Runs whether or not the cast threw, so the overwritten entries do not
                    // outlive this call.
                    RestoreConfigEntryValues(_abilityLightningStrikeType, savedConfigValues);
                }

                return true;
            }
            catch (Exception ex)
            {
                reason = "Norse Thor Lightning Strike failed.";
                LogFailure(reason, ex);
                return false;
            }
        }

        /// <summary>
        /// Does the reflection lookups on the first call only; later calls return the cached
        /// availability and, when it is false, the same fixed reason.
        /// </summary>
        private static bool EnsureInitialized(out string reason)
        {
            reason = null;
            if (_initialized)
            {
                if (!_available)
                {
                    reason = "Norse Thor Lightning Strike unavailable.";
                }

                return _available;
            }

            // Set first so that an early return or an exception still marks initialization as
            // done, leaving _available false for good.
            _initialized = true;

            try
            {
                _abilityLightningStrikeType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.Abilities.AbilityLightningStrike");
                _abilityParametersType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.DemigodAbility+AbilityParametersStruct");
                _abilityTypeType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.DemigodAbility+AbilityType");
                _demigodType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.Demigod");
                _demigodAbilityType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.DemigodAbility");

                // _demigodType is not required; CreateAbility falls back to a constructor that
                // takes only the parameters when it is missing.
                if (_abilityLightningStrikeType == null || _abilityParametersType == null || _abilityTypeType == null || _demigodAbilityType == null)
                {
                    reason = "Norse Thor Lightning Strike unavailable.";
                    return false;
                }

                _parametersAbilityTypeField = _abilityParametersType.GetField("AbilityType", BindingFlags.Public | BindingFlags.Instance);
                _parametersSkillTypesField = _abilityParametersType.GetField("SkillTypes", BindingFlags.Public | BindingFlags.Instance);
                _parametersPropertiesField = _abilityParametersType.GetField("Properties", BindingFlags.Public | BindingFlags.Instance);
                // Backing fields are looked up by name so the values can be written directly,
                // bypassing any property setter.
                _energyRequiredField = _demigodAbilityType.GetField("<EnergyRequired>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                _energyCostField = _demigodAbilityType.GetField("<EnergyCost>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                _eitrCostField = _demigodAbilityType.GetField("<EitrCost>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                _cooldownField = _demigodAbilityType.GetField("<Cooldown>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                _executeMethod = _abilityLightningStrikeType.GetMethod("Execute", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                _startAttackMethod = _abilityLightningStrikeType.GetMethod("StartAttack", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Attack) }, null);

                // Names are tried in order, so SLOT_2 is used whenever the enum defines it, then
                // SLOT_1, SLOT_3 and SPECIAL_ATTACK.
                _abilitySlotType = ParseAbilitySlot("SLOT_2", "SLOT_1", "SLOT_3", "SPECIAL_ATTACK");
                // Every field that CreateAbility and NeutralizeNorseCosts write must exist, plus
                // at least one entry method and a slot; otherwise the bridge stays off for as long
                // as the static state lives.
                _available =
                    _parametersAbilityTypeField != null &&
                    _parametersSkillTypesField != null &&
                    _parametersPropertiesField != null &&
                    _energyRequiredField != null &&
                    _energyCostField != null &&
                    _eitrCostField != null &&
                    _cooldownField != null &&
                    (_startAttackMethod != null || _executeMethod != null) &&
                    _abilitySlotType != null;
                if (!_available)
                {
                    reason = "Norse Thor Lightning Strike unavailable.";
                }

                return _available;
            }
            catch (Exception ex)
            {
                reason = "Norse Thor Lightning Strike unavailable.";
                LogFailure(reason, ex);
                return false;
            }
        }

        /// <summary>
        /// Enum.Parse throws on unknown names and matches case-sensitively by default, so each
        /// failure is swallowed and the next name tried; null means none matched.
        /// </summary>
        private static object ParseAbilitySlot(params string[] names)
        {
            foreach (string name in names)
            {
                try
                {
                    return Enum.Parse(_abilityTypeType, name);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Fills a parameters instance with the slot, a one-element skill array holding the
        /// Frostbrand skill, and a fresh properties object, then constructs the ability. Keeping
        /// the instance as a single object matters if the parameters type is a value type: each
        /// SetValue then writes into the same boxed copy that the constructor receives.
        /// </summary>
        private static object CreateAbility(Type abilityType, object abilitySlot)
        {
            object parameters = Activator.CreateInstance(_abilityParametersType);
            Array skillTypes = Array.CreateInstance(typeof(Skills.SkillType), 1);
            skillTypes.SetValue(ClassSkillManager.Frostbrand, 0);

            _parametersAbilityTypeField.SetValue(parameters, abilitySlot);
            _parametersSkillTypesField.SetValue(parameters, skillTypes);
            _parametersPropertiesField.SetValue(parameters, CreateAbilityProperties(abilityType));

            // The (Player, Demigod, parameters) constructor is tried first when the Demigod type
            // resolved; the demigod argument is the local player's component of that type, or null
            // if there is no local player.
            ConstructorInfo ctor = _demigodType != null
                ? abilityType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Player), _demigodType, _abilityParametersType }, null)
                : null;
            if (ctor != null)
            {
                object demigod = Player.m_localPlayer != null && _demigodType != null
                    ? Player.m_localPlayer.GetComponent(_demigodType)
                    : null;
                return ctor.Invoke(new object[] { Player.m_localPlayer, demigod, parameters });
            }

            // If this constructor is also missing, ctor is null, the call throws, and
            // TryLightningStrike reports the failure.
            ctor = abilityType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { _abilityParametersType }, null);
            return ctor.Invoke(new[] { parameters });
        }

        /// <summary>
        /// Returns a new instance of the ability's nested AbilityProperty type, or null when there
        /// is none, in which case the Properties field is set to null.
        /// </summary>
        private static object CreateAbilityProperties(Type abilityType)
        {
            Type propertiesType = abilityType != null
                ? abilityType.GetNestedType("AbilityProperty", BindingFlags.Public | BindingFlags.NonPublic)
                : null;
            if (propertiesType == null)
            {
                return null;
            }

            return Activator.CreateInstance(propertiesType);
        }

        /// <summary>
        /// Prefers an instance SetupConfigs(ConfigFile, string) on the ability's runtime type, then
        /// a non-public static method of that name on abilityType; if neither exists nothing is
        /// bound.
        /// </summary>
        private static void SetupConfigs(object ability, Type abilityType, string category)
        {
            MethodInfo instanceMethod = ability != null
                ? ability.GetType().GetMethod("SetupConfigs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ConfigFile), typeof(string) }, null)
                : null;
            if (instanceMethod != null)
            {
                instanceMethod.Invoke(ability, new object[] { GetNorseConfig(), category });
                return;
            }

            MethodInfo staticMethod = abilityType != null
                ? abilityType.GetMethod("SetupConfigs", BindingFlags.Static | BindingFlags.NonPublic)
                : null;
            if (staticMethod != null)
            {
                staticMethod.Invoke(null, new object[] { GetNorseConfig(), category });
            }
        }

        /// <summary>
        /// Writes the Value property of the object held in a static field, converting with
        /// Convert.ChangeType so that, for example, an int 0 becomes 0f for a float entry. A
        /// missing field, a read-only Value or a failed conversion leaves the entry unchanged
        /// without error.
        /// </summary>
        private static void SetConfigEntryValue(Type abilityType, string fieldName, object value)
        {
            try
            {
                FieldInfo configField = abilityType != null
                    ? abilityType.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    : null;
                object configEntry = configField != null ? configField.GetValue(null) : null;
                PropertyInfo valueProperty = configEntry != null ? configEntry.GetType().GetProperty("Value") : null;
                if (valueProperty != null && valueProperty.CanWrite)
                {
                    object converted = Convert.ChangeType(value, valueProperty.PropertyType);
                    valueProperty.SetValue(configEntry, converted, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The ordinal comparer keeps keys exact matches of the field names; a repeated name
        /// overwrites its earlier value.
        /// </summary>
        private static Dictionary<string, object> CaptureConfigEntryValues(Type abilityType, params string[] fieldNames)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (string fieldName in fieldNames)
            {
                object value;
                if (TryGetConfigEntryValue(abilityType, fieldName, out value))
                {
                    values[fieldName] = value;
                }
            }

            return values;
        }

        /// <summary>
        /// Returns false when the field, the entry or its Value property is missing, or when
        /// reading throws; value stays null in those cases.
        /// </summary>
        private static bool TryGetConfigEntryValue(Type abilityType, string fieldName, out object value)
        {
            value = null;
            try
            {
                FieldInfo configField = abilityType != null
                    ? abilityType.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    : null;
                object configEntry = configField != null ? configField.GetValue(null) : null;
                PropertyInfo valueProperty = configEntry != null ? configEntry.GetType().GetProperty("Value") : null;
                if (valueProperty == null)
                {
                    return false;
                }

                value = valueProperty.GetValue(configEntry, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each write goes through SetConfigEntryValue, so a value that cannot be restored is
        /// skipped silently.
        /// </summary>
        private static void RestoreConfigEntryValues(Type abilityType, Dictionary<string, object> values)
        {
            if (values == null)
            {
                return;
            }

            foreach (KeyValuePair<string, object> item in values)
            {
                SetConfigEntryValue(abilityType, item.Key, item.Value);
            }
        }

        /// <summary>
        /// Opens NorseDemigods.cfg from the BepInEx config folder when it exists; if it is missing
        /// or opening throws, the plugin's own config is returned.
        /// </summary>
        private static ConfigFile GetNorseConfig()
        {
            if (_norseConfig != null)
            {
                return _norseConfig;
            }

            try
            {
                string path = Path.Combine(Paths.ConfigPath, "NorseDemigods.cfg");
                if (File.Exists(path))
                {
                    _norseConfig = new ConfigFile(path, true);
                    return _norseConfig;
                }
            }
            catch
            {
            }

            return EpicLootRaritySetsPlugin.PluginConfig;
        }

        /// <summary>
        /// The three costs are boxed as int and the cooldown as float; FieldInfo.SetValue does not
        /// convert between numeric types, so these must match the declared field types.
        /// </summary>
        private static void NeutralizeNorseCosts(object ability)
        {
            _energyRequiredField.SetValue(ability, 0);
            _energyCostField.SetValue(ability, 0);
            _eitrCostField.SetValue(ability, 0);
            _cooldownField.SetValue(ability, 0f);
        }

        /// <summary>
        /// Only the first failure is logged, and only once a log exists; later failures still set
        /// reason but stay silent.
        /// </summary>
        private static void LogFailure(string reason, Exception ex)
        {
            if (_loggedFailure || EpicLootRaritySetsPlugin.Log == null)
            {
                return;
            }

            _loggedFailure = true;
            EpicLootRaritySetsPlugin.Log.LogWarning(reason + " " + ex.GetBaseException().Message);
        }
    }
}
