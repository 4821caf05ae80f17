/*
 * The plugin's entry point binds every setting, starts the subsystems, applies the Harmony
 * patches, and undoes the patches when it is destroyed. The patch classes below route game events
 * to those subsystems. A Player.Update postfix runs the per-frame updates in a fixed order. A
 * Character.Damage prefix chains the hit modifiers, and a BaseAI.IsEnemy postfix overrides
 * hostility. The ZNetScene and ZNetView hooks hand off to ZNetSceneSafety, and a Player.OnDestroy
 * prefix clears local state. The settings are public static fields, so other classes read them
 * directly. For example, BossSetDropController.EnterLootTable reads EnableNaturalDrops.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// BepInDependency on Epic Loot's plugin id makes BepInEx load Epic Loot before this plugin.
    /// The default is a hard dependency, so this plugin is not loaded at all without Epic Loot.
    /// </summary>
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    [BepInDependency("randyknapp.mods.epicloot")]
    public class EpicLootRaritySetsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginId also names the Harmony instance, so UnpatchAll(PluginId) in OnDestroy removes
        /// only this plugin's patches and leaves other mods' patches on the same methods.
        /// </summary>
        public const string PluginId = "Lorvirix.EpicLootRaritySets";
        public const string PluginName = "Epic Loot Rarity Sets";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Both stay null until Awake assigns them. Static classes that log or read settings
        /// through them, such as BossSetDropController.Load, must only run after that.
        /// </summary>
        public static ManualLogSource Log;
        public static ConfigFile PluginConfig;

        /// <summary>
        /// Both are bound in BindConfig before RaritySetRegistry.Load runs in Awake, so the
        /// registry sees their values on its first load.
        /// </summary>
        public static ConfigEntry<bool> ReadLegendariesJson;
        public static ConfigEntry<bool> ReadRaritySetsJson;

        /// <summary>
        /// This is read whenever BossSetDropController starts a new loot context, not once at
        /// startup. A change made while playing therefore applies from the next object whose loot
        /// is rolled.
        /// </summary>
        public static ConfigEntry<bool> EnableNaturalDrops;
        public static ConfigEntry<float> MagicSetDropChance;
        public static ConfigEntry<float> RareSetDropChance;
        public static ConfigEntry<float> EpicSetDropChance;
        public static ConfigEntry<float> AncientSetDropChance;

        /// <summary>
        /// Position, scale and opacity hold the panel's layout. The two position entries are also
        /// written back when the player drags the panel.
        /// </summary>
        public static ConfigEntry<bool> EnableAbilityPanel;
        public static ConfigEntry<float> AbilityPanelPositionX;
        public static ConfigEntry<float> AbilityPanelPositionY;
        public static ConfigEntry<float> AbilityPanelScale;
        public static ConfigEntry<float> AbilityPanelOpacity;

        /// <summary>
        /// The Helveig entries are grouped under one config section; the hotkeys default to F1
        /// through F4 in the order bound below.
        /// </summary>
        public static ConfigEntry<bool> EnableHelveigAbilities;
        public static ConfigEntry<KeyboardShortcut> HelveigHolyHealHotkey;
        public static ConfigEntry<KeyboardShortcut> HelveigBloodRiteHotkey;
        public static ConfigEntry<KeyboardShortcut> HelveigHolyStrikeHotkey;
        public static ConfigEntry<KeyboardShortcut> HelveigSummonUndeadHotkey;
        public static ConfigEntry<float> HelveigHolyHealEitrUse;
        public static ConfigEntry<float> HelveigHolyHealCooldown;
        public static ConfigEntry<float> HelveigHolyHealBaseHealing;
        public static ConfigEntry<float> HelveigHolyHealHealingPerBloodMagicLevel;
        public static ConfigEntry<float> HelveigHolyStrikeEitrUse;
        public static ConfigEntry<float> HelveigHolyStrikeEitrRefund;
        public static ConfigEntry<float> HelveigHolyStrikeCooldown;
        public static ConfigEntry<float> HelveigHolyStrikeRange;
        public static ConfigEntry<float> HelveigHolyStrikeBaseFireDamage;
        public static ConfigEntry<float> HelveigHolyStrikeFireDamagePerBloodMagicLevel;
        public static ConfigEntry<float> HelveigHolyStrikeBaseSpiritDamage;
        public static ConfigEntry<float> HelveigHolyStrikeSpiritDamagePerBloodMagicLevel;
        public static ConfigEntry<float> HelveigBloodRiteEitrUse;
        public static ConfigEntry<float> HelveigBloodRiteCooldown;
        public static ConfigEntry<float> HelveigBloodRiteDuration;
        public static ConfigEntry<float> HelveigBloodRiteTickInterval;
        public static ConfigEntry<float> HelveigBloodRiteRadius;
        public static ConfigEntry<float> HelveigBloodRiteBaseHealing;
        public static ConfigEntry<float> HelveigBloodRiteHealingPerBloodMagicLevel;
        public static ConfigEntry<float> HelveigBloodRiteCancelMoveDistance;
        public static ConfigEntry<float> HelveigSummonUndeadEitrUse;
        public static ConfigEntry<float> HelveigSummonUndeadCooldown;
        public static ConfigEntry<float> HelveigSummonUndeadDuration;
        public static ConfigEntry<float> HelveigBodyguardGuardRadius;
        public static ConfigEntry<float> HelveigBodyguardRespawnCooldown;

        public static ConfigEntry<float> FrostbrandLightningChannelRadius;
        public static ConfigEntry<float> FrostbrandLightningChannelRange;

        /// <summary>
        /// Holds the instance that applied the patches. It is set back to null after unpatching, so
        /// a second OnDestroy call skips the Harmony step.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// The order matters. Log and Config are assigned first, then the settings are bound, then
        /// the subsystems and rule files are loaded, and only then are the patches applied. This
        /// way no patched game method reaches a controller before its settings and rules exist.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            PluginConfig = Config;
            BindConfig(Config);

            // Both managers are initialized before any patch is live, so the first patched Update
            // or Damage call finds them ready.
            ClassSkillManager.Initialize();
            LastHopeController.Initialize();
            // The set registry loads before the boss rules. The boss rules name set item IDs that
            // later calls such as TryRollSetItemFromIds look up in that registry.
            RaritySetRegistry.Load();
            BossSetDropController.Load();

            _harmony = new Harmony(PluginId);
            // PatchAll scans the whole assembly for [HarmonyPatch] classes, so every patch class
            // in this file is applied here without being listed.
            _harmony.PatchAll(typeof(EpicLootRaritySetsPlugin).Assembly);

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Patches are removed first, so no game hook calls into the skill manager or panel while
        /// they are being torn down.
        /// </summary>
        private void OnDestroy()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchAll(PluginId);
                _harmony = null;
            }

            ClassSkillManager.Uninitialize();
            AbilityPanelController.Destroy();
        }

        /// <summary>
        /// BepInEx identifies each entry by its section and key pair. Renaming either one creates a
        /// fresh entry with its default value, and the value the user saved under the old name is
        /// no longer read.
        /// </summary>
        private static void BindConfig(ConfigFile config)
        {
            ReadLegendariesJson = config.Bind("General", "ReadLegendariesJson", true, "Read the set items and sets in Epic Loot's baseconfig/legendaries.json.");
            ReadRaritySetsJson = config.Bind("General", "ReadRaritySetsJson", true, "Read the set items and sets in EpicLoot/raritysets.json.");

            // One switch covers both features: ordinary magic drops turning into set items, and
            // the per-boss rules in bosssetdrops.json.
            EnableNaturalDrops = config.Bind("Drops", "EnableNaturalDrops", true, "Let magic drops turn into set items of their rarity, and apply the boss set drop rules.");
            // There is one chance per rarity, from Magic down to Ancient, and the defaults fall as
            // the rarity rises: 0.05, 0.04, 0.03 and 0.01.
            MagicSetDropChance = config.Bind("Drops", "MagicSetDropChance", 0.05f, "Chance (0-1) for a Magic drop to become a Magic set item.");
            RareSetDropChance = config.Bind("Drops", "RareSetDropChance", 0.04f, "Chance (0-1) for a Rare drop to become a Rare set item.");
            EpicSetDropChance = config.Bind("Drops", "EpicSetDropChance", 0.03f, "Chance (0-1) for an Epic drop to become an Epic set item.");
            AncientSetDropChance = config.Bind("Drops", "AncientSetDropChance", 0.01f, "Chance (0-1) for an Ancient drop to become an Ancient set item.");

            EnableAbilityPanel = config.Bind("Ability Panel", "EnableAbilityPanel", true, "Show the active class's abilities, buffs and pets on the HUD.");
            // Negative Y is a valid default here: -115 sits below the anchor the panel uses.
            AbilityPanelPositionX = config.Bind("Ability Panel", "AbilityPanelPositionX", 360f, "Horizontal position of the panel; dragging it with the inventory open saves it here.");
            AbilityPanelPositionY = config.Bind("Ability Panel", "AbilityPanelPositionY", -115f, "Vertical position of the panel; dragging it with the inventory open saves it here.");
            AbilityPanelScale = config.Bind("Ability Panel", "AbilityPanelScale", 1f, "Panel scale (0.65-1.5).");
            AbilityPanelOpacity = config.Bind("Ability Panel", "AbilityPanelOpacity", 0.92f, "Panel background opacity (0-1).");

            EnableHelveigAbilities = config.Bind("Helveig", "EnableHelveigAbilities", true, "Enable the Helveig abilities while the Helveig set is active.");
            HelveigHolyHealHotkey = config.Bind("Helveig", "HelveigHolyHealHotkey", new KeyboardShortcut(KeyCode.F1), "Holy Heal: heals the nearest hurt ally, or yourself.");
            HelveigBloodRiteHotkey = config.Bind("Helveig", "HelveigBloodRiteHotkey", new KeyboardShortcut(KeyCode.F2), "Blood Rite: channels healing pulses around you; moving cancels it.");
            HelveigHolyStrikeHotkey = config.Bind("Helveig", "HelveigHolyStrikeHotkey", new KeyboardShortcut(KeyCode.F3), "Holy Strike: fire and spirit damage on the aimed enemy (also the secondary attack).");
            HelveigSummonUndeadHotkey = config.Bind("Helveig", "HelveigSummonUndeadHotkey", new KeyboardShortcut(KeyCode.F4), "Summon Monster: pressed while blocking.");
            HelveigHolyHealEitrUse = config.Bind("Helveig", "HelveigHolyHealEitrUse", 20f, "Eitr cost of Holy Heal.");
            HelveigHolyHealCooldown = config.Bind("Helveig", "HelveigHolyHealCooldown", 12f, "Holy Heal cooldown in seconds.");
            HelveigHolyHealBaseHealing = config.Bind("Helveig", "HelveigHolyHealBaseHealing", 30f, "Holy Heal base healing.");
            HelveigHolyHealHealingPerBloodMagicLevel = config.Bind("Helveig", "HelveigHolyHealHealingPerBloodMagicLevel", 0.6f, "Holy Heal healing added per Helveig skill level.");
            HelveigHolyStrikeEitrUse = config.Bind("Helveig", "HelveigHolyStrikeEitrUse", 15f, "Eitr cost of Holy Strike.");
            HelveigHolyStrikeEitrRefund = config.Bind("Helveig", "HelveigHolyStrikeEitrRefund", 5f, "Eitr given back when Holy Strike hits.");
            HelveigHolyStrikeCooldown = config.Bind("Helveig", "HelveigHolyStrikeCooldown", 6f, "Holy Strike cooldown in seconds.");
            HelveigHolyStrikeRange = config.Bind("Helveig", "HelveigHolyStrikeRange", 20f, "Range of Holy Strike and of Holy Heal's ally search, in metres.");
            HelveigHolyStrikeBaseFireDamage = config.Bind("Helveig", "HelveigHolyStrikeBaseFireDamage", 20f, "Holy Strike base fire damage.");
            HelveigHolyStrikeFireDamagePerBloodMagicLevel = config.Bind("Helveig", "HelveigHolyStrikeFireDamagePerBloodMagicLevel", 0.5f, "Holy Strike fire damage added per Helveig skill level.");
            HelveigHolyStrikeBaseSpiritDamage = config.Bind("Helveig", "HelveigHolyStrikeBaseSpiritDamage", 15f, "Holy Strike base spirit damage.");
            HelveigHolyStrikeSpiritDamagePerBloodMagicLevel = config.Bind("Helveig", "HelveigHolyStrikeSpiritDamagePerBloodMagicLevel", 0.4f, "Holy Strike spirit damage added per Helveig skill level.");
            HelveigBloodRiteEitrUse = config.Bind("Helveig", "HelveigBloodRiteEitrUse", 30f, "Eitr cost of Blood Rite.");
            HelveigBloodRiteCooldown = config.Bind("Helveig", "HelveigBloodRiteCooldown", 45f, "Blood Rite cooldown in seconds, counted from the end of the channel.");
            HelveigBloodRiteDuration = config.Bind("Helveig", "HelveigBloodRiteDuration", 8f, "Blood Rite channel time in seconds.");
            HelveigBloodRiteTickInterval = config.Bind("Helveig", "HelveigBloodRiteTickInterval", 1f, "Seconds between Blood Rite healing pulses.");
            HelveigBloodRiteRadius = config.Bind("Helveig", "HelveigBloodRiteRadius", 8f, "Radius of Blood Rite's healing pulses, in metres.");
            HelveigBloodRiteBaseHealing = config.Bind("Helveig", "HelveigBloodRiteBaseHealing", 6f, "Blood Rite base healing per pulse.");
            HelveigBloodRiteHealingPerBloodMagicLevel = config.Bind("Helveig", "HelveigBloodRiteHealingPerBloodMagicLevel", 0.15f, "Blood Rite healing per pulse added per Helveig skill level.");
            HelveigBloodRiteCancelMoveDistance = config.Bind("Helveig", "HelveigBloodRiteCancelMoveDistance", 1.5f, "Moving farther than this from where Blood Rite began cancels it (0 never cancels).");
            HelveigSummonUndeadEitrUse = config.Bind("Helveig", "HelveigSummonUndeadEitrUse", 50f, "Eitr cost of Summon Monster.");
            HelveigSummonUndeadCooldown = config.Bind("Helveig", "HelveigSummonUndeadCooldown", 90f, "Summon Monster cooldown in seconds.");
            HelveigSummonUndeadDuration = config.Bind("Helveig", "HelveigSummonUndeadDuration", 60f, "Seconds the summoned monster stays.");
            HelveigBodyguardGuardRadius = config.Bind("Helveig", "HelveigBodyguardGuardRadius", 20f, "The undead bodyguard defends against enemies within this distance of you.");
            HelveigBodyguardRespawnCooldown = config.Bind("Helveig", "HelveigBodyguardRespawnCooldown", 60f, "Seconds before a killed bodyguard comes back.");

            // These two only matter when the Norse Demigods mod is loaded.
            // NorseDemigodsSuppression.FindNorseType shows how this program finds that mod's types
            // at run time, by full name in any loaded assembly.
            FrostbrandLightningChannelRadius = config.Bind("Frostbrand", "FrostbrandLightningChannelRadius", 6f, "Explosion radius given to the Norse Demigods lightning strike, when that mod is loaded.");
            FrostbrandLightningChannelRange = config.Bind("Frostbrand", "FrostbrandLightningChannelRange", 30f, "Strike range given to the Norse Demigods lightning strike, when that mod is loaded.");
        }
    }

    /// <summary>Runs each part's per-frame update for the local player, after the game's own update.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class PlayerUpdatePatch
    {
        /// <summary>
        /// The array's order is the order of the calls each frame. AbilityPanelController.Update
        /// runs last, so it sees whatever the other five updates changed in the same frame. The
        /// method groups become delegates once, when the class is initialized.
        /// </summary>
        private static readonly Action<Player, float>[] Updates =
        {
            PetCommandController.Update,
            SetActivationBuffController.Update,
            HelveigAbilityController.Update,
            AbilityCooldownBuffController.Update,
            LastHopeController.Update,
            AbilityPanelController.Update
        };

        /// <summary>
        /// As a postfix, this runs after the game's own Player.Update for that instance.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            foreach (Action<Player, float> update in Updates)
            {
                // Every update in the loop gets the same Time.deltaTime, so they all agree on the
                // frame's elapsed time.
                update(__instance, Time.deltaTime);
            }
        }
    }

    /// <summary>
    /// Adjusts every hit before the game applies it: the attacker's side first (commanded pets held
    /// back, bodyguard and pet damage scaling), then the target's (pet damage reduction, Blood
    /// Aegis), and last Last Hope, which sees the final damage.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class CharacterDamagePatch
    {
        /// <summary>
        /// HitData's damage Modify multiplies every damage type, so the scaling steps compound. For
        /// example, a registered pet with a damage multiplier of 1.5 hits another registered pet
        /// whose damage-taken reduction is 0.2. A hit of 100 becomes 150 and then 120. Last Hope
        /// runs last, so it is judged on that final 120.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            PetCommandController.ModifyCommandedPetOutgoingDamage(hit);
            HelveigAbilityController.ModifyBodyguardOutgoingDamage(hit);
            ClassPetScalingController.ModifyOutgoingDamage(hit);
            ClassPetScalingController.ModifyIncomingDamage(__instance, hit);
            HelveigAbilityController.ModifyIncomingDamage(__instance, hit);
            // The target is cast with "as", so a non-player target reaches Last Hope as null
            // rather than throwing.
            LastHopeController.TryTriggerFromIncomingHit(__instance as Player, hit);
        }
    }

    /// <summary>Commanded pets attack the forced target, pets told to follow leave enemies alone, Helveig's summons fight.</summary>
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class BaseAIIsEnemyPatch
    {
        // The first rule that matches wins, and the later rules are not checked. A forced command
        // target counts as an enemy even if the passive-follow rule would have cleared it. When no
        // rule matches, the game's own result stands.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (PetCommandController.ShouldCommandedPetsTreatAsEnemy(a, b))
            {
                __result = true;
            }
            else if (PetCommandController.ShouldPassivePetIgnoreEnemy(a, b))
            {
                __result = false;
            }
            else if (HelveigAbilityController.ShouldSummonTreatAsEnemy(a, b))
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// The prefix and finalizer bracket the game's RemoveObjects. The prefix passes ZNetSceneSafety
    /// the same near and distant object lists the game is about to process.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    internal static class ZNetSceneRemoveObjectsPatch
    {
        private static void Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
        {
            ZNetSceneSafety.PrepareRemoveObjects(__instance, currentNearObjects, currentDistantObjects);
        }

        /// <summary>
        /// A Harmony finalizer runs whether or not RemoveObjects threw; __exception is null when it
        /// did not. Whatever RecoverRemoveObjects returns is used instead: null suppresses the
        /// exception, and a non-null exception is rethrown.
        /// </summary>
        private static Exception Finalizer(ZNetScene __instance, Exception __exception)
        {
            return ZNetSceneSafety.RecoverRemoveObjects(__instance, __exception);
        }
    }

    [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
    internal static class ZNetViewOnDestroyPatch
    {
        /// <summary>
        /// As a prefix, this unregisters the view before the game's own ZNetView.OnDestroy body
        /// runs.
        /// </summary>
        private static void Prefix(ZNetView __instance)
        {
            ZNetSceneSafety.UnregisterDestroyedView(__instance);
        }
    }

    /// <summary>When the local player goes (logout or destruction), its pets, channels, shields and cooldowns go too.</summary>
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class PlayerOnDestroyPatch
    {
        /// <summary>
        /// This runs before the game's Player.OnDestroy, so the comparison with
        /// Player.m_localPlayer is made before that method's body executes. Other players' objects
        /// return early and leave the local player's state alone.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            HelveigAbilityController.Clear(__instance);
            AbilityCooldownBuffController.Clear(__instance);
        }
    }
}
