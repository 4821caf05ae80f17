/*
 * Runs an externally defined Water Sphere ability through reflection for a player, and adds a
 * pull-and-root effect around the spheres it spawns. TryWaterSphere first resolves the reflected
 * members once through EnsureInitialized. It then aims along the camera ray, builds the ability
 * with zeroed costs, registers an ActiveWaterSphere record, runs Execute and retargets the
 * spheres. Update, called with a time delta, advances each registered ability, samples its sphere
 * positions, pulls and roots nearby enemies on a fixed tick, and stops the ability when its time
 * runs out or its spheres disappear. All state is static: the reflection handles, the active-cast
 * list and the one shared root status effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class NorseWaterSphereBridge
    {
        /// <summary>
        /// The name is assigned to the shared root effect's Unity object, and the category is
        /// copied onto any existing instance when the root is refreshed.
        /// </summary>
        private const string WaterSphereRootBuffName = "LorvirixWaterSphereRoot";
        private const string WaterSphereRootBuffCategory = "LorvirixWaterSphereRoot";
        /// <summary>
        /// Lifetime of the root effect. Each pull tick resets the effect's elapsed time, so an
        /// enemy stays rooted while it is in range and is released about 0.55 s after it leaves.
        /// </summary>
        private const float WaterSphereRootRefreshSeconds = 0.55f;
        /// <summary>
        /// Minimum time gathered before one pull step runs. With 60 fps frames of about 0.0167 s, a
        /// step fires every 6th frame, once 0.1 s has built up.
        /// </summary>
        private const float WaterSpherePullTickSeconds = 0.1f;
        /// <summary>
        /// How far short of a sphere's centre a pulled enemy is held, measured along the line from
        /// the enemy to the sphere.
        /// </summary>
        private const float WaterSphereHoldDistance = 1.15f;

        /// <summary>
        /// One entry per cast started by TryWaterSphere. Update removes entries that time out, lose
        /// their spheres or throw, and TryGetManagedScaledDamage looks entries up by their ability
        /// object.
        /// </summary>
        private static readonly List<ActiveWaterSphere> ActiveWaterSpheres = new List<ActiveWaterSphere>();
        private static readonly FieldInfo SpeedModifierField = AccessTools.Field(typeof(SE_Stats), "m_speedModifier");
        private static readonly FieldInfo StatusEffectTimeField = AccessTools.Field(typeof(StatusEffect), "m_time");
        /// <summary>
        /// _initialized is set before reflection is attempted, so any lookup failure is final for
        /// the session, and _available caches the result.
        /// </summary>
        private static bool _initialized;
        private static bool _available;
        /// <summary>
        /// Set by the first logged failure. After that, no further failure of any kind is written
        /// to the log.
        /// </summary>
        private static bool _loggedFailure;
        /// <summary>
        /// Nesting counters rather than flags, so a re-entrant Execute or Update call does not
        /// clear the state while an outer call is still running.
        /// </summary>
        private static int _bridgeExecutionDepth;
        private static int _bridgeUpdateDepth;
        private static Type _abilityWaterSphereType;
        private static Type _abilityParametersType;
        private static Type _abilityTypeType;
        private static Type _demigodType;
        private static ConstructorInfo _constructorWithPlayer;
        private static ConstructorInfo _constructorSimple;
        private static FieldInfo _parametersAbilityTypeField;
        private static FieldInfo _parametersSkillTypesField;
        private static FieldInfo _parametersPropertiesField;
        private static FieldInfo _energyRequiredField;
        private static FieldInfo _energyCostField;
        private static FieldInfo _eitrCostField;
        private static FieldInfo _cooldownField;
        private static FieldInfo _waterSphereListField;
        private static FieldInfo _sphereFxField;
        private static FieldInfo _sphereTargetCharacterField;
        private static FieldInfo _sphereTargetPointField;
        private static MethodInfo _setupConfigsMethod;
        private static MethodInfo _executeMethod;
        private static MethodInfo _updateMethod;
        private static MethodInfo _stopMethod;
        private static MethodInfo _baseAIIsEnemyMethod;
        /// <summary>
        /// Boxed value of the ability-type enum member SLOT_2. CreateAbility writes it into every
        /// parameters object.
        /// </summary>
        private static object _slotTwoAbilityType;
        /// <summary>
        /// Cached only once the dedicated config file has been found and opened. Until then,
        /// GetNorseConfig checks for the file again on every call.
        /// </summary>
        private static ConfigFile _norseConfig;
        /// <summary>
        /// Created lazily and shared by every rooted character and every cast.
        /// </summary>
        private static StatusEffect _waterSphereRootBuff;

        /// <summary>
        /// True only while InvokeBridgeExecute is inside the reflected Execute call.
        /// </summary>
        internal static bool IsBridgeExecuting
        {
            get { return _bridgeExecutionDepth > 0; }
        }

        /// <summary>
        /// True only while Update is inside the reflected per-ability Update call.
        /// </summary>
        internal static bool IsBridgeUpdating
        {
            get { return _bridgeUpdateDepth > 0; }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt(i) never shifts an entry that has not been visited yet.
        /// Returns at once when nothing is active, so reflection is never resolved without a cast.
        /// </summary>
        internal static void Update(float dt)
        {
            if (ActiveWaterSpheres.Count == 0)
            {
                return;
            }

            string failureReason;
            if (!EnsureInitialized(out failureReason))
            {
                // If reflection is unusable, the records are dropped without calling Stop, because
                // the Stop handle may not exist.
                ActiveWaterSpheres.Clear();
                return;
            }

            for (int i = ActiveWaterSpheres.Count - 1; i >= 0; i--)
            {
                ActiveWaterSphere activeSphere = ActiveWaterSpheres[i];
                if (activeSphere == null || activeSphere.Owner == null || activeSphere.Ability == null)
                {
                    ActiveWaterSpheres.RemoveAt(i);
                    continue;
                }

                // Elapsed counts from registration and is the only clock compared against
                // MaxDuration.
                activeSphere.Elapsed += dt;

                try
                {
                    // The counter is decremented in the finally block, so an exception from the
                    // ability cannot leave IsBridgeUpdating stuck at true.
                    _bridgeUpdateDepth++;
                    try
                    {
                        _updateMethod.Invoke(activeSphere.Ability, new object[] { dt });
                    }
                    finally
                    {
                        _bridgeUpdateDepth--;
                    }

                    // Positions are sampled after the ability's own Update, so they reflect where
                    // its effect objects moved this frame. An empty result keeps the previous
                    // LastPositions and starts counting missing time instead.
                    List<Vector3> spherePositions = GetSpherePositions(activeSphere.Ability).ToList();
                    if (spherePositions.Count > 0)
                    {
                        activeSphere.SetPositions(spherePositions);
                        activeSphere.MissingPositionTime = 0f;
                    }
                    else
                    {
                        activeSphere.MissingPositionTime += dt;
                    }

                    // Time is gathered, and the whole gathered span is handed to the pull as its
                    // delta. For example, 0.05 + 0.05 + 0.02 gives one step with pullDt 0.12, then
                    // a reset to 0.
                    activeSphere.PullTickAccumulator += dt;
                    if (activeSphere.PullTickAccumulator >= WaterSpherePullTickSeconds)
                    {
                        float pullDt = activeSphere.PullTickAccumulator;
                        activeSphere.PullTickAccumulator = 0f;
                        // Stale LastPositions are still used to pull for up to 0.2 s after the
                        // spheres stop reporting. Past that point the pull pauses, though the
                        // record stays alive until 0.75 s.
                        if (activeSphere.HasPositions && activeSphere.MissingPositionTime <= 0.2f)
                        {
                            ApplyGravityPull(
                                activeSphere.Owner,
                                activeSphere.LastPositions,
                                activeSphere.PullRadius,
                                activeSphere.PullForce,
                                activeSphere.IconSet,
                                pullDt);
                        }
                    }

                    // There are three ways a cast ends. Elapsed reaches MaxDuration, which is
                    // never less than 1 s. The spheres have been missing for more than 0.75 s. Or
                    // no position was ever recorded and 0.75 s has passed. With MaxDuration 6, a
                    // sphere that keeps reporting stops at Elapsed ≥ 6.
                    if (activeSphere.Elapsed >= Mathf.Max(1f, activeSphere.MaxDuration)
                        || activeSphere.MissingPositionTime > 0.75f
                        || (!activeSphere.HasPositions && activeSphere.Elapsed > 0.75f))
                    {
                        Stop(activeSphere.Ability);
                        ActiveWaterSpheres.RemoveAt(i);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while handling one record stops and drops only that record.
                    // The loop then moves on to the remaining casts.
                    Stop(activeSphere.Ability);
                    ActiveWaterSpheres.RemoveAt(i);
                    LogFailure("Norse Water Sphere update failed.", ex);
                }
            }
        }

        /// <summary>
        /// Returns false with a reason when there is no player, when reflection is unusable, or
        /// when creating or executing the ability throws. On success the cast is registered, and
        /// Update drives it from then on.
        /// </summary>
        internal static bool TryWaterSphere(
            Player player,
            Skills.SkillType skillType,
            string skillName,
            string iconSet,
            float maxDuration,
            float pullRadius,
            float pullForce,
            out string reason)
        {
            reason = null;
            if (player == null)
            {
                reason = "Norse Water Sphere unavailable.";
                return false;
            }

            if (!EnsureInitialized(out reason))
            {
                return false;
            }

            try
            {
                Character aimedTarget;
                // The target is picked before the ability exists, using the configured range with
                // a floor of 1 m.
                Vector3 targetPoint = GetAimedTargetPoint(
                    player,
                    Mathf.Max(1f, GetConfiguredTargetMaxRange()),
                    out aimedTarget);
                // Setup order matters. Config values are applied first, then costs and cooldown
                // are zeroed, so a config value cannot put a cost back before Execute reads it.
                object ability = CreateAbility(player, skillType);
                SetupConfigs(ability);
                NeutralizeNorseCosts(ability);
                var activeSphere = new ActiveWaterSphere(player, ability, skillType, skillName, iconSet, maxDuration, pullRadius, pullForce);
                // The record is registered before Execute, so TryGetManagedScaledDamage can
                // already match this ability while Execute is running.
                ActiveWaterSpheres.Add(activeSphere);
                try
                {
                    InvokeBridgeExecute(ability);
                    // Retargeting runs after Execute and overwrites the target fields of every
                    // sphere the list holds at that point. The first position sample then seeds
                    // LastPositions, and it may be empty.
                    ApplyAimedTarget(ability, player, targetPoint, aimedTarget);
                    activeSphere.SetPositions(GetSpherePositions(ability).ToList());
                }
                catch
                {
                    // A failure after registration removes the record, then rethrows to the outer
                    // catch, which turns the failure into a false return and a logged reason.
                    ActiveWaterSpheres.Remove(activeSphere);
                    throw;
                }

                return true;
            }
            catch (Exception ex)
            {
                reason = "Norse Water Sphere failed.";
                LogFailure(reason, ex);
                return false;
            }
        }

        /// <summary>
        /// Resolves all reflected types, fields and methods once and caches the outcome. Only the
        /// constructor, the three parameter fields, the sphere list, the three sphere fields,
        /// Execute and Update are required. The SetupConfigs, Stop, cost fields and IsEnemy handles
        /// are optional, and every user of those checks them for null.
        /// </summary>
        private static bool EnsureInitialized(out string reason)
        {
            reason = null;
            if (_initialized)
            {
                if (!_available)
                {
                    reason = "Norse Water Sphere unavailable.";
                }

                return _available;
            }

            // Marked as initialized before any lookup, so a throwing lookup is not retried on
            // later calls.
            _initialized = true;
            try
            {
                _abilityWaterSphereType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.Abilities.AbilityWaterSphere");
                _abilityParametersType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.DemigodAbility+AbilityParametersStruct");
                _abilityTypeType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.DemigodAbility+AbilityType");
                _demigodType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.Demigod");
                Type demigodAbilityType = NorseDemigodsSuppression.FindNorseType("NorseDemigods.DemigodAbility");

                // The Demigod type is not part of this check. Without it, only the single-argument
                // constructor can be used.
                if (_abilityWaterSphereType == null
                    || _abilityParametersType == null
                    || _abilityTypeType == null
                    || demigodAbilityType == null)
                {
                    reason = "Norse Water Sphere unavailable.";
                    return false;
                }

                // This signature only matches when the Demigod type was found, which is why the
                // lookup depends on it.
                Type[] withPlayerArgs = new[] { typeof(Player), _demigodType, _abilityParametersType };
                _constructorWithPlayer = _demigodType != null
                    ? _abilityWaterSphereType.GetConstructor(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        withPlayerArgs,
                        null)
                    : null;
                _constructorSimple = _abilityWaterSphereType.GetConstructor(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { _abilityParametersType },
                    null);

                _parametersAbilityTypeField = _abilityParametersType.GetField(
                    "AbilityType",
                    BindingFlags.Instance | BindingFlags.Public);
                _parametersSkillTypesField = _abilityParametersType.GetField(
                    "SkillTypes",
                    BindingFlags.Instance | BindingFlags.Public);
                _parametersPropertiesField = _abilityParametersType.GetField(
                    "Properties",
                    BindingFlags.Instance | BindingFlags.Public);
                // Private fields on the base ability type are looked up by exact name and written
                // directly by NeutralizeNorseCosts. Any of them may be null.
                _energyRequiredField = demigodAbilityType.GetField(
                    "<EnergyRequired>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                _energyCostField = demigodAbilityType.GetField(
                    "<EnergyCost>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                _eitrCostField = demigodAbilityType.GetField(
                    "<EitrCost>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                _cooldownField = demigodAbilityType.GetField(
                    "<Cooldown>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                _waterSphereListField = _abilityWaterSphereType.GetField(
                    "WaterSphereList",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                var waterSphereType = _abilityWaterSphereType.GetNestedType(
                    "WaterSphere",
                    BindingFlags.Public | BindingFlags.NonPublic);
                _sphereFxField = waterSphereType != null
                    ? waterSphereType.GetField(
                        "fxWaterSphere",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    : null;
                _sphereTargetCharacterField = waterSphereType != null
                    ? waterSphereType.GetField(
                        "TargetCharacter",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    : null;
                _sphereTargetPointField = waterSphereType != null
                    ? waterSphereType.GetField(
                        "targetPoint",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    : null;
                _setupConfigsMethod = _abilityWaterSphereType.GetMethod(
                    "SetupConfigs",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(ConfigFile), typeof(string) },
                    null);
                _executeMethod = _abilityWaterSphereType.GetMethod(
                    "Execute",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);
                _updateMethod = _abilityWaterSphereType.GetMethod(
                    "Update",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(float) },
                    null);
                _stopMethod = demigodAbilityType.GetMethod(
                    "Stop",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    new[] { typeof(bool) },
                    null);
                _baseAIIsEnemyMethod = AccessTools.Method(
                    typeof(BaseAI),
                    "IsEnemy",
                    new[] { typeof(Character), typeof(Character) });
                // Enum.Parse throws if SLOT_2 does not exist. The catch below turns that into an
                // unavailable result.
                _slotTwoAbilityType = Enum.Parse(_abilityTypeType, "SLOT_2");

                // Either constructor is enough. Each field and method that later code dereferences
                // without a null check has to be present.
                _available = (_constructorWithPlayer != null || _constructorSimple != null)
                    && _parametersAbilityTypeField != null
                    && _parametersSkillTypesField != null
                    && _parametersPropertiesField != null
                    && _waterSphereListField != null
                    && _sphereFxField != null
                    && _sphereTargetCharacterField != null
                    && _sphereTargetPointField != null
                    && _executeMethod != null
                    && _updateMethod != null;
                if (!_available)
                {
                    reason = "Norse Water Sphere unavailable.";
                }

                return _available;
            }
            catch (Exception ex)
            {
                reason = "Norse Water Sphere unavailable.";
                LogFailure(reason, ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a parameters object holding slot 2, a one-element skill array containing
        /// skillType, and null Properties. It then calls the player-aware constructor when one
        /// exists, or the parameters-only constructor otherwise.
        /// </summary>
        private static object CreateAbility(Player player, Skills.SkillType skillType)
        {
            // Fields are set on this same object and that object is passed to the constructor, so
            // the writes arrive whether the type is a class or a boxed struct.
            object parameters = Activator.CreateInstance(_abilityParametersType);
            var skillTypes = Array.CreateInstance(typeof(Skills.SkillType), 1);
            skillTypes.SetValue(skillType, 0);

            _parametersAbilityTypeField.SetValue(parameters, _slotTwoAbilityType);
            _parametersSkillTypesField.SetValue(parameters, skillTypes);
            _parametersPropertiesField.SetValue(parameters, null);

            // The Demigod component can be missing from the player, in which case null is passed
            // as that argument.
            if (_constructorWithPlayer != null)
            {
                object localDemigod = _demigodType != null
                    ? player.GetComponent(_demigodType)
                    : null;
                return _constructorWithPlayer.Invoke(new object[] { player, localDemigod, parameters });
            }

            return _constructorSimple.Invoke(new object[] { parameters });
        }

        /// <summary>
        /// Does nothing when the SetupConfigs method was not found or no config is available. The
        /// section name passed here is the same one GetNorseConfigFloat scans for.
        /// </summary>
        private static void SetupConfigs(object ability)
        {
            if (_setupConfigsMethod == null || ability == null)
            {
                return;
            }

            ConfigFile config = GetNorseConfig();
            if (config != null)
            {
                _setupConfigsMethod.Invoke(ability, new object[] { config, "Ability Water Sphere" });
            }
        }

        /// <summary>
        /// Prefers the dedicated config file in the BepInEx config folder and keeps it once opened.
        /// Any error while opening it is swallowed.
        /// </summary>
        private static ConfigFile GetNorseConfig()
        {
            if (_norseConfig != null)
            {
                return _norseConfig;
            }

            try
            {
                string norseConfigPath = Path.Combine(Paths.ConfigPath, "NorseDemigods.cfg");
                if (File.Exists(norseConfigPath))
                {
                    _norseConfig = new ConfigFile(norseConfigPath, true);
                    return _norseConfig;
                }
            }
            catch
            {
            }

            // This fallback is not cached, so a config file created later is still picked up by
            // the next call.
            return EpicLootRaritySetsPlugin.PluginConfig;
        }

        /// <summary>
        /// These four getters each reread the config file through GetNorseConfigFloat on every
        /// call. The second argument is the value used when the key is absent or unreadable.
        /// </summary>
        internal static float GetConfiguredBaseDamage()
        {
            return GetNorseConfigFloat("Base Damage", 5f);
        }

        internal static float GetConfiguredDamagePerLevel()
        {
            return GetNorseConfigFloat("Damage Per Level", 0.7f);
        }

        internal static float GetConfiguredAoeDamageRadius()
        {
            return GetNorseConfigFloat("Aoe Damage Radius", 3f);
        }

        internal static float GetConfiguredTargetMaxRange()
        {
            return GetNorseConfigFloat("Target Max Range", 15f);
        }

        /// <summary>
        /// Returns true only for an ability registered in ActiveWaterSpheres that still has an
        /// owner. Damage is base + level × perLevel with a floor of 0. With the defaults and skill
        /// level 10, that is 5 + 10 × 0.7 = 12.
        /// </summary>
        internal static bool TryGetManagedScaledDamage(object ability, out float damage)
        {
            damage = 0f;
            if (ability == null)
            {
                return false;
            }

            for (int i = ActiveWaterSpheres.Count - 1; i >= 0; i--)
            {
                ActiveWaterSphere activeSphere = ActiveWaterSpheres[i];
                if (activeSphere == null || !ReferenceEquals(activeSphere.Ability, ability) || activeSphere.Owner == null)
                {
                    continue;
                }

                float level = ClassSkillManager.GetSkillLevel(activeSphere.Owner, activeSphere.SkillName);
                // The level is looked up by SkillName. The record constructor replaces an empty
                // skill name with "Heimdall".
                damage = Mathf.Max(0f, GetConfiguredBaseDamage() + level * GetConfiguredDamagePerLevel());
                return true;
            }

            return false;
        }

        /// <summary>
        /// A minimal line scanner over the config file, separate from the ConfigFile object. It
        /// returns the first parsable value for key inside the [Ability Water Sphere] section, and
        /// the fallback for an empty key, a missing file, a missing key, an unparsable value or any
        /// I/O exception.
        /// </summary>
        private static float GetNorseConfigFloat(string key, float fallback)
        {
            if (string.IsNullOrEmpty(key))
            {
                return fallback;
            }

            try
            {
                string norseConfigPath = Path.Combine(Paths.ConfigPath, "NorseDemigods.cfg");
                if (!File.Exists(norseConfigPath))
                {
                    return fallback;
                }

                bool waterSphereSection = false;
                // ReadLines streams the file, and the method returns on the first match without
                // reading the rest.
                foreach (string rawLine in File.ReadLines(norseConfigPath))
                {
                    string line = (rawLine ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Any header line switches the section. Only one equal to "[Ability Water
                    // Sphere]", ignoring case, turns matching on.
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        waterSphereSection = string.Equals(line, "[Ability Water Sphere]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }

                    // Matching is by case-insensitive prefix, so the first line in the section
                    // whose text starts with the key is the one parsed.
                    if (!waterSphereSection || !line.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    int equalsIndex = line.IndexOf('=');
                    if (equalsIndex < 0)
                    {
                        continue;
                    }

                    string rawValue = line.Substring(equalsIndex + 1).Trim();
                    float parsed;
                    // Invariant culture is tried before the current culture. "Base Damage = 7.5"
                    // splits at '=', trims to "7.5" and returns 7.5. A comma-decimal value only
                    // parses under a culture that accepts it.
                    if (float.TryParse(
                            rawValue,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out parsed) || float.TryParse(
                            rawValue,
                            NumberStyles.Float,
                            CultureInfo.CurrentCulture,
                            out parsed))
                    {
                        return parsed;
                    }
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Casts a ray from the camera along its forward axis. The first hit that is not the caster
        /// decides the result: a live enemy is targeted at its centre point, and anything else
        /// yields the hit point plus the nearest enemy around it. With no hit, the ray's end point
        /// is used.
        /// </summary>
        private static Vector3 GetAimedTargetPoint(Player player, float range, out Character targetCharacter)
        {
            targetCharacter = null;
            if (player == null)
            {
                return Vector3.zero;
            }

            // Without a game camera, the player's own transform is used as the ray origin and
            // direction.
            Transform cameraTransform = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            Vector3 origin = cameraTransform.position;
            Vector3 direction = cameraTransform.forward;
            if (direction.sqrMagnitude <= 0.001f)
            {
                direction = player.transform.forward;
            }

            // Two fallbacks guard against a near-zero forward vector: the player's forward first,
            // then world forward, so normalized never runs on a zero vector.
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            float maxDistance = Mathf.Max(1f, range);
            RaycastHit[] hits = Physics.RaycastAll(
                origin,
                direction,
                maxDistance,
                -5,
                QueryTriggerInteraction.Ignore);

            if (hits != null && hits.Length > 0)
            {
                // RaycastAll returns hits in no set order, so they are sorted nearest first before
                // the first usable one is chosen.
                Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null)
                    {
                        continue;
                    }

                    Character hitCharacter = GetCharacterFromCollider(hit.collider);
                    if (hitCharacter == player)
                    {
                        continue;
                    }

                    Vector3 point = ClampTargetPoint(player, hit.point, maxDistance);
                    // IsEnemyTarget returns false for a null character, so IsDead is never called
                    // on a collider with no owning character.
                    if (IsEnemyTarget(player, hitCharacter) && !hitCharacter.IsDead())
                    {
                        targetCharacter = hitCharacter;
                        return ClampTargetPoint(player, hitCharacter.GetCenterPoint(), maxDistance);
                    }

                    // Hitting a wall or a non-enemy still aims at that point. The search radius
                    // for a nearby enemy is the AoE radius with a floor of 2 m.
                    targetCharacter = FindEnemyNearPoint(player, point, Mathf.Max(2f, GetConfiguredAoeDamageRadius()));
                    return point;
                }
            }

            // With no hit, the point is the full ray length along the direction, then clamped
            // around the player. The same nearby-enemy search then runs at that point.
            Vector3 fallbackPoint = ClampTargetPoint(player, origin + direction * maxDistance, maxDistance);
            targetCharacter = FindEnemyNearPoint(player, fallbackPoint, Mathf.Max(2f, GetConfiguredAoeDamageRadius()));
            return fallbackPoint;
        }

        /// <summary>
        /// Keeps the point within range of the player's centre, not the camera. A point 20 m from
        /// the player's centre with range 15 is moved onto the same line at 15 m. A point 10 m away
        /// is unchanged.
        /// </summary>
        private static Vector3 ClampTargetPoint(Player player, Vector3 targetPoint, float range)
        {
            if (player == null)
            {
                return targetPoint;
            }

            Vector3 origin = player.GetCenterPoint();
            Vector3 offset = targetPoint - origin;
            float clampedRange = Mathf.Max(1f, range);
            if (offset.sqrMagnitude > clampedRange * clampedRange)
            {
                targetPoint = origin + offset.normalized * clampedRange;
            }

            return targetPoint;
        }

        /// <summary>
        /// Returns the live enemy whose centre is closest to point and strictly inside radius, with
        /// radius floored at 0.1. Returns null when none qualifies. On an exact distance tie, the
        /// character seen first is kept.
        /// </summary>
        private static Character FindEnemyNearPoint(Player player, Vector3 point, float radius)
        {
            Character best = null;
            float bestDistanceSqr = Mathf.Max(0.1f, radius);
            bestDistanceSqr *= bestDistanceSqr;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == player || character.IsDead() || !IsEnemyTarget(player, character))
                {
                    continue;
                }

                float distanceSqr = (character.GetCenterPoint() - point).sqrMagnitude;
                if (distanceSqr < bestDistanceSqr)
                {
                    bestDistanceSqr = distanceSqr;
                    best = character;
                }
            }

            return best;
        }

        /// <summary>
        /// Tries the collider's parent hierarchy first, then the game's projectile hit-object
        /// lookup. An exception from that lookup is treated as no character.
        /// </summary>
        private static Character GetCharacterFromCollider(Collider collider)
        {
            if (collider == null)
            {
                return null;
            }

            Character character = collider.GetComponentInParent<Character>();
            if (character != null)
            {
                return character;
            }

            GameObject hitObject = null;
            try
            {
                hitObject = Projectile.FindHitObject(collider);
            }
            catch
            {
            }

            return hitObject != null ? hitObject.GetComponentInParent<Character>() : null;
        }

        /// <summary>
        /// Writes the chosen target into every non-null sphere in the ability's list. Does nothing
        /// when the list field or its value is missing.
        /// </summary>
        private static void ApplyAimedTarget(object ability, Player player, Vector3 targetPoint, Character targetCharacter)
        {
            var list = _waterSphereListField != null
                ? _waterSphereListField.GetValue(ability) as System.Collections.IEnumerable
                : null;
            if (list == null)
            {
                return;
            }

            // With no enemy found, the caster itself is written as the target character, while the
            // point still carries the aimed position.
            Character effectiveTarget = targetCharacter != null ? targetCharacter : player;
            object nullablePoint = CreateNullableVector3(targetPoint);
            foreach (object sphere in list)
            {
                if (sphere == null)
                {
                    continue;
                }

                _sphereTargetCharacterField.SetValue(sphere, effectiveTarget);
                _sphereTargetPointField.SetValue(sphere, nullablePoint);
            }
        }

        /// <summary>
        /// Builds a value of the point field's declared type from the vector. Falls back to the
        /// plain boxed vector when that type cannot be built this way.
        /// </summary>
        private static object CreateNullableVector3(Vector3 value)
        {
            if (_sphereTargetPointField == null)
            {
                return value;
            }

            try
            {
                return Activator.CreateInstance(_sphereTargetPointField.FieldType, new object[] { value });
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Zeroes energy required, energy cost and eitr cost as ints, and the cooldown as a float.
        /// Each field is skipped when it was not found.
        /// </summary>
        private static void NeutralizeNorseCosts(object ability)
        {
            if (_energyRequiredField != null)
            {
                _energyRequiredField.SetValue(ability, 0);
            }

            if (_energyCostField != null)
            {
                _energyCostField.SetValue(ability, 0);
            }

            if (_eitrCostField != null)
            {
                _eitrCostField.SetValue(ability, 0);
            }

            if (_cooldownField != null)
            {
                _cooldownField.SetValue(ability, 0f);
            }
        }

        /// <summary>
        /// The depth is raised around the reflected Execute and lowered in finally, so
        /// IsBridgeExecuting is accurate even when Execute throws.
        /// </summary>
        private static void InvokeBridgeExecute(object ability)
        {
            _bridgeExecutionDepth++;
            try
            {
                _executeMethod.Invoke(ability, null);
            }
            finally
            {
                _bridgeExecutionDepth--;
            }
        }

        /// <summary>
        /// A lazy iterator that rereads the sphere list each time it is enumerated. It yields the
        /// world position of each sphere's effect object and skips null spheres and spheres without
        /// one.
        /// </summary>
        private static IEnumerable<Vector3> GetSpherePositions(object ability)
        {
            var list = _waterSphereListField != null
                ? _waterSphereListField.GetValue(ability) as System.Collections.IEnumerable
                : null;
            if (list == null)
            {
                yield break;
            }

            foreach (object sphere in list)
            {
                if (sphere == null)
                {
                    continue;
                }

                var fx = _sphereFxField.GetValue(sphere) as GameObject;
                if (fx == null)
                {
                    continue;
                }

                yield return fx.transform.position;
            }
        }

        /// <summary>
        /// For each live enemy of the owner, picks the nearest sphere within radius and then roots
        /// and pulls the enemy toward it. The radius has a floor of 0.1, and a force of zero or
        /// less does nothing.
        /// </summary>
        private static void ApplyGravityPull(
            Player owner,
            IEnumerable<Vector3> spherePositions,
            float radius,
            float force,
            string iconSet,
            float dt)
        {
            if (owner == null || spherePositions == null)
            {
                return;
            }

            radius = Mathf.Max(0.1f, radius);
            force = Mathf.Max(0f, force);
            if (force <= 0f)
            {
                return;
            }

            List<Vector3> positions = spherePositions.ToList();
            if (positions.Count == 0)
            {
                return;
            }

            float radiusSqr = radius * radius;
            foreach (Character character in Character.GetAllCharacters())
            {
                // Every character in the scene is tested against every sphere, so the cost grows
                // with characters × spheres each pull tick.
                if (character == null || character == owner || character.IsDead() || !IsEnemyTarget(owner, character))
                {
                    continue;
                }

                Vector3 characterPosition = character.transform.position;
                Vector3 targetSphere = Vector3.zero;
                // The search starts at radius², so only spheres at most radius away qualify. With
                // radius 6 and spheres at 5 m and 3 m, the one at 3 m wins with bestDistanceSqr 9.
                float bestDistanceSqr = radiusSqr;
                bool foundTargetSphere = false;
                foreach (Vector3 spherePosition in positions)
                {
                    Vector3 toSphere = spherePosition - characterPosition;
                    float distanceSqr = toSphere.sqrMagnitude;
                    if (distanceSqr > bestDistanceSqr)
                    {
                        continue;
                    }

                    targetSphere = spherePosition;
                    bestDistanceSqr = distanceSqr;
                    foundTargetSphere = true;
                }

                if (!foundTargetSphere)
                {
                    continue;
                }

                // The root is refreshed on every tick the enemy is in range. The distance passed
                // on is the square root of the winning squared distance.
                ApplyWaterSphereRoot(character, iconSet);
                PullAndHoldWaterSphereTarget(character, targetSphere, Mathf.Sqrt(bestDistanceSqr), radius, force, dt);
            }
        }

        /// <summary>
        /// Moves the character in one of three ways, depending on distance d, with hold distance h
        /// = 1.15. For d ≤ 1.6h (1.84), it eases onto the hold point and damps velocity. Otherwise
        /// it is pulled, faster the closer it is, and for d ≤ 4h (4.6) it is also drawn gently
        /// toward the hold point.
        /// </summary>
        private static void PullAndHoldWaterSphereTarget(Character character, Vector3 spherePosition, float distance, float radius, float force, float dt)
        {
            if (character == null || distance <= 0.001f)
            {
                return;
            }

            Vector3 currentPosition = character.transform.position;
            Vector3 toSphere = spherePosition - currentPosition;
            Vector3 pullDirection = toSphere.normalized;
            Rigidbody body = character.GetComponent<Rigidbody>();
            // The hold point lies h short of the sphere on the line from the character, so the
            // character stops in front of the sphere rather than inside it.
            float holdDistance = Mathf.Max(0.35f, WaterSphereHoldDistance);
            Vector3 holdPoint = spherePosition - pullDirection * holdDistance;

            // At a typical pullDt of about 0.1, dt × 12 ≥ 1 clamps to 1, so the character is
            // placed exactly on the hold point and dt × 18 fully cancels its velocity.
            if (distance <= holdDistance * 1.6f)
            {
                float holdBlend = Mathf.Clamp01(dt * 12f);
                character.transform.position = Vector3.Lerp(currentPosition, holdPoint, holdBlend);
                if (body != null)
                {
                    body.linearVelocity = Vector3.Lerp(body.linearVelocity, Vector3.zero, Mathf.Clamp01(dt * 18f));
                }

                return;
            }

            // Speed runs from 3.4 × force next to the sphere down to 0.75 × force at the edge of
            // the radius. With force 2, radius 8 and d 4, closeness is 0.5, the factor is 2.075
            // and the speed 4.15.
            float closeness = Mathf.Clamp01(distance / Mathf.Max(0.1f, radius));
            float pullSpeed = force * Mathf.Lerp(3.4f, 0.75f, closeness);
            Vector3 desiredVelocity = pullDirection * pullSpeed;
            if (body != null)
            {
                body.linearVelocity = Vector3.Lerp(
                    body.linearVelocity,
                    desiredVelocity,
                    Mathf.Clamp01(dt * 7f));
            }
            else
            {
                // Without a Rigidbody, the step is capped at d − h, so it never carries the
                // character past the hold point. A negative step becomes zero.
                float movement = Mathf.Min(distance - holdDistance, pullSpeed * dt);
                character.transform.position += pullDirection * Mathf.Max(0f, movement);
            }

            // Between 1.84 and 4.6 m, the character is moved 40 % of the way to the hold point on
            // a 0.1 s tick, on top of the pull, and its velocity is damped by the same share.
            if (distance <= holdDistance * 4f)
            {
                character.transform.position = Vector3.Lerp(
                    character.transform.position,
                    holdPoint,
                    Mathf.Clamp01(dt * 4f));
                if (body != null)
                {
                    body.linearVelocity = Vector3.Lerp(body.linearVelocity, Vector3.zero, Mathf.Clamp01(dt * 4f));
                }
            }
        }

        /// <summary>
        /// Adds the shared root effect when the character does not already have it. Otherwise it
        /// copies the shared settings onto the existing instance and resets that instance's elapsed
        /// time to zero, restarting its TTL.
        /// </summary>
        private static void ApplyWaterSphereRoot(Character target, string iconSet)
        {
            if (target == null)
            {
                return;
            }

            StatusEffect buff = GetOrCreateWaterSphereRootBuff(iconSet);
            SEMan seMan = target.GetSEMan();
            // The existing instance is found by the shared effect's name hash, so every cast
            // refreshes one and the same effect on a character.
            var existing = seMan.GetStatusEffect(buff.NameHash());
            if (existing == null)
            {
                seMan.AddStatusEffect(buff, true, 0, 0f, 0);
                return;
            }

            existing.m_name = buff.m_name;
            existing.m_tooltip = buff.m_tooltip;
            existing.m_ttl = buff.m_ttl;
            existing.m_icon = buff.m_icon;
            existing.m_flashIcon = buff.m_flashIcon;
            existing.m_cooldownIcon = buff.m_cooldownIcon;
            existing.m_hidden = buff.m_hidden;
            existing.m_category = buff.m_category;
            // Resetting the private elapsed-time field is what keeps the short TTL from running
            // out while pulls continue. Errors while setting it are ignored.
            if (StatusEffectTimeField != null)
            {
                try
                {
                    StatusEffectTimeField.SetValue(existing, 0f);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Creates the single shared stats effect on first use, and on every call reapplies its
        /// icon for iconSet and resets its TTL to 0.55 s. Because the object is shared, the icon
        /// from the latest call is the one all later copies get.
        /// </summary>
        private static StatusEffect GetOrCreateWaterSphereRootBuff(string iconSet)
        {
            if (_waterSphereRootBuff == null)
            {
                _waterSphereRootBuff = ScriptableObject.CreateInstance<SE_Stats>();
                _waterSphereRootBuff.name = WaterSphereRootBuffName;
                _waterSphereRootBuff.m_name = LocalizedText.AbilityName("Water Sphere");
                _waterSphereRootBuff.m_category = WaterSphereRootBuffCategory;
                _waterSphereRootBuff.m_flashIcon = false;
                _waterSphereRootBuff.m_cooldownIcon = true;
                _waterSphereRootBuff.m_hidden = false;
                _waterSphereRootBuff.m_tooltip = LocalizedText.Select(
                    "Inmovilizado por la esfera de agua.",
                    "Immobilized by Water Sphere.");
                // A speed modifier of −1 is set through reflection, and only when that field was
                // found.
                if (SpeedModifierField != null)
                {
                    SpeedModifierField.SetValue(_waterSphereRootBuff, -1f);
                }
            }

            // An empty icon set falls back to "Heimdall". The local player is passed to the icon
            // helper, whoever owns the cast.
            StatusEffectIconHelper.Apply(_waterSphereRootBuff, Player.m_localPlayer, string.IsNullOrEmpty(iconSet) ? "Heimdall" : iconSet);
            _waterSphereRootBuff.m_ttl = WaterSphereRootRefreshSeconds;
            return _waterSphereRootBuff;
        }

        /// <summary>
        /// Decides whether target is an enemy of owner. The PvP check is tried first, and any other
        /// player is then excluded. For non-players, the result of BaseAI.IsEnemy is used. When
        /// that method is missing, throws or returns a non-bool, the target counts as an enemy.
        /// </summary>
        private static bool IsEnemyTarget(Player owner, Character target)
        {
            if (owner == null || target == null || target == owner)
            {
                return false;
            }

            if (CharacterTargeting.IsPlayerPvPEnemy(owner, target))
            {
                return true;
            }

            if (target is Player)
            {
                return false;
            }

            if (_baseAIIsEnemyMethod != null)
            {
                try
                {
                    object result = _baseAIIsEnemyMethod.Invoke(null, new object[] { owner, target });
                    if (result is bool)
                    {
                        return (bool)result;
                    }
                }
                catch
                {
                }
            }

            // Reached only for non-player targets that the enemy check could not answer.
            return true;
        }

        /// <summary>
        /// Calls the ability's Stop(bool) with false and swallows any exception. Does nothing when
        /// the ability or the Stop handle is null.
        /// </summary>
        private static void Stop(object ability)
        {
            if (ability == null || _stopMethod == null)
            {
                return;
            }

            try
            {
                _stopMethod.Invoke(ability, new object[] { false });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs only the first failure of the session, showing the innermost exception's message
        /// after the reason.
        /// </summary>
        private static void LogFailure(string reason, Exception ex)
        {
            if (_loggedFailure)
            {
                return;
            }

            _loggedFailure = true;
            EpicLootRaritySetsPlugin.Log.LogWarning(reason + " " + ex.GetBaseException().Message);
        }

        /// <summary>
        /// State for one cast. The constructor clamps the tuning values: MaxDuration to at least 1,
        /// PullRadius to at least 0.1 and PullForce to at least 0. Update drives the three timers,
        /// and LastPositions holds the most recent non-empty sphere sample.
        /// </summary>
        private sealed class ActiveWaterSphere
        {
            internal readonly Player Owner;
            internal readonly object Ability;
            internal readonly Skills.SkillType SkillType;
            internal readonly string SkillName;
            internal readonly string IconSet;
            internal readonly float MaxDuration;
            internal readonly float PullRadius;
            internal readonly float PullForce;
            internal float Elapsed;
            internal float PullTickAccumulator;
            internal float MissingPositionTime;
            /// <summary>
            /// A fixed list that is cleared and refilled in place, so the reference handed to
            /// ApplyGravityPull stays the same for the whole life of the record.
            /// </summary>
            internal readonly List<Vector3> LastPositions = new List<Vector3>();

            internal ActiveWaterSphere(
                Player owner,
                object ability,
                Skills.SkillType skillType,
                string skillName,
                string iconSet,
                float maxDuration,
                float pullRadius,
                float pullForce)
            {
                Owner = owner;
                Ability = ability;
                SkillType = skillType;
                // An empty skill name becomes "Heimdall", which is the name
                // TryGetManagedScaledDamage then uses for the level lookup.
                SkillName = string.IsNullOrEmpty(skillName) ? "Heimdall" : skillName;
                IconSet = iconSet;
                MaxDuration = Mathf.Max(1f, maxDuration);
                PullRadius = Mathf.Max(0.1f, pullRadius);
                PullForce = Mathf.Max(0f, pullForce);
                Elapsed = 0f;
                PullTickAccumulator = 0f;
                MissingPositionTime = 0f;
            }

            internal bool HasPositions
            {
                get { return LastPositions.Count > 0; }
            }

            /// <summary>
            /// Replaces the stored positions with a copy of the given list. A null or empty list
            /// leaves HasPositions false.
            /// </summary>
            internal void SetPositions(List<Vector3> positions)
            {
                LastPositions.Clear();
                if (positions != null)
                {
                    LastPositions.AddRange(positions);
                }
            }
        }
    }
}
