/*
 * Spawns short-lived visual effect prefabs, either at a world position or parented under an
 * object, from a list of candidate names. FindPrefab first searches static GameObject fields on
 * two NorseDemigods types, matching each name as a case-insensitive substring of the field name.
 * It then falls back to the scene's prefab registry, looked up by name. IsSafeVisualPrefab rejects
 * candidates that look like characters, creatures, build pieces or items. Each instance is
 * scheduled for destruction after its lifetime, clamped to at least 0.1 seconds, and only the
 * first spawn error is logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class NorseVisualEffectBridge
    {
        private static bool _loggedFailure;

        /// <summary>
        /// Uses the character's center point and the player's rotation with the default
        /// eight-second lifetime.
        /// </summary>
        internal static void SpawnAtPlayer(Player player, params string[] nameParts)
        {
            if (player == null)
            {
                return;
            }

            Spawn(player.GetCenterPoint(), player.transform.rotation, nameParts);
        }

        internal static void Spawn(Vector3 position, Quaternion rotation, params string[] nameParts)
        {
            // Discards the created instance; the lifetime is fixed at 8 seconds.
            Spawn(position, rotation, 8f, nameParts);
        }

        internal static GameObject Spawn(Vector3 position, Quaternion rotation, float lifetime, params string[] nameParts)
        {
            GameObject prefab = FindPrefab(nameParts);
            if (prefab == null)
            {
                return null;
            }

            try
            {
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (instance != null)
                {
                    // A zero or negative lifetime still removes the instance after 0.1 seconds.
                    ZNetSceneSafety.Destroy(instance, Mathf.Max(0.1f, lifetime));
                }

                return instance;
            }
            catch (Exception ex)
            {
                // _loggedFailure is shared with SpawnAttached, so only the first failure of either
                // kind is logged.
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    EpicLootRaritySetsPlugin.Log.LogWarning("Norse visual effect spawn failed. " + ex.GetBaseException().Message);
                }

                return null;
            }
        }

        internal static GameObject SpawnAttached(Player player, Vector3 localPosition, Quaternion localRotation, float lifetime, params string[] nameParts)
        {
            if (player == null)
            {
                return null;
            }

            return SpawnAttached(player.gameObject, localPosition, localRotation, lifetime, nameParts);
        }

        internal static GameObject SpawnAttached(GameObject parent, Vector3 localPosition, Quaternion localRotation, float lifetime, params string[] nameParts)
        {
            if (parent == null)
            {
                return null;
            }

            GameObject prefab = FindPrefab(nameParts);
            if (prefab == null)
            {
                return null;
            }

            try
            {
                // Instantiating under the parent transform makes the position and rotation set
                // next relative to the parent rather than to the world.
                GameObject instance = UnityEngine.Object.Instantiate(prefab, parent.transform);
                if (instance != null)
                {
                    instance.transform.localPosition = localPosition;
                    instance.transform.localRotation = localRotation;
                    ZNetSceneSafety.Destroy(instance, Mathf.Max(0.1f, lifetime));
                }

                return instance;
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    EpicLootRaritySetsPlugin.Log.LogWarning("Norse attached visual effect spawn failed. " + ex.GetBaseException().Message);
                }

                return null;
            }
        }

        internal static GameObject SpawnSeidrElementalShield(GameObject parent, float lifetime)
        {
            // Places the effect one unit above the parent's origin. Names are tried in order
            // within each source, but all static-field matches are checked before the scene
            // registry.
            return SpawnAttached(
                parent,
                Vector3.up * 1f,
                Quaternion.identity,
                lifetime,
                "FxLightningShield",
                "FxArcaneShield",
                "ElementalShield",
                "Shield",
                "FxLightning");
        }

        internal static GameObject SpawnSeidrNanocube(Vector3 center, float radius, float lifetime)
        {
            // Spawns at center with no rotation, trying the cube names in the listed order.
            return Spawn(center, Quaternion.identity, lifetime, "FxNanoCube", "NanoCube", "Nanocube", "Cube");
        }

        /// <summary>
        /// Every name is tried against the static fields before any is tried against ZNetScene, so
        /// a field whose name contains Cube outranks a registry prefab named FxNanoCube. Null or
        /// empty input returns null.
        /// </summary>
        private static GameObject FindPrefab(params string[] nameParts)
        {
            if (nameParts == null || nameParts.Length == 0)
            {
                return null;
            }

            foreach (string namePart in nameParts)
            {
                GameObject norsePrefab = FindNorseStaticGameObject(namePart);
                if (norsePrefab != null)
                {
                    return norsePrefab;
                }
            }

            ZNetScene instance = ZNetScene.instance;
            if (instance != null)
            {
                foreach (string namePart in nameParts)
                {
                    if (string.IsNullOrWhiteSpace(namePart))
                    {
                        continue;
                    }

                    GameObject candidate = instance.GetPrefab(namePart);
                    if (IsSafeVisualPrefab(candidate, namePart))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Substring matching lets a name such as Shield match any GameObject field containing it,
        /// ignoring case; fields are tried in the order reflection returns them, and the first that
        /// passes IsSafeVisualPrefab wins. Fields that throw on read are skipped.
        /// </summary>
        private static GameObject FindNorseStaticGameObject(string namePart)
        {
            if (string.IsNullOrEmpty(namePart))
            {
                return null;
            }

            string[] typeNames =
            {
                "NorseDemigods.Resources",
                "NorseDemigods.Cache"
            };

            foreach (string typeName in typeNames)
            {
                Type type = NorseDemigodsSuppression.FindNorseType(typeName);
                if (type == null)
                {
                    continue;
                }

                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                foreach (FieldInfo field in fields)
                {
                    if (field == null || field.FieldType != typeof(GameObject) || field.Name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    try
                    {
                        GameObject candidate = field.GetValue(null) as GameObject;
                        if (IsSafeVisualPrefab(candidate, field.Name))
                        {
                            return candidate;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects by name first, checking both the lookup name and the prefab's own name. It then
        /// rejects by component on the root or any child, with inactive children included through
        /// the true argument, and a component query that throws also counts as a rejection.
        /// </summary>
        private static bool IsSafeVisualPrefab(GameObject prefab, string sourceName)
        {
            if (prefab == null)
            {
                return false;
            }

            string name = prefab.name ?? string.Empty;
            if (LooksLikeCharacterVisual(sourceName) || LooksLikeCharacterVisual(name))
            {
                return false;
            }

            try
            {
                if (prefab.GetComponent<Character>() != null ||
                    prefab.GetComponentInChildren<Character>(true) != null ||
                    prefab.GetComponent<Humanoid>() != null ||
                    prefab.GetComponentInChildren<Humanoid>(true) != null ||
                    prefab.GetComponent<BaseAI>() != null ||
                    prefab.GetComponentInChildren<BaseAI>(true) != null ||
                    prefab.GetComponent<Tameable>() != null ||
                    prefab.GetComponentInChildren<Tameable>(true) != null ||
                    prefab.GetComponent<Piece>() != null ||
                    prefab.GetComponentInChildren<Piece>(true) != null ||
                    prefab.GetComponent<ItemDrop>() != null ||
                    prefab.GetComponentInChildren<ItemDrop>(true) != null)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lower-cases once and matches ordinally: shadow_person_fx and shadowhumanoid both match,
        /// the latter through shadow plus human, while plain shadow does not.
        /// </summary>
        private static bool LooksLikeCharacterVisual(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string lower = value.ToLowerInvariant();
            return lower.IndexOf("shadowperson", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("shadow_person", StringComparison.Ordinal) >= 0 ||
                (lower.IndexOf("shadow", StringComparison.Ordinal) >= 0 && lower.IndexOf("person", StringComparison.Ordinal) >= 0) ||
                (lower.IndexOf("shadow", StringComparison.Ordinal) >= 0 && lower.IndexOf("human", StringComparison.Ordinal) >= 0);
        }
    }
}
