/*
 * Adds a rarity sets topic to the in-game texts dialog and extends EpicLoot's legendary sets
 * compendium page with the extra rarity sets, and also holds a small table of ability cooldowns.
 * Two Harmony postfixes drive the compendium side: one inserts or replaces a
 * RaritySetsMagicTextInfo entry in the dialog's text list, and the other feeds registry sets
 * through EpicLoot's own set formatter. When that entry's page is built, RaritySetsCompendiumEntry
 * writes summary and per-set blocks as Unity rich text, pulling each active set's details from the
 * buff controller's tooltip. AbilityCooldownBuffController is separate static state: Start records
 * a cooldown, TryGetCooldown reads it, and Update counts it down for the local player and drops
 * expired entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using EpicLoot;
using EpicLoot.Compendium;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// Runs after TextsDialog.UpdateTextsList. HarmonyAfter orders it after patches from the named
    /// Harmony id, so any entries those patches add are already in the list when this one edits it.
    /// </summary>
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    [HarmonyAfter("randyknapp.mods.epicloot")]
    internal static class RaritySetsCompendiumTextPatch
    {
        /// <summary>
        /// Harmony supplies the dialog through the __instance parameter name.
        /// </summary>
        private static void Postfix(TextsDialog __instance)
        {
            RaritySetsCompendiumEntry.AddToTextsDialog(__instance);
        }
    }

    /// <summary>
    /// Runs after SetInfo.Build, so the rarity sets are appended below the native legendary set
    /// content on that page.
    /// </summary>
    [HarmonyPatch(typeof(SetInfo), "Build")]
    internal static class RaritySetsLegendarySetsCompendiumPatch
    {
        /// <summary>
        /// Looked up once by name and exact parameter types (MagicPages, LegendarySetInfo,
        /// ItemRarity). It stays null when no such method exists, and it is invoked with a null
        /// target, so it is called as a static method.
        /// </summary>
        private static readonly MethodInfo FormatSetInfoMethod =
            AccessTools.Method(typeof(SetInfo), "FormatSetInfo", new[] { typeof(MagicPages), typeof(LegendarySetInfo), typeof(ItemRarity) });

        /// <summary>
        /// Keeps the missing-formatter warning to a single log line, even though Build can run
        /// every time the page opens.
        /// </summary>
        private static bool _loggedMissingFormatter;

        /// <summary>
        /// Does nothing without a page or a resolved formatter. Otherwise it calls the formatter
        /// once for each rarity and set pair, in the order the registry yields them.
        /// </summary>
        private static void Postfix(MagicPages instance)
        {
            if (instance == null)
            {
                return;
            }

            if (FormatSetInfoMethod == null)
            {
                if (!_loggedMissingFormatter)
                {
                    _loggedMissingFormatter = true;
                    EpicLootRaritySetsPlugin.Log.LogWarning(
                        "Could not extend EpicLoot legendary sets compendium page because SetInfo.FormatSetInfo was not found.");
                }

                return;
            }

            foreach (KeyValuePair<ItemRarity, LegendarySetInfo> entry in RaritySetRegistry.GetEpicLootCompendiumSets())
            {
                // Each set is wrapped on its own, so a set that fails to format is logged and
                // skipped while the rest still appear.
                try
                {
                    // Reflection wraps exceptions thrown inside the target in
                    // TargetInvocationException. GetBaseException below unwraps it to the
                    // innermost error so the log shows the real message.
                    FormatSetInfoMethod.Invoke(null, new object[] { instance, entry.Value, entry.Key });
                }
                catch (Exception ex)
                {
                    EpicLootRaritySetsPlugin.Log.LogWarning(
                        "Could not add " + entry.Key + " set " + (entry.Value != null ? entry.Value.ID : "<null>") + " to EpicLoot compendium. " +
                        ex.GetBaseException().Message);
                }
            }
        }
    }

    /// <summary>
    /// Dialog entry for the Topic string. It passes Topic and true to the MagicTextInfo constructor
    /// and hands page building to BuildMagicPage.
    /// </summary>
    internal sealed class RaritySetsMagicTextInfo : MagicTextInfo
    {
        internal RaritySetsMagicTextInfo()
            : base(RaritySetsCompendiumEntry.Topic, true)
        {
        }

        public override void Build(MagicPages instance)
        {
            RaritySetsCompendiumEntry.BuildMagicPage(instance);
        }
    }

    /// <summary>
    /// Puts the topic into the dialog's text list and renders its page. Every visible string is
    /// wrapped in rich-text color, size and bold tags by the small formatter helpers at the bottom.
    /// </summary>
    internal static class RaritySetsCompendiumEntry
    {
        /// <summary>
        /// Also the key used to find an existing entry, compared case-insensitively by IsOurTopic.
        /// </summary>
        internal const string Topic = "Epic Loot Rarity Sets";

        /// <summary>
        /// Hex colors placed straight into rich-text color tags. TextColor carries an alpha
        /// component and the others do not.
        /// </summary>
        private const string HeaderColor = "#FFA626";
        private const string AccentColor = "#f5da53";
        private const string TextColor = "#c0c0c0ff";
        private const string DimColor = "#808080";
        private const string GoodColor = "#70f56c";
        private const string InfoColor = "#00f0ff";
        /// <summary>
        /// Private m_texts list of TextsDialog, read by reflection. If the field is not found this
        /// is null, and AddToTextsDialog then does nothing.
        /// </summary>
        private static readonly FieldInfo TextsField = AccessTools.Field(typeof(TextsDialog), "m_texts");

        /// <summary>
        /// Running this more than once adds no duplicate. It scans for an entry with our topic and,
        /// if one is found, swaps it for our type only when it is a different type, then stops.
        /// Only when no entry matches does it insert a new one after the legendary sets page.
        /// </summary>
        internal static void AddToTextsDialog(TextsDialog dialog)
        {
            if (dialog == null || TextsField == null)
            {
                return;
            }

            var texts = TextsField.GetValue(dialog) as List<TextsDialog.TextInfo>;
            if (texts == null)
            {
                return;
            }

            for (var i = 0; i < texts.Count; i++)
            {
                TextsDialog.TextInfo info = texts[i];
                if (!IsOurTopic(info))
                {
                    continue;
                }

                if (!(info is RaritySetsMagicTextInfo))
                {
                    // Replacing the entry at the same index keeps its place in the list while
                    // making sure our Build override is the one that runs.
                    texts[i] = new RaritySetsMagicTextInfo();
                }

                // Stops at the first match, so any later entries with the same topic are left as
                // they are.
                return;
            }

            // Example: for the list [A, SetInfo, B], GetInsertIndex returns 2, so the new entry
            // lands between SetInfo and B.
            var insertIndex = GetInsertIndex(texts);
            texts.Insert(insertIndex, new RaritySetsMagicTextInfo());
        }

        /// <summary>
        /// The order of these Add calls is the order on the page: a summary block first, then the
        /// sets with hotkey abilities, then the passive sets. It returns early when the page or its
        /// text area is missing.
        /// </summary>
        internal static void BuildMagicPage(MagicPages instance)
        {
            if (instance == null || instance.MagicPagesTextArea == null)
            {
                return;
            }

            // The first argument becomes the title and each following string becomes its own
            // block. Every LocalizedText.Select call is given a Spanish text first and an English
            // one second.
            instance.MagicPagesTextArea.Add(
                Title(LocalizedText.Select("Resumen", "Summary")),
                Text(LocalizedText.Select(
                    "Epic Loot Rarity Sets convierte EpicLoot en una progresion de clases por equipo. Completar las piezas necesarias de un set activa un buff con el nombre base del set y desbloquea las habilidades de esa clase.",
                    "Epic Loot Rarity Sets turns EpicLoot into equipment-driven class progression. Completing the required pieces of a set activates a buff with the set base name and unlocks that class' abilities.")),
                Label(LocalizedText.Select("Rarezas", "Rarities")) + RarityBadge(ItemRarity.Magic) + Separator() +
                    RarityBadge(ItemRarity.Rare) + Separator() +
                    RarityBadge(ItemRarity.Epic) + Separator() +
                    RarityBadge(ItemRarity.Legendary) + Separator() +
                    RarityBadge(ItemRarity.Mythic) + Separator() +
                    RarityBadge(ItemRarity.Ancient),
                Label("Drops") +
                    TextInline(LocalizedText.Select(
                        "Magic, Rare, Epic y Ancient pueden aparecer por drops naturales. Legendary/Mythic se apoyan en las secciones generadas de EpicLoot y sus pools propios.",
                        "Magic, Rare, Epic and Ancient can appear through natural drops. Legendary/Mythic use the generated EpicLoot sections and their own pools.")),
                Label(LocalizedText.Select("Panel", "Panel")) +
                    TextInline(LocalizedText.Select(
                        "El panel de habilidades muestra activas, tecla y cooldown. Si hay mascotas activas, anade la seccion Pets con Atacar, Seguir y Libre; la orden actual queda resaltada.",
                        "The ability panel shows active abilities, hotkey and cooldown. If pets are active, it adds the Pets section with Attack, Follow and Free; the current command is highlighted.")),
                Label(LocalizedText.Select("Compendio", "Compendium")) +
                    TextInline(LocalizedText.Select("La pagina ", "The ")) +
                    Highlight(LocalizedText.Select("Conjuntos legendarios", "Legendary Sets")) +
                    TextInline(LocalizedText.Select(
                        " de EpicLoot se amplia con Magic, Rare, Epic y Ancient para comparar piezas y bonus desde la pagina nativa.",
                        " EpicLoot page is extended with Magic, Rare, Epic and Ancient so pieces and bonuses can be compared in the native page.")));

            // The base set name passed here is also the lookup key for
            // SetActivationBuffController.GetBuffTooltip and is matched in FormatTooltip, so it
            // must be the name the buff controller uses.
            AddSetBlock(
                instance,
                "Heimdall",
                LocalizedText.Select("Tanque de escudo", "Shield tank"),
                LocalizedText.Select(
                    "Bloquea para ganar armadura y dano, controla enemigos con Esfera de agua, atrae amenaza con rayos y convierte el dano mitigado en reflejo.",
                    "Blocks to gain armor and damage, controls enemies with Water Sphere, pulls threat with lightning and turns mitigated damage into reflection."));

            AddSetBlock(
                instance,
                "Ragnar",
                LocalizedText.Select("Berserker Ragnar", "Ragnar berserker"),
                LocalizedText.Select(
                    "Gana furia por golpes melee, Oleada de sangre, Frenesi de sangre y Crush de Ragnar junto a un aura de decadencia.",
                    "Gains fury from melee hits, Blood Surge, Blood Frenzy and Ragnar Crush alongside a decay aura."));

            AddSetBlock(
                instance,
                "Hraesvelgr",
                LocalizedText.Select("Arquero fisico", "Physical archer"),
                LocalizedText.Select(
                    "Usa sigilo, invocaciones, trampas, dash con dano/stagger y rafagas de arco para jugar a distancia.",
                    "Uses stealth, summons, traps, damaging/staggering dash and bow volleys to fight at range."));

            AddSetBlock(
                instance,
                "Hellsyng",
                LocalizedText.Select("Cazador Hellsyng", "Hellsyng hunter"),
                LocalizedText.Select(
                    "Usa mascotas, cambios de forma, marcas T.N.T., balas de plata y fuego rapido de ballesta con escalado de clase.",
                    "Uses pets, shapeshifting, T.N.T. marks, silver bullets and rapid crossbow fire with class scaling."));

            AddSetBlock(
                instance,
                "Nott",
                LocalizedText.Select("Duelista Nott de sigilo", "Nott stealth duelist"),
                LocalizedText.Select(
                    "Entra y sale de combate con Warp, veneno, velocidad por golpe, stagger/ralentizacion e invisibilidad en sigilo.",
                    "Moves in and out of combat with Warp, poison, hit speed, stagger/slow pressure and stealth invisibility."));

            AddSetBlock(
                instance,
                "Seidr",
                LocalizedText.Select("Mago Seidr", "Seidr mage"),
                LocalizedText.Select(
                    "Controla zona con Nanocubo, escudo de eitr, golem y Nova de escarcha.",
                    "Controls space with Nanocube, eitr shield, golem and Frost Nova."));

            AddSetBlock(
                instance,
                "Helveig",
                LocalizedText.Select("Mago Helveig", "Helveig mage"),
                LocalizedText.Select(
                    "Mantiene un Charred Dyrnwyn como guardaespaldas, cura aliados, canaliza Rito de sangre, golpea con Golpe sagrado e invoca Ent, Abomination, ElakingMole o Fallen Valkyrie temporal.",
                    "Keeps a Charred Dyrnwyn bodyguard, heals allies, channels Blood Rite, strikes with Holy Strike and temporarily summons Ent, Abomination, ElakingMole or Fallen Valkyrie."));

            AddSetBlock(
                instance,
                "Moonvein",
                LocalizedText.Select("Arquero magico", "Magic archer"),
                LocalizedText.Select(
                    "El Moonbow consume eitr, prepara hechizos con 2 cargas y puede invocar Meteoro o Disparo tornado.",
                    "The Moonbow consumes eitr, charges spells every third shot and can call Meteor or Tornado Shot."));

            AddSetBlock(
                instance,
                "Frostbrand",
                LocalizedText.Select("Spellblade de espada a dos manos", "Two-handed sword spellblade"),
                LocalizedText.Select(
                    "Combina eitr, Dash con cargas, Tajo de Surt, triple Golpe de rayo, escudo elemental y Bola de fuego por ataques cargados.",
                    "Combines eitr, charged Dash, Surt Slash, triple Lightning Strike, elemental shield and Fire Ball from charged attacks."));

            // Thor and Floki go through AddPassiveSetBlock, which has fixed text and never asks
            // the buff controller for a tooltip.
            AddPassiveSetBlock(
                instance,
                "Thor",
                LocalizedText.Select("Set Epic especial de tormenta", "Special Epic storm set"),
                LocalizedText.Select(
                    "No tiene controlador de hotkeys propio de clase; su identidad viene de hacha arrojadiza, recall, dano de rayo y Cadena de rayos en sus piezas/bonus.",
                    "It has no dedicated class hotkey controller; its identity comes from thrown axe, recall, lightning damage and Chain Lightning on pieces/bonuses."));

            AddPassiveSetBlock(
                instance,
                "Floki",
                LocalizedText.Select("Set Epic especial de constructor", "Special Epic builder set"),
                LocalizedText.Select(
                    "No tiene controlador de hotkeys propio de clase; potencia martillo de construccion, FreeBuild, distancia de construccion, carga, stamina y herramientas.",
                    "It has no dedicated class hotkey controller; it improves building hammer, FreeBuild, build distance, carry weight, stamina and tools."));
        }

        /// <summary>
        /// Null entries are never treated as our topic, and the topic match ignores case.
        /// </summary>
        private static bool IsOurTopic(TextsDialog.TextInfo info)
        {
            return info != null && string.Equals(info.m_topic, Topic, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the index just after the first entry that is a SetInfo or whose topic is the
        /// EpicLoot legendary sets key, and the list length when there is none. An empty list
        /// therefore yields 0.
        /// </summary>
        private static int GetInsertIndex(List<TextsDialog.TextInfo> texts)
        {
            for (var i = 0; i < texts.Count; i++)
            {
                TextsDialog.TextInfo info = texts[i];
                if (info is SetInfo ||
                    (info != null && string.Equals(info.m_topic, "$mod_epicloot_legendary_sets", StringComparison.OrdinalIgnoreCase)))
                {
                    return i + 1;
                }
            }

            return texts.Count;
        }

        /// <summary>
        /// Builds a role line, then adds one block per tooltip paragraph when the buff controller
        /// returns text. With an empty tooltip the block shows the role line alone under the set's
        /// title.
        /// </summary>
        private static void AddSetBlock(
            MagicPages instance,
            string baseSetName,
            string role,
            string description)
        {
            var blocks = new List<string>();
            blocks.Add(
                Label(LocalizedText.Select("Rol", "Role")) + Highlight(role) + TextInline(" - " + description));

            var tooltip = SetActivationBuffController.GetBuffTooltip(baseSetName);
            if (!string.IsNullOrEmpty(tooltip))
            {
                blocks.AddRange(FormatTooltip(tooltip, baseSetName));
            }

            instance.MagicPagesTextArea.Add(
                Title(GetDisplayName(baseSetName)),
                blocks.ToArray());
        }

        /// <summary>
        /// Fixed three-line block with no tooltip lookup. It sends the reader to the Legendary Sets
        /// page for the piece and bonus details.
        /// </summary>
        private static void AddPassiveSetBlock(
            MagicPages instance,
            string baseSetName,
            string role,
            string description)
        {
            instance.MagicPagesTextArea.Add(
                Title(baseSetName),
                Label(LocalizedText.Select("Rol", "Role")) + Highlight(role) + TextInline(" - " + description),
                Label(LocalizedText.Select("Habilidades", "Abilities")) +
                    TextInline(LocalizedText.Select(
                        "Sin controlador de hotkeys propio. Sus efectos viven en piezas, encantamientos y bonus de set.",
                        "No dedicated hotkey controller. Its effects live on pieces, enchantments and set bonuses.")),
                Label(LocalizedText.Select("Lectura rapida", "Quick read")) +
                    TextInline(LocalizedText.Select("Revisalo tambien en ", "Also check it in ")) +
                    Highlight(LocalizedText.Select("Conjuntos legendarios", "Legendary Sets")) +
                    TextInline(LocalizedText.Select(" para ver piezas y bonus con el formato nativo de EpicLoot.", " to see pieces and bonuses in EpicLoot's native format.")));
        }

        /// <summary>
        /// A case-insensitive match on Hellsyng returns that exact spelling, so "HELLSYNG" becomes
        /// "Hellsyng". Any other name comes back unchanged.
        /// </summary>
        private static string GetDisplayName(string baseSetName)
        {
            if (string.Equals(baseSetName, "Hellsyng", StringComparison.OrdinalIgnoreCase))
            {
                return "Hellsyng";
            }

            return baseSetName;
        }

        /// <summary>
        /// Lazy iterator, run when AddSetBlock's AddRange enumerates it. CRLF is turned into LF
        /// first, so Windows line endings still split into paragraphs at blank lines; any extra
        /// newline left at a paragraph's edge is removed by Trim.
        /// </summary>
        private static IEnumerable<string> FormatTooltip(string tooltip, string baseSetName)
        {
            var normalized = tooltip.Replace("\r\n", "\n");
            var blocks = normalized.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var block in blocks)
            {
                var trimmed = block.Trim();
                // Drops the paragraph that only announces the full set is active, whether in
                // Spanish or English and whether under the base or display name, ignoring case.
                if (trimmed.Length == 0 ||
                    trimmed.Equals(baseSetName + " set completo activo.", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals(GetDisplayName(baseSetName) + " set completo activo.", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals(baseSetName + " full set active.", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.Equals(GetDisplayName(baseSetName) + " full set active.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var lines = trimmed
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToArray();
                if (lines.Length == 0)
                {
                    continue;
                }

                // A single-line paragraph goes through FormatDetailLine alone, so a lone line
                // ending in a colon still becomes a section header.
                if (lines.Length == 1)
                {
                    yield return FormatDetailLine(lines[0]);
                    continue;
                }

                // Example: the lines "Dash:", "Cooldown: 8s" and "Range 10m" give Section("Dash"),
                // then a tab with a green "Cooldown:" label and "8s", then a tab with "- Range
                // 10m", each on its own line.
                var first = lines[0];
                if (first.EndsWith(":", StringComparison.Ordinal))
                {
                    yield return Section(first.TrimEnd(':')) + "\n" + string.Join("\n", lines.Skip(1).Select(FormatDetailLine).ToArray());
                }
                else
                {
                    yield return string.Join("\n", lines.Select(FormatDetailLine).ToArray());
                }
            }
        }

        /// <summary>
        /// Term localization runs first, so the colon checks below see the localized text and not
        /// the raw tooltip.
        /// </summary>
        private static string FormatDetailLine(string line)
        {
            var trimmed = LocalizeKnownTerms(line.Trim());
            if (trimmed.Length == 0)
            {
                return string.Empty;
            }

            if (trimmed.EndsWith(":", StringComparison.Ordinal))
            {
                return Section(trimmed.TrimEnd(':'));
            }

            // A colon at index 1 to 34 is read as a short label followed by a value. A colon at
            // index 0 or further in, as in a long sentence, leaves the line as a plain bullet.
            // Example: "Cooldown: 8s" has its colon at index 8, so it splits into "Cooldown" and
            // "8s".
            var colon = trimmed.IndexOf(':');
            if (colon > 0 && colon <= 34)
            {
                var label = trimmed.Substring(0, colon).Trim();
                var value = trimmed.Substring(colon + 1).Trim();
                // When the value is empty, only the label is emitted and no empty text tag is
                // added.
                return "\t" + InlineLabel(label) + (value.Length > 0 ? TextInline(value) : string.Empty);
            }

            // The leading tab indents detail lines under their section header.
            return "\t" + TextInline("- " + trimmed);
        }

        private static string LocalizeKnownTerms(string value)
        {
            return LocalizedText.LocalizeAbilityTerms(value);
        }

        /// <summary>
        /// Page and set titles are bold and size 20 in the header color. Section uses the same
        /// color and bold without the size tag.
        /// </summary>
        private static string Title(string value)
        {
            return "<size=20><color=" + HeaderColor + "><b>" + value + "</b></color></size>";
        }

        private static string Section(string value)
        {
            return "<color=" + HeaderColor + "><b>" + value + "</b></color>";
        }

        /// <summary>
        /// The trailing colon and space are part of the markup, so callers pass the bare label
        /// text. InlineLabel below does the same in the green color.
        /// </summary>
        private static string Label(string value)
        {
            return "<color=" + AccentColor + "><b>" + value + ":</b></color> ";
        }

        private static string InlineLabel(string value)
        {
            return "<color=" + GoodColor + "><b>" + value + ":</b></color> ";
        }

        private static string Highlight(string value)
        {
            return "<color=" + InfoColor + "><b>" + value + "</b></color>";
        }

        /// <summary>
        /// Text and TextInline currently produce identical markup.
        /// </summary>
        private static string Text(string value)
        {
            return "<color=" + TextColor + ">" + value + "</color>";
        }

        private static string TextInline(string value)
        {
            return "<color=" + TextColor + ">" + value + "</color>";
        }

        private static string Separator()
        {
            return "<color=" + DimColor + ">  |  </color>";
        }

        /// <summary>
        /// The rarity name comes from the enum's ToString and its color from
        /// EpicLoot.GetRarityColor.
        /// </summary>
        private static string RarityBadge(ItemRarity rarity)
        {
            return "<color=" + EpicLoot.EpicLoot.GetRarityColor(rarity) + "><b>" + rarity + "</b></color>";
        }
    }

    /// <summary>
    /// Process-wide static table of cooldowns keyed only by the ability key. The player argument
    /// gates Start and Update but is not part of the key, and Clear(player) ignores it.
    /// </summary>
    internal static class AbilityCooldownBuffController
    {
        private sealed class ActiveCooldown
        {
            /// <summary>
            /// Duration is the full length that was set. Remaining counts down toward zero in
            /// Update.
            /// </summary>
            internal float Duration;
            internal float Remaining;
        }

        /// <summary>
        /// Keys ignore case, so "Dash" and "dash" share one cooldown.
        /// </summary>
        private static readonly Dictionary<string, ActiveCooldown> Cooldowns =
            new Dictionary<string, ActiveCooldown>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reused buffer, because entries cannot be removed from Cooldowns while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<string> CooldownsToRemove = new List<string>();

        /// <summary>
        /// Calling Start on a key that is already cooling down restarts it at full duration.
        /// Non-positive durations are rejected first, so the 0.1 floor only lifts small positive
        /// values, for example 0.05 becomes 0.1.
        /// </summary>
        internal static void Start(Player player, string key, string displayName, float duration, Sprite icon)
        {
            if (player == null || string.IsNullOrEmpty(key) || duration <= 0f)
            {
                return;
            }

            ActiveCooldown cooldown;
            if (!Cooldowns.TryGetValue(key, out cooldown) || cooldown == null)
            {
                cooldown = new ActiveCooldown();
                Cooldowns[key] = cooldown;
            }

            cooldown.Duration = Mathf.Max(0.1f, duration);
            cooldown.Remaining = cooldown.Duration;
        }

        /// <summary>
        /// Reports false with both outputs at zero for an empty key, an unknown key, or an entry at
        /// or below zero.
        /// </summary>
        internal static bool TryGetCooldown(string key, out float remaining, out float duration)
        {
            remaining = 0f;
            duration = 0f;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            ActiveCooldown cooldown;
            if (!Cooldowns.TryGetValue(key, out cooldown) || cooldown == null || cooldown.Remaining <= 0f)
            {
                return false;
            }

            remaining = Mathf.Max(0f, cooldown.Remaining);
            duration = Mathf.Max(0.1f, cooldown.Duration);
            return true;
        }

        /// <summary>
        /// The first key in sequence order with an active cooldown wins and supplies the outputs.
        /// If none matches, the outputs are left at zero, because each failed single-key check
        /// resets them.
        /// </summary>
        internal static bool TryGetCooldown(IEnumerable<string> keys, out float remaining, out float duration)
        {
            remaining = 0f;
            duration = 0f;
            if (keys == null)
            {
                return false;
            }

            foreach (var key in keys)
            {
                if (TryGetCooldown(key, out remaining, out duration))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Empties the whole table, whichever player is passed.
        /// </summary>
        internal static void Clear(Player player)
        {
            Cooldowns.Clear();
        }

        /// <summary>
        /// Removes one key if it is present. An empty or unknown key does nothing.
        /// </summary>
        internal static void Clear(Player player, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            ActiveCooldown ignored;
            if (!Cooldowns.TryGetValue(key, out ignored))
            {
                return;
            }

            Cooldowns.Remove(key);
        }

        /// <summary>
        /// Only ticks for the local player, and skips the work when the table is empty. Example:
        /// Remaining 0.3 with dt 0.5 becomes -0.2, so that key is collected and removed after the
        /// loop.
        /// </summary>
        internal static void Update(Player player, float dt)
        {
            if (player == null || player != Player.m_localPlayer || Cooldowns.Count == 0)
            {
                return;
            }

            CooldownsToRemove.Clear();
            foreach (var pair in Cooldowns)
            {
                var cooldown = pair.Value;
                if (cooldown == null)
                {
                    CooldownsToRemove.Add(pair.Key);
                    continue;
                }

                cooldown.Remaining -= dt;
                if (cooldown.Remaining <= 0f)
                {
                    CooldownsToRemove.Add(pair.Key);
                }
            }

            foreach (var key in CooldownsToRemove)
            {
                Cooldowns.Remove(key);
            }

            CooldownsToRemove.Clear();
        }
    }
}
