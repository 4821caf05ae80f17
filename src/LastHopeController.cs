/*
 * Implements the Last Hope ability, a two-handed Duelist blocking bonus, and the Harmony patches
 * that hook both into the game along with class-skill handling. LastHopeController watches the
 * local player through a throttled Update and a hit check; when the LastHope magic effect is worn
 * and health is low or about to become critical, it activates the ability through reflection and
 * fully heals the player. Its icon is loaded from an embedded resource once and cached, with a
 * generated fallback. DuelistTwoHandedBlockController adds weapon-damage-scaled bonuses to block
 * power and deflection force. The Skills patches hand class skills to ClassSkillManager before or
 * after the game's own code runs.
 */
using EpicLoot;
using EpicLoot.Abilities;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// Every method here is static, so the timer, cached icon and log-once flags are shared by all
    /// callers.
    /// </summary>
    internal static class LastHopeController
    {
        /// <summary>
        /// This ID is matched against the player's abilities and, case-insensitively, against the
        /// ability definition shown in an icon.
        /// </summary>
        internal const string AbilityId = "LastHope";

        private const string EffectType = "LastHope";
        private const string IconAssetName = "LastHopeIcon";
        private const string IconResourceName = "Lorvirix.EpicLootRaritySets.AbilityIcons.LastHopeIcon.png";
        /// <summary>
        /// Resolved once through reflection. If the lookup finds nothing, ActivateAbility returns
        /// false and Last Hope never fires.
        /// </summary>
        private static readonly MethodInfo ActivateMethod = AccessTools.Method(typeof(Ability), "Activate");

        /// <summary>
        /// Holds the loaded or fallback sprite. Once set, GetIcon never tries to load the resource
        /// again.
        /// </summary>
        private static Sprite _icon;
        /// <summary>
        /// Counts down toward the next low-health check. It starts at zero, so the first valid
        /// Update checks at once.
        /// </summary>
        private static float _updateTimer;
        private static bool _assetRegistered;
        private static bool _loggedActivateFailure;
        private static bool _loggedReadFailure;
        /// <summary>
        /// These flags limit each kind of warning to one log entry. The icon flag covers both a
        /// failed registration and a failed load, so only the first of those two is logged.
        /// </summary>
        private static bool _loggedIconFailure;

        /// <summary>
        /// Registers the icon with the API as an asset. If registration returns false or throws,
        /// the flag stays false and a later call tries again.
        /// </summary>
        internal static void Initialize()
        {
            Sprite icon = GetIcon();
            if (icon == null || _assetRegistered)
            {
                return;
            }

            try
            {
                _assetRegistered = API.RegisterAsset(IconAssetName, icon);
            }
            catch (Exception error)
            {
                if (!_loggedIconFailure && EpicLootRaritySetsPlugin.Log != null)
                {
                    _loggedIconFailure = true;
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not register Last Hope icon asset. " + error.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Polls for low health at most every 0.25 seconds of dt. For example, with dt = 0.1 the
        /// checks run on every third call. Any trigger from here heals only; no hit is cancelled.
        /// </summary>
        internal static void Update(Player player, float dt)
        {
            if (!IsValidLocalPlayer(player))
            {
                return;
            }

            _updateTimer -= dt;
            if (_updateTimer > 0f)
            {
                return;
            }

            // The timer resets before the effect and health checks, so a failed check still waits
            // a full interval before the next one.
            _updateTimer = 0.25f;
            if (!HasLastHope(player))
            {
                return;
            }

            if (!EpicLoot.MagicItemEffects.ModifyWithLowHealth.PlayerHasLowHealth(player))
            {
                return;
            }

            TryTrigger(player, null, false);
        }

        /// <summary>
        /// Meant to run before a hit lands. It fires only if the hit would make health critical,
        /// and then asks TryTrigger to cancel the hit.
        /// </summary>
        internal static void TryTriggerFromIncomingHit(Player player, HitData hit)
        {
            if (!IsValidLocalPlayer(player) || hit == null)
            {
                return;
            }

            if (!HasLastHope(player))
            {
                return;
            }

            if (!EpicLoot.MagicItemEffects.ModifyWithLowHealth.PlayerWillBecomeHealthCritical(player, hit))
            {
                return;
            }

            TryTrigger(player, hit, true);
        }

        /// <summary>
        /// Swaps in the Last Hope sprite on an ability icon. Icons for any other ability keep their
        /// own sprite.
        /// </summary>
        internal static void ApplyIcon(AbilityIcon icon, Ability ability)
        {
            if (icon == null || icon.Icon == null || ability == null || ability.AbilityDef == null)
            {
                return;
            }

            if (!string.Equals(ability.AbilityDef.ID, AbilityId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Sprite sprite = GetIcon();
            if (sprite != null)
            {
                icon.Icon.sprite = sprite;
            }
        }

        /// <summary>
        /// Returns true only if the ability exists, is ready, and actually activated. Damage is
        /// cancelled and the heal applied only after activation succeeds, so a failed reflection
        /// call leaves the hit and health unchanged.
        /// </summary>
        private static bool TryTrigger(Player player, HitData hit, bool cancelIncomingDamage)
        {
            Ability ability = player.GetAbility(AbilityId);
            if (ability == null || !ability.CanActivate())
            {
                return false;
            }

            if (!ActivateAbility(ability))
            {
                return false;
            }

            if (cancelIncomingDamage && hit != null)
            {
                // Zeroes the damage, knockback and stagger on the same HitData object the caller
                // holds, so the game processes a harmless hit.
                hit.m_damage.Modify(0f);
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }

            // Heals by the full max health. Mathf.Max keeps the amount from going negative.
            player.Heal(Mathf.Max(0f, player.GetMaxHealth()), true);
            player.Message(MessageHud.MessageType.Center, "Last Hope", 0, GetIcon(), false);
            return true;
        }

        private static bool ActivateAbility(Ability ability)
        {
            if (ability == null || ActivateMethod == null)
            {
                return false;
            }

            try
            {
                // The method is invoked with no arguments. Any exception it throws is caught below
                // and reported as a failed activation.
                ActivateMethod.Invoke(ability, new object[0]);
                return true;
            }
            catch (Exception error)
            {
                if (!_loggedActivateFailure && EpicLootRaritySetsPlugin.Log != null)
                {
                    _loggedActivateFailure = true;
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not activate Last Hope ability. " + error.GetBaseException().Message);
                }

                return false;
            }
        }

        private static bool HasLastHope(Player player)
        {
            try
            {
                float value = 0f;
                // Returns false when the effect isn't active. A thrown exception also counts as
                // not active, logged once.
                return API.PlayerHasActiveMagicEffect(player, EffectType, ref value, 1f, null);
            }
            catch (Exception error)
            {
                if (!_loggedReadFailure && EpicLootRaritySetsPlugin.Log != null)
                {
                    _loggedReadFailure = true;
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not read Last Hope magic effect. " + error.GetBaseException().Message);
                }

                return false;
            }
        }

        private static bool IsValidLocalPlayer(Player player)
        {
            // Restricts triggers to the living local player, so remote players never run this
            // logic.
            return player != null && player == Player.m_localPlayer && !player.IsDead();
        }

        /// <summary>
        /// Falls back to the generated icon when the resource is missing, can't be decoded, or
        /// throws. The fallback is cached too.
        /// </summary>
        private static Sprite GetIcon()
        {
            if (_icon != null)
            {
                return _icon;
            }

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(IconResourceName))
                {
                    if (stream == null)
                    {
                        _icon = CreateFallbackIcon();
                        return _icon;
                    }

                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                    // until the buffer is full or the stream ends.
                    while (read < bytes.Length)
                    {
                        int count = stream.Read(bytes, read, bytes.Length - read);
                        if (count <= 0)
                        {
                            break;
                        }

                        read += count;
                    }

                    // The 2x2 size is only a placeholder. LoadImage resizes the texture to match
                    // the decoded image.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = IconAssetName;
                    texture.filterMode = FilterMode.Bilinear;
                    if (!texture.LoadImage(bytes))
                    {
                        _icon = CreateFallbackIcon();
                        return _icon;
                    }

                    // The sprite covers the whole loaded texture and pivots on its centre.
                    _icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                    return _icon;
                }
            }
            catch (Exception error)
            {
                if (!_loggedIconFailure && EpicLootRaritySetsPlugin.Log != null)
                {
                    _loggedIconFailure = true;
                    EpicLootRaritySetsPlugin.Log.LogWarning("Could not load Last Hope icon. " + error.GetBaseException().Message);
                }
            }

            _icon = CreateFallbackIcon();
            return _icon;
        }

        /// <summary>
        /// Builds a 16x16 texture of one uniform colour (256 pixels), so some icon is always
        /// available.
        /// </summary>
        private static Sprite CreateFallbackIcon()
        {
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[256];
            for (int index = 0; index < pixels.Length; index++)
            {
                pixels[index] = new Color32(235, 196, 86, 230);
            }

            texture.SetPixels32(pixels);
            // Apply uploads the pixel changes to the GPU; without it the sprite would not show the
            // new pixels.
            texture.Apply();
            texture.name = "LastHopeIcon_Fallback";
            return Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        }
    }

    /// <summary>
    /// These three patches call EnsureRegistered after Skills.Awake and Skills.Load and before
    /// GetSkillList, so class skills exist before the skill list is read.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "Awake")]
    internal static class ClassSkillRegistrationAwakePatch
    {
        private static void Postfix(Skills __instance)
        {
            ClassSkillManager.EnsureRegistered(__instance);
        }
    }

    [HarmonyPatch(typeof(Skills), "Load")]
    internal static class ClassSkillRegistrationLoadPatch
    {
        private static void Postfix(Skills __instance)
        {
            ClassSkillManager.EnsureRegistered(__instance);
        }
    }

    [HarmonyPatch(typeof(Skills), "GetSkillList")]
    internal static class ClassSkillRegistrationListPatch
    {
        private static void Prefix(Skills __instance)
        {
            ClassSkillManager.EnsureRegistered(__instance);
        }
    }

    [HarmonyPatch(typeof(AbilityIcon), "Refresh")]
    internal static class LastHopeAbilityIconPatch
    {
        /// <summary>
        /// Runs after the game refreshes an icon, so the Last Hope sprite replaces whatever Refresh
        /// set.
        /// </summary>
        private static void Postfix(AbilityIcon __instance, Ability ability)
        {
            LastHopeController.ApplyIcon(__instance, ability);
        }
    }

    /// <summary>
    /// Adds the Duelist bonus to blocking with a two-handed weapon. It applies only when the local
    /// player is blocking with that exact item and the left hand is empty or holds the same item.
    /// </summary>
    internal static class DuelistTwoHandedBlockController
    {
        private static readonly MethodInfo GetCurrentBlockerMethod = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        private static readonly FieldInfo LeftItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        /// <summary>
        /// Worked example: weapon damage 100 and effect value 0.2 add 20 to block power.
        /// </summary>
        internal static void ApplyBlockPower(ItemDrop.ItemData item, ref float result)
        {
            float effectValue;
            if (!TryGetTwoHandedDuelistValue(item, out effectValue))
            {
                return;
            }

            result += GetWeaponDamage(item) * effectValue;
        }

        /// <summary>
        /// Half the block-power scaling. With damage 100 and value 0.2, deflection force gains 10.
        /// </summary>
        internal static void ApplyDeflectionForce(ItemDrop.ItemData item, ref float result)
        {
            float effectValue;
            if (!TryGetTwoHandedDuelistValue(item, out effectValue))
            {
                return;
            }

            result += GetWeaponDamage(item) * 0.5f * effectValue;
        }

        private static bool TryGetTwoHandedDuelistValue(ItemDrop.ItemData item, out float effectValue)
        {
            effectValue = 0f;
            Player player = Player.m_localPlayer;
            // Since GetBlockPower runs for any item, these checks and the blocker comparison below
            // keep the bonus to the item the local player is actually blocking with.
            if (player == null || item == null || item.m_shared == null || !IsTwoHandedWeapon(item))
            {
                return false;
            }

            ItemDrop.ItemData leftItem = GetLeftItem(player);
            // Reference equality. A shield or other separate item in the left hand blocks the
            // bonus.
            if (GetCurrentBlocker(player) != item || (leftItem != null && leftItem != item))
            {
                return false;
            }

            return EpicLoot.src.Magic.MagicItemEffects.Helpers.MagicEffectsHelper.HasActiveMagicEffectOnWeapon(
                player,
                item,
                MagicEffectType.Duelist,
                out effectValue,
                0.01f);
        }

        private static ItemDrop.ItemData GetCurrentBlocker(Player player)
        {
            if (player == null || GetCurrentBlockerMethod == null)
            {
                return null;
            }

            try
            {
                // Reflection failures return null, so the bonus is skipped rather than thrown.
                return GetCurrentBlockerMethod.Invoke(player, new object[0]) as ItemDrop.ItemData;
            }
            catch
            {
                return null;
            }
        }

        private static ItemDrop.ItemData GetLeftItem(Player player)
        {
            if (player == null || LeftItemField == null)
            {
                return null;
            }

            try
            {
                return LeftItemField.GetValue(player) as ItemDrop.ItemData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Counts both two-handed item types as two-handed weapons.
        /// </summary>
        private static bool IsTwoHandedWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            ItemDrop.ItemData.ItemType itemType = item.m_shared.m_itemType;
            return itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        private static float GetWeaponDamage(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return 0f;
            }

            try
            {
                // Uses damage with magic effects applied. The total is clamped at zero, and any
                // exception gives zero, so no bonus is added.
                return Mathf.Max(0f, EpicLoot.MagicItemEffects.ModifyDamage.GetDamageWithMagicEffects(item).GetTotalDamage());
            }
            catch
            {
                return 0f;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new Type[] { typeof(int), typeof(float) })]
    internal static class DuelistTwoHandedBlockPowerPatch
    {
        // The Duelist bonus is added first, so the Heimdall handler receives a result that already
        // includes it.
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            DuelistTwoHandedBlockController.ApplyBlockPower(__instance, ref __result);
            HeimdallAbilityController.ApplyBlockPower(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", new Type[] { typeof(int) })]
    internal static class DuelistTwoHandedDeflectionForcePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            DuelistTwoHandedBlockController.ApplyDeflectionForce(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Skills), "IsSkillValid")]
    internal static class ClassSkillValidityPatch
    {
        /// <summary>
        /// Reports class skills as valid and skips the original check. Every other skill goes
        /// through the game's own check.
        /// </summary>
        private static bool Prefix(Skills.SkillType type, ref bool __result)
        {
            if (!ClassSkillManager.IsClassSkill(type))
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Skills), "CheatRaiseSkill")]
    internal static class ClassSkillCheatRaisePatch
    {
        /// <summary>
        /// Skips the original raise when ClassSkillManager handles the name. Harmony still runs the
        /// postfix either way.
        /// </summary>
        private static bool Prefix(Skills __instance, string name, float value, bool showMessage)
        {
            return !ClassSkillManager.TryCheatRaiseSkill(__instance, name, value, showMessage);
        }

        private static void Postfix(Skills __instance, string name, float value)
        {
            // For "all", class skills are raised as well, after the game has raised its own
            // skills.
            if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
            {
                ClassSkillManager.CheatRaiseAll(__instance, value);
            }
        }
    }

    [HarmonyPatch(typeof(Skills), "CheatResetSkill")]
    internal static class ClassSkillCheatResetPatch
    {
        /// <summary>
        /// Same pattern as the raise cheat: a handled name skips the original, and "all" also
        /// resets class skills afterwards.
        /// </summary>
        private static bool Prefix(Skills __instance, string name)
        {
            return !ClassSkillManager.TryCheatResetSkill(__instance, name);
        }

        private static void Postfix(Skills __instance, string name)
        {
            if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
            {
                ClassSkillManager.ResetAll(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Skills), "GetSkillFactor")]
    internal static class ClassSkillMagicEffectSkillFactorPatch
    {
        /// <summary>
        /// Only the local player's Skills instance gets the bonus. The bonus is divided by 100, so
        /// a bonus of 15 adds 0.15 to the skill factor.
        /// </summary>
        private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            Player player = Player.m_localPlayer;
            if (__instance == null || player == null || player.GetSkills() != __instance)
            {
                return;
            }

            if (!ClassSkillManager.IsClassSkill(skillType))
            {
                return;
            }

            __result += ClassSkillManager.GetActiveMagicSkillBonus(player, skillType) / 100f;
        }
    }
}
