/*
 * Works out which classes the local player has active and keeps one status effect per active class
 * on that player. GetActiveBaseSets rebuilds the answer from the equipped items on every call. It
 * collects the distinct LegendaryIDs, maps each through RaritySetRegistry to a set and its base
 * name, and keeps a base name when the registry confirms its activation pieces. Update runs that
 * check at most every half second, using a timer shared by all calls. On each run it refreshes the
 * cached buff of each active class and removes the buffs of classes no longer active. The buff
 * tooltip lists plain text for most classes and the ability list only for Helveig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.LegendarySystem;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// Decides which classes are active: a class (a base set name such as Helveig) is active for a
    /// player when a registry set with that base name is satisfied by the LegendaryIDs of the
    /// player's equipped magic items. While a class is active, the local player carries a status
    /// effect named after the base set, with the activation tooltip and the class buff icon.
    /// </summary>
    internal static class SetActivationBuffController
    {
        private const string HelveigSet = "Helveig";
        private const float RefreshInterval = 0.5f;

        /// <summary>
        /// Holds one buff per base set that has ever been active, kept after the class drops so
        /// Update can still find its hash and remove it; case-insensitive, so "helveig" and
        /// "Helveig" share one entry.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> Buffs = new Dictionary<string, StatusEffect>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at 0, so the first Update for the local player refreshes at once.
        /// </summary>
        private static float _refreshTimer;

        internal static bool HasActiveSet(Player player, string baseSetName)
        {
            // An empty or null name is false without reading the inventory; otherwise the active
            // list is rebuilt from scratch on each call.
            return !string.IsNullOrEmpty(baseSetName)
                && GetActiveBaseSets(player).Contains(baseSetName, StringComparer.OrdinalIgnoreCase);
        }

        internal static bool HasActiveSet(string baseSetName)
        {
            return HasActiveSet(Player.m_localPlayer, baseSetName);
        }

        /// <summary>The active base sets in the order their first piece is equipped; never null.</summary>
        internal static string[] GetActiveBaseSetsSnapshot(Player player)
        {
            return GetActiveBaseSets(player).ToArray();
        }

        internal static string GetBuffTooltip(string baseSetName)
        {
            if (string.IsNullOrEmpty(baseSetName))
            {
                return string.Empty;
            }

            // Every class other than Helveig gets only this one line.
            string tooltip = LocalizedText.Select(baseSetName + " set completo activo.", baseSetName + " full set active.");
            if (!string.Equals(baseSetName, HelveigSet, StringComparison.OrdinalIgnoreCase))
            {
                return tooltip;
            }

            string strikeKey = LocalizedText.Select("Ataque secundario", "Secondary attack");
            // Holy Strike is listed as triggered by the secondary attack; when a hotkey is bound
            // too, both are shown, as in "Secondary attack / F6".
            if (HasKey(EpicLootRaritySetsPlugin.HelveigHolyStrikeHotkey))
            {
                strikeKey += " / " + GetKeyText(EpicLootRaritySetsPlugin.HelveigHolyStrikeHotkey);
            }

            // An unbound hotkey shows as the localized "No key" text from GetKeyText, and Summon
            // Monster is shown as Block plus its key.
            return tooltip
                + "\n\n" + LocalizedText.Select("Habilidades:", "Abilities:")
                + "\n" + GetAbilityLine("Holy Heal", GetKeyText(EpicLootRaritySetsPlugin.HelveigHolyHealHotkey), EpicLootRaritySetsPlugin.HelveigHolyHealEitrUse, EpicLootRaritySetsPlugin.HelveigHolyHealCooldown)
                + "\n" + GetAbilityLine("Blood Rite", GetKeyText(EpicLootRaritySetsPlugin.HelveigBloodRiteHotkey), EpicLootRaritySetsPlugin.HelveigBloodRiteEitrUse, EpicLootRaritySetsPlugin.HelveigBloodRiteCooldown)
                + "\n" + GetAbilityLine("Holy Strike", strikeKey, EpicLootRaritySetsPlugin.HelveigHolyStrikeEitrUse, EpicLootRaritySetsPlugin.HelveigHolyStrikeCooldown)
                + "\n" + GetAbilityLine("Summon Monster", LocalizedText.Select("Bloquear", "Block") + " + " + GetKeyText(EpicLootRaritySetsPlugin.HelveigSummonUndeadHotkey), EpicLootRaritySetsPlugin.HelveigSummonUndeadEitrUse, EpicLootRaritySetsPlugin.HelveigSummonUndeadCooldown);
        }

        /// <summary>Every half second, adds the buff of each active class to the local player and removes the others.</summary>
        internal static void Update(Player player, float dt)
        {
            // Calls for other players return here before touching the shared timer, so they cannot
            // use up the local player's refresh.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // Subtracts frame time; for example, with dt 0.3 the timer goes 0.5, 0.2, then -0.1,
            // which triggers a refresh.
            _refreshTimer -= dt;
            if (_refreshTimer > 0f)
            {
                return;
            }

            // Resets to the full interval rather than adding it, so the overshoot (0.1 above) is
            // dropped.
            _refreshTimer = RefreshInterval;
            List<string> active = GetActiveBaseSets(player);
            SEMan seMan = player.GetSEMan();
            foreach (string baseSet in active)
            {
                // The cached buff's name, tooltip and icon are rewritten on each refresh, so a
                // hotkey, config or language change shows within half a second.
                StatusEffect buff = GetOrCreateBuff(player, baseSet);
                StatusEffect existing = seMan.GetStatusEffect(buff.NameHash());
                if (existing == null)
                {
                    seMan.AddStatusEffect(buff, true, 0, 0f, 0);
                    continue;
                }

                // Already present: the live effect's text and icon are overwritten from the
                // refreshed buff instead of re-adding it.
                existing.m_name = buff.m_name;
                existing.m_tooltip = buff.m_tooltip;
                existing.m_icon = buff.m_icon;
            }

            // Walks the cached buffs rather than the player's effects, so only class buffs made
            // here are ever removed.
            foreach (KeyValuePair<string, StatusEffect> pair in Buffs)
            {
                if (!active.Contains(pair.Key, StringComparer.OrdinalIgnoreCase) && seMan.GetStatusEffect(pair.Value.NameHash()) != null)
                {
                    seMan.RemoveStatusEffect(pair.Value.NameHash(), true);
                }
            }
        }

        private static List<string> GetActiveBaseSets(Player player)
        {
            List<string> active = new List<string>();
            // A null player or inventory gives an empty list, which makes HasActiveSet false.
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return active;
            }

            // Keeps first-seen order and drops repeats, so two equipped items sharing a
            // LegendaryID count once; for example, items A, B, A give ["A", "B"].
            List<string> equippedIds = new List<string>();
            foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
            {
                MagicItem magicItem = item != null ? item.GetMagicItem() : null;
                if (magicItem != null && !string.IsNullOrEmpty(magicItem.LegendaryID) && !equippedIds.Contains(magicItem.LegendaryID))
                {
                    equippedIds.Add(magicItem.LegendaryID);
                }
            }

            // The set passed to the registry check includes IDs the registry does not know.
            HashSet<string> equippedIdSet = new HashSet<string>(equippedIds);
            foreach (string itemId in equippedIds)
            {
                // Pieces without registry info are skipped here but still count in equippedIdSet.
                if (!RaritySetRegistry.TryGetInfo(itemId, out LegendaryInfo info))
                {
                    continue;
                }

                string setId = RaritySetRegistry.GetSetForItem(info);
                string baseSet = RaritySetRegistry.GetBaseSetName(setId);
                // Several pieces can lead to the same base name through different set ids; it is
                // added once, on the first set that passes the activation check.
                if (!string.IsNullOrEmpty(baseSet)
                    && !active.Contains(baseSet, StringComparer.OrdinalIgnoreCase)
                    && RaritySetRegistry.HasRequiredClassActivationPieces(setId, equippedIdSet))
                {
                    active.Add(baseSet);
                }
            }

            return active;
        }

        private static StatusEffect GetOrCreateBuff(Player player, string baseSet)
        {
            // Unity's null comparison also treats a destroyed ScriptableObject as null, so a
            // destroyed cached buff is rebuilt.
            if (!Buffs.TryGetValue(baseSet, out StatusEffect buff) || buff == null)
            {
                buff = ScriptableObject.CreateInstance<SE_Stats>();
                buff.name = baseSet;
                buff.m_category = baseSet;
                // A ttl of 0 gives no timed expiry, so only the removal loop in Update ends the
                // buff.
                buff.m_ttl = 0f;
                buff.m_flashIcon = false;
                buff.m_cooldownIcon = false;
                buff.m_hidden = false;
                Buffs[baseSet] = buff;
            }

            buff.m_name = baseSet;
            buff.m_tooltip = GetBuffTooltip(baseSet);
            // Passes the class buff icon; Apply keeps the buff's current icon when every lookup
            // gives null.
            StatusEffectIconHelper.Apply(buff, baseSet, StatusEffectIconHelper.GetIcon(player, baseSet));
            return buff;
        }

        private static string GetAbilityLine(string abilityName, string keyText, ConfigEntry<float> eitrUse, ConfigEntry<float> cooldown)
        {
            // A null config entry shows as 0; "0.#" prints 30 as "30" and 7.5 as "7.5".
            float eitr = eitrUse != null ? eitrUse.Value : 0f;
            float seconds = cooldown != null ? cooldown.Value : 0f;
            return LocalizedText.AbilityName(abilityName) + ": " + keyText + ", " + eitr.ToString("0.#") + " eitr, "
                + LocalizedText.Select("enfriamiento ", "cooldown ") + seconds.ToString("0.#") + "s";
        }

        private static bool HasKey(ConfigEntry<KeyboardShortcut> entry)
        {
            // A null entry or a main key of None counts as unbound.
            return entry != null && entry.Value.MainKey != KeyCode.None;
        }

        private static string GetKeyText(ConfigEntry<KeyboardShortcut> entry)
        {
            return HasKey(entry) ? entry.Value.ToString() : LocalizedText.Select("Sin tecla", "No key");
        }
    }
}
