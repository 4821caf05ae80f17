/*
 * Runs the Helveig set's abilities for the local player. Each frame, Update counts down the
 * cooldowns and advances the Blood Rite channel, the timed summon, the bodyguard, the healing
 * shields and the healing-power stacks. It then reads hotkeys to start Holy Heal, Holy Strike,
 * Blood Rite or Summon Monster. Every piece of state is a static field, so one player is tracked
 * at a time, and the state is torn down whenever the set or its config switch turns off. Every
 * heal feeds two passives: an absorb shield on the healed character, and stacks that raise summon
 * and Holy Strike damage. The internal hooks ModifyIncomingDamage and
 * ModifyBodyguardOutgoingDamage apply these two passives to hits. Game members that are not public
 * are reached by reflection, and their failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// Static controller with no instances. All fields below are shared process-wide, and they
    /// describe the local player's abilities only.
    /// </summary>
    internal static class HelveigAbilityController
    {
        /// <summary>
        /// Set id that must be active for the abilities to run. It is also the skill name passed to
        /// ClassSkillManager, and the substring IsHelveigId looks for in EpicLoot set and legendary
        /// ids.
        /// </summary>
        private const string RequiredSet = "Helveig";
        /// <summary>
        /// Each buff gets a fixed object name. RemoveStatusEffect and GetStatusEffect look buffs up
        /// through NameHash(), so these names are what later removal and in-place updates rely on.
        /// </summary>
        private const string BloodRiteBuffName = "LorvirixHelveigBloodRite";
        private const string BloodRiteBuffCategory = "LorvirixHelveigBloodRite";
        private const string UndeadSummonBuffName = "LorvirixHelveigUndeadSummon";
        private const string UndeadSummonBuffCategory = "LorvirixHelveigUndeadSummon";
        private const string BodyguardBuffName = "LorvirixHelveigBodyguards";
        private const string BodyguardBuffCategory = "LorvirixHelveigBodyguards";
        private const string HealingShieldBuffName = "LorvirixHelveigBloodAegis";
        private const string HealingShieldBuffCategory = "LorvirixHelveigBloodAegis";
        private const string HealingPowerBuffName = "LorvirixHelveigSanguineDevotion";
        private const string HealingPowerBuffCategory = "LorvirixHelveigSanguineDevotion";
        private const string BloodRiteChannelBarName = "LorvirixHelveigBloodRiteChannelBar";
        /// <summary>
        /// Kind key for the single bodyguard type. It is stored in BodyguardKinds, mapped to prefab
        /// names by GetBodyguardPrefab, and used by the scaling formulas.
        /// </summary>
        private const string BodyguardDyrnwynKind = "Charred Dyrnwyn";
        /// <summary>
        /// Besides naming the Ent summon, this doubles as the reset value for _undeadSummonKind and
        /// _undeadSummonDisplayName whenever the summon goes away.
        /// </summary>
        private const string SummonEntKind = "Ent";
        private const string SummonAbominationKind = "Abomination";
        private const string SummonElakingMoleKind = "ElakingMole";
        private const string SummonFallenValkyrieKind = "FallenValkyrie";
        /// <summary>
        /// Sanguine Devotion caps at 3 stacks. At the cap, summon damage is 1 + 3 × 0.05 = 1.15×
        /// and Holy Strike damage is 1 + 3 × 0.10 = 1.30×.
        /// </summary>
        private const int HealingPowerMaxStacks = 3;
        /// <summary>
        /// The Blood Aegis absorb equals 15% of the health actually restored. For example, 200
        /// healed gives a 30-point shield that lasts 15 seconds.
        /// </summary>
        private const float HealingShieldFraction = 0.15f;
        private const float HealingShieldDuration = 15f;
        private const float HealingPowerDuration = 15f;
        private const float HealingPowerSummonDamagePerStack = 0.05f;
        private const float HealingPowerHolyStrikeDamagePerStack = 0.10f;
        /// <summary>
        /// Routed RPC name. The local client sends it to a remote player's owning peer so that peer
        /// also tracks the shield and absorbs damage with it.
        /// </summary>
        private const string ApplyHealingShieldRpc = "Lorvirix_ELRS_HelveigBloodAegis";
        /// <summary>
        /// Width in UI units of the channel bar's inner fill at 100%. The fill width is this value
        /// times the remaining fraction.
        /// </summary>
        private const float BloodRiteBarWidth = 260f;
        private const float BloodRiteBarHeight = 14f;
        /// <summary>
        /// Reflection handles are resolved once when the type initialises. Any of them can be null
        /// if the member does not exist, so every use checks for null first and wraps the call in
        /// try/catch.
        /// </summary>
        private static readonly MethodInfo BaseAIIsEnemyMethod = AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) });
        private static readonly MethodInfo ApplyMagicDamageModifiersMethod = AccessTools.Method(typeof(ModifyDamage), "ApplyMagicDamageModifiers");
        private static readonly MethodInfo TameMethod = AccessTools.Method(typeof(Tameable), "Tame");
        private static readonly MethodInfo CharacterSetMaxHealthMethod = AccessTools.Method(typeof(Character), "SetMaxHealth", new[] { typeof(float) });
        private static readonly MethodInfo CharacterSetHealthMethod = AccessTools.Method(typeof(Character), "SetHealth", new[] { typeof(float) });
        private static readonly FieldInfo CharacterBaseHpField = AccessTools.Field(typeof(Character), "m_baseHP");
        private static readonly FieldInfo CharacterHealthField = AccessTools.Field(typeof(Character), "m_health");
        private static readonly FieldInfo BaseAITargetCreatureField = AccessTools.Field(typeof(BaseAI), "m_targetCreature");
        private static readonly FieldInfo BaseAITargetStaticField = AccessTools.Field(typeof(BaseAI), "m_targetStatic");
        private static readonly FieldInfo BaseAIAlertedField = AccessTools.Field(typeof(BaseAI), "m_alerted");
        private static readonly MethodInfo BaseAISetTargetMethod = AccessTools.Method(typeof(BaseAI), "SetTarget", new[] { typeof(Character) });
        private static readonly MethodInfo MonsterAISetTargetMethod = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
        /// <summary>
        /// Pulse effects spawned during Blood Rite. They are kept so that ending or cancelling the
        /// channel can destroy any still alive.
        /// </summary>
        private static readonly List<GameObject> BloodRitePulseVisuals = new List<GameObject>();
        /// <summary>
        /// Spawned bodyguard objects. Entries can become Unity-null when destroyed elsewhere, and
        /// the update and lookup loops prune or skip those entries.
        /// </summary>
        private static readonly List<GameObject> Bodyguards = new List<GameObject>();
        /// <summary>
        /// Maps a bodyguard's GetInstanceID() to its kind string. TryGetBodyguardKind and
        /// TryFindBodyguard read the kind from here, not from the prefab.
        /// </summary>
        private static readonly Dictionary<int, string> BodyguardKinds = new Dictionary<int, string>();
        /// <summary>
        /// Active absorb shields per character. The healed character can be the player, another
        /// player, or a creature, and each entry tracks its own remaining amount and time.
        /// </summary>
        private static readonly Dictionary<Character, HealingShieldState> HealingShields = new Dictionary<Character, HealingShieldState>();
        /// <summary>
        /// Scratch list reused every frame, so expired shields are collected during enumeration and
        /// removed afterwards without modifying the dictionary mid-loop.
        /// </summary>
        private static readonly List<Character> HealingShieldsToRemove = new List<Character>();
        /// <summary>
        /// Status effect templates are created lazily by their GetOrCreate methods and then reused.
        /// Their text and ttl are rewritten on every refresh.
        /// </summary>
        private static StatusEffect _bloodRiteBuff;
        private static StatusEffect _undeadSummonBuff;
        private static StatusEffect _bodyguardBuff;
        private static StatusEffect _healingShieldBuff;
        private static StatusEffect _healingPowerBuff;
        /// <summary>
        /// The one active Summon Monster creature, or null. Unity's null check also turns true once
        /// the object is destroyed by anything else.
        /// </summary>
        private static GameObject _undeadSummon;
        /// <summary>
        /// Kind and label of the current summon. GetUndeadSummonPrefab writes them through out
        /// parameters, and they are reset to the Ent kind whenever the summon is cleared.
        /// </summary>
        private static string _undeadSummonKind = SummonEntKind;
        private static string _undeadSummonDisplayName = SummonEntKind;
        /// <summary>
        /// Cooldowns in seconds. Update lowers them by dt and floors them at zero, and a value
        /// above zero blocks the matching ability in TrySpendEitrAndCooldown.
        /// </summary>
        private static float _holyHealCooldown;
        private static float _holyStrikeCooldown;
        private static float _bloodRiteCooldown;
        private static float _undeadSummonCooldown;
        private static float _bodyguardRespawnCooldown;
        /// <summary>
        /// Throttles bodyguard target reassignment to once every 0.5 seconds.
        /// </summary>
        private static float _bodyguardCombatRefreshTimer;
        private static float _undeadSummonRemaining;
        /// <summary>
        /// Full channel length, kept so the bar can show _bloodRiteRemaining as a fraction of it.
        /// </summary>
        private static float _bloodRiteDuration;
        private static float _bloodRiteRemaining;
        private static float _bloodRiteTickTimer;
        private static float _bloodRiteVisualPulseTimer;
        private static float _healingPowerRemaining;
        /// <summary>
        /// Where the player stood when Blood Rite started. Moving too far from this point cancels
        /// the channel.
        /// </summary>
        private static Vector3 _bloodRiteOrigin;
        private static bool _bloodRiteActive;
        private static bool _undeadSummonActive;
        /// <summary>
        /// Set once the shield RPC is registered, so repeated RegisterRpcs calls do nothing.
        /// </summary>
        private static bool _rpcsRegistered;
        /// <summary>
        /// True after at least one active frame. The inactive branch of Update uses it to run Clear
        /// once after the set drops.
        /// </summary>
        private static bool _wasActive;
        private static int _healingPowerStacks;
        private static GameObject _bloodRiteChannelVisual;
        private static GameObject _bloodRiteBarRoot;
        private static RectTransform _bloodRiteBarFillTransform;
        private static Sprite _bloodRiteBarSprite;
        /// <summary>
        /// Keeps the missing-bodyguard-prefab warning to a single log line, instead of one every
        /// frame spent trying to respawn.
        /// </summary>
        private static bool _loggedDyrnwynBodyguardMissing;

        /// <summary>
        /// Per-frame entry point. Ignores everyone but the local player, ticks the timers, tears
        /// state down when the set is inactive, otherwise advances every running effect, and then
        /// handles at most one ability key press.
        /// </summary>
        internal static void Update(Player player, float dt)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            // Called every frame because ZRoutedRpc may not exist yet during early frames. The
            // _rpcsRegistered guard makes later calls cheap.
            RegisterRpcs();

            // Cooldowns keep counting down even while the set is inactive, so taking the set off
            // does not freeze them.
            _holyHealCooldown = Mathf.Max(0f, _holyHealCooldown - dt);
            _holyStrikeCooldown = Mathf.Max(0f, _holyStrikeCooldown - dt);
            _bloodRiteCooldown = Mathf.Max(0f, _bloodRiteCooldown - dt);
            _undeadSummonCooldown = Mathf.Max(0f, _undeadSummonCooldown - dt);
            _bodyguardRespawnCooldown = Mathf.Max(0f, _bodyguardRespawnCooldown - dt);
            _bodyguardCombatRefreshTimer = Mathf.Max(0f, _bodyguardCombatRefreshTimer - dt);
            // When the set is inactive, shields are still ticked so that shields already given to
            // others run out normally. Clear(player, false) then removes everything else but
            // leaves those shields alone.
            if (!IsHelveigEnabledAndActive())
            {
                UpdateHealingShields(dt);
                // Any leftover state triggers the teardown, so Clear runs on the first inactive
                // frame and then stops being called once everything is zeroed.
                if (_wasActive || _bloodRiteActive || _undeadSummonActive || _undeadSummon != null || Bodyguards.Count > 0 || _healingPowerStacks > 0)
                {
                    Clear(player, false);
                }
                return;
            }

            _wasActive = true;
            // Running effects are advanced before input, so an ability pressed this frame sees
            // state that is already up to date, such as a summon that just died starting its
            // cooldown.
            UpdateBloodRite(player, dt);
            UpdateUndeadSummon(player, dt);
            UpdateBodyguards(player, dt);
            UpdateHealingShields(dt);
            UpdateHealingPower(player, dt);

            // No ability keys are read while the player is dead or teleporting, or while a menu,
            // chat, text input or the map has focus.
            if (!CanReadAbilityInput(player))
            {
                return;
            }

            // Only one ability can fire per frame, and Blood Rite is checked first. Summon needs
            // block held; if the summon key is pressed without block, the chain falls through to
            // the Holy Strike and Holy Heal checks.
            if (IsShortcutDown(EpicLootRaritySetsPlugin.HelveigBloodRiteHotkey))
            {
                TryBloodRite(player);
            }
            else if (IsShortcutDown(EpicLootRaritySetsPlugin.HelveigSummonUndeadHotkey) && SetAbilityInput.IsBlockHeld())
            {
                TrySummonUndead(player);
            }
            else if (SetAbilityInput.IsSecondaryAttackDown() || IsShortcutDown(EpicLootRaritySetsPlugin.HelveigHolyStrikeHotkey))
            {
                TryHolyStrike(player);
            }
            else if (IsShortcutDown(EpicLootRaritySetsPlugin.HelveigHolyHealHotkey))
            {
                TryHolyHeal(player);
            }
        }

        /// <summary>
        /// Full reset for outside callers, including every healing shield this client tracks.
        /// </summary>
        internal static void Clear(Player player)
        {
            Clear(player, true);
        }

        /// <summary>
        /// Resets every ability's state. When clearHealingShields is false, shields already applied
        /// keep absorbing until they expire.
        /// </summary>
        private static void Clear(Player player, bool clearHealingShields)
        {
            _bloodRiteActive = false;
            _bloodRiteDuration = 0f;
            _bloodRiteRemaining = 0f;
            _bloodRiteTickTimer = 0f;
            _bloodRiteVisualPulseTimer = 0f;
            RemoveBloodRiteBuff(player);
            DestroyBloodRiteChannelVisual();
            DestroyBloodRiteChannelBar();
            DestroyUndeadSummon(player);
            // Bodyguards are despawned with the smoke effect. Their buff is removed inside
            // DestroyBodyguards.
            DestroyBodyguards(player, true);
            if (clearHealingShields)
            {
                ClearHealingShields();
            }
            _healingPowerStacks = 0;
            _healingPowerRemaining = 0f;
            RemoveHealingPowerBuff(player);
            // Respawn timers are zeroed, so the bodyguard appears on the first frame the set
            // becomes active again.
            _bodyguardRespawnCooldown = 0f;
            _bodyguardCombatRefreshTimer = 0f;
            _wasActive = false;
        }

        /// <summary>
        /// Spends eitr and heals an ally under the crosshair, or the caster if none is found. The
        /// heal triggers the shield and stack passives, starts the cooldown and raises the Helveig
        /// skill.
        /// </summary>
        private static void TryHolyHeal(Player player)
        {
            // This only checks the cooldown and eitr. The eitr itself is spent further down, after
            // the target is resolved.
            if (!TrySpendEitrAndCooldown(player, "Holy Heal", EpicLootRaritySetsPlugin.HelveigHolyHealEitrUse.Value, _holyHealCooldown))
            {
                return;
            }

            float healing = GetScaledHealing(player,
                EpicLootRaritySetsPlugin.HelveigHolyHealBaseHealing.Value,
                EpicLootRaritySetsPlugin.HelveigHolyHealHealingPerBloodMagicLevel.Value);
            Character target;
            // Holy Heal uses the Holy Strike range setting. When no ally is hit by the sphere
            // cast, the heal falls back to the caster.
            if (!TryFindHolyHealTarget(player, EpicLootRaritySetsPlugin.HelveigHolyStrikeRange.Value, out target))
            {
                target = player;
            }

            player.UseEitr(EpicLootRaritySetsPlugin.HelveigHolyHealEitrUse.Value);
            // Returns the health actually gained. A target at full health reports 0 here, yet
            // HealAndApplyPassives still adds a Sanguine Devotion stack.
            float actualHealed = HealAndApplyPassives(player, target, healing);
            SpawnHolyHealVisual(target);
            // Negative config values are clamped to 0, which disables the cooldown instead of
            // producing a negative timer.
            _holyHealCooldown = Mathf.Max(0f, EpicLootRaritySetsPlugin.HelveigHolyHealCooldown.Value);
            ClassSkillManager.RaiseSkill(player, RequiredSet, 1f);
            AbilityCooldownBuffController.Start(player, "HelveigHolyHeal", "Holy Heal", _holyHealCooldown, null);
            // The message shows the rounded actual heal, not the requested amount, so overhealing
            // shows a smaller number.
            ShowMessage(player, target == player ? $"Holy Heal: +{actualHealed:0} vida." : $"Holy Heal: aliado +{actualHealed:0} vida.");
        }

        /// <summary>
        /// Hits the enemy under the crosshair, or failing that the nearest enemy in range, with a
        /// fire and spirit hit. It then refunds part of the eitr and starts the cooldown.
        /// </summary>
        private static void TryHolyStrike(Player player)
        {
            if (!TrySpendEitrAndCooldown(player, "Holy Strike", EpicLootRaritySetsPlugin.HelveigHolyStrikeEitrUse.Value, _holyStrikeCooldown))
            {
                return;
            }

            Character target;
            // If no target is found, the ability aborts before eitr is spent or the cooldown
            // starts, so the attempt costs nothing.
            if (!TryFindHolyStrikeTarget(player, EpicLootRaritySetsPlugin.HelveigHolyStrikeRange.Value, out target))
            {
                ShowMessage(player, "Holy Strike: no hay objetivo.");
                return;
            }

            player.UseEitr(EpicLootRaritySetsPlugin.HelveigHolyStrikeEitrUse.Value);
            // The hit is built with the current weapon, so EpicLoot magic modifiers on that weapon
            // scale the damage. Sanguine Devotion stacks also apply.
            HitData hit = CreateHolyStrikeHit(player, player.GetCurrentWeapon(), target);
            target.Damage(hit);
            // The refund is added after the full cost is paid, so the net cost is cost minus
            // refund. A refund larger than the cost gains eitr.
            RestoreHolyStrikeEitr(player);
            SpawnHolyStrikeVisual(player, target);
            _holyStrikeCooldown = Mathf.Max(0f, EpicLootRaritySetsPlugin.HelveigHolyStrikeCooldown.Value);
            ClassSkillManager.RaiseSkill(player, RequiredSet, 1f);
            AbilityCooldownBuffController.Start(player, "HelveigHolyStrike", "Holy Strike", _holyStrikeCooldown, null);
            ShowMessage(player, "Holy Strike.");
        }

        /// <summary>
        /// Starts a stationary channel that heals allies around the player on a fixed interval.
        /// Movement beyond the cancel distance, or death, ends it early.
        /// </summary>
        private static void TryBloodRite(Player player)
        {
            // A second press while channeling is rejected without touching eitr or the cooldown.
            if (_bloodRiteActive)
            {
                ShowMessage(player, "Blood Rite: canalizando.");
                return;
            }

            if (!TrySpendEitrAndCooldown(player, "Blood Rite", EpicLootRaritySetsPlugin.HelveigBloodRiteEitrUse.Value, _bloodRiteCooldown))
            {
                return;
            }

            player.UseEitr(EpicLootRaritySetsPlugin.HelveigBloodRiteEitrUse.Value);
            // Duration is at least 0.1 seconds, so the bar's fill division and the end check
            // always have a positive length.
            _bloodRiteDuration = Mathf.Max(0.1f, EpicLootRaritySetsPlugin.HelveigBloodRiteDuration.Value);
            _bloodRiteRemaining = _bloodRiteDuration;
            // Setting the tick timer to zero makes the first healing pulse fire on the next
            // UpdateBloodRite call, instead of after one interval.
            _bloodRiteTickTimer = 0f;
            _bloodRiteVisualPulseTimer = 0f;
            // The origin is captured once. UpdateBloodRite measures movement from this point, not
            // from last frame's position.
            _bloodRiteOrigin = player.transform.position;
            _bloodRiteActive = true;
            EnsureBloodRiteChannelVisual(player);
            UpdateBloodRiteChannelBar(player);
            RefreshBloodRiteBuff(player);
            ClassSkillManager.RaiseSkill(player, RequiredSet, 1f);
            ShowMessage(player, "Blood Rite: canalizando curacion.");
        }

        /// <summary>
        /// Advances an active channel: cancels on death or movement, holds the player still, spawns
        /// effects, pulses heals on the tick interval, and finishes when time runs out.
        /// </summary>
        private static void UpdateBloodRite(Player player, float dt)
        {
            if (!_bloodRiteActive)
            {
                return;
            }

            // Death cancels silently. CancelBloodRite still starts the full cooldown.
            if (player.IsDead())
            {
                CancelBloodRite(player, false);
                return;
            }

            // A cancel distance of 0 or below turns off the movement check. Squared lengths are
            // compared, so a 2 m limit is tested as 4 against the squared offset.
            float cancelDistance = Mathf.Max(0f, EpicLootRaritySetsPlugin.HelveigBloodRiteCancelMoveDistance.Value);
            if (cancelDistance > 0f && (player.transform.position - _bloodRiteOrigin).sqrMagnitude > (cancelDistance * cancelDistance))
            {
                CancelBloodRite(player, true);
                return;
            }

            // Movement is stopped every frame while channeling, but the player can still be
            // pushed, which is what the distance check catches.
            player.StopMovement();
            _bloodRiteRemaining -= dt;
            UpdateBloodRiteChannelEffects(player, dt);
            // After each pulse the timer resets to the configured interval, with a 0.1 s floor.
            // With 10 s duration and 2 s interval, pulses land at roughly 0, 2, 4, 6 and 8 s, plus
            // one near 10 s depending on frame timing.
            _bloodRiteTickTimer -= dt;
            if (_bloodRiteTickTimer <= 0f)
            {
                _bloodRiteTickTimer = Mathf.Max(0.1f, EpicLootRaritySetsPlugin.HelveigBloodRiteTickInterval.Value);
                HealAlliesInBloodRite(player);
                RefreshBloodRiteBuff(player);
            }

            // Completion ends the channel the same way as a cancel, but it keeps the duration
            // fields and shows a completion message.
            if (_bloodRiteRemaining <= 0f)
            {
                _bloodRiteActive = false;
                StartBloodRiteCooldown(player);
                RemoveBloodRiteBuff(player);
                DestroyBloodRiteChannelVisual();
                DestroyBloodRiteChannelBar();
                ShowMessage(player, "Blood Rite: completado.");
            }
        }

        /// <summary>
        /// Ends the channel early. The cooldown starts exactly as it does on completion, so
        /// cancelling gives no shorter wait.
        /// </summary>
        private static void CancelBloodRite(Player player, bool showMessage)
        {
            _bloodRiteActive = false;
            _bloodRiteDuration = 0f;
            _bloodRiteRemaining = 0f;
            _bloodRiteTickTimer = 0f;
            _bloodRiteVisualPulseTimer = 0f;
            StartBloodRiteCooldown(player);
            RemoveBloodRiteBuff(player);
            DestroyBloodRiteChannelVisual();
            DestroyBloodRiteChannelBar();
            if (showMessage)
            {
                ShowMessage(player, "Blood Rite: cancelado al moverte.");
            }
        }

        /// <summary>
        /// Cooldown and its HUD timer start when the channel ends, not when it starts, so the wait
        /// follows the channeling time.
        /// </summary>
        private static void StartBloodRiteCooldown(Player player)
        {
            _bloodRiteCooldown = Mathf.Max(0f, EpicLootRaritySetsPlugin.HelveigBloodRiteCooldown.Value);
            AbilityCooldownBuffController.Start(player, "HelveigBloodRite", "Blood Rite", _bloodRiteCooldown, null);
        }

        /// <summary>
        /// Spawns one temporary tamed creature next to the player. The creature kind depends on
        /// Helveig skill. Health and damage scaling come from ClassPetScalingController.
        /// </summary>
        private static void TrySummonUndead(Player player)
        {
            // The active flag can outlive a dead summon within the same frame. Here the cooldown
            // starts and the body is cleared, so the cooldown check below then rejects this press.
            if (_undeadSummonActive && !HasLivingUndeadSummon())
            {
                StartUndeadSummonCooldown(player);
                DestroyUndeadSummon(player);
            }

            if (HasLivingUndeadSummon())
            {
                ShowMessage(player, "Summon Monster: ya tienes una invocacion activa.");
                return;
            }

            // The cooldown and eitr check happens only after confirming no living summon exists,
            // so pressing with a summon alive costs nothing.
            if (!TrySpendEitrAndCooldown(player, "Summon Monster", EpicLootRaritySetsPlugin.HelveigSummonUndeadEitrUse.Value, _undeadSummonCooldown))
            {
                return;
            }

            // Removes any leftover summon object before spawning, so only one can ever be tracked.
            DestroyUndeadSummon(player);
            float skillLevel = ClassSkillManager.GetSkillLevel(player, RequiredSet);
            // The out arguments write straight into the tracked kind and label fields. They are
            // set even when no prefab is found.
            GameObject prefab = GetUndeadSummonPrefab(skillLevel, out _undeadSummonKind, out _undeadSummonDisplayName);
            if (prefab == null)
            {
                ShowMessage(player, "Summon Monster: prefab no disponible.");
                EpicLootRaritySetsPlugin.Log.LogWarning("Helveig Summon Monster could not resolve a prefab for Helveig level " + skillLevel.ToString("0.#") + ".");
                return;
            }

            // The spawn direction is flattened to the ground plane. When looking straight up or
            // down the flat vector is near zero, so world forward is used.
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            if (forward.sqrMagnitude <= 0.001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            // Spawns 2.2 m ahead and 0.6 m to the right of the player, then snaps to ground. If no
            // ground is hit, TryProjectGround leaves the point unchanged.
            Vector3 position = player.transform.position + forward * 2.2f + player.transform.right * 0.6f;
            TryProjectGround(position, out position);

            _undeadSummon = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(forward));
            if (_undeadSummon == null)
            {
                ShowMessage(player, "Summon Monster: fallo al invocar.");
                return;
            }

            // Eitr is spent only after Instantiate succeeds, so a failed spawn is free. Setup runs
            // before scaling so the creature is tamed before its stats are registered.
            SetupUndeadSummon(player, _undeadSummon);
            ApplyActiveSummonScaling(player, _undeadSummon, _undeadSummonKind);
            player.UseEitr(EpicLootRaritySetsPlugin.HelveigSummonUndeadEitrUse.Value);
            // Lifetime is at least 1 second, whatever the config says.
            _undeadSummonRemaining = Mathf.Max(1f, EpicLootRaritySetsPlugin.HelveigSummonUndeadDuration.Value);
            _undeadSummonActive = true;
            RefreshUndeadSummonBuff(player);
            ClassSkillManager.RaiseSkill(player, RequiredSet, 1f);
            NorseVisualEffectBridge.Spawn(position, Quaternion.identity, "fx_DvergerMage_Support", "sfx_seekerqueen_callout", "vfx_StaffSkeleton", "Spirit");
            ShowMessage(player, "Summon Monster: " + _undeadSummonDisplayName + ".");
        }

        /// <summary>
        /// Per-frame summon upkeep: detects a destroyed or dead summon, counts down its lifetime,
        /// keeps it tamed, and either applies a pet command or auto-targets nearby enemies.
        /// </summary>
        private static void UpdateUndeadSummon(Player player, float dt)
        {
            // A null reference also covers a summon destroyed by the game.
            // StartUndeadSummonCooldown only acts while the active flag is set, so the cooldown
            // starts once and later frames here do nothing.
            if (_undeadSummon == null)
            {
                StartUndeadSummonCooldown(player);
                _undeadSummonActive = false;
                RemoveUndeadSummonBuff(player);
                _undeadSummonRemaining = 0f;
                _undeadSummonKind = SummonEntKind;
                _undeadSummonDisplayName = SummonEntKind;
                return;
            }

            // The Character may sit on the root or on a child object, so both are checked here and
            // throughout the file.
            Character character = _undeadSummon.GetComponent<Character>() ?? _undeadSummon.GetComponentInChildren<Character>();
            if (character == null || character.IsDead())
            {
                StartUndeadSummonCooldown(player);
                // A dead summon is unregistered from scaling but not destroyed, so the corpse is
                // left to the game.
                ClassPetScalingController.Unregister(_undeadSummon);
                _undeadSummon = null;
                _undeadSummonActive = false;
                _undeadSummonRemaining = 0f;
                _undeadSummonKind = SummonEntKind;
                _undeadSummonDisplayName = SummonEntKind;
                RemoveUndeadSummonBuff(player);
                return;
            }

            // Lifetime expiry starts the cooldown first, because DestroyUndeadSummon clears the
            // active flag that the cooldown check needs.
            _undeadSummonRemaining -= dt;
            if (_undeadSummonRemaining <= 0f)
            {
                StartUndeadSummonCooldown(player);
                DestroyUndeadSummon(player);
                return;
            }

            MonsterAI ai = _undeadSummon.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // MakeTame is reapplied every frame, which keeps the creature tamed if anything
                // else changes it.
                ai.MakeTame();
            }

            // When PetCommandController reports it handled the pet, automatic defense targeting is
            // skipped this frame. The buff tooltip is still refreshed.
            if (PetCommandController.ApplyToPet(player, _undeadSummon, target => IsEnemyTarget(player, target)))
            {
                RefreshUndeadSummonBuff(player);
                return;
            }

            RefreshUndeadSummonCombat(player);
            RefreshUndeadSummonBuff(player);
        }

        /// <summary>
        /// True only while the summon object exists and its Character is alive.
        /// </summary>
        private static bool HasLivingUndeadSummon()
        {
            if (_undeadSummon == null)
            {
                return false;
            }
            Character character = _undeadSummon.GetComponent<Character>() ?? _undeadSummon.GetComponentInChildren<Character>();
            return character != null && !character.IsDead();
        }

        /// <summary>
        /// Starts the Summon Monster cooldown only if a summon was active. Callers clear the flag
        /// right after, so each summon starts the cooldown once.
        /// </summary>
        private static void StartUndeadSummonCooldown(Player player)
        {
            if (!_undeadSummonActive)
            {
                return;
            }

            _undeadSummonCooldown = Mathf.Max(0f, EpicLootRaritySetsPlugin.HelveigSummonUndeadCooldown.Value);
            AbilityCooldownBuffController.Start(player, "HelveigSummonUndead", "Summon Monster", _undeadSummonCooldown, null);
        }

        /// <summary>
        /// Walks the skill-based preference order and returns the first kind whose prefab resolves,
        /// writing its kind and label. With none found, it returns null and writes the kind for the
        /// skill band.
        /// </summary>
        private static GameObject GetUndeadSummonPrefab(float skillLevel, out string kind, out string displayName)
        {
            // Example: skill 60 gives the order ElakingMole, Abomination, Ent, FallenValkyrie. If
            // the mole prefab is missing, an Abomination is summoned instead.
            string[] fallbackOrder = GetActiveSummonFallbackOrder(skillLevel);
            foreach (string fallbackKind in fallbackOrder)
            {
                GameObject prefab = GetActiveSummonPrefab(fallbackKind);
                if (prefab != null)
                {
                    kind = fallbackKind;
                    displayName = GetActiveSummonDisplayName(fallbackKind);
                    return prefab;
                }
            }

            kind = GetActiveSummonKindForSkill(skillLevel);
            displayName = GetActiveSummonDisplayName(kind);
            return null;
        }

        /// <summary>
        /// Skill bands start at 25, 50 and 75, inclusive. The band's own kind comes first and the
        /// remaining kinds follow as fallbacks.
        /// </summary>
        private static string[] GetActiveSummonFallbackOrder(float skillLevel)
        {
            if (skillLevel >= 75f)
            {
                return new[] { SummonFallenValkyrieKind, SummonElakingMoleKind, SummonAbominationKind, SummonEntKind };
            }
            if (skillLevel >= 50f)
            {
                return new[] { SummonElakingMoleKind, SummonAbominationKind, SummonEntKind, SummonFallenValkyrieKind };
            }
            if (skillLevel >= 25f)
            {
                return new[] { SummonAbominationKind, SummonEntKind, SummonElakingMoleKind, SummonFallenValkyrieKind };
            }
            return new[] { SummonEntKind, SummonAbominationKind, SummonElakingMoleKind, SummonFallenValkyrieKind };
        }

        /// <summary>
        /// Same bands as the first entry of GetActiveSummonFallbackOrder. Used only to report a
        /// kind when no prefab could be found.
        /// </summary>
        private static string GetActiveSummonKindForSkill(float skillLevel)
        {
            if (skillLevel >= 75f)
            {
                return SummonFallenValkyrieKind;
            }
            if (skillLevel >= 50f)
            {
                return SummonElakingMoleKind;
            }
            if (skillLevel >= 25f)
            {
                return SummonAbominationKind;
            }
            return SummonEntKind;
        }

        /// <summary>
        /// Each kind tries several prefab name spellings in order. GetPrefab accepts only prefabs
        /// that carry a Character. An unknown kind gives null.
        /// </summary>
        private static GameObject GetActiveSummonPrefab(string kind)
        {
            if (string.Equals(kind, SummonEntKind, StringComparison.OrdinalIgnoreCase))
            {
                return GetPrefab("RDB_Ent", SummonEntKind, "RRRM_Ent", "ForestEnt");
            }
            if (string.Equals(kind, SummonAbominationKind, StringComparison.OrdinalIgnoreCase))
            {
                return GetPrefab(SummonAbominationKind, "abomination");
            }
            if (string.Equals(kind, SummonElakingMoleKind, StringComparison.OrdinalIgnoreCase))
            {
                return GetPrefab(SummonElakingMoleKind, "Elakingmole", "ElaKingMole", "Elaking_Mole");
            }
            if (string.Equals(kind, SummonFallenValkyrieKind, StringComparison.OrdinalIgnoreCase))
            {
                return GetPrefab(SummonFallenValkyrieKind, "Fallen_Valkyrie", "fallenvalkyrie");
            }
            return null;
        }

        /// <summary>
        /// Only FallenValkyrie gets a spaced label. Unrecognised kinds get a generic label.
        /// </summary>
        private static string GetActiveSummonDisplayName(string kind)
        {
            if (string.Equals(kind, SummonEntKind, StringComparison.OrdinalIgnoreCase))
            {
                return SummonEntKind;
            }
            if (string.Equals(kind, SummonAbominationKind, StringComparison.OrdinalIgnoreCase))
            {
                return SummonAbominationKind;
            }
            if (string.Equals(kind, SummonElakingMoleKind, StringComparison.OrdinalIgnoreCase))
            {
                return SummonElakingMoleKind;
            }
            if (string.Equals(kind, SummonFallenValkyrieKind, StringComparison.OrdinalIgnoreCase))
            {
                return "Fallen Valkyrie";
            }
            return "Invocacion";
        }

        /// <summary>
        /// Shared setup for the summon and bodyguards: marks the creature tamed and commandable,
        /// raises its Tameable limits, makes it follow the player, and marks its network object
        /// non-persistent.
        /// </summary>
        private static void SetupUndeadSummon(Player player, GameObject summon)
        {
            if (player == null || summon == null)
            {
                return;
            }

            Character character = summon.GetComponent<Character>() ?? summon.GetComponentInChildren<Character>();
            if (character != null)
            {
                character.SetTamed(true);
            }

            // A Tameable is added when the prefab lacks one, so the commandable and unsummon
            // settings below always have a component to live on.
            Tameable tameable = summon.GetComponent<Tameable>();
            if (tameable == null)
            {
                tameable = summon.AddComponent<Tameable>();
            }
            if (tameable != null)
            {
                tameable.m_commandable = true;
                tameable.m_startsTamed = true;
                // Max keeps any larger prefab value. Otherwise the creature gets at least an hour
                // fed, 65 m before distance unsummon, and 5 s before unsummon after owner logout.
                tameable.m_fedDuration = Mathf.Max(tameable.m_fedDuration, 3600f);
                tameable.m_unsummonDistance = Mathf.Max(tameable.m_unsummonDistance, 65f);
                tameable.m_unsummonOnOwnerLogoutSeconds = Mathf.Max(tameable.m_unsummonOnOwnerLogoutSeconds, 5f);
                // Tameable.Tame is not public, so it is called through reflection. Any exception
                // is ignored and the taming flags set above still apply.
                if (TameMethod != null)
                {
                    try { TameMethod.Invoke(tameable, null); } catch { }
                }
            }

            MonsterAI ai = summon.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.MakeTame();
                ai.SetFollowTarget(player.gameObject);
            }

            // A non-persistent ZDO marks the creature as temporary rather than part of the saved
            // world state.
            ZNetView view = summon.GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null)
            {
                view.GetZDO().Persistent = false;
            }
        }

        /// <summary>
        /// Despawns the tracked summon with a smoke effect and resets every summon field and its
        /// buff. It does not start the cooldown; callers do that first when they want one.
        /// </summary>
        private static void DestroyUndeadSummon(Player player)
        {
            if (_undeadSummon != null)
            {
                SpawnBodyguardEffect(_undeadSummon.transform.position);
                ClassPetScalingController.Unregister(_undeadSummon);
                // ZNetScene.Destroy is preferred so the removal goes through the networked scene.
                // Plain Object.Destroy is used only when no scene instance exists.
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(_undeadSummon);
                }
                else
                {
                    UnityEngine.Object.Destroy(_undeadSummon);
                }
            }

            // The fields are reset even if the summon was already gone, so this also serves as a
            // plain state reset.
            _undeadSummon = null;
            _undeadSummonActive = false;
            _undeadSummonRemaining = 0f;
            _undeadSummonKind = SummonEntKind;
            _undeadSummonDisplayName = SummonEntKind;
            RemoveUndeadSummonBuff(player);
        }

        /// <summary>
        /// Per-frame bodyguard upkeep: prunes dead or destroyed entries, applies pet commands,
        /// periodically retargets, respawns when the cooldown allows, and refreshes the buff.
        /// </summary>
        private static void UpdateBodyguards(Player player, float dt)
        {
            bool removedAny = false;
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = Bodyguards.Count - 1; i >= 0; i--)
            {
                GameObject bodyguard = Bodyguards[i];
                if (bodyguard == null)
                {
                    Bodyguards.RemoveAt(i);
                    removedAny = true;
                    continue;
                }

                Character character = bodyguard.GetComponent<Character>() ?? bodyguard.GetComponentInChildren<Character>();
                // A dead bodyguard leaves scaling and the kind map before it leaves the list, so
                // no stale kind lookups remain.
                if (character == null || character.IsDead())
                {
                    ClassPetScalingController.Unregister(bodyguard);
                    BodyguardKinds.Remove(bodyguard.GetInstanceID());
                    Bodyguards.RemoveAt(i);
                    removedAny = true;
                    continue;
                }

                PetCommandController.ApplyToPet(player, bodyguard, target => IsEnemyTarget(player, target));
            }

            // Any loss this frame starts the respawn cooldown. Several deaths in one frame start
            // it only once.
            if (removedAny)
            {
                StartBodyguardRespawnCooldown(player);
            }

            // Retargeting runs at most every 0.5 s and is skipped entirely while a pet command
            // override is active, so manual orders are not overwritten.
            if (_bodyguardCombatRefreshTimer <= 0f)
            {
                _bodyguardCombatRefreshTimer = 0.5f;
                if (!PetCommandController.HasActiveOverride)
                {
                    RefreshBodyguardCombat(player);
                }
            }

            // This runs every frame while the cooldown is zero. SpawnMissingBodyguards only spawns
            // a kind that has no living instance, so a living bodyguard is never duplicated.
            if (_bodyguardRespawnCooldown <= 0f)
            {
                SpawnMissingBodyguards(player);
            }

            // The bodyguard buff is refreshed every active frame, even with no bodyguard alive,
            // where it shows 0 of 1.
            RefreshBodyguardBuff(player);
        }

        /// <summary>
        /// Ensures the single Charred Dyrnwyn bodyguard exists. It spawns it 2.2 m ahead and 1 m to
        /// the left of the player, or logs once when the prefab cannot be found.
        /// </summary>
        private static void SpawnMissingBodyguards(Player player)
        {
            if (player == null)
            {
                return;
            }

            bool spawnedAny = false;
            if (!HasLivingBodyguardKind(BodyguardDyrnwynKind))
            {
                GameObject prefab = GetBodyguardPrefab(BodyguardDyrnwynKind);
                if (prefab != null)
                {
                    // The offset uses the unflattened forward vector, and ground snapping then
                    // fixes the height.
                    spawnedAny |= SpawnBodyguard(player, prefab, BodyguardDyrnwynKind, player.transform.forward * 2.2f - player.transform.right * 1.0f) != null;
                }
                else if (!_loggedDyrnwynBodyguardMissing)
                {
                    _loggedDyrnwynBodyguardMissing = true;
                    EpicLootRaritySetsPlugin.Log.LogWarning("Helveig bodyguard prefab not found: Charred_Melee_Dyrnwyn.");
                }
            }

            if (spawnedAny)
            {
                // A successful respawn gives a quarter of the skill gain a cast gives.
                ClassSkillManager.RaiseSkill(player, RequiredSet, 0.25f);
            }
        }

        /// <summary>
        /// Instantiates a bodyguard at player position plus offset, snapped to ground and facing
        /// the player's flat forward. It then applies the shared tame setup, registers kind-based
        /// scaling, and records the bodyguard in both collections.
        /// </summary>
        private static GameObject SpawnBodyguard(Player player, GameObject prefab, string kind, Vector3 offset)
        {
            if (player == null || prefab == null)
            {
                return null;
            }

            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            if (forward.sqrMagnitude <= 0.001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();

            Vector3 position = player.transform.position + offset;
            TryProjectGround(position, out position);
            Quaternion rotation = Quaternion.LookRotation(forward);
            GameObject bodyguard = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (bodyguard == null)
            {
                return null;
            }

            SetupUndeadSummon(player, bodyguard);
            ApplyBodyguardScaling(player, bodyguard, kind);
            Bodyguards.Add(bodyguard);
            // Keyed by instance ID. TryGetBodyguardKind and TryFindBodyguard read the kind back
            // through this key.
            BodyguardKinds[bodyguard.GetInstanceID()] = kind;
            SpawnBodyguardEffect(position);
            return bodyguard;
        }

        private static GameObject GetBodyguardPrefab(string kind)
        {
            if (string.Equals(kind, BodyguardDyrnwynKind, StringComparison.OrdinalIgnoreCase))
            {
                return GetPrefab("Charred_Melee_Dyrnwyn", "CHARRED_MELEE_DYRNWYN", "Charred_Melee");
            }
            return null;
        }

        /// <summary>
        /// Registers health, damage and damage-taken values computed from the player's Helveig
        /// skill at spawn time. Does nothing when no Character is found.
        /// </summary>
        private static void ApplyBodyguardScaling(Player player, GameObject bodyguard, string kind)
        {
            Character character = bodyguard == null ? null : bodyguard.GetComponent<Character>() ?? bodyguard.GetComponentInChildren<Character>();
            if (character == null)
            {
                return;
            }

            float skill = ClassSkillManager.GetSkillLevel(player, RequiredSet);
            ClassPetScalingController.Register(
                bodyguard,
                GetBodyguardMaxHealth(kind, skill),
                GetBodyguardDamageMultiplier(kind, skill),
                GetBodyguardDamageTakenReduction(kind, skill));
        }

        /// <summary>
        /// Same as ApplyBodyguardScaling but with the summon health and damage formulas. The
        /// damage-taken reduction formula is shared.
        /// </summary>
        private static void ApplyActiveSummonScaling(Player player, GameObject summon, string kind)
        {
            Character character = summon == null ? null : summon.GetComponent<Character>() ?? summon.GetComponentInChildren<Character>();
            if (character == null)
            {
                return;
            }

            float skill = ClassSkillManager.GetSkillLevel(player, RequiredSet);
            ClassPetScalingController.Register(
                summon,
                GetActiveSummonMaxHealth(kind, skill),
                GetActiveSummonDamageMultiplier(kind, skill),
                GetBodyguardDamageTakenReduction(kind, skill));
        }

        /// <summary>
        /// Skill is clamped to 0–100. Example: Dyrnwyn at skill 50 gets 140 + 50 × 1.8 = 230
        /// health, and 320 at skill 100. Other kinds use 110 + 1.4 per level.
        /// </summary>
        private static float GetBodyguardMaxHealth(string kind, float skill)
        {
            skill = Mathf.Clamp(skill, 0f, 100f);
            if (string.Equals(kind, BodyguardDyrnwynKind, StringComparison.OrdinalIgnoreCase))
            {
                return 140f + skill * 1.80f;
            }
            return 110f + skill * 1.40f;
        }

        /// <summary>
        /// Example: Abomination at skill 40 gets 260 + 80 = 340 health, and ElakingMole at 100 gets
        /// 320 + 230 = 550. Unknown kinds use the Ent formula.
        /// </summary>
        private static float GetActiveSummonMaxHealth(string kind, float skill)
        {
            skill = Mathf.Clamp(skill, 0f, 100f);
            if (string.Equals(kind, SummonEntKind, StringComparison.OrdinalIgnoreCase))
            {
                return 180f + skill * 1.40f;
            }
            if (string.Equals(kind, SummonAbominationKind, StringComparison.OrdinalIgnoreCase))
            {
                return 260f + skill * 2.00f;
            }
            if (string.Equals(kind, SummonElakingMoleKind, StringComparison.OrdinalIgnoreCase))
            {
                return 320f + skill * 2.30f;
            }
            if (string.Equals(kind, SummonFallenValkyrieKind, StringComparison.OrdinalIgnoreCase))
            {
                return 300f + skill * 2.10f;
            }
            return 180f + skill * 1.40f;
        }

        /// <summary>
        /// Example: Dyrnwyn at skill 100 deals 0.55 + 0.40 = 0.95× damage. Summon kinds are
        /// delegated to their own formula, and anything else gets 0.50 + 0.0035 per level.
        /// </summary>
        private static float GetBodyguardDamageMultiplier(string kind, float skill)
        {
            skill = Mathf.Clamp(skill, 0f, 100f);
            if (string.Equals(kind, BodyguardDyrnwynKind, StringComparison.OrdinalIgnoreCase))
            {
                return 0.55f + skill * 0.0040f;
            }
            if (IsActiveSummonKind(kind))
            {
                return GetActiveSummonDamageMultiplier(kind, skill);
            }
            return 0.50f + skill * 0.0035f;
        }

        /// <summary>
        /// Example: FallenValkyrie at skill 100 deals 0.45 + 0.40 = 0.85×, and Abomination at skill
        /// 0 deals 0.40×.
        /// </summary>
        private static float GetActiveSummonDamageMultiplier(string kind, float skill)
        {
            skill = Mathf.Clamp(skill, 0f, 100f);
            if (string.Equals(kind, SummonEntKind, StringComparison.OrdinalIgnoreCase))
            {
                return 0.45f + skill * 0.0035f;
            }
            if (string.Equals(kind, SummonAbominationKind, StringComparison.OrdinalIgnoreCase))
            {
                return 0.40f + skill * 0.0035f;
            }
            if (string.Equals(kind, SummonElakingMoleKind, StringComparison.OrdinalIgnoreCase))
            {
                return 0.45f + skill * 0.0035f;
            }
            if (string.Equals(kind, SummonFallenValkyrieKind, StringComparison.OrdinalIgnoreCase))
            {
                return 0.45f + skill * 0.0040f;
            }
            return 0.45f + skill * 0.0035f;
        }

        /// <summary>
        /// The kind is not used. Reduction is 0.15% per level, so skill 100 gives 0.15, and with
        /// skill clamped to 100 the 0.20 ceiling is not reached.
        /// </summary>
        private static float GetBodyguardDamageTakenReduction(string kind, float skill)
        {
            skill = Mathf.Clamp(skill, 0f, 100f);
            return Mathf.Min(0.20f, skill * 0.0015f);
        }

        private static bool IsActiveSummonKind(string kind)
        {
            return string.Equals(kind, SummonEntKind, StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, SummonAbominationKind, StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, SummonElakingMoleKind, StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, SummonFallenValkyrieKind, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes maxHealth into base HP, max health, current health and the raw health field in
        /// that order. Each step is skipped silently when its member is missing or throws, and zero
        /// or negative values are ignored.
        /// </summary>
        private static void SetCharacterHealth(Character character, float maxHealth)
        {
            if (character == null || maxHealth <= 0f)
            {
                return;
            }
            TrySetFloatField(CharacterBaseHpField, character, maxHealth);
            TryInvoke(CharacterSetMaxHealthMethod, character, new object[] { maxHealth });
            TryInvoke(CharacterSetHealthMethod, character, new object[] { maxHealth });
            TrySetFloatField(CharacterHealthField, character, maxHealth);
        }

        /// <summary>
        /// Multiplies every damage type of a hit by the Sanguine Devotion summon multiplier when
        /// the attacker is the tracked summon or a bodyguard. Example: 2 stacks turn a 100-damage
        /// hit into 110.
        /// </summary>
        internal static void ModifyBodyguardOutgoingDamage(HitData hit)
        {
            Character attacker = GetAttacker(hit);
            string kind;
            if (attacker == null || !TryGetControlledUndeadKind(attacker, out kind))
            {
                return;
            }
            ScaleAllDamage(ref hit.m_damage, GetHealingPowerSummonDamageMultiplier());
        }

        /// <summary>
        /// Re-tames the creature and points its follow target back at the owner.
        /// </summary>
        private static void RefreshBodyguardFollow(Player owner, GameObject bodyguard)
        {
            if (owner == null || bodyguard == null)
            {
                return;
            }
            MonsterAI ai = bodyguard.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.MakeTame();
                ai.SetFollowTarget(owner.gameObject);
            }
        }

        /// <summary>
        /// Finds one defense target and hands it to every bodyguard's AI, so they all attack the
        /// same enemy.
        /// </summary>
        private static void RefreshBodyguardCombat(Player owner)
        {
            Character target = FindBodyguardDefenseTarget(owner);
            if (target == null)
            {
                return;
            }
            foreach (GameObject bodyguard in Bodyguards)
            {
                if (bodyguard == null)
                {
                    continue;
                }
                BaseAI ai = bodyguard.GetComponent<BaseAI>() ?? bodyguard.GetComponentInChildren<BaseAI>();
                if (ai != null)
                {
                    AssignAITarget(ai, target);
                }
            }
        }

        /// <summary>
        /// Same as RefreshBodyguardCombat, but for the single summon.
        /// </summary>
        private static void RefreshUndeadSummonCombat(Player owner)
        {
            if (owner == null || _undeadSummon == null)
            {
                return;
            }
            Character target = FindBodyguardDefenseTarget(owner);
            if (target == null)
            {
                return;
            }
            BaseAI ai = _undeadSummon.GetComponent<BaseAI>() ?? _undeadSummon.GetComponentInChildren<BaseAI>();
            if (ai != null)
            {
                AssignAITarget(ai, target);
            }
        }

        /// <summary>
        /// Picks the enemy within the guard radius of the owner (at least 5 m) whose distance to
        /// either the owner or the nearest bodyguard is smallest. Example: with a 10 m radius, an
        /// enemy 8 m from the owner but 2 m from a bodyguard scores 4 and beats one 3 m from the
        /// owner that scores 9.
        /// </summary>
        private static Character FindBodyguardDefenseTarget(Player owner)
        {
            if (owner == null)
            {
                return null;
            }
            float defendRadius = Mathf.Max(5f, EpicLootRaritySetsPlugin.HelveigBodyguardGuardRadius.Value);
            float closest = defendRadius * defendRadius;
            Character bestTarget = null;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == owner || candidate.IsDead() || !IsEnemyTarget(owner, candidate))
                {
                    continue;
                }

                float ownerDistance = (candidate.transform.position - owner.transform.position).sqrMagnitude;
                // Eligibility is always measured from the owner, even though ranking also
                // considers bodyguards, so bodyguards are not pulled beyond the radius.
                if (ownerDistance > defendRadius * defendRadius)
                {
                    continue;
                }
                float bodyguardDistance = Mathf.Min(ownerDistance, GetClosestBodyguardDistanceSqr(candidate.transform.position));
                if (bodyguardDistance < closest)
                {
                    closest = bodyguardDistance;
                    bestTarget = candidate;
                }
            }
            return bestTarget;
        }

        /// <summary>
        /// Decides what the summon and bodyguards may attack: PvP enemies yes, other players and
        /// tamed creatures no, then the game's IsEnemy. If that says no, any living untamed
        /// non-player that is not one of our own creatures still counts.
        /// </summary>
        private static bool IsEnemyTarget(Player player, Character target)
        {
            if (player == null || target == null || target == player)
            {
                return false;
            }

            if (CharacterTargeting.IsPlayerPvPEnemy(player, target))
            {
                return true;
            }

            if (target is Player || target.IsTamed())
            {
                return false;
            }

            if (BaseAIIsEnemyMethod != null)
            {
                try
                {
                    object result = BaseAIIsEnemyMethod.Invoke(null, new object[] { player, target });
                    if (result is bool && (bool)result)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            // Players and tamed targets were already excluded above, so this accepts any living
            // creature that is not a bodyguard or the summon.
            return IsValidControlledUndeadEnemy(target);
        }

        /// <summary>
        /// While the set is active, pairs a controlled creature with any valid enemy in either
        /// argument order.
        /// </summary>
        internal static bool ShouldSummonTreatAsEnemy(Character first, Character second)
        {
            return IsHelveigEnabledAndActive()
                && ((IsControlledUndead(first) && IsValidControlledUndeadEnemy(second))
                    || (IsControlledUndead(second) && IsValidControlledUndeadEnemy(first)));
        }

        private static bool IsControlledUndead(Character character)
        {
            string kind;
            return TryGetControlledUndeadKind(character, out kind);
        }

        internal static bool IsControlledUndeadForPetCommand(Character character)
        {
            return IsControlledUndead(character);
        }

        /// <summary>
        /// Counts living bodyguards plus the summon if it is alive. Destroyed and dead entries are
        /// skipped.
        /// </summary>
        internal static int GetActivePetCount()
        {
            int count = 0;
            foreach (GameObject bodyguard in Bodyguards)
            {
                Character character = bodyguard == null ? null : bodyguard.GetComponent<Character>() ?? bodyguard.GetComponentInChildren<Character>();
                if (character != null && !character.IsDead())
                {
                    count++;
                }
            }
            Character summonCharacter = _undeadSummon == null ? null : _undeadSummon.GetComponent<Character>() ?? _undeadSummon.GetComponentInChildren<Character>();
            if (summonCharacter != null && !summonCharacter.IsDead())
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Passes each bodyguard and the summon to PetCommandController.ReleasePetFollow.
        /// </summary>
        internal static void ReleasePetFollow(Player owner)
        {
            foreach (GameObject bodyguard in Bodyguards)
            {
                PetCommandController.ReleasePetFollow(bodyguard);
            }
            PetCommandController.ReleasePetFollow(_undeadSummon);
        }

        /// <summary>
        /// Valid means alive, not a player, not tamed, and not a bodyguard or the summon.
        /// </summary>
        private static bool IsValidControlledUndeadEnemy(Character target)
        {
            return target != null && !(target is Player) && !target.IsDead() && !target.IsTamed() && !IsControlledUndead(target);
        }

        /// <summary>
        /// Returns float.MaxValue when there are no live bodyguards, so in
        /// FindBodyguardDefenseTarget the owner distance alone decides.
        /// </summary>
        private static float GetClosestBodyguardDistanceSqr(Vector3 point)
        {
            float closest = float.MaxValue;
            foreach (GameObject bodyguard in Bodyguards)
            {
                if (bodyguard == null)
                {
                    continue;
                }
                float distance = (bodyguard.transform.position - point).sqrMagnitude;
                if (distance < closest)
                {
                    closest = distance;
                }
            }
            return closest;
        }

        /// <summary>
        /// Sets the AI's creature target by method if possible, else by field. It then clears any
        /// static target and marks the AI alerted so it engages now.
        /// </summary>
        private static void AssignAITarget(BaseAI baseAI, Character target)
        {
            if (baseAI == null || target == null)
            {
                return;
            }

            bool assigned = TryInvokeSetTarget(baseAI, target);
            if (!assigned)
            {
                SetTargetCreatureField(baseAI, target);
            }

            if (BaseAITargetStaticField != null)
            {
                try { BaseAITargetStaticField.SetValue(baseAI, null); } catch { }
            }
            if (BaseAIAlertedField != null)
            {
                try { BaseAIAlertedField.SetValue(baseAI, true); } catch { }
            }
        }

        /// <summary>
        /// MonsterAI.SetTarget is tried before BaseAI.SetTarget. The DeclaringType check prevents
        /// invoking a MonsterAI method on a plain BaseAI, and a throwing call falls through to the
        /// next candidate.
        /// </summary>
        private static bool TryInvokeSetTarget(BaseAI baseAI, Character target)
        {
            MethodInfo[] methods = new[] { MonsterAISetTargetMethod, BaseAISetTargetMethod };
            foreach (MethodInfo method in methods)
            {
                if (method == null || !method.DeclaringType.IsInstanceOfType(baseAI))
                {
                    continue;
                }
                try
                {
                    method.Invoke(baseAI, new object[] { target });
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Handles a target field typed as Character or as GameObject. Any other field type leaves
        /// the AI unchanged.
        /// </summary>
        private static void SetTargetCreatureField(BaseAI baseAI, Character target)
        {
            if (BaseAITargetCreatureField == null)
            {
                return;
            }
            try
            {
                Type fieldType = BaseAITargetCreatureField.FieldType;
                if (typeof(Character).IsAssignableFrom(fieldType))
                {
                    BaseAITargetCreatureField.SetValue(baseAI, target);
                }
                else if (typeof(GameObject).IsAssignableFrom(fieldType))
                {
                    BaseAITargetCreatureField.SetValue(baseAI, target.gameObject);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the larger of the current and configured cooldown, with a 1 s floor. Example: with
        /// 4 s left and a 30 s config, the timer becomes 30. A 0.2 s config becomes 1.
        /// </summary>
        private static void StartBodyguardRespawnCooldown(Player owner)
        {
            _bodyguardRespawnCooldown = Mathf.Max(_bodyguardRespawnCooldown, Mathf.Max(1f, EpicLootRaritySetsPlugin.HelveigBodyguardRespawnCooldown.Value));
            if (owner != null)
            {
                AbilityCooldownBuffController.Start(owner, "HelveigBodyguardsDeath", "Undead Bodyguards", _bodyguardRespawnCooldown, FindHelveigIcon(owner));
            }
        }

        /// <summary>
        /// Despawns every bodyguard, optionally with smoke, then clears both collections and the
        /// buff. Null entries are skipped but still cleared.
        /// </summary>
        private static void DestroyBodyguards(Player player, bool playVisual)
        {
            for (int i = Bodyguards.Count - 1; i >= 0; i--)
            {
                GameObject bodyguard = Bodyguards[i];
                if (bodyguard == null)
                {
                    continue;
                }
                if (playVisual)
                {
                    SpawnBodyguardEffect(bodyguard.transform.position);
                }
                ClassPetScalingController.Unregister(bodyguard);
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(bodyguard);
                }
                else
                {
                    UnityEngine.Object.Destroy(bodyguard);
                }
            }
            Bodyguards.Clear();
            BodyguardKinds.Clear();
            RemoveBodyguardBuff(player);
        }

        /// <summary>
        /// Shared smoke and spirit effect for bodyguard and summon spawns and despawns.
        /// </summary>
        private static void SpawnBodyguardEffect(Vector3 position)
        {
            NorseVisualEffectBridge.Spawn(position, Quaternion.identity, 2f, "Smoke", "Dark", "Spirit", "vfx_StaffSkeleton", "fx_DvergerMage_Support");
        }

        private static bool HasLivingBodyguardKind(string kind)
        {
            Character ignored;
            return TryFindBodyguard(kind, out ignored);
        }

        /// <summary>
        /// Returns the first living bodyguard of the given kind, comparing case-insensitively. Null
        /// entries found on the way are pruned from the list.
        /// </summary>
        private static bool TryFindBodyguard(string kind, out Character character)
        {
            character = null;
            for (int i = Bodyguards.Count - 1; i >= 0; i--)
            {
                GameObject bodyguard = Bodyguards[i];
                if (bodyguard == null)
                {
                    Bodyguards.RemoveAt(i);
                    continue;
                }
                string bodyguardKind;
                if (!BodyguardKinds.TryGetValue(bodyguard.GetInstanceID(), out bodyguardKind) || !string.Equals(bodyguardKind, kind, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Character candidate = bodyguard.GetComponent<Character>() ?? bodyguard.GetComponentInChildren<Character>();
                if (candidate != null && !candidate.IsDead())
                {
                    character = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the character against each bodyguard's own Character or anything parented under
        /// the bodyguard. It succeeds only if a non-empty kind is recorded for that bodyguard.
        /// </summary>
        private static bool TryGetBodyguardKind(Character character, out string kind)
        {
            kind = null;
            if (character == null)
            {
                return false;
            }
            foreach (GameObject bodyguard in Bodyguards)
            {
                if (bodyguard == null)
                {
                    continue;
                }
                Character bodyguardCharacter = bodyguard.GetComponent<Character>() ?? bodyguard.GetComponentInChildren<Character>();
                if (bodyguardCharacter == character || character.transform.IsChildOf(bodyguard.transform))
                {
                    if (BodyguardKinds.TryGetValue(bodyguard.GetInstanceID(), out kind) && !string.IsNullOrEmpty(kind))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks bodyguards first, then the summon. For the summon it reports the current
        /// _undeadSummonKind.
        /// </summary>
        private static bool TryGetControlledUndeadKind(Character character, out string kind)
        {
            if (TryGetBodyguardKind(character, out kind))
            {
                return true;
            }
            kind = null;
            if (character == null || _undeadSummon == null)
            {
                return false;
            }
            Character summonCharacter = _undeadSummon.GetComponent<Character>() ?? _undeadSummon.GetComponentInChildren<Character>();
            if (summonCharacter == character || character.transform.IsChildOf(_undeadSummon.transform))
            {
                kind = _undeadSummonKind;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exceptions from GetAttacker are treated as having no attacker.
        /// </summary>
        private static Character GetAttacker(HitData hit)
        {
            if (hit == null)
            {
                return null;
            }
            try
            {
                return hit.GetAttacker();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scales the ten listed damage types in place, through ref because DamageTypes is a
        /// struct.
        /// </summary>
        private static void ScaleAllDamage(ref HitData.DamageTypes damages, float multiplier)
        {
            damages.m_blunt *= multiplier;
            damages.m_slash *= multiplier;
            damages.m_pierce *= multiplier;
            damages.m_chop *= multiplier;
            damages.m_pickaxe *= multiplier;
            damages.m_fire *= multiplier;
            damages.m_frost *= multiplier;
            damages.m_lightning *= multiplier;
            damages.m_poison *= multiplier;
            damages.m_spirit *= multiplier;
        }

        /// <summary>
        /// Returns false when the method is missing or throws. No exception escapes.
        /// </summary>
        private static bool TryInvoke(MethodInfo method, object target, object[] args)
        {
            if (method == null)
            {
                return false;
            }
            try
            {
                method.Invoke(target, args);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TrySetFloatField(FieldInfo field, object target, float value)
        {
            if (field == null || target == null)
            {
                return;
            }
            try
            {
                field.SetValue(target, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so any id containing the set name, in any casing,
        /// matches.
        /// </summary>
        private static bool IsHelveigId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.IndexOf(RequiredSet, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the first icon of the first equipped item whose EpicLoot set or legendary id
        /// contains the set name. Items without icons are skipped.
        /// </summary>
        private static Sprite FindHelveigIcon(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
            {
                if (item == null || item.m_shared == null || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0)
                {
                    continue;
                }
                EpicLoot.MagicItem magicItem = EpicLoot.ItemDataExtensions.GetMagicItem(item);
                if (magicItem != null && (IsHelveigId(magicItem.SetID) || IsHelveigId(magicItem.LegendaryID)))
                {
                    return item.m_shared.m_icons[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Prefers an equipped Helveig item's icon, otherwise the set's default icon. It then adds
        /// the buff, or updates it in place with ttl copying enabled.
        /// </summary>
        private static void RefreshBodyguardBuff(Player player)
        {
            if (player == null)
            {
                return;
            }
            StatusEffect buff = GetOrCreateBodyguardBuff(FindHelveigIcon(player) ?? StatusEffectIconHelper.GetIcon(player, RequiredSet));
            AddOrUpdateHelveigBuff(player, buff, 0, true);
        }

        /// <summary>
        /// Creates the permanent bodyguard buff once, then rewrites its tooltip with living count,
        /// scaled stats and any respawn countdown. The 0 ttl keeps it from expiring on its own.
        /// </summary>
        private static StatusEffect GetOrCreateBodyguardBuff(Sprite icon)
        {
            if (_bodyguardBuff == null)
            {
                _bodyguardBuff = ScriptableObject.CreateInstance<SE_Stats>();
                _bodyguardBuff.name = BodyguardBuffName;
                _bodyguardBuff.m_name = LocalizedText.AbilityName("Undead Bodyguards");
                _bodyguardBuff.m_category = BodyguardBuffCategory;
                _bodyguardBuff.m_flashIcon = false;
                _bodyguardBuff.m_cooldownIcon = false;
                _bodyguardBuff.m_hidden = false;
            }

            int living = CountLivingBodyguards();
            float helveigLevel = Player.m_localPlayer != null ? ClassSkillManager.GetSkillLevel(Player.m_localPlayer, RequiredSet) : 0f;
            string respawn = _bodyguardRespawnCooldown > 0f ? "\nReaparicion: " + _bodyguardRespawnCooldown.ToString("0.#") + "s." : string.Empty;
            _bodyguardBuff.m_ttl = 0f;
            // The maximum shown is fixed at 1 because only the Dyrnwyn bodyguard is spawned. Stats
            // are computed at the local player's current skill.
            _bodyguardBuff.m_tooltip = string.Format(
                "Guardaespaldas no muerto de Helveig.\n\nVivos: {0}/{1}.\nCharred Dyrnwyn: {2:0} vida, x{3:0.##} dano, {4:0.#}% reduccion recibida.{5}",
                living,
                1,
                GetBodyguardMaxHealth(BodyguardDyrnwynKind, helveigLevel),
                GetBodyguardDamageMultiplier(BodyguardDyrnwynKind, helveigLevel),
                GetBodyguardDamageTakenReduction(BodyguardDyrnwynKind, helveigLevel) * 100f,
                respawn);
            StatusEffectIconHelper.Apply(_bodyguardBuff, RequiredSet, icon);
            return _bodyguardBuff;
        }

        private static void RemoveBodyguardBuff(Player player)
        {
            if (player != null && _bodyguardBuff != null)
            {
                player.GetSEMan().RemoveStatusEffect(_bodyguardBuff.NameHash(), true);
            }
        }

        /// <summary>
        /// Living means the Character exists and is not dead.
        /// </summary>
        private static int CountLivingBodyguards()
        {
            int count = 0;
            foreach (GameObject bodyguard in Bodyguards)
            {
                Character character = bodyguard == null ? null : bodyguard.GetComponent<Character>() ?? bodyguard.GetComponentInChildren<Character>();
                if (character != null && !character.IsDead())
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Keeps the attached channel effect and bar alive, and spawns a pulse every half tick
        /// interval clamped to 0.45–1.25 s. Example: a 2 s interval pulses every 1 s and a 5 s
        /// interval every 1.25 s.
        /// </summary>
        private static void UpdateBloodRiteChannelEffects(Player player, float dt)
        {
            CleanupBloodRitePulseVisuals();
            EnsureBloodRiteChannelVisual(player);
            UpdateBloodRiteChannelBar(player);
            if (_bloodRiteRemaining <= 0f)
            {
                return;
            }
            _bloodRiteVisualPulseTimer -= Mathf.Max(0f, dt);
            if (_bloodRiteVisualPulseTimer > 0f)
            {
                return;
            }
            SpawnBloodRitePulse(player);
            _bloodRiteVisualPulseTimer = Mathf.Clamp(EpicLootRaritySetsPlugin.HelveigBloodRiteTickInterval.Value * 0.5f, 0.45f, 1.25f);
        }

        /// <summary>
        /// Creates the attached channel effect once per channel, lasting 0.25 s longer than the
        /// remaining time. If it is destroyed early, the next frame recreates it.
        /// </summary>
        private static void EnsureBloodRiteChannelVisual(Player player)
        {
            if (player == null || !_bloodRiteActive || _bloodRiteRemaining <= 0f || _bloodRiteChannelVisual != null)
            {
                return;
            }

            _bloodRiteChannelVisual = NorseVisualEffectBridge.SpawnAttached(
                player,
                Vector3.up * 1.0f,
                Quaternion.identity,
                Mathf.Max(0.25f, _bloodRiteRemaining + 0.25f),
                "BloodRite",
                "Blood",
                "fx_DvergerMage_Support",
                "vfx_StaffShield",
                "vfx_Potion_health_medium",
                "Spirit");
        }

        /// <summary>
        /// Each pulse is remembered so the end of the channel can destroy those still playing.
        /// </summary>
        private static void SpawnBloodRitePulse(Player player)
        {
            if (player == null)
            {
                return;
            }
            GameObject visual = NorseVisualEffectBridge.Spawn(player.GetCenterPoint(), Quaternion.identity, 1.25f,
                "BloodRite",
                "Blood",
                "Heal",
                "fx_DvergerMage_Support",
                "vfx_Potion_health_medium",
                "vfx_StaffSkeleton",
                "Spirit");
            if (visual != null)
            {
                BloodRitePulseVisuals.Add(visual);
            }
        }

        private static void SpawnHolyHealVisual(Character target)
        {
            if (target == null)
            {
                return;
            }
            NorseVisualEffectBridge.SpawnAttached(
                target.gameObject,
                Vector3.up * 1.0f,
                Quaternion.identity,
                1.8f,
                "HolyHeal",
                "Heal",
                "Holy",
                "fx_DvergerMage_Support",
                "vfx_Potion_health_medium",
                "vfx_Potion_health_minor",
                "Spirit");
        }

        /// <summary>
        /// Orients the strike effect from the player's center to the target's. It falls back to the
        /// target's forward when the two points nearly coincide.
        /// </summary>
        private static void SpawnHolyStrikeVisual(Player player, Character target)
        {
            if (target == null)
            {
                return;
            }
            Vector3 point = target.GetCenterPoint();
            Vector3 direction = player != null ? point - player.GetCenterPoint() : target.transform.forward;
            if (direction.sqrMagnitude <= 0.001f)
            {
                direction = target.transform.forward;
            }
            NorseVisualEffectBridge.Spawn(
                point,
                Quaternion.LookRotation(direction.normalized, Vector3.up),
                1.5f,
                "HolyStrike",
                "Holy",
                "Spirit",
                "fx_fireball_staff_explosion",
                "vfx_HitSparks",
                "vfx_Potion_health_medium",
                "Lightning");
        }

        /// <summary>
        /// Hides and destroys the bar when no channel runs. Otherwise it sets the fill width from
        /// remaining over duration; example: 3 s left of 12 gives 0.25, so 65 of 260 units.
        /// </summary>
        private static void UpdateBloodRiteChannelBar(Player player)
        {
            if (player == null || !_bloodRiteActive)
            {
                DestroyBloodRiteChannelBar();
                return;
            }
            EnsureBloodRiteChannelBar();
            if (_bloodRiteBarRoot == null || _bloodRiteBarFillTransform == null)
            {
                return;
            }
            float fill = Mathf.Clamp01(_bloodRiteRemaining / Mathf.Max(0.1f, _bloodRiteDuration));
            _bloodRiteBarFillTransform.sizeDelta = new Vector2(BloodRiteBarWidth * fill, 0f);
            _bloodRiteBarRoot.SetActive(fill > 0f);
        }

        /// <summary>
        /// Builds the bar once under the HUD, centered 175 units below screen middle: a full-size
        /// frame, a 260×14 background, and a left-pivoted fill whose width the update sets. Without
        /// a HUD nothing is built and updates return early.
        /// </summary>
        private static void EnsureBloodRiteChannelBar()
        {
            if (_bloodRiteBarRoot != null || Hud.instance == null)
            {
                return;
            }
            _bloodRiteBarRoot = new GameObject(BloodRiteChannelBarName, typeof(RectTransform));
            _bloodRiteBarRoot.transform.SetParent(Hud.instance.transform, false);
            _bloodRiteBarRoot.transform.SetAsLastSibling();
            RectTransform root = _bloodRiteBarRoot.GetComponent<RectTransform>();
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = new Vector2(0f, -175f);
            root.sizeDelta = new Vector2(BloodRiteBarWidth + 8f, BloodRiteBarHeight + 8f);

            GameObject frame = CreateBloodRiteBarImage("Frame", _bloodRiteBarRoot.transform, new Color(0.58f, 0.03f, 0.035f, 0.92f));
            RectTransform frameRect = frame.GetComponent<RectTransform>();
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;

            GameObject background = CreateBloodRiteBarImage("Background", _bloodRiteBarRoot.transform, new Color(0.025f, 0.005f, 0.008f, 0.86f));
            RectTransform backgroundRect = background.GetComponent<RectTransform>();
            backgroundRect.anchorMin = new Vector2(0.5f, 0.5f);
            backgroundRect.anchorMax = new Vector2(0.5f, 0.5f);
            backgroundRect.pivot = new Vector2(0.5f, 0.5f);
            backgroundRect.anchoredPosition = Vector2.zero;
            backgroundRect.sizeDelta = new Vector2(BloodRiteBarWidth, BloodRiteBarHeight);

            GameObject fill = CreateBloodRiteBarImage("Fill", background.transform, new Color(0.90f, 0.05f, 0.08f, 0.95f));
            _bloodRiteBarFillTransform = fill.GetComponent<RectTransform>();
            _bloodRiteBarFillTransform.anchorMin = new Vector2(0f, 0f);
            _bloodRiteBarFillTransform.anchorMax = new Vector2(0f, 1f);
            _bloodRiteBarFillTransform.pivot = new Vector2(0f, 0.5f);
            _bloodRiteBarFillTransform.anchoredPosition = Vector2.zero;
            _bloodRiteBarFillTransform.sizeDelta = new Vector2(BloodRiteBarWidth, 0f);
        }

        /// <summary>
        /// Creates a tinted UI image using the shared white sprite. raycastTarget is off so the bar
        /// never catches mouse input.
        /// </summary>
        private static GameObject CreateBloodRiteBarImage(string name, Transform parent, Color color)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image));
            gameObject.transform.SetParent(parent, false);
            UnityEngine.UI.Image image = gameObject.GetComponent<UnityEngine.UI.Image>();
            image.sprite = GetBloodRiteBarSprite();
            image.type = UnityEngine.UI.Image.Type.Simple;
            image.color = color;
            image.raycastTarget = false;
            return gameObject;
        }

        /// <summary>
        /// Builds and caches an 8×8 all-white sprite once. Every bar part tints it through
        /// Image.color.
        /// </summary>
        private static Sprite GetBloodRiteBarSprite()
        {
            if (_bloodRiteBarSprite != null)
            {
                return _bloodRiteBarSprite;
            }
            Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = Enumerable.Repeat(Color.white, 64).ToArray();
            texture.SetPixels(pixels);
            texture.Apply();
            _bloodRiteBarSprite = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
            return _bloodRiteBarSprite;
        }

        /// <summary>
        /// Destroys the attached effect and every tracked pulse, and resets the pulse timer so the
        /// next channel pulses at once.
        /// </summary>
        private static void DestroyBloodRiteChannelVisual()
        {
            _bloodRiteVisualPulseTimer = 0f;
            DestroyVisual(ref _bloodRiteChannelVisual);
            DestroyBloodRitePulseVisuals();
        }

        /// <summary>
        /// Drops entries whose effects already destroyed themselves, so the list does not grow over
        /// a long channel.
        /// </summary>
        private static void CleanupBloodRitePulseVisuals()
        {
            for (int i = BloodRitePulseVisuals.Count - 1; i >= 0; i--)
            {
                if (BloodRitePulseVisuals[i] == null)
                {
                    BloodRitePulseVisuals.RemoveAt(i);
                }
            }
        }

        private static void DestroyBloodRitePulseVisuals()
        {
            for (int i = BloodRitePulseVisuals.Count - 1; i >= 0; i--)
            {
                GameObject visual = BloodRitePulseVisuals[i];
                if (visual != null)
                {
                    UnityEngine.Object.Destroy(visual);
                }
            }
            BloodRitePulseVisuals.Clear();
        }

        /// <summary>
        /// Child images are destroyed together with the root, so only the root and fill references
        /// need clearing.
        /// </summary>
        private static void DestroyBloodRiteChannelBar()
        {
            if (_bloodRiteBarRoot != null)
            {
                UnityEngine.Object.Destroy(_bloodRiteBarRoot);
            }
            _bloodRiteBarRoot = null;
            _bloodRiteBarFillTransform = null;
        }

        private static void DestroyVisual(ref GameObject visual)
        {
            if (visual != null)
            {
                UnityEngine.Object.Destroy(visual);
                visual = null;
            }
        }

        /// <summary>
        /// Heals every living ally within the radius of the player's current position, the player
        /// included, and grants skill once per pulse. Each ally healed also adds a Sanguine
        /// Devotion stack.
        /// </summary>
        private static void HealAlliesInBloodRite(Player player)
        {
            float radius = Mathf.Max(0.1f, EpicLootRaritySetsPlugin.HelveigBloodRiteRadius.Value);
            float healing = GetScaledHealing(player,
                EpicLootRaritySetsPlugin.HelveigBloodRiteBaseHealing.Value,
                EpicLootRaritySetsPlugin.HelveigBloodRiteHealingPerBloodMagicLevel.Value);
            bool healedAny = false;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead())
                {
                    continue;
                }
                if ((character.transform.position - player.transform.position).sqrMagnitude > (radius * radius))
                {
                    continue;
                }
                if (!IsAlly(player, character))
                {
                    continue;
                }
                float actualHealing = HealAndApplyPassives(player, character, healing);
                // Because the healing amount alone satisfies this, any pulse with positive healing
                // counts as healing something, even when all allies are at full health.
                if (actualHealing > 0.01f || healing > 0.01f)
                {
                    healedAny = true;
                }
            }
            if (healedAny)
            {
                ClassSkillManager.RaiseSkill(player, RequiredSet, 1f);
            }
        }

        /// <summary>
        /// Heals, measures the real health gain from before and after, grants a shield worth 15% of
        /// that gain, and adds a stack. Example: 30 healing on a 90/100 target restores 10 and
        /// gives a 1.5 shield, which is below the 0.01 threshold only when the gain is tiny.
        /// </summary>
        private static float HealAndApplyPassives(Player caster, Character target, float healing)
        {
            if (caster == null || target == null || healing <= 0f || target.IsDead())
            {
                return 0f;
            }
            float amount = Mathf.Max(0f, healing);
            float healthBefore = GetHealthSafe(target);
            target.Heal(amount, true);
            float actualHealing = Mathf.Max(0f, GetHealthSafe(target) - healthBefore);
            ApplyHealingShield(caster, target, actualHealing);
            AddHealingPowerStack(caster);
            return actualHealing;
        }

        /// <summary>
        /// Registers the shield RPC once. If ZRoutedRpc is missing or registration throws, the flag
        /// stays false and the next call retries.
        /// </summary>
        internal static void RegisterRpcs()
        {
            if (_rpcsRegistered || ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<ZDOID, float, float>(ApplyHealingShieldRpc, RPC_ApplyHealingShield);
                _rpcsRegistered = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Receiving side of the shield RPC. It applies the shield only when the target is a
        /// non-player or the local player, and passes no caster and no re-send to avoid echoing the
        /// RPC back.
        /// </summary>
        private static void RPC_ApplyHealingShield(long sender, ZDOID targetId, float shieldAmount, float remaining)
        {
            Character target = FindCharacterByZdoId(targetId);
            if (target == null)
            {
                return;
            }
            Player targetPlayer = target as Player;
            if (targetPlayer != null && targetPlayer != Player.m_localPlayer)
            {
                return;
            }
            ApplyHealingShieldAmount(null, target, shieldAmount, Mathf.Max(0.1f, remaining), false);
        }

        /// <summary>
        /// Exceptions while reading health count as 0.
        /// </summary>
        private static float GetHealthSafe(Character target)
        {
            if (target == null)
            {
                return 0f;
            }
            try
            {
                return target.GetHealth();
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Converts actual healing into a 15-second shield. A zero or negative gain adds nothing.
        /// </summary>
        private static void ApplyHealingShield(Player caster, Character target, float actualHealing)
        {
            if (target == null || actualHealing <= 0f)
            {
                return;
            }
            float shieldAmount = Mathf.Max(0f, actualHealing * HealingShieldFraction);
            ApplyHealingShieldAmount(caster, target, shieldAmount, HealingShieldDuration, true);
        }

        /// <summary>
        /// Creates or updates the target's shield. It keeps the larger of the old and new amounts
        /// and resets the timer. Example: an existing 20 shield plus a new 12 stays at 20 with a
        /// fresh 15 s. Amounts of 0.01 or less are ignored.
        /// </summary>
        private static void ApplyHealingShieldAmount(Player caster, Character target, float shieldAmount, float duration, bool sendRemotePlayerRpc)
        {
            if (target == null)
            {
                return;
            }
            if (shieldAmount <= 0.01f)
            {
                return;
            }
            HealingShieldState state;
            if (!HealingShields.TryGetValue(target, out state) || state == null)
            {
                state = new HealingShieldState();
                HealingShields[target] = state;
            }
            state.Amount = Mathf.Max(state.Amount, shieldAmount);
            state.Remaining = Mathf.Max(0.1f, duration);
            EnsureHealingShieldVisual(target, state);
            RefreshHealingShieldBuff(caster, target, state);
            if (sendRemotePlayerRpc)
            {
                // The RPC carries the new amount, not the merged one. The receiver applies the
                // same larger-of rule on its side.
                TrySendHealingShieldRpc(target, shieldAmount, state.Remaining);
            }
        }

        /// <summary>
        /// Adds one stack up to 3 and restarts the 15 s timer. Only the local player with the set
        /// active gains stacks.
        /// </summary>
        private static void AddHealingPowerStack(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !IsHelveigEnabledAndActive())
            {
                return;
            }
            _healingPowerStacks = Mathf.Clamp(_healingPowerStacks + 1, 0, HealingPowerMaxStacks);
            _healingPowerRemaining = HealingPowerDuration;
            RefreshHealingPowerBuff(player);
        }

        /// <summary>
        /// Clears all stacks together when the timer runs out or the set becomes inactive. Stacks
        /// do not fall off one at a time.
        /// </summary>
        private static void UpdateHealingPower(Player player, float dt)
        {
            if (_healingPowerStacks <= 0)
            {
                return;
            }

            _healingPowerRemaining -= Mathf.Max(0f, dt);
            if (_healingPowerRemaining > 0f && IsHelveigEnabledAndActive())
            {
                return;
            }

            _healingPowerStacks = 0;
            _healingPowerRemaining = 0f;
            RemoveHealingPowerBuff(player);
        }

        /// <summary>
        /// Counts down every shield and ensures its effect exists. Shields on dead or destroyed
        /// characters, expired ones, and spent ones are removed after the loop.
        /// </summary>
        private static void UpdateHealingShields(float dt)
        {
            if (HealingShields.Count == 0)
            {
                return;
            }

            HealingShieldsToRemove.Clear();
            foreach (KeyValuePair<Character, HealingShieldState> pair in HealingShields)
            {
                Character target = pair.Key;
                HealingShieldState state = pair.Value;
                if (target == null || state == null || target.IsDead())
                {
                    HealingShieldsToRemove.Add(target);
                    continue;
                }

                state.Remaining -= dt;
                if (state.Remaining <= 0f || state.Amount <= 0.01f)
                {
                    HealingShieldsToRemove.Add(target);
                    continue;
                }
                EnsureHealingShieldVisual(target, state);
            }

            foreach (Character target in HealingShieldsToRemove)
            {
                RemoveHealingShield(target);
            }
            HealingShieldsToRemove.Clear();
        }

        /// <summary>
        /// Iterates over a copy of the keys because RemoveHealingShield removes from the
        /// dictionary.
        /// </summary>
        private static void ClearHealingShields()
        {
            foreach (Character target in HealingShields.Keys.ToList())
            {
                RemoveHealingShield(target);
            }
            HealingShields.Clear();
        }

        /// <summary>
        /// Absorbs incoming damage with the target's shield, spreading the reduction evenly across
        /// damage types. Example: a 30 slash + 20 fire hit against a 20 shield becomes 18 + 12 and
        /// empties the shield. Against an 80 shield the hit drops to 0 and 30 remains.
        /// </summary>
        internal static void ModifyIncomingDamage(Character target, HitData hit)
        {
            if (target == null || hit == null)
            {
                return;
            }

            HealingShieldState state;
            if (!HealingShields.TryGetValue(target, out state) || state == null || state.Remaining <= 0f || state.Amount <= 0.01f)
            {
                return;
            }

            float totalDamage = TotalDamage(hit.m_damage);
            if (totalDamage <= 0.01f)
            {
                return;
            }

            ReduceFlatDamage(ref hit.m_damage, state.Amount);
            float absorbed = Mathf.Max(0f, totalDamage - TotalDamage(hit.m_damage));
            state.Amount = Mathf.Max(0f, state.Amount - absorbed);
            if (state.Amount <= 0.01f)
            {
                RemoveHealingShield(target);
            }
        }

        /// <summary>
        /// Spawns the shield effect once per shield, lasting 0.25 s past the current remaining
        /// time.
        /// </summary>
        private static void EnsureHealingShieldVisual(Character target, HealingShieldState state)
        {
            if (target == null || state == null || state.Remaining <= 0f || state.Visual != null)
            {
                return;
            }
            state.Visual = NorseVisualEffectBridge.SpawnSeidrElementalShield(target.gameObject, Mathf.Max(0.2f, state.Remaining + 0.25f));
        }

        /// <summary>
        /// Updates the shared shield buff's ttl and tooltip, then removes and re-adds it so its
        /// timer restarts at the shield's remaining time. The icon falls back from catalog art to
        /// an equipped item to the set default.
        /// </summary>
        private static void RefreshHealingShieldBuff(Player caster, Character target, HealingShieldState state)
        {
            if (target == null || state == null)
            {
                return;
            }
            Sprite icon = AbilityPanelIconCatalog.GetIcon("Buffs", "helveig_blood_aegis.png") ?? FindHelveigIcon(caster) ?? StatusEffectIconHelper.GetIcon(caster, RequiredSet);
            StatusEffect buff = GetOrCreateHealingShieldBuff(icon);
            buff.m_ttl = Mathf.Max(0.1f, state.Remaining);
            buff.m_tooltip = LocalizedText.Select(
                $"Egida de sangre de Helveig.\n\nAbsorbe {Mathf.Max(0f, state.Amount):0.#} de dano.\nTiempo restante: {Mathf.Max(0f, state.Remaining):0.#}s.",
                $"Helveig Blood Aegis.\n\nAbsorbs {Mathf.Max(0f, state.Amount):0.#} damage.\nTime remaining: {Mathf.Max(0f, state.Remaining):0.#}s.");

            SEMan targetSe = target.GetSEMan();
            targetSe.RemoveStatusEffect(buff.NameHash(), true);
            targetSe.AddStatusEffect(buff, true, 0, 0f, 0);
        }

        private static StatusEffect GetOrCreateHealingShieldBuff(Sprite icon)
        {
            if (_healingShieldBuff == null)
            {
                _healingShieldBuff = ScriptableObject.CreateInstance<SE_Stats>();
                _healingShieldBuff.name = HealingShieldBuffName;
                _healingShieldBuff.m_name = LocalizedText.AbilityName("Blood Aegis");
                _healingShieldBuff.m_category = HealingShieldBuffCategory;
                _healingShieldBuff.m_flashIcon = false;
                _healingShieldBuff.m_cooldownIcon = true;
                _healingShieldBuff.m_hidden = false;
            }
            StatusEffectIconHelper.Apply(_healingShieldBuff, RequiredSet, icon);
            return _healingShieldBuff;
        }

        /// <summary>
        /// Destroys the shield effect and removes both the dictionary entry and the buff. A target
        /// that is no longer tracked just loses the buff.
        /// </summary>
        private static void RemoveHealingShield(Character target)
        {
            HealingShieldState state;
            if (target != null && HealingShields.TryGetValue(target, out state) && state != null && state.Visual != null)
            {
                UnityEngine.Object.Destroy(state.Visual);
                state.Visual = null;
            }
            HealingShields.Remove(target);
            if (target != null && _healingShieldBuff != null)
            {
                target.GetSEMan().RemoveStatusEffect(_healingShieldBuff.NameHash(), true);
            }
        }

        /// <summary>
        /// Sends the shield only to other players, routing it to the peer that owns the target's
        /// ZDO. An owner of 0 or a missing ZDO skips the send.
        /// </summary>
        private static void TrySendHealingShieldRpc(Character target, float shieldAmount, float remaining)
        {
            Player targetPlayer = target as Player;
            if (targetPlayer == null || targetPlayer == Player.m_localPlayer)
            {
                return;
            }

            RegisterRpcs();
            if (!_rpcsRegistered || ZRoutedRpc.instance == null)
            {
                return;
            }

            ZDOID targetId;
            long owner;
            if (!TryGetCharacterNetworkIdentity(target, out targetId, out owner) || owner == 0)
            {
                return;
            }

            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, ApplyHealingShieldRpc, targetId, shieldAmount, Mathf.Max(0.1f, remaining));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linear scan over all characters comparing ZDO ids. Returns null if the target is not
        /// loaded here.
        /// </summary>
        private static Character FindCharacterByZdoId(ZDOID targetId)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                ZDOID candidateId;
                long owner;
                if (character != null && TryGetCharacterNetworkIdentity(character, out candidateId, out owner) && candidateId.Equals(targetId))
                {
                    return character;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the ZDO id and owner peer from the character's ZNetView. It fails when the view or
        /// its ZDO is missing.
        /// </summary>
        private static bool TryGetCharacterNetworkIdentity(Character target, out ZDOID id, out long owner)
        {
            id = default(ZDOID);
            owner = 0;
            if (target == null)
            {
                return false;
            }
            ZNetView view = target.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null)
            {
                return false;
            }
            id = zdo.m_uid;
            owner = zdo.GetOwner();
            return true;
        }

        /// <summary>
        /// Shows the stack count in the buff name, such as 2/3, with a tooltip of both damage
        /// bonuses. It re-adds the buff with a ttl 0.1 s longer than the stack timer.
        /// </summary>
        private static void RefreshHealingPowerBuff(Player player)
        {
            if (player == null || _healingPowerStacks <= 0)
            {
                return;
            }
            Sprite icon = AbilityPanelIconCatalog.GetIcon("Buffs", "helveig_sanguine_devotion.png") ?? FindHelveigIcon(player) ?? StatusEffectIconHelper.GetIcon(player, RequiredSet);
            StatusEffect buff = GetOrCreateHealingPowerBuff(icon);
            buff.m_name = $"{LocalizedText.AbilityName("Sanguine Devotion")} {_healingPowerStacks}/{HealingPowerMaxStacks}";
            buff.m_ttl = Mathf.Max(0.1f, _healingPowerRemaining + 0.1f);
            buff.m_tooltip = LocalizedText.Select(
                $"Devocion sanguinea de Helveig.\n\nCargas: {_healingPowerStacks}/{HealingPowerMaxStacks}.\nDano de invocaciones: +{_healingPowerStacks * HealingPowerSummonDamagePerStack * 100f:0.#}%.\nDano de Golpe sagrado: +{_healingPowerStacks * HealingPowerHolyStrikeDamagePerStack * 100f:0.#}%.\nTiempo restante: {Mathf.Max(0f, _healingPowerRemaining):0.#}s.",
                $"Helveig Sanguine Devotion.\n\nStacks: {_healingPowerStacks}/{HealingPowerMaxStacks}.\nSummon damage: +{_healingPowerStacks * HealingPowerSummonDamagePerStack * 100f:0.#}%.\nHoly Strike damage: +{_healingPowerStacks * HealingPowerHolyStrikeDamagePerStack * 100f:0.#}%.\nTime remaining: {Mathf.Max(0f, _healingPowerRemaining):0.#}s.");

            SEMan se = player.GetSEMan();
            se.RemoveStatusEffect(buff.NameHash(), true);
            se.AddStatusEffect(buff, true, Mathf.Max(1, _healingPowerStacks), 0f, 0);
        }

        /// <summary>
        /// The name is left unset here because RefreshHealingPowerBuff writes it with the stack
        /// count on every refresh.
        /// </summary>
        private static StatusEffect GetOrCreateHealingPowerBuff(Sprite icon)
        {
            if (_healingPowerBuff == null)
            {
                _healingPowerBuff = ScriptableObject.CreateInstance<SE_Stats>();
                _healingPowerBuff.name = HealingPowerBuffName;
                _healingPowerBuff.m_category = HealingPowerBuffCategory;
                _healingPowerBuff.m_flashIcon = false;
                _healingPowerBuff.m_cooldownIcon = true;
                _healingPowerBuff.m_hidden = false;
            }
            StatusEffectIconHelper.Apply(_healingPowerBuff, RequiredSet, icon);
            return _healingPowerBuff;
        }

        private static void RemoveHealingPowerBuff(Player player)
        {
            if (player != null && _healingPowerBuff != null)
            {
                player.GetSEMan().RemoveStatusEffect(_healingPowerBuff.NameHash(), true);
            }
        }

        /// <summary>
        /// Returns 1 once the timer has run out, even before the stacks field is cleared. Example:
        /// 3 stacks give 1.15.
        /// </summary>
        private static float GetHealingPowerSummonDamageMultiplier()
        {
            if (_healingPowerRemaining <= 0f)
            {
                return 1f;
            }
            return 1f + (Mathf.Clamp(_healingPowerStacks, 0, HealingPowerMaxStacks) * HealingPowerSummonDamagePerStack);
        }

        /// <summary>
        /// Same as the summon multiplier but 10% per stack, so 3 stacks give 1.30.
        /// </summary>
        private static float GetHealingPowerHolyStrikeDamageMultiplier()
        {
            if (_healingPowerRemaining <= 0f)
            {
                return 1f;
            }
            return 1f + (Mathf.Clamp(_healingPowerStacks, 0, HealingPowerMaxStacks) * HealingPowerHolyStrikeDamagePerStack);
        }

        /// <summary>
        /// Subtracts a flat amount by scaling every type by (total − reduction) / total, clamped to
        /// 0–1. Example: 50 total and 20 reduction gives a 0.6 multiplier.
        /// </summary>
        private static void ReduceFlatDamage(ref HitData.DamageTypes damages, float reduction)
        {
            float total = TotalDamage(damages);
            if (total <= 0.01f || reduction <= 0f)
            {
                return;
            }
            float multiplier = Mathf.Clamp01((total - Mathf.Max(0f, reduction)) / total);
            ScaleAllDamage(ref damages, multiplier);
        }

        private static float TotalDamage(HitData.DamageTypes damages)
        {
            return damages.m_blunt + damages.m_slash + damages.m_pierce + damages.m_chop + damages.m_pickaxe
                + damages.m_fire + damages.m_frost + damages.m_lightning + damages.m_poison + damages.m_spirit;
        }

        /// <summary>
        /// Self and other players are allies unless marked PvP enemies. Tamed creatures are allies.
        /// Other creatures are allies when the game's IsEnemy returns false, and when that cannot
        /// be asked they are not allies.
        /// </summary>
        private static bool IsAlly(Player player, Character target)
        {
            if (player == null || target == null)
            {
                return false;
            }
            if (target == player)
            {
                return true;
            }
            if (CharacterTargeting.IsPlayerPvPEnemy(player, target))
            {
                return false;
            }
            if (target is Player || target.IsTamed())
            {
                return true;
            }
            if (BaseAIIsEnemyMethod != null)
            {
                try
                {
                    object result = BaseAIIsEnemyMethod.Invoke(null, new object[] { player, target });
                    if (result is bool)
                    {
                        return !(bool)result;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Base healing plus the Helveig skill level times the per-level bonus, floored at 0.
        /// Example: base 20 + 40 × 0.5 = 40.
        /// </summary>
        private static float GetScaledHealing(Player player, float baseHealing, float healingPerBloodMagicLevel)
        {
            float skillLevel = ClassSkillManager.GetSkillLevel(player, RequiredSet);
            return Mathf.Max(0f, baseHealing + (skillLevel * healingPerBloodMagicLevel));
        }

        /// <summary>
        /// Builds a ranged, blockable, dodgeable hit of fire and spirit damage, each base plus
        /// per-level × skill. The weapon's EpicLoot modifiers are applied, then the Sanguine
        /// Devotion multiplier; example: base 10 + 50 × 0.4 = 30 fire before modifiers.
        /// </summary>
        private static HitData CreateHolyStrikeHit(Player player, ItemDrop.ItemData weapon, Character target)
        {
            float skillLevel = ClassSkillManager.GetSkillLevel(player, RequiredSet);
            HitData.DamageTypes damages = new HitData.DamageTypes
            {
                m_fire = Mathf.Max(0f, EpicLootRaritySetsPlugin.HelveigHolyStrikeBaseFireDamage.Value
                    + (skillLevel * EpicLootRaritySetsPlugin.HelveigHolyStrikeFireDamagePerBloodMagicLevel.Value)),
                m_spirit = Mathf.Max(0f, EpicLootRaritySetsPlugin.HelveigHolyStrikeBaseSpiritDamage.Value
                    + (skillLevel * EpicLootRaritySetsPlugin.HelveigHolyStrikeSpiritDamagePerBloodMagicLevel.Value))
            };

            ApplyEpicLootDamageModifiers(player, weapon, ref damages);
            ScaleAllDamage(ref damages, GetHealingPowerHolyStrikeDamageMultiplier());
            HitData hit = new HitData();
            hit.m_damage = damages;
            hit.m_skill = ClassSkillManager.Helveig;
            hit.m_skillLevel = skillLevel;
            hit.m_ranged = true;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = 1f;
            hit.m_point = target != null ? target.GetCenterPoint() : Vector3.zero;
            hit.m_dir = target != null && player != null ? (target.GetCenterPoint() - player.GetCenterPoint()).normalized : Vector3.forward;
            if (player != null)
            {
                hit.SetAttacker(player);
            }
            return hit;
        }

        /// <summary>
        /// Gives back the configured refund after a strike lands. Zero or negative refunds are
        /// skipped.
        /// </summary>
        private static void RestoreHolyStrikeEitr(Player player)
        {
            if (player == null)
            {
                return;
            }
            float refund = Mathf.Max(0f, EpicLootRaritySetsPlugin.HelveigHolyStrikeEitrRefund.Value);
            if (refund <= 0f)
            {
                return;
            }
            player.AddEitr(refund);
        }

        /// <summary>
        /// Calls EpicLoot's private damage modifier method through reflection. If the method is
        /// missing or throws, damages keep their unmodified values, and a throw is logged as a
        /// warning.
        /// </summary>
        private static void ApplyEpicLootDamageModifiers(Player player, ItemDrop.ItemData weapon, ref HitData.DamageTypes damages)
        {
            if (player == null || weapon == null || ApplyMagicDamageModifiersMethod == null)
            {
                return;
            }
            try
            {
                object[] args = new object[] { player, weapon, damages };
                ApplyMagicDamageModifiersMethod.Invoke(null, args);
                // The struct is boxed into the argument array, so the result is read back from
                // args[2]. A by-ref parameter updated by the invoked method shows up there.
                damages = (HitData.DamageTypes)args[2];
            }
            catch (Exception ex)
            {
                EpicLootRaritySetsPlugin.Log.LogWarning("Could not apply EpicLoot damage modifiers to Helveig Holy Strike. " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Sphere casts 0.75 m wide along the camera's view, or the player's if there is no camera,
        /// for at least 1 m. It returns the nearest living ally other than the caster. There is no
        /// fallback scan.
        /// </summary>
        private static bool TryFindHolyHealTarget(Player player, float range, out Character target)
        {
            target = null;
            if (player == null)
            {
                return false;
            }

            range = Mathf.Max(1f, range);
            Transform referenceTransform = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            RaycastHit[] hits = Physics.SphereCastAll(referenceTransform.position, 0.75f, referenceTransform.forward, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hits != null)
            {
                foreach (RaycastHit hit in hits.OrderBy(hit => hit.distance))
                {
                    Character character = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
                    if (character == null || character == player || character.IsDead())
                    {
                        continue;
                    }
                    if (!IsAlly(player, character))
                    {
                        continue;
                    }
                    target = character;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same view sphere cast, choosing the nearest enemy along it. If none is hit, it falls
        /// back to the nearest enemy around the player within range, regardless of facing.
        /// </summary>
        private static bool TryFindHolyStrikeTarget(Player player, float range, out Character target)
        {
            target = null;
            if (player == null)
            {
                return false;
            }

            range = Mathf.Max(1f, range);
            Transform referenceTransform = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            RaycastHit[] hits = Physics.SphereCastAll(referenceTransform.position, 0.75f, referenceTransform.forward, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hits != null)
            {
                foreach (RaycastHit hit in hits.OrderBy(hit => hit.distance))
                {
                    Character character = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
                    if (character == null || character == player || character.IsDead())
                    {
                        continue;
                    }
                    if (!IsEnemy(player, character))
                    {
                        continue;
                    }
                    target = character;
                    return true;
                }
            }

            float closest = range * range;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == player || character.IsDead())
                {
                    continue;
                }
                if (!IsEnemy(player, character))
                {
                    continue;
                }
                float distance = (character.transform.position - player.transform.position).sqrMagnitude;
                // Distances equal to the current best also replace it, so among equally near
                // enemies the later one in the list wins.
                if (distance > closest)
                {
                    continue;
                }
                closest = distance;
                target = character;
            }
            return target != null;
        }

        /// <summary>
        /// Target test for Holy Strike. Unlike IsEnemyTarget, it does not exclude tamed creatures,
        /// and it counts any non-player as an enemy when the game's IsEnemy cannot be asked.
        /// </summary>
        private static bool IsEnemy(Player player, Character target)
        {
            if (player == null || target == null || target == player)
            {
                return false;
            }

            if (CharacterTargeting.IsPlayerPvPEnemy(player, target))
            {
                return true;
            }

            if (target is Player)
            {
                return false;
            }

            if (BaseAIIsEnemyMethod != null)
            {
                try
                {
                    object result = BaseAIIsEnemyMethod.Invoke(null, new object[] { player, target });
                    if (result is bool)
                    {
                        return (bool)result;
                    }
                }
                catch
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Requires the config entry to exist and be on, and the Helveig set to be active.
        /// </summary>
        private static bool IsHelveigEnabledAndActive()
        {
            return EpicLootRaritySetsPlugin.EnableHelveigAbilities != null
                && EpicLootRaritySetsPlugin.EnableHelveigAbilities.Value
                && SetActivationBuffController.HasActiveSet(RequiredSet);
        }

        private static bool CanReadAbilityInput(Player player)
        {
            return !player.IsDead() && !player.IsTeleporting() && !IsAnyMenuOpen();
        }

        /// <summary>
        /// Uses BepInEx's own IsDown check first. Failing that, it accepts the main key pressed
        /// this frame while every listed modifier is held.
        /// </summary>
        private static bool IsShortcutDown(ConfigEntry<KeyboardShortcut> shortcutEntry)
        {
            if (shortcutEntry == null)
            {
                return false;
            }
            KeyboardShortcut shortcut = shortcutEntry.Value;
            if (shortcut.IsDown())
            {
                return true;
            }
            KeyCode key = shortcut.MainKey;
            if (key == KeyCode.None || !Input.GetKeyDown(key))
            {
                return false;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True while the inventory, menu, text input, chat or map holds focus. Each check is
        /// skipped if its instance does not exist.
        /// </summary>
        private static bool IsAnyMenuOpen()
        {
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                return true;
            }
            if (Menu.instance != null && Menu.IsVisible())
            {
                return true;
            }
            if (TextInput.instance != null && TextInput.IsVisible())
            {
                return true;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }
            return Minimap.instance != null && Minimap.IsOpen();
        }

        /// <summary>
        /// Checks only: rejects while on cooldown, or when eitr is short, where it also flashes the
        /// eitr bar. Callers spend eitr themselves. The cooldown message is rounded to whole
        /// seconds, so 0.4 s shows as 0.
        /// </summary>
        private static bool TrySpendEitrAndCooldown(Player player, string abilityName, float eitrUse, float cooldown)
        {
            if (cooldown > 0f)
            {
                ShowMessage(player, abilityName + ": " + cooldown.ToString("0") + "s cooldown.");
                return false;
            }
            if (eitrUse > 0f && !player.HaveEitr(eitrUse))
            {
                if (Hud.instance != null)
                {
                    Hud.instance.EitrBarEmptyFlash();
                }
                ShowMessage(player, abilityName + ": no tienes eitr suficiente.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the channel buff once, then sets its ttl to remaining time plus 0.1 s and
        /// rewrites the tooltip from the current config.
        /// </summary>
        private static StatusEffect GetOrCreateBloodRiteBuff()
        {
            if (_bloodRiteBuff == null)
            {
                _bloodRiteBuff = ScriptableObject.CreateInstance<SE_Stats>();
                _bloodRiteBuff.name = BloodRiteBuffName;
                _bloodRiteBuff.m_name = LocalizedText.AbilityName("Blood Rite");
                _bloodRiteBuff.m_category = BloodRiteBuffCategory;
                _bloodRiteBuff.m_flashIcon = false;
                _bloodRiteBuff.m_cooldownIcon = true;
                _bloodRiteBuff.m_hidden = false;
            }

            _bloodRiteBuff.m_ttl = Mathf.Max(0.2f, _bloodRiteRemaining + 0.1f);
            _bloodRiteBuff.m_tooltip = string.Format(
            "Canalizando curacion de sangre.\n\nRadio: {0:0.#}m.\nPulso: cada {1:0.#}s.\nCuracion por pulso: {2:0.#} + {3:0.##} por nivel de Helveig.\nTiempo restante: {4:0.#}s.\nMoverte cancela la canalizacion.",
                EpicLootRaritySetsPlugin.HelveigBloodRiteRadius.Value,
                EpicLootRaritySetsPlugin.HelveigBloodRiteTickInterval.Value,
                EpicLootRaritySetsPlugin.HelveigBloodRiteBaseHealing.Value,
                EpicLootRaritySetsPlugin.HelveigBloodRiteHealingPerBloodMagicLevel.Value,
                Mathf.Max(0f, _bloodRiteRemaining));
            return _bloodRiteBuff;
        }

        /// <summary>
        /// Removes and re-adds the buff on each pulse so its timer restarts at the newly computed
        /// ttl.
        /// </summary>
        private static void RefreshBloodRiteBuff(Player player)
        {
            if (player == null)
            {
                return;
            }
            StatusEffect buff = GetOrCreateBloodRiteBuff();
            StatusEffectIconHelper.Apply(buff, player, RequiredSet);
            SEMan se = player.GetSEMan();
            se.RemoveStatusEffect(buff.NameHash(), true);
            se.AddStatusEffect(buff, true, 1, 0f, 0);
        }

        private static void RemoveBloodRiteBuff(Player player)
        {
            if (player != null && _bloodRiteBuff != null)
            {
                player.GetSEMan().RemoveStatusEffect(_bloodRiteBuff.NameHash(), true);
            }
        }

        /// <summary>
        /// Creates the summon buff once, then sets its ttl to the summon's remaining time plus 0.1
        /// s and its tooltip to the summon label.
        /// </summary>
        private static StatusEffect GetOrCreateUndeadSummonBuff()
        {
            if (_undeadSummonBuff == null)
            {
                _undeadSummonBuff = ScriptableObject.CreateInstance<SE_Stats>();
                _undeadSummonBuff.name = UndeadSummonBuffName;
                _undeadSummonBuff.m_name = LocalizedText.AbilityName("Summon Monster");
                _undeadSummonBuff.m_category = UndeadSummonBuffCategory;
                _undeadSummonBuff.m_flashIcon = false;
                _undeadSummonBuff.m_cooldownIcon = true;
                _undeadSummonBuff.m_hidden = false;
            }

            _undeadSummonBuff.m_ttl = Mathf.Max(0.2f, _undeadSummonRemaining + 0.1f);
            _undeadSummonBuff.m_tooltip = string.Format(
                "Bestia invocada por Helveig activa.\n\nInvocacion: {0}.\nTiempo restante: {1:0.#}s.\nVida y dano escalan con Helveig.",
                _undeadSummonDisplayName,
                Mathf.Max(0f, _undeadSummonRemaining));
            return _undeadSummonBuff;
        }

        /// <summary>
        /// Uses in-place update without copying ttl, so an existing buff keeps the ttl it was first
        /// added with while its text still changes.
        /// </summary>
        private static void RefreshUndeadSummonBuff(Player player)
        {
            if (player == null)
            {
                return;
            }
            StatusEffect buff = GetOrCreateUndeadSummonBuff();
            StatusEffectIconHelper.Apply(buff, player, RequiredSet);
            AddOrUpdateHelveigBuff(player, buff, 0, false);
        }

        /// <summary>
        /// Adds the buff if absent. Otherwise it copies name, tooltip, icon and flags onto the
        /// existing instance, which avoids restarting it, and copies ttl only when refreshTtl is
        /// set.
        /// </summary>
        private static void AddOrUpdateHelveigBuff(Player player, StatusEffect buff, int itemLevel, bool refreshTtl)
        {
            if (player == null || buff == null)
            {
                return;
            }

            SEMan se = player.GetSEMan();
            StatusEffect existing = se.GetStatusEffect(buff.NameHash());
            if (existing == null)
            {
                se.AddStatusEffect(buff, true, itemLevel, 0f, 0);
                return;
            }

            existing.m_name = buff.m_name;
            existing.m_tooltip = buff.m_tooltip;
            existing.m_icon = buff.m_icon;
            existing.m_flashIcon = false;
            existing.m_cooldownIcon = buff.m_cooldownIcon;
            existing.m_hidden = buff.m_hidden;
            existing.m_category = buff.m_category;
            if (refreshTtl)
            {
                existing.m_ttl = buff.m_ttl;
            }
        }

        private static void RemoveUndeadSummonBuff(Player player)
        {
            if (player != null && _undeadSummonBuff != null)
            {
                player.GetSEMan().RemoveStatusEffect(_undeadSummonBuff.NameHash(), true);
            }
        }

        /// <summary>
        /// Returns the first named prefab that exists in ZNetScene and has a Character on itself or
        /// a child. Empty names are skipped.
        /// </summary>
        private static GameObject GetPrefab(params string[] names)
        {
            if (names == null || ZNetScene.instance == null)
            {
                return null;
            }

            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null && (prefab.GetComponent<Character>() != null || prefab.GetComponentInChildren<Character>() != null))
                {
                    return prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Casts downward from 8 m above the probe over 20 m, so from 8 m above to 12 m below it.
        /// It takes the nearest hit that is not part of a character and lifts the point 5 cm. With
        /// no hit, it returns the probe unchanged.
        /// </summary>
        private static bool TryProjectGround(Vector3 probe, out Vector3 point)
        {
            RaycastHit[] hits = Physics.RaycastAll(probe + Vector3.up * 8f, Vector3.down, 20f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                point = hit.point + Vector3.up * 0.05f;
                return true;
            }
            point = probe;
            return false;
        }

        private static void ShowMessage(Player player, string message)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, message, 0, null);
            }
        }

        /// <summary>
        /// Per-target shield data: the damage still absorbable, the seconds left, and the attached
        /// effect object, which is destroyed on removal.
        /// </summary>
        private sealed class HealingShieldState
        {
            internal float Amount;
            internal float Remaining;
            internal GameObject Visual;
        }
    }
}
