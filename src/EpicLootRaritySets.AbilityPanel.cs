/*
 * Builds and maintains a draggable HUD panel for the local player that shows the abilities of the
 * currently active class set, plus pet command cells when pets are active, with cooldown overlays,
 * countdown text, highlight frames and key labels. Update is the single per-frame entry point: it
 * creates the root object once the HUD exists, resolves the active class on a 0.25 s cache,
 * rebuilds all cells whenever the class or pet presence changes, reapplies position, scale and
 * opacity from config, handles dragging, and refreshes cell state every 0.1 s. All state is static
 * and shared by these methods. Any destroyed or broken UI reference found during a refresh clears
 * Cells and the layout signature, so the next Update rebuilds the panel from scratch. Destroy
 * tears the panel down, and RefreshLocalization forces every label to be rebuilt and re-read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// Static controller with no instance state; every field below is shared by all calls and
    /// persists until Destroy or RefreshLocalization resets it.
    /// </summary>
    internal static class AbilityPanelController
    {
        /// <summary>
        /// Cells fill rows left to right: index % Columns gives the column and index / Columns the
        /// row. For example, 7 entries give 2 rows, and the seventh entry sits at column 1 of row
        /// 1.
        /// </summary>
        private const int Columns = 5;
        private const float PanelPadding = 10f;
        /// <summary>
        /// Vertical space reserved above the ability grid for the class icon and title.
        /// </summary>
        private const float HeaderHeight = 44f;
        /// <summary>
        /// Height of the "Pets" label row placed between the ability grid and the pet grid.
        /// </summary>
        private const float SectionHeaderHeight = 20f;
        private const float CellWidth = 74f;
        private const float CellHeight = 84f;
        private const float IconSize = 40f;
        /// <summary>
        /// Seconds between cell refreshes; per-frame work in between is limited to timers,
        /// position, scale and drag.
        /// </summary>
        private const float CellRefreshInterval = 0.1f;
        /// <summary>
        /// Each cell re-reads its key label at most this often, because resolving config shortcuts
        /// can involve reflection.
        /// </summary>
        private const float KeyRefreshInterval = 1f;
        /// <summary>
        /// Seconds between queries for the active class set; other frames reuse _cachedActiveClass.
        /// </summary>
        private const float ActiveClassRefreshInterval = 0.25f;

        private static GameObject _rootObject;
        private static RectTransform _root;
        private static Image _background;
        private static Text _headerText;
        private static Image _headerIcon;
        private static CanvasGroup _canvasGroup;
        /// <summary>
        /// Class whose cells are currently built; TryUpdateHeaderText reads it to recompute the
        /// title with the current skill level.
        /// </summary>
        private static string _currentClass;
        private static bool _dragging;
        private static Vector2 _dragOffset;
        private static Font _font;
        private static Sprite _panelSprite;
        /// <summary>
        /// Counts down from CellRefreshInterval; when it reaches zero or below, UpdateCells runs.
        /// Rebuild sets it to 0 so the first refresh happens in the same frame as the rebuild.
        /// </summary>
        private static float _cellRefreshTimer;
        /// <summary>
        /// Accumulates dt between refreshes so UpdateCells can subtract the real elapsed time, not
        /// the fixed interval, from each cell's key timer.
        /// </summary>
        private static float _cellRefreshElapsed;
        private static float _activeClassRefreshTimer;
        private static string _cachedActiveClass;
        private static Type _hotfixConfigType;
        /// <summary>
        /// Last title written to the header; an equal value skips the text write. Setting it to
        /// null forces a rewrite.
        /// </summary>
        private static string _lastHeaderText;
        /// <summary>
        /// Class name plus pet flag that the current cells were built for; setting it to null is
        /// how failure paths request a rebuild on the next Update.
        /// </summary>
        private static string _layoutSignature;
        /// <summary>
        /// Set once the recovery warning has been logged. Nothing here resets it, so that warning
        /// appears at most once while this class is loaded.
        /// </summary>
        private static bool _loggedCellRecovery;
        /// <summary>
        /// Keyed by the type's assembly-qualified name, a colon and the field name. Only non-null
        /// lookups are stored, so a field that is missing is searched for again by reflection on
        /// every call.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<KeyboardShortcut>> ShortcutEntryCache =
            new Dictionary<string, ConfigEntry<KeyboardShortcut>>(StringComparer.Ordinal);

        /// <summary>
        /// Priority order used by GetActiveClass: when several class sets are active, the first
        /// name in this list that matches becomes the panel's class.
        /// </summary>
        private static readonly string[] ClassOrder =
        {
            "Heimdall",
            "Ragnar",
            "Hraesvelgr",
            "Hellsyng",
            "Nott",
            "Seidr",
            "Helveig",
            "Moonvein",
            "Frostbrand"
        };

        /// <summary>
        /// Input strings follow a small grammar read by GetInputText: "shortcut:" and
        /// "blockShortcut:" name a KeyboardShortcut config field on the plugin; "hotfixShortcut:"
        /// and "jumpHotfixShortcut:" name a field looked up first on the hotfix config type, with
        /// an optional "|Key" fallback; "fixed:" and "blockFixed:" carry a literal key name; bare
        /// words map to fixed labels. Arguments after the buff flag are cooldown keys passed to
        /// AbilityCooldownBuffController. Rows with the buff flag set to true are dropped by
        /// GetEntries, so only ability rows become cells.
        /// </summary>
        private static readonly AbilityPanelEntry[] Entries =
        {
            new AbilityPanelEntry("Heimdall", "Abilities", "heimdall_lightning_storm.png", "Lightning Storm", "shortcut:HeimdallLightningStormHotkey", false, "HeimdallLightningStorm"),
            new AbilityPanelEntry("Heimdall", "Abilities", "heimdall_stone_shield.png", "Stone Shield", "shortcut:HeimdallStoneShieldHotkey", false, "HeimdallStoneShield"),
            new AbilityPanelEntry("Heimdall", "Abilities", "heimdall_abyssal_harpoon.png", "Abyssal Harpoon", "blockShortcut:HeimdallHarpoonHotkey", false, "HeimdallAbyssalHarpoon"),
            new AbilityPanelEntry("Heimdall", "Abilities", "frostbrand_water_sphere.png", "Water Sphere", "blockShortcut:HeimdallWaterSphereHotkey", false, "HeimdallWaterSphere"),
            new AbilityPanelEntry("Heimdall", "Buffs", "heimdall_guard.png", "Heimdall Guard", "passive", true),

            new AbilityPanelEntry("Ragnar", "Abilities", "ragnar_decay_aura.png", "Decay Aura", "shortcut:RagnarDecayAuraHotkey", false),
            new AbilityPanelEntry("Ragnar", "Abilities", "ragnar_blood_frenzy.png", "Blood Frenzy", "hotfixShortcut:RagnarBloodFrenzyHotkey|Mouse4", false, "RagnarBloodFrenzy"),
            new AbilityPanelEntry("Ragnar", "Abilities", "ragnar_crush.png", "Ragnar Crush", "jumpHotfixShortcut:RagnarCrushHotkey|Mouse4", false, "RagnarCrush"),
            new AbilityPanelEntry("Ragnar", "Buffs", "ragnar_fury.png", "Ragnar Fury", "passive", true),
            new AbilityPanelEntry("Ragnar", "Buffs", "ragnar_blood_surge.png", "Blood Surge", "passive", true),
            new AbilityPanelEntry("Ragnar", "Buffs", "ragnar_burning_ground.png", "Burning Ground", "buff", true),

            new AbilityPanelEntry("Hraesvelgr", "Abilities", "hraesvelgr_summon_beasts.png", "Summon Beasts", "shortcut:HraesvelgrSummonHotkey", false, "HraesvelgrSummonBeastsToggle", "HraesvelgrSummonBeastsDeath"),
            new AbilityPanelEntry("Hraesvelgr", "Abilities", "hraesvelgr_summon_beasts.png", "Tame Beast", "blockShortcut:HraesvelgrTamePetHotkey", false),
            new AbilityPanelEntry("Hraesvelgr", "Abilities", "hraesvelgr_armed_trap.png", "Armed Trap", "blockShortcut:HraesvelgrTrapHotkey", false),
            new AbilityPanelEntry("Hraesvelgr", "Abilities", "hraesvelgr_rapid_volley.png", "Rapid Volley", "shortcut:HraesvelgrVolleyHotkey", false, "HraesvelgrRapidVolley"),
            new AbilityPanelEntry("Hraesvelgr", "Abilities", "hraesvelgr_freyja_dash.png", "Freyja Dash", "secondary", false, "HraesvelgrDash"),
            new AbilityPanelEntry("Hraesvelgr", "Buffs", "hraesvelgr_sneaky.png", "Sneaky", "passive", true),
            new AbilityPanelEntry("Hraesvelgr", "Buffs", "hraesvelgr_headshot.png", "Headshot", "passive", true),
            new AbilityPanelEntry("Hraesvelgr", "Buffs", "hraesvelgr_trap_charge.png", "Trap Charges", "buff", true),
            new AbilityPanelEntry("Hraesvelgr", "Buffs", "hraesvelgr_trap_damage.png", "Trap Damage", "buff", true),

            new AbilityPanelEntry("Hellsyng", "Abilities", "hellsyng_pets.png", "Hellsyng Pets", "secondary", false, "HellsyngPetsToggle"),
            new AbilityPanelEntry("Hellsyng", "Abilities", "hellsyng_werewolf_form.png", "Werewolf Form", "blockFixed:Mouse4", false, "SolomonKaneWerewolfRedesign", "SolomonKaneWerewolfForm", "HellsyngWerewolfForm"),
            new AbilityPanelEntry("Hellsyng", "Abilities", "hellsyng_bat_form.png", "Bat Form", "blockFixed:Mouse3", false, "SolomonKaneBatRedesign", "SolomonKaneBatForm"),
            new AbilityPanelEntry("Hellsyng", "Abilities", "hellsyng_bat_horde.png", "Bat Horde", "fixed:Mouse4", false, "SolomonKaneBatHorde"),
            new AbilityPanelEntry("Hellsyng", "Abilities", "hellsyng_rapid_fire.png", "Rapid Fire", "fixed:Mouse3", false, "HellsyngFuegoRapido"),
            new AbilityPanelEntry("Hellsyng", "Abilities", "hellsyng_bat_regeneration.png", "Bat Regeneration", "secondary", false, "BatRegen"),
            new AbilityPanelEntry("Hellsyng", "Abilities", "hellsyng_bite.png", "Bite", "attack", false, "WerewolfBite"),
            new AbilityPanelEntry("Hellsyng", "Abilities", "hellsyng_claw.png", "Claw", "secondary", false, "WerewolfClaw"),
            new AbilityPanelEntry("Hellsyng", "Buffs", "hellsyng_tnt.png", "T.N.T.", "passive", true),
            new AbilityPanelEntry("Hellsyng", "Buffs", "hellsyng_silver_bullets.png", "Silver Bullets", "passive", true),
            new AbilityPanelEntry("Hellsyng", "Buffs", "hellsyng_witchmark.png", "Witchmark", "buff", true),
            new AbilityPanelEntry("Hellsyng", "Buffs", "hellsyng_silver_verdict.png", "Silver Verdict", "buff", true),
            new AbilityPanelEntry("Hellsyng", "Buffs", "hellsyng_hunt.png", "Hunt", "buff", true),

            new AbilityPanelEntry("Nott", "Abilities", "nott_warp.png", "Warp", "shortcut:NottWarpHotkey", false, "NottWarp"),
            new AbilityPanelEntry("Nott", "Abilities", "nott_shadow_mark.png", "Shadow Mark", "blockShortcut:NottShadowMarkHotkey", false, "NottShadowMark"),
            new AbilityPanelEntry("Nott", "Abilities", "nott_knife_strike.png", "Knife Strike", "shortcut:NottKnifeStrikeHotkey", false, "NottKnifeStrike"),
            new AbilityPanelEntry("Nott", "Buffs", "nott_sneaky.png", "Sneaky", "passive", true),
            new AbilityPanelEntry("Nott", "Buffs", "nott_poison_edge.png", "Poison Edge", "passive", true),
            new AbilityPanelEntry("Nott", "Buffs", "nott_executor.png", "Executor", "passive", true),
            new AbilityPanelEntry("Nott", "Buffs", "nott_shadow_momentum.png", "Shadow Momentum", "buff", true),
            new AbilityPanelEntry("Nott", "Buffs", "nott_warp_strike.png", "Warp Strike", "buff", true),
            new AbilityPanelEntry("Nott", "Buffs", "nott_warp_guard.png", "Warp Guard", "buff", true),

            new AbilityPanelEntry("Seidr", "Abilities", "seidr_nanocube.png", "Nanocube", "shortcut:SeidrNanoCubeHotkey", false, "SeidrNanocube"),
            new AbilityPanelEntry("Seidr", "Abilities", "seidr_elemental_shield.png", "Elemental Shield", "shortcut:SeidrElementalShieldHotkey", false),
            new AbilityPanelEntry("Seidr", "Abilities", "seidr_stone_golem.png", "Stone Golem", "secondary", false, "SeidrStoneGolem"),
            new AbilityPanelEntry("Seidr", "Abilities", "seidr_frost_nova.png", "Frost Nova", "blockShortcut:SeidrFrostNovaHotkey", false, "SeidrFrostNova"),
            new AbilityPanelEntry("Seidr", "Buffs", "seidr_nanocube_power.png", "Nanocube Power", "buff", true),
            new AbilityPanelEntry("Seidr", "Buffs", "seidr_frost_nova_slow.png", "Frost Nova Slow", "buff", true),

            new AbilityPanelEntry("Helveig", "Abilities", "helveig_holy_heal.png", "Holy Heal", "shortcut:HelveigHolyHealHotkey", false, "HelveigHolyHeal"),
            new AbilityPanelEntry("Helveig", "Abilities", "helveig_blood_rite.png", "Blood Rite", "shortcut:HelveigBloodRiteHotkey", false, "HelveigBloodRite"),
            new AbilityPanelEntry("Helveig", "Abilities", "helveig_holy_strike.png", "Holy Strike", "secondary", false, "HelveigHolyStrike"),
            new AbilityPanelEntry("Helveig", "Abilities", "helveig_summon_monster.png", "Summon Monster", "blockShortcut:HelveigSummonUndeadHotkey", false, "HelveigSummonUndead"),
            new AbilityPanelEntry("Helveig", "Buffs", "helveig_undead_bodyguard.png", "Undead Bodyguard", "passive", true),
            new AbilityPanelEntry("Helveig", "Buffs", "helveig_blood_aegis.png", "Blood Aegis", "buff", true, "HelveigBloodAegis"),
            new AbilityPanelEntry("Helveig", "Buffs", "helveig_sanguine_devotion.png", "Sanguine Devotion", "passive", true, "HelveigSanguineDevotion"),
            new AbilityPanelEntry("Helveig", "Buffs", "helveig_bodyguard_respawn.png", "Bodyguard Respawn", "buff", true, "HelveigBodyguardsDeath"),

            new AbilityPanelEntry("Moonvein", "Abilities", "moonvein_meteor.png", "Meteor", "shortcut:MoonveinMeteorHotkey", false, "MoonveinMeteor"),
            new AbilityPanelEntry("Moonvein", "Abilities", "moonvein_tornado_shot.png", "Tornado Shot", "shortcut:MoonveinTornadoHotkey", false, "MoonveinTornadoShot"),
            new AbilityPanelEntry("Moonvein", "Abilities", "hraesvelgr_summon_beasts.png", "Spirit Wolf", "blockShortcut:MoonveinSpiritWolfHotkey", false, "MoonveinSpiritWolfToggle", "MoonveinSpiritWolfDeath"),
            new AbilityPanelEntry("Moonvein", "Buffs", "moonvein_charged_shots.png", "Arcane Shots", "passive", true),
            new AbilityPanelEntry("Moonvein", "Buffs", "moonvein_charged_shots.png", "Charged Shots", "passive", true),
            new AbilityPanelEntry("Moonvein", "Buffs", "frostbrand_recharge.png", "Recharge", "buff", true),
            new AbilityPanelEntry("Moonvein", "Buffs", "moonvein_tornado_slow.png", "Tornado Slow", "buff", true),

            new AbilityPanelEntry("Frostbrand", "Abilities", "frostbrand_dash.png", "Dash", "shortcut:FrostbrandDashHotkey", false),
            new AbilityPanelEntry("Frostbrand", "Abilities", "frostbrand_slash.png", "Slash", "secondary", false, "FrostbrandSlash"),
            new AbilityPanelEntry("Frostbrand", "Abilities", "frostbrand_elemental_shield.png", "Elemental Shield", "blockShortcut:FrostbrandElementalShieldHotkey", false, "FrostbrandElementalShield"),
            new AbilityPanelEntry("Frostbrand", "Abilities", "frostbrand_lightning_strike.png", "Lightning Strike", "shortcut:FrostbrandLightningChannelHotkey", false, "FrostbrandLightningStrike"),
            new AbilityPanelEntry("Frostbrand", "Buffs", "frostbrand_fire_ball.png", "Fire Ball", "passive", true),
            new AbilityPanelEntry("Frostbrand", "Buffs", "frostbrand_dash_speed.png", "Dash Momentum", "buff", true),
            new AbilityPanelEntry("Frostbrand", "Buffs", "frostbrand_recharge.png", "Recharge", "buff", true),
            new AbilityPanelEntry("Frostbrand", "Buffs", "frostbrand_burning_ground.png", "Burning Ground", "buff", true)
        };

        /// <summary>
        /// Class "*" marks these as class-independent. They are laid out in a separate section only
        /// while PetCommandController.HasActivePets is true. They carry no cooldown keys, so their
        /// state comes only from IsEntryActive.
        /// </summary>
        private static readonly AbilityPanelEntry[] PetEntries =
        {
            new AbilityPanelEntry("*", "Abilities", "pet_attack.png", "Pet Attack", "petAttack", false),
            new AbilityPanelEntry("*", "Abilities", "pet_follow.png", "Pet Follow", "petFollow", false),
            new AbilityPanelEntry("*", "Abilities", "pet_free.png", "Pet Free", "petFree", false)
        };

        /// <summary>
        /// Cells currently on screen, in layout order. An empty list makes Update call Rebuild,
        /// which is why every failure path clears it.
        /// </summary>
        private static readonly List<AbilityPanelCell> Cells = new List<AbilityPanelCell>();

        /// <summary>
        /// Per-frame driver. The order matters: enable check, root creation, class resolution, a
        /// rebuild when needed, config position and scale, visibility, drag handling, then the
        /// throttled cell refresh.
        /// </summary>
        internal static void Update(Player player, float dt)
        {
            // The panel only reflects the local player; calls for any other Player are ignored.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // A missing config entry counts as enabled, so the panel works before config binding
            // has happened.
            bool enabled = EpicLootRaritySetsPlugin.EnableAbilityPanel == null || EpicLootRaritySetsPlugin.EnableAbilityPanel.Value;
            if (!enabled)
            {
                SetVisible(false);
                return;
            }

            EnsurePanel();
            // EnsurePanel creates nothing until Hud.instance exists, so early frames stop here.
            if (_rootObject == null)
            {
                return;
            }

            string activeClass = GetCachedActiveClass(dt);
            if (string.IsNullOrEmpty(activeClass))
            {
                // With no active class set, the panel is hidden but its cells are kept. They are
                // rebuilt only when the signature later differs.
                SetVisible(false);
                return;
            }

            // For example, "Nott|pets:1". A change of class or of pet presence changes the
            // signature and triggers a full rebuild.
            string desiredLayoutSignature = BuildLayoutSignature(activeClass);
            if (!string.Equals(_layoutSignature, desiredLayoutSignature, StringComparison.Ordinal) || Cells.Count == 0)
            {
                Rebuild(activeClass, desiredLayoutSignature);
            }

            // Runs every frame so config edits to position, scale and opacity take effect
            // immediately. Position is left alone while a drag is in progress.
            ApplyConfigPositionAndScale();
            SetVisible(true);
            UpdateDrag();

            _cellRefreshTimer -= dt;
            _cellRefreshElapsed += dt;
            // At 60 fps (dt about 0.0167), the timer crosses zero about every 6 frames and elapsed
            // is then about 0.1 s. After Rebuild the timer is 0, so the refresh happens in that
            // same frame.
            if (_cellRefreshTimer <= 0f)
            {
                float elapsed = _cellRefreshElapsed;
                _cellRefreshTimer = CellRefreshInterval;
                _cellRefreshElapsed = 0f;
                try
                {
                    UpdateCells(elapsed);
                }
                catch (Exception ex)
                {
                    // Any exception thrown while touching UI objects is turned into a rebuild
                    // request instead of propagating into the caller's frame.
                    ResetCellsAfterFailure(ex);
                }
            }
        }

        /// <summary>
        /// Resets per-panel state only. The font, the generated panel sprite, the shortcut cache,
        /// the hotfix type and the recovery-log flag survive, so a later EnsurePanel reuses them.
        /// </summary>
        internal static void Destroy()
        {
            if (_rootObject != null)
            {
                UnityEngine.Object.Destroy(_rootObject);
            }

            _rootObject = null;
            _root = null;
            _background = null;
            _headerText = null;
            _headerIcon = null;
            _canvasGroup = null;
            Cells.Clear();
            _currentClass = null;
            _lastHeaderText = null;
            _layoutSignature = null;
            _dragging = false;
            _cellRefreshTimer = 0f;
            _cellRefreshElapsed = 0f;
            _activeClassRefreshTimer = 0f;
            _cachedActiveClass = null;
        }

        /// <summary>
        /// Clearing the signature makes the next Update rebuild every cell, which recreates name
        /// and key texts with the current language. Clearing the header text and the class cache
        /// makes the title and class be recomputed, and zeroed timers make the refresh run
        /// immediately.
        /// </summary>
        internal static void RefreshLocalization()
        {
            _layoutSignature = null;
            _lastHeaderText = null;
            _cachedActiveClass = null;
            _activeClassRefreshTimer = 0f;
            _cellRefreshTimer = 0f;
            _cellRefreshElapsed = 0f;
            foreach (AbilityPanelCell cell in Cells)
            {
                if (cell != null)
                {
                    cell.KeyRefreshTimer = 0f;
                }
            }
        }

        /// <summary>
        /// Creates the root panel once, parented under the HUD. Until Hud.instance exists it
        /// returns with _rootObject still null, and Update retries on every frame.
        /// </summary>
        private static void EnsurePanel()
        {
            if (_rootObject != null)
            {
                return;
            }

            if (Hud.instance == null)
            {
                return;
            }

            _rootObject = new GameObject("LorvirixAbilityPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(CanvasGroup));
            // Passing false keeps the local position, rotation and scale rather than preserving
            // world values. SetAsLastSibling makes the panel draw above the HUD's existing
            // children.
            _rootObject.transform.SetParent(Hud.instance.transform, false);
            _rootObject.transform.SetAsLastSibling();
            _root = _rootObject.GetComponent<RectTransform>();
            // Center anchors mean the config position is an offset from the middle of the HUD; the
            // defaults (360, -115) put it right of and below center.
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = new Vector2(
                GetConfigFloat(EpicLootRaritySetsPlugin.AbilityPanelPositionX, 360f),
                GetConfigFloat(EpicLootRaritySetsPlugin.AbilityPanelPositionY, -115f));

            _background = _rootObject.GetComponent<Image>();
            _background.sprite = GetPanelSprite();
            // Sliced drawing uses the 4-pixel border of the generated sprite, so the background
            // corners stay crisp at any size.
            _background.type = Image.Type.Sliced;
            _background.color = new Color(0.03f, 0.035f, 0.045f, GetConfigFloat(EpicLootRaritySetsPlugin.AbilityPanelOpacity, 0.92f));
            // Raycasts start disabled so the panel never blocks clicks during play. UpdateDrag
            // turns them on only while the inventory is open.
            _background.raycastTarget = false;

            _canvasGroup = _rootObject.GetComponent<CanvasGroup>();
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
        }

        /// <summary>
        /// Discards every child object and rebuilds the header and grid for the class, recording
        /// the signature first. If _root is missing, the signature is still stored with Cells
        /// empty, and Update calls this again on the next frame because the cell count is zero.
        /// </summary>
        private static void Rebuild(string activeClass, string layoutSignature)
        {
            _currentClass = activeClass;
            _layoutSignature = layoutSignature;
            _lastHeaderText = null;
            _cellRefreshTimer = 0f;
            _cellRefreshElapsed = 0f;
            Cells.Clear();

            if (_root == null)
            {
                return;
            }

            // Iterates backwards so that removing children cannot skip indices. Unity destroys
            // these objects at the end of the frame, after the new children have been added.
            for (int i = _root.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_root.GetChild(i).gameObject);
            }

            List<AbilityPanelEntry> entries = GetEntries(activeClass);
            bool showPets = PetCommandController.HasActivePets;
            // An empty class still reserves one row. Example: 4 abilities give CeilToInt(0.8) = 1
            // row; 6 give 2 rows.
            int abilityRows = Mathf.Max(1, Mathf.CeilToInt(entries.Count / (float)Columns));
            int petRows = showPets ? Mathf.CeilToInt(PetEntries.Length / (float)Columns) : 0;
            float width = PanelPadding * 2f + Columns * CellWidth;
            // Width is always 10*2 + 5*74 = 390. Height with one ability row and no pets is 20 +
            // 44 + 84 = 148; with pets it adds 20 + 1*84, giving 252, because the three pet
            // entries fit in one row.
            float height = PanelPadding * 2f + HeaderHeight + abilityRows * CellHeight + (showPets ? SectionHeaderHeight + petRows * CellHeight : 0f);
            _root.sizeDelta = new Vector2(width, height);

            _headerIcon = CreateImage("ClassIcon", _root, AbilityPanelIconCatalog.GetClassBuffIcon(activeClass), new Color(1f, 1f, 1f, 1f));
            RectTransform iconRect = _headerIcon.GetComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0f, 1f);
            iconRect.anchorMax = new Vector2(0f, 1f);
            iconRect.pivot = new Vector2(0f, 1f);
            iconRect.anchoredPosition = new Vector2(PanelPadding, -PanelPadding);
            iconRect.sizeDelta = new Vector2(36f, 36f);

            _headerText = CreateText("ClassTitle", _root, GetClassDisplayName(activeClass), 15, TextAnchor.MiddleLeft, new Color(0.96f, 0.88f, 0.64f, 1f));
            RectTransform titleRect = _headerText.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0f, 1f);
            // Title starts 7 px right of the 36 px icon. With stretched horizontal anchors, the
            // negative sizeDelta of -(20 + 36 + 7) = -63 makes the title 63 px narrower than the
            // panel.
            titleRect.anchoredPosition = new Vector2(PanelPadding + iconRect.sizeDelta.x + 7f, -PanelPadding);
            titleRect.sizeDelta = new Vector2(-(PanelPadding * 2f + iconRect.sizeDelta.x + 7f), 36f);

            // Index restarts at 0 for each section, so the pet grid begins at column 0 under its
            // own label.
            for (int index = 0; index < entries.Count; index++)
            {
                AbilityPanelCell cell = CreateCell(entries[index], index, HeaderHeight);
                Cells.Add(cell);
            }

            if (showPets)
            {
                // Measured from the top padding edge, as CreateCell expects for its topOffset.
                // With 2 ability rows this is 44 + 168 = 212.
                float petSectionTop = HeaderHeight + abilityRows * CellHeight;
                Text petsLabel = CreateText("PetsSection", _root, LocalizedText.Select("Mascotas", "Pets"), 12, TextAnchor.MiddleLeft, new Color(0.96f, 0.76f, 0.38f, 1f));
                petsLabel.fontStyle = FontStyle.Bold;
                RectTransform sectionRect = petsLabel.GetComponent<RectTransform>();
                sectionRect.anchorMin = new Vector2(0f, 1f);
                sectionRect.anchorMax = new Vector2(1f, 1f);
                sectionRect.pivot = new Vector2(0f, 1f);
                sectionRect.anchoredPosition = new Vector2(PanelPadding, -PanelPadding - petSectionTop);
                sectionRect.sizeDelta = new Vector2(-PanelPadding * 2f, SectionHeaderHeight);

                float petRowsTop = petSectionTop + SectionHeaderHeight;
                for (int index = 0; index < PetEntries.Length; index++)
                {
                    AbilityPanelCell cell = CreateCell(PetEntries[index], index, petRowsTop);
                    Cells.Add(cell);
                }
            }
        }

        /// <summary>
        /// Creates one cell, named by the entry's Id, at its grid slot below topOffset. Example:
        /// index 6 with topOffset 44 gives column 1 and row 1, so the position is (10 + 74, -10 -
        /// 44 - 84) = (84, -138). Later siblings draw on top, so the highlight frame is created
        /// first and sits behind the icon.
        /// </summary>
        private static AbilityPanelCell CreateCell(AbilityPanelEntry entry, int index, float topOffset)
        {
            GameObject cellObject = new GameObject(entry.Id, typeof(RectTransform));
            cellObject.transform.SetParent(_root, false);
            RectTransform cellRect = cellObject.GetComponent<RectTransform>();
            int column = index % Columns;
            int row = index / Columns;
            cellRect.anchorMin = new Vector2(0f, 1f);
            cellRect.anchorMax = new Vector2(0f, 1f);
            cellRect.pivot = new Vector2(0f, 1f);
            cellRect.anchoredPosition = new Vector2(PanelPadding + column * CellWidth, -PanelPadding - topOffset - row * CellHeight);
            cellRect.sizeDelta = new Vector2(CellWidth, CellHeight);

            Image activeFrame = CreateImage("ActiveFrame", cellRect, GetPanelSprite(), new Color(1f, 0.78f, 0.24f, 0.92f));
            activeFrame.type = Image.Type.Sliced;
            RectTransform activeFrameRect = activeFrame.GetComponent<RectTransform>();
            activeFrameRect.anchorMin = new Vector2(0.5f, 1f);
            activeFrameRect.anchorMax = new Vector2(0.5f, 1f);
            activeFrameRect.pivot = new Vector2(0.5f, 1f);
            // The 50x50 frame is raised 4 px above the cell top so it surrounds the 40x40 icon
            // with a margin of about 5 px.
            activeFrameRect.anchoredPosition = new Vector2(0f, 4f);
            activeFrameRect.sizeDelta = new Vector2(50f, 50f);
            activeFrame.gameObject.SetActive(false);

            Image icon = CreateImage("Icon", cellRect, AbilityPanelIconCatalog.GetIcon(entry.Category, entry.IconFile), Color.white);
            RectTransform iconRect = icon.GetComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0.5f, 1f);
            iconRect.anchorMax = new Vector2(0.5f, 1f);
            iconRect.pivot = new Vector2(0.5f, 1f);
            iconRect.anchoredPosition = new Vector2(0f, 0f);
            iconRect.sizeDelta = new Vector2(IconSize, IconSize);

            // Created as a child of the icon with stretched anchors and zero offsets, so the
            // darkening exactly covers the icon. The null sprite makes CreateImage fall back to
            // the white panel sprite, tinted black at 64% alpha.
            Image overlay = CreateImage("CooldownOverlay", iconRect, null, new Color(0f, 0f, 0f, 0.64f));
            RectTransform overlayRect = overlay.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            overlay.gameObject.SetActive(false);

            Text cooldownText = CreateText("CooldownText", iconRect, string.Empty, 14, TextAnchor.MiddleCenter, Color.white);
            RectTransform cooldownTextRect = cooldownText.GetComponent<RectTransform>();
            cooldownTextRect.anchorMin = Vector2.zero;
            cooldownTextRect.anchorMax = Vector2.one;
            cooldownTextRect.offsetMin = Vector2.zero;
            cooldownTextRect.offsetMax = Vector2.zero;

            // The name sits 17 px above the cell bottom, and the key label occupies the bottom 15
            // px under it.
            Text nameText = CreateText("NameText", cellRect, GetAbilityDisplayName(entry), 9, TextAnchor.UpperCenter, new Color(0.96f, 0.93f, 0.82f, 1f));
            RectTransform nameRect = nameText.GetComponent<RectTransform>();
            nameRect.anchorMin = new Vector2(0f, 0f);
            nameRect.anchorMax = new Vector2(1f, 0f);
            nameRect.pivot = new Vector2(0.5f, 0f);
            nameRect.anchoredPosition = new Vector2(0f, 17f);
            nameRect.sizeDelta = new Vector2(0f, 25f);

            string initialKey = GetInputText(entry.Input);
            Text keyText = CreateText("KeyText", cellRect, initialKey, 9, TextAnchor.UpperCenter, new Color(0.86f, 0.88f, 0.92f, 1f));
            RectTransform keyRect = keyText.GetComponent<RectTransform>();
            keyRect.anchorMin = new Vector2(0f, 0f);
            keyRect.anchorMax = new Vector2(1f, 0f);
            keyRect.pivot = new Vector2(0.5f, 0f);
            keyRect.anchoredPosition = new Vector2(0f, 1f);
            keyRect.sizeDelta = new Vector2(0f, 15f);

            // The Last* fields start equal to what was just created: overlay, text and frame
            // hidden, and the key text already rendered. UpdateCells therefore writes only real
            // changes. The key timer starts full because the key was just read.
            return new AbilityPanelCell
            {
                Entry = entry,
                ActiveFrame = activeFrame,
                Icon = icon,
                Overlay = overlay,
                CooldownText = cooldownText,
                NameText = nameText,
                KeyText = keyText,
                LastCooldownText = string.Empty,
                LastKeyText = initialKey,
                LastOverlayVisible = false,
                LastTextVisible = false,
                KeyRefreshTimer = KeyRefreshInterval
            };
        }

        /// <summary>
        /// Throttled refresh. The panel and then every cell are validated before any is modified;
        /// each cell's cooldown, active and key state is computed and written only where it differs
        /// from the cached Last* values. A failure at any point clears Cells and the signature and
        /// returns early, leaving the rebuild to the next Update.
        /// </summary>
        private static void UpdateCells(float elapsed)
        {
            if (!IsPanelValid())
            {
                // Only the header references are dropped here. _root and _rootObject stay, so the
                // rebuild destroys the old children and reuses the same root.
                ResetPanelReferences();
                return;
            }

            if (!TryUpdateHeaderText())
            {
                ResetPanelReferences();
                return;
            }

            // All cells are checked before any is touched, so one destroyed element triggers a
            // single clean rebuild rather than a partly updated panel.
            foreach (AbilityPanelCell cell in Cells)
            {
                if (!IsCellValid(cell))
                {
                    Cells.Clear();
                    _layoutSignature = null;
                    return;
                }
            }

            foreach (AbilityPanelCell cell in Cells)
            {
                float remaining = 0f;
                float duration = 0f;
                // Entries without cooldown keys skip the lookup and are never shown as on cooldown
                // unless ApplySpecialPanelState says otherwise.
                bool onCooldown = cell.Entry.CooldownKeys != null &&
                                 AbilityCooldownBuffController.TryGetCooldown(cell.Entry.CooldownKeys, out remaining, out duration);
                bool active = IsEntryActive(cell.Entry);
                bool overlayVisible = onCooldown;
                // Example: 2.3 s remaining shows "3s". Off cooldown the text is empty, which also
                // hides the text object.
                string cooldownText = onCooldown ? FormatSeconds(remaining) : string.Empty;
                bool textVisible = !string.IsNullOrEmpty(cooldownText);
                // May override all four values for the Moonvein spirit wolf and the Frostbrand
                // dash, so the writes below always use the final state.
                ApplySpecialPanelState(cell.Entry, ref active, ref overlayVisible, ref cooldownText, ref textVisible);

                if (cell.LastOverlayVisible != overlayVisible)
                {
                    if (!TrySetActive(cell.Overlay, overlayVisible))
                    {
                        Cells.Clear();
                        _layoutSignature = null;
                        return;
                    }
                    cell.LastOverlayVisible = overlayVisible;
                }

                if (cell.LastTextVisible != textVisible)
                {
                    if (!TrySetActive(cell.CooldownText, textVisible))
                    {
                        Cells.Clear();
                        _layoutSignature = null;
                        return;
                    }
                    cell.LastTextVisible = textVisible;
                }

                if (cell.LastActive != active)
                {
                    if (cell.ActiveFrame != null && !TrySetActive(cell.ActiveFrame, active))
                    {
                        Cells.Clear();
                        _layoutSignature = null;
                        return;
                    }
                    cell.LastActive = active;
                }

                if (cell.Icon != null)
                {
                    // Precedence: greyed while the overlay is shown, gold when active, otherwise
                    // white. The colors are reassigned on every refresh rather than cached.
                    cell.Icon.color = overlayVisible
                        ? new Color(0.58f, 0.62f, 0.68f, 1f)
                        : active ? new Color(1f, 0.94f, 0.68f, 1f) : Color.white;
                }

                if (cell.KeyText != null)
                {
                    cell.KeyText.color = active ? new Color(1f, 0.82f, 0.28f, 1f) : new Color(0.86f, 0.88f, 0.92f, 1f);
                }

                if (cell.NameText != null)
                {
                    cell.NameText.color = active ? new Color(1f, 0.91f, 0.58f, 1f) : new Color(0.96f, 0.93f, 0.82f, 1f);
                }

                if (!string.Equals(cell.LastCooldownText, cooldownText, StringComparison.Ordinal))
                {
                    if (!TrySetText(cell.CooldownText, cooldownText))
                    {
                        Cells.Clear();
                        _layoutSignature = null;
                        return;
                    }
                    cell.LastCooldownText = cooldownText;
                }

                // Each cell counts down by the real accumulated time. At the 0.1 s refresh rate a
                // key label is re-read about every tenth refresh, and the timer is reset even when
                // the text did not change.
                cell.KeyRefreshTimer -= elapsed;
                if (cell.KeyRefreshTimer <= 0f)
                {
                    string keyText = GetInputText(cell.Entry.Input);
                    if (!string.Equals(cell.LastKeyText, keyText, StringComparison.Ordinal))
                    {
                        if (!TrySetText(cell.KeyText, keyText))
                        {
                            Cells.Clear();
                            _layoutSignature = null;
                            return;
                        }
                        cell.LastKeyText = keyText;
                    }
                    cell.KeyRefreshTimer = KeyRefreshInterval;
                }
            }
        }

        /// <summary>
        /// Replaces the generic cooldown display for two abilities, each identified by class, icon
        /// file and not being a buff. While TryGetSpiritWolfPanelState returns true, the Moonvein
        /// spirit wolf shows its remaining skill time as highlighted text with no overlay. The
        /// Frostbrand dash always shows charges as "current/max" text.
        /// </summary>
        private static void ApplySpecialPanelState(AbilityPanelEntry entry, ref bool active, ref bool overlayVisible, ref string cooldownText, ref bool textVisible)
        {
            if (entry == null)
            {
                return;
            }

            if (string.Equals(entry.ClassName, "Moonvein", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(entry.IconFile, "hraesvelgr_summon_beasts.png", StringComparison.OrdinalIgnoreCase) &&
                !entry.IsBuff &&
                MoonveinAbilityController.TryGetSpiritWolfPanelState(out float skillRemaining))
            {
                active = true;
                overlayVisible = false;
                // Uses the same ceiling formatting as cooldowns, so 4.2 s left shows "5s" while
                // the cell stays highlighted.
                cooldownText = FormatSeconds(skillRemaining);
                textVisible = true;
            }

            if (string.Equals(entry.ClassName, "Frostbrand", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(entry.IconFile, "frostbrand_dash.png", StringComparison.OrdinalIgnoreCase) &&
                !entry.IsBuff)
            {
                if (!FrostbrandAbilityController.TryGetDashPanelState(out int charges, out int maxCharges, out _, out bool skillActive))
                {
                    // If the dash state is unavailable, the values from the generic path remain.
                    // The dash entry has no cooldown keys, so that means no overlay and no text.
                    return;
                }

                active = skillActive;
                // Example: 0 of 3 charges gives an overlay and "0/3". Charges of 5 with a maximum
                // of 3 are clamped to "3/3". A maximum of 0 clamps the charges to 0 and the
                // denominator to 1, giving "0/1".
                overlayVisible = charges <= 0;
                cooldownText =
                    Mathf.Clamp(charges, 0, maxCharges).ToString(CultureInfo.InvariantCulture) + "/" +
                    Mathf.Max(1, maxCharges).ToString(CultureInfo.InvariantCulture);
                textVisible = true;
            }
        }

        /// <summary>
        /// A cell is usable only if its entry and all six UI components still resolve to live
        /// GameObjects.
        /// </summary>
        private static bool IsCellValid(AbilityPanelCell cell)
        {
            return cell != null &&
                   cell.Entry != null &&
                   HasGameObject(cell.ActiveFrame) &&
                   HasGameObject(cell.Icon) &&
                   HasGameObject(cell.Overlay) &&
                   HasGameObject(cell.CooldownText) &&
                   HasGameObject(cell.NameText) &&
                   HasGameObject(cell.KeyText);
        }

        /// <summary>
        /// Only the root, background, header text and header icon are checked; cells are validated
        /// separately.
        /// </summary>
        private static bool IsPanelValid()
        {
            return HasGameObject(_root) && HasGameObject(_background) && HasGameObject(_headerText) && HasGameObject(_headerIcon);
        }

        /// <summary>
        /// Unity's overloaded null check treats destroyed objects as null. The try/catch also turns
        /// an exception while reading gameObject into false.
        /// </summary>
        private static bool HasGameObject(Component component)
        {
            if (component == null)
            {
                return false;
            }

            try
            {
                return component.gameObject != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false instead of throwing, so callers can turn any UI failure into a rebuild.
        /// SetActive is called only when the state actually changes.
        /// </summary>
        private static bool TrySetActive(Component component, bool active)
        {
            if (component == null)
            {
                return false;
            }

            try
            {
                GameObject gameObject = component.gameObject;
                if (gameObject == null)
                {
                    return false;
                }

                if (gameObject.activeSelf != active)
                {
                    gameObject.SetActive(active);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// False means the label is gone or the write threw; callers react by clearing Cells so the
        /// panel is rebuilt.
        /// </summary>
        private static bool TrySetText(Text label, string text)
        {
            if (label == null)
            {
                return false;
            }

            try
            {
                if (label.gameObject == null)
                {
                    return false;
                }

                label.text = text;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same rebuild request as the inline failure paths. GetBaseException reduces wrapped
        /// exceptions to the innermost message for the single warning.
        /// </summary>
        private static void ResetCellsAfterFailure(Exception ex)
        {
            Cells.Clear();
            _layoutSignature = null;
            _cellRefreshTimer = CellRefreshInterval;
            if (ex != null && !_loggedCellRecovery)
            {
                _loggedCellRecovery = true;
                EpicLootRaritySetsPlugin.Log.LogWarning("Ability panel recovered from an invalid UI reference. " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The old header and cell objects remain under _root until Rebuild destroys all of its
        /// children.
        /// </summary>
        private static void ResetPanelReferences()
        {
            Cells.Clear();
            _layoutSignature = null;
            _lastHeaderText = null;
            _headerText = null;
            _headerIcon = null;
        }

        /// <summary>
        /// Recomputes the title on every refresh because the skill level in it can change while the
        /// class stays the same. Returns false only when the header or class is missing or the
        /// write fails, which the caller treats as an invalid panel.
        /// </summary>
        private static bool TryUpdateHeaderText()
        {
            if (_headerText == null || string.IsNullOrEmpty(_currentClass))
            {
                return false;
            }

            string classDisplayName = GetClassDisplayName(_currentClass);
            if (string.Equals(_lastHeaderText, classDisplayName, StringComparison.Ordinal))
            {
                return true;
            }

            if (!TrySetText(_headerText, classDisplayName))
            {
                return false;
            }

            _lastHeaderText = classDisplayName;
            return true;
        }

        /// <summary>
        /// Dragging is possible only while the inventory is visible; raycasts are enabled just for
        /// that time so the panel can receive the click. A release writes the final position to
        /// config, and ApplyConfigPositionAndScale then keeps it there.
        /// </summary>
        private static void UpdateDrag()
        {
            if (_root == null)
            {
                return;
            }

            bool uiVisible = InventoryGui.instance != null && InventoryGui.IsVisible();
            if (_background != null)
            {
                _background.raycastTarget = uiVisible;
            }

            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = uiVisible;
            }

            if (!uiVisible)
            {
                // If the inventory closes mid-drag, dragging stops without saving, and the next
                // ApplyConfigPositionAndScale moves the panel back to the stored config position.
                _dragging = false;
                return;
            }

            RectTransform parent = _root.parent as RectTransform;
            if (parent == null)
            {
                return;
            }

            Vector2 localPoint;
            // The null camera argument is what RectTransformUtility expects for a screen-space
            // overlay canvas. The press must land inside the panel to start a drag.
            if (Input.GetMouseButtonDown(0) &&
                RectTransformUtility.RectangleContainsScreenPoint(_root, Input.mousePosition, null) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out localPoint))
            {
                _dragging = true;
                // The offset keeps the grab point fixed under the cursor. Example: panel at (360,
                // -115) clicked at local (380, -100) gives offset (-20, -15); moving the cursor to
                // (400, -50) places the panel at (380, -65).
                _dragOffset = _root.anchoredPosition - localPoint;
            }

            if (_dragging && Input.GetMouseButton(0) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out localPoint))
            {
                _root.anchoredPosition = localPoint + _dragOffset;
            }
            else if (_dragging && Input.GetMouseButtonUp(0))
            {
                _dragging = false;
                if (EpicLootRaritySetsPlugin.AbilityPanelPositionX != null)
                {
                    EpicLootRaritySetsPlugin.AbilityPanelPositionX.Value = _root.anchoredPosition.x;
                }

                if (EpicLootRaritySetsPlugin.AbilityPanelPositionY != null)
                {
                    EpicLootRaritySetsPlugin.AbilityPanelPositionY.Value = _root.anchoredPosition.y;
                }
            }
        }

        /// <summary>
        /// Called every frame before UpdateDrag. Scale is clamped to 0.65–1.50, so a configured 2
        /// becomes 1.5. Opacity is clamped to 0–1.
        /// </summary>
        private static void ApplyConfigPositionAndScale()
        {
            if (_root == null)
            {
                return;
            }

            if (!_dragging)
            {
                _root.anchoredPosition = new Vector2(
                    GetConfigFloat(EpicLootRaritySetsPlugin.AbilityPanelPositionX, 360f),
                    GetConfigFloat(EpicLootRaritySetsPlugin.AbilityPanelPositionY, -115f));
            }

            float scale = Mathf.Clamp(GetConfigFloat(EpicLootRaritySetsPlugin.AbilityPanelScale, 1f), 0.65f, 1.50f);
            _root.localScale = new Vector3(scale, scale, 1f);

            if (_background != null)
            {
                _background.color = new Color(0.03f, 0.035f, 0.045f, Mathf.Clamp01(GetConfigFloat(EpicLootRaritySetsPlugin.AbilityPanelOpacity, 0.92f)));
            }
        }

        /// <summary>
        /// Case-insensitive match on class name. It keeps the table order and only non-buff rows,
        /// which decides the grid order of the cells.
        /// </summary>
        private static List<AbilityPanelEntry> GetEntries(string activeClass)
        {
            List<AbilityPanelEntry> results = new List<AbilityPanelEntry>();
            foreach (AbilityPanelEntry entry in Entries)
            {
                if (string.Equals(entry.ClassName, activeClass, StringComparison.OrdinalIgnoreCase) && !entry.IsBuff)
                {
                    results.Add(entry);
                }
            }

            return results;
        }

        /// <summary>
        /// Only the class and pet presence affect layout; a change in either changes this string
        /// and causes a rebuild.
        /// </summary>
        private static string BuildLayoutSignature(string activeClass)
        {
            return (activeClass ?? string.Empty) + "|pets:" + (PetCommandController.HasActivePets ? "1" : "0");
        }

        /// <summary>
        /// Only the three pet command inputs can be active, and each of them only while pets exist
        /// and the command mode matches. Every other entry returns false here, and only
        /// ApplySpecialPanelState can highlight it.
        /// </summary>
        private static bool IsEntryActive(AbilityPanelEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Input))
            {
                return false;
            }

            PetCommandController.CommandMode mode = PetCommandController.CurrentMode;
            if (entry.Input == "petAttack")
            {
                return PetCommandController.HasActivePets && mode == PetCommandController.CommandMode.ForceAttack;
            }

            if (entry.Input == "petFollow")
            {
                return PetCommandController.HasActivePets && mode == PetCommandController.CommandMode.ForceFollow;
            }

            return entry.Input == "petFree" && PetCommandController.HasActivePets && mode == PetCommandController.CommandMode.Default;
        }

        /// <summary>
        /// Uses the localized name when LocalizedText.AbilityName returns one; otherwise the
        /// entry's Id is shown as-is.
        /// </summary>
        private static string GetAbilityDisplayName(AbilityPanelEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Id))
            {
                return string.Empty;
            }

            string localizedName = LocalizedText.AbilityName(entry.Id);
            if (!string.IsNullOrEmpty(localizedName))
            {
                return localizedName;
            }

            return entry.Id;
        }

        /// <summary>
        /// Checks ClassOrder first; if none of those sets is active, it falls back to the first
        /// active base set from the snapshot, or null when there is none.
        /// </summary>
        private static string GetActiveClass()
        {
            Player player = Player.m_localPlayer;
            foreach (string className in ClassOrder)
            {
                if (SetActivationBuffController.HasActiveSet(player, className))
                {
                    return className;
                }
            }

            string[] baseSets = SetActivationBuffController.GetActiveBaseSetsSnapshot(player);
            return baseSets.Length > 0 ? baseSets[0] : null;
        }

        private static string GetCachedActiveClass(float dt)
        {
            // A negative dt is treated as 0 so the cache cannot be extended. Example: with dt 0.1,
            // a fresh query happens on every third call (0.25 → 0.15 → 0.05 → -0.05).
            _activeClassRefreshTimer -= Mathf.Max(0f, dt);
            if (_activeClassRefreshTimer > 0f)
            {
                return _cachedActiveClass;
            }

            _activeClassRefreshTimer = ActiveClassRefreshInterval;
            _cachedActiveClass = GetActiveClass();
            return _cachedActiveClass;
        }

        /// <summary>
        /// Every generated image ignores raycasts. A null sprite falls back to the shared white
        /// panel sprite, so the color alone decides what appears.
        /// </summary>
        private static Image CreateImage(string name, Transform parent, Sprite sprite, Color color)
        {
            GameObject imageObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            imageObject.transform.SetParent(parent, false);
            Image image = imageObject.GetComponent<Image>();
            image.sprite = sprite != null ? sprite : GetPanelSprite();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Text wraps horizontally and is cut off vertically, so long names never grow past their
        /// fixed-height rect.
        /// </summary>
        private static Text CreateText(string name, Transform parent, string text, int fontSize, TextAnchor anchor, Color color)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            textObject.transform.SetParent(parent, false);
            Text label = textObject.GetComponent<Text>();
            label.font = GetFont();
            label.fontSize = fontSize;
            label.alignment = anchor;
            label.color = color;
            label.text = text;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            return label;
        }

        /// <summary>
        /// Loads Unity's built-in Arial once and reuses it for every label.
        /// </summary>
        private static Font GetFont()
        {
            if (_font == null)
            {
                _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            return _font;
        }

        /// <summary>
        /// Builds a 16x16 all-white sprite once, at 100 pixels per unit with 4-pixel slice borders.
        /// Every image shares it and gets its look from its tint color.
        /// </summary>
        private static Sprite GetPanelSprite()
        {
            if (_panelSprite != null)
            {
                return _panelSprite;
            }

            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[16 * 16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Color.white;
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            _panelSprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(4f, 4f, 4f, 4f));
            return _panelSprite;
        }

        /// <summary>
        /// Maps an entry's Input string to its key label. The prefix checks are distinct, so their
        /// order does not change the result. Example: "blockShortcut:NottShadowMarkHotkey" bound to
        /// Mouse3 yields the block prefix plus "M3", e.g. "Blk+M3". Unrecognized strings are
        /// returned unchanged.
        /// </summary>
        private static string GetInputText(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            if (input == "passive")
            {
                return LocalizedText.Select("Pas.", "Pas.");
            }

            if (input == "buff")
            {
                return "Buff";
            }

            if (input == "secondary")
            {
                return LocalizedText.Select("Sec.", "Alt");
            }

            if (input == "attack")
            {
                return LocalizedText.Select("Atq.", "Atk");
            }

            if (input == "petAttack")
            {
                return "Ctrl+M4";
            }

            if (input == "petFollow")
            {
                return "Ctrl+M3";
            }

            if (input == "petFree")
            {
                return LocalizedText.Select("Ctrl+Sec.", "Ctrl+Alt");
            }

            if (input.StartsWith("fixed:", StringComparison.Ordinal))
            {
                return CompactShortcut(input.Substring("fixed:".Length));
            }

            if (input.StartsWith("blockFixed:", StringComparison.Ordinal))
            {
                return LocalizedText.Select("Bloq+", "Blk+") + CompactShortcut(input.Substring("blockFixed:".Length));
            }

            if (input.StartsWith("shortcut:", StringComparison.Ordinal))
            {
                return CompactShortcut(FormatConfigShortcut(input.Substring("shortcut:".Length), false));
            }

            if (input.StartsWith("blockShortcut:", StringComparison.Ordinal))
            {
                return LocalizedText.Select("Bloq+", "Blk+") + CompactShortcut(FormatConfigShortcut(input.Substring("blockShortcut:".Length), false));
            }

            if (input.StartsWith("hotfixShortcut:", StringComparison.Ordinal))
            {
                // The text after '|' is a fallback used when no config entry is found or its value
                // is "None". Example: "RagnarBloodFrenzyHotkey|Mouse4" with no entry displays
                // "M4".
                string[] parts = input.Substring("hotfixShortcut:".Length).Split('|');
                return CompactShortcut(FormatConfigShortcut(parts[0], true, parts.Length > 1 ? parts[1] : null));
            }

            if (input.StartsWith("jumpHotfixShortcut:", StringComparison.Ordinal))
            {
                string[] parts = input.Substring("jumpHotfixShortcut:".Length).Split('|');
                return LocalizedText.Select("Salto+", "Jump+") + CompactShortcut(FormatConfigShortcut(parts[0], true, parts.Length > 1 ? parts[1] : null));
            }

            return input;
        }

        /// <summary>
        /// Looks up the named KeyboardShortcut entry, trying the hotfix config type first when
        /// hotfix is true and then the plugin type. A missing entry gives the fallback or an empty
        /// string. An empty or "None" value gives the fallback or the localized no-key label.
        /// Otherwise it returns the shortcut's ToString text, which CompactShortcut then shortens.
        /// </summary>
        private static string FormatConfigShortcut(string fieldName, bool hotfix, string fallback = null)
        {
            ConfigEntry<KeyboardShortcut> entry = null;
            if (hotfix)
            {
                Type hotfixConfig = GetHotfixConfigType();
                if (hotfixConfig != null)
                {
                    entry = GetShortcutEntry(hotfixConfig, fieldName);
                }
            }

            if (entry == null)
            {
                entry = GetShortcutEntry(typeof(EpicLootRaritySetsPlugin), fieldName);
            }
            if (entry == null)
            {
                return string.IsNullOrEmpty(fallback) ? string.Empty : fallback;
            }

            string value = entry.Value.ToString();
            if (string.IsNullOrEmpty(value) || value == "None")
            {
                return string.IsNullOrEmpty(fallback) ? LocalizedText.Select("Sin tecla", "No key") : fallback;
            }

            return value;
        }

        /// <summary>
        /// Scans all loaded assemblies for the hotfix config type by full name. The result is
        /// cached only when found, so while that type is absent each call scans again. Assemblies
        /// that throw are skipped.
        /// </summary>
        private static Type GetHotfixConfigType()
        {
            if (_hotfixConfigType != null)
            {
                return _hotfixConfigType;
            }

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    _hotfixConfigType = assembly.GetType("Lorvirix.EpicLootRaritySetsHotfix.HotfixConfig", false);
                    if (_hotfixConfigType != null)
                    {
                        return _hotfixConfigType;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a static field, public or not, by reflection. A field that is missing or holds
        /// something other than ConfigEntry&lt;KeyboardShortcut&gt; yields null.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> GetShortcutEntry(Type type, string fieldName)
        {
            if (type == null || string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            string cacheKey = type.AssemblyQualifiedName + ":" + fieldName;
            ConfigEntry<KeyboardShortcut> cachedEntry;
            if (ShortcutEntryCache.TryGetValue(cacheKey, out cachedEntry))
            {
                return cachedEntry;
            }

            FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            ConfigEntry<KeyboardShortcut> entry = field != null
                ? field.GetValue(null) as ConfigEntry<KeyboardShortcut>
                : null;
            if (entry != null)
            {
                ShortcutEntryCache[cacheKey] = entry;
            }

            return entry;
        }

        /// <summary>
        /// Shortens key names for the narrow cell. Example: "LeftControl + Mouse4" becomes
        /// "Ctrl+M4".
        /// </summary>
        private static string CompactShortcut(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value
                .Replace("Mouse0", "M1")
                .Replace("Mouse1", "M2")
                .Replace("Mouse2", "MMB")
                .Replace("Mouse3", "M3")
                .Replace("Mouse4", "M4")
                .Replace("LeftControl", "Ctrl")
                .Replace("RightControl", "Ctrl")
                .Replace("LeftShift", "Shift")
                .Replace("RightShift", "Shift")
                .Replace(" + ", "+");
        }

        /// <summary>
        /// Rounds up so a cooldown never shows 0 while time remains. Example: 0.2 gives "1s", and 0
        /// or negative values give "0s".
        /// </summary>
        private static string FormatSeconds(float seconds)
        {
            return Mathf.CeilToInt(Mathf.Max(0f, seconds)).ToString(CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// The level is floored, so a skill level of 12.7 shows as 12, e.g. "Nott Level 12" with
        /// the English label.
        /// </summary>
        private static string GetClassDisplayName(string className)
        {
            float level = ClassSkillManager.GetLocalSkillLevel(className);
            return className + " " + LocalizedText.Select("Nivel", "Level") + " " + Mathf.FloorToInt(level).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Calls SetActive only when the state differs; it does nothing before the root exists.
        /// </summary>
        private static void SetVisible(bool visible)
        {
            if (_rootObject != null && _rootObject.activeSelf != visible)
            {
                _rootObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Lets every config-driven value work when an entry is not bound, by using the given
        /// default.
        /// </summary>
        private static float GetConfigFloat(ConfigEntry<float> entry, float fallback)
        {
            if (entry == null)
            {
                return fallback;
            }

            return entry.Value;
        }

        /// <summary>
        /// Immutable description of one panel cell: owning class, icon lookup category and file,
        /// display Id, input descriptor, buff flag, and cooldown keys.
        /// </summary>
        private sealed class AbilityPanelEntry
        {
            internal readonly string ClassName;
            internal readonly string Category;
            internal readonly string IconFile;
            internal readonly string Id;
            internal readonly string Input;
            internal readonly bool IsBuff;
            internal readonly string[] CooldownKeys;

            internal AbilityPanelEntry(string className, string category, string iconFile, string id, string input, bool isBuff, params string[] cooldownKeys)
            {
                ClassName = className;
                Category = category;
                IconFile = iconFile;
                Id = id;
                Input = input;
                IsBuff = isBuff;
                // An empty params array is stored as null, so callers need only a null check to
                // know whether a cooldown lookup applies.
                CooldownKeys = cooldownKeys != null && cooldownKeys.Length > 0 ? cooldownKeys : null;
            }
        }

        /// <summary>
        /// Mutable per-cell state: the entry, its UI components, and the last values written to
        /// them. UpdateCells compares against the Last* fields so GameObjects and texts are touched
        /// only on change.
        /// </summary>
        private sealed class AbilityPanelCell
        {
            internal AbilityPanelEntry Entry;
            internal Image ActiveFrame;
            internal Image Icon;
            internal Image Overlay;
            internal Text CooldownText;
            internal Text NameText;
            internal Text KeyText;
            internal bool LastOverlayVisible;
            internal bool LastTextVisible;
            internal bool LastActive;
            internal string LastCooldownText;
            internal string LastKeyText;
            internal float KeyRefreshTimer;
        }
    }
}
