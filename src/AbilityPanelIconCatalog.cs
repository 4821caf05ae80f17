/*
 * Resolves sprites for an ability panel from PNG images embedded in the assembly, each identified
 * by a category folder and a file name. Three lookups feed one shared path: a class-buff icon
 * derived from a set name, a cooldown icon taken from a fixed table, and a status-effect icon
 * chosen by matching keywords in the effect's names for one character. Each ends in GetIcon, which
 * checks a process-wide cache and calls LoadIcon only on a miss. LoadIcon reads the resource and
 * builds a Texture2D and a Sprite. Failed loads are cached as null, so a missing or broken image
 * is attempted once per category/file pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    internal static class AbilityPanelIconCatalog
    {
        /// <summary>
        /// Pairs a resource subfolder with a PNG file name so the cooldown table can point several
        /// keys at the same image; both strings reach GetIcon unchanged.
        /// </summary>
        private sealed class IconRef
        {
            internal readonly string Category;
            internal readonly string FileName;

            internal IconRef(string category, string fileName)
            {
                Category = category;
                FileName = fileName;
            }
        }

        /// <summary>
        /// Leading part of every manifest resource name; LoadIcon appends the category, a dot and
        /// the file name to it.
        /// </summary>
        private const string ResourcePrefix = "Lorvirix.EpicLootRaritySets.AbilityPanelIcons.";

        /// <summary>
        /// Cache of loaded sprites keyed as "category/fileName", compared ignoring case. A null
        /// value is a cached failure: TryGetValue still succeeds for it, so GetIcon returns null
        /// without loading again. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps cooldown keys, matched ignoring case, to their icon. Several keys reuse one file:
        /// FrostbrandWaterSphere and HeimdallWaterSphere both give
        /// Abilities/frostbrand_water_sphere.png. Because Icons is keyed by category and file, such
        /// keys receive the same cached Sprite instance. Most entries point into Abilities, and the
        /// three Helveig bodyguard, aegis and devotion entries point into Buffs.
        /// </summary>
        private static readonly Dictionary<string, IconRef> CooldownIcons =
            new Dictionary<string, IconRef>(StringComparer.OrdinalIgnoreCase)
            {
                { "FrostbrandWaterSphere", new IconRef("Abilities", "frostbrand_water_sphere.png") },
                { "HeimdallWaterSphere", new IconRef("Abilities", "frostbrand_water_sphere.png") },
                { "FrostbrandSlash", new IconRef("Abilities", "frostbrand_slash.png") },
                { "FrostbrandElementalShield", new IconRef("Abilities", "frostbrand_elemental_shield.png") },
                { "FrostbrandLightningStrike", new IconRef("Abilities", "frostbrand_lightning_strike.png") },
                { "HraesvelgrRapidVolley", new IconRef("Abilities", "hraesvelgr_rapid_volley.png") },
                { "HraesvelgrDash", new IconRef("Abilities", "hraesvelgr_freyja_dash.png") },
                { "HraesvelgrSummonBeastsDeath", new IconRef("Abilities", "hraesvelgr_summon_beasts.png") },
                { "HraesvelgrSummonBeastsToggle", new IconRef("Abilities", "hraesvelgr_summon_beasts.png") },
                { "HellsyngPetsToggle", new IconRef("Abilities", "hellsyng_pets.png") },
                { "SolomonKaneWerewolfRedesign", new IconRef("Abilities", "hellsyng_werewolf_form.png") },
                { "SolomonKaneWerewolfForm", new IconRef("Abilities", "hellsyng_werewolf_form.png") },
                { "HellsyngWerewolfForm", new IconRef("Abilities", "hellsyng_werewolf_form.png") },
                { "SolomonKaneBatRedesign", new IconRef("Abilities", "hellsyng_bat_form.png") },
                { "SolomonKaneBatForm", new IconRef("Abilities", "hellsyng_bat_form.png") },
                { "SolomonKaneBatHorde", new IconRef("Abilities", "hellsyng_bat_horde.png") },
                { "HellsyngFuegoRapido", new IconRef("Abilities", "hellsyng_rapid_fire.png") },
                { "RagnarBloodFrenzy", new IconRef("Abilities", "ragnar_blood_frenzy.png") },
                { "RagnarCrush", new IconRef("Abilities", "ragnar_crush.png") },
                { "NottWarp", new IconRef("Abilities", "nott_warp.png") },
                { "NottShadowMark", new IconRef("Abilities", "nott_shadow_mark.png") },
                { "NottKnifeStrike", new IconRef("Abilities", "nott_knife_strike.png") },
                { "MoonveinMeteor", new IconRef("Abilities", "moonvein_meteor.png") },
                { "MoonveinTornadoShot", new IconRef("Abilities", "moonvein_tornado_shot.png") },
                { "HelveigHolyHeal", new IconRef("Abilities", "helveig_holy_heal.png") },
                { "HelveigHolyStrike", new IconRef("Abilities", "helveig_holy_strike.png") },
                { "HelveigBloodRite", new IconRef("Abilities", "helveig_blood_rite.png") },
                { "HelveigSummonUndead", new IconRef("Abilities", "helveig_summon_monster.png") },
                { "HelveigBodyguardsDeath", new IconRef("Buffs", "helveig_bodyguard_respawn.png") },
                { "HelveigBloodAegis", new IconRef("Buffs", "helveig_blood_aegis.png") },
                { "HelveigSanguineDevotion", new IconRef("Buffs", "helveig_sanguine_devotion.png") },
                { "HeimdallLightningStorm", new IconRef("Abilities", "heimdall_lightning_storm.png") },
                { "HeimdallStoneShield", new IconRef("Abilities", "heimdall_stone_shield.png") },
                { "HeimdallAbyssalHarpoon", new IconRef("Abilities", "heimdall_abyssal_harpoon.png") },
                { "SeidrNanocube", new IconRef("Abilities", "seidr_nanocube.png") },
                { "SeidrStoneGolem", new IconRef("Abilities", "seidr_stone_golem.png") },
                { "SeidrFrostNova", new IconRef("Abilities", "seidr_frost_nova.png") }
            };

        /// <summary>
        /// Returns the cached sprite for a category and file, loading it on first request. If
        /// either part is null or empty, it returns null without touching the cache.
        /// </summary>
        internal static Sprite GetIcon(string category, string fileName)
        {
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // The slash keeps category and file apart in the cache key; LoadIcon builds its own
            // dotted resource name separately.
            string key = category + "/" + fileName;
            if (Icons.TryGetValue(key, out Sprite icon))
            {
                return icon;
            }

            // Stored even when LoadIcon returns null. A missing resource or an undecodable image
            // is therefore tried only once, and later calls take the TryGetValue branch and return
            // null.
            icon = LoadIcon(category, fileName);
            Icons[key] = icon;
            return icon;
        }

        /// <summary>
        /// Builds the file name from the normalized set name: "Solomon Kane" becomes "solomonkane",
        /// giving ClassBuffs/solomonkane_class_buff.png. A name with no letters or digits
        /// normalizes to empty and returns null.
        /// </summary>
        internal static Sprite GetClassBuffIcon(string baseSetName)
        {
            string normalized = Normalize(baseSetName);
            return string.IsNullOrEmpty(normalized) ? null : GetIcon("ClassBuffs", normalized + "_class_buff.png");
        }

        internal static Sprite GetCooldownIcon(string cooldownKey)
        {
            // A null key is replaced by the empty string because Dictionary.TryGetValue throws on
            // a null key. The empty string is not in the table, so null, empty and unknown keys
            // all return null.
            if (!CooldownIcons.TryGetValue(cooldownKey ?? string.Empty, out IconRef iconRef))
            {
                return null;
            }

            return GetIcon(iconRef.Category, iconRef.FileName);
        }

        // Resolves an active buff status effect name to the matching
        // character ability/buff icon whenever one exists.
        internal static Sprite GetStatusEffectIcon(StatusEffect effect, string baseSetName)
        {
            // A null effect has no names to match, so it yields no icon before any field is read.
            if (effect == null)
            {
                return null;
            }

            // Joins the object name, the display-name field and the category, then strips
            // separators and case, so a keyword can be found in any of the three. For example, an
            // effect named "SE_Bat_Horde" with empty other fields normalizes to "sebathorde".
            string name = Normalize(effect.name + " " + effect.m_name + " " + effect.m_category);
            // Only the normalized character decides which keyword block is tried, and since it
            // equals at most one value the blocks never overlap. A character with no block, or a
            // name no test in its block matches, falls through to the final null.
            string character = Normalize(baseSetName);

            // The guard/armor test runs first. An effect that also mentions lightningstorm or
            // stoneshield still gets the guard icon if guard or armor appears anywhere in its
            // joined names.
            if (character == "heimdall")
            {
                if (name.Contains("guard") || name.Contains("armor"))
                {
                    return GetIcon("Buffs", "heimdall_guard.png");
                }
                if (name.Contains("lightningstorm"))
                {
                    return GetIcon("Abilities", "heimdall_lightning_storm.png");
                }
                if (name.Contains("stoneshield"))
                {
                    return GetIcon("Abilities", "heimdall_stone_shield.png");
                }
            }
            // Each test pairs an English keyword with a Spanish one so either localized name
            // matches; the first matching test wins.
            if (character == "ragnar")
            {
                if (name.Contains("fury") || name.Contains("furia"))
                {
                    return GetIcon("Buffs", "ragnar_fury.png");
                }
                if (name.Contains("bloodsurge") || name.Contains("oleadadesangre"))
                {
                    return GetIcon("Buffs", "ragnar_blood_surge.png");
                }
                if (name.Contains("decayaura") || name.Contains("auradedecadencia"))
                {
                    return GetIcon("Abilities", "ragnar_decay_aura.png");
                }
                if (name.Contains("bloodfrenzy") || name.Contains("frenesidesangre"))
                {
                    return GetIcon("Abilities", "ragnar_blood_frenzy.png");
                }
                if (name.Contains("ragnarcrush") || name.Contains("crushderagnar"))
                {
                    return GetIcon("Abilities", "ragnar_crush.png");
                }
                if (name.Contains("burningground") || name.Contains("sueloardiente"))
                {
                    return GetIcon("Buffs", "ragnar_burning_ground.png");
                }
            }
            // Order matters here: trapdamage and trapfocus are tested before the bare "trap" test.
            // That later test would otherwise catch them and show the trap charge icon instead of
            // the trap damage one.
            if (character == "hraesvelgr")
            {
                if (name.Contains("sneaky"))
                {
                    return GetIcon("Buffs", "hraesvelgr_sneaky.png");
                }
                if (name.Contains("headshot") || name.Contains("keenshot") || name.Contains("disparocertero"))
                {
                    return GetIcon("Buffs", "hraesvelgr_headshot.png");
                }
                if (name.Contains("trapdamage") || name.Contains("trapfocus") || name.Contains("predatorfocus") || name.Contains("focodeldepredador"))
                {
                    return GetIcon("Buffs", "hraesvelgr_trap_damage.png");
                }
                if (name.Contains("trapcharge") || name.Contains("trap") || name.Contains("trampa"))
                {
                    return GetIcon("Buffs", "hraesvelgr_trap_charge.png");
                }
                if (name.Contains("volley") || name.Contains("rafaga"))
                {
                    return GetIcon("Abilities", "hraesvelgr_rapid_volley.png");
                }
                // The broad terms summon, beasts and tame are tested last, after the more specific
                // trap and volley checks have had their chance.
                if (name.Contains("summon") || name.Contains("beasts") || name.Contains("bestias") || name.Contains("invocarbestias") || name.Contains("tame") || name.Contains("domar"))
                {
                    return GetIcon("Abilities", "hraesvelgr_summon_beasts.png");
                }
            }
            // Hellsyng and Solomon Kane set names share one keyword list. Specific names precede
            // the shorter words they contain: silververdict comes before silver, and
            // batregeneration and bathorde come before bat. "sebathorde" contains "bat" but stops
            // at the horde test.
            if (character == "hellsyng" || character == "solomonkane")
            {
                if (name.Contains("witchmark"))
                {
                    return GetIcon("Buffs", "hellsyng_witchmark.png");
                }
                if (name.Contains("silververdict"))
                {
                    return GetIcon("Buffs", "hellsyng_silver_verdict.png");
                }
                if (name.Contains("silver") || name.Contains("balasdeplata"))
                {
                    return GetIcon("Buffs", "hellsyng_silver_bullets.png");
                }
                if (name.Contains("tnt"))
                {
                    return GetIcon("Buffs", "hellsyng_tnt.png");
                }
                if (name.Contains("fuegorapido") || name.Contains("rapidfire"))
                {
                    return GetIcon("Abilities", "hellsyng_rapid_fire.png");
                }
                if (name.Contains("werewolf") || name.Contains("hombrelobo"))
                {
                    return GetIcon("Abilities", "hellsyng_werewolf_form.png");
                }
                if (name.Contains("batregeneration") || name.Contains("regeneraciondemurcielago"))
                {
                    return GetIcon("Abilities", "hellsyng_bat_regeneration.png");
                }
                if (name.Contains("bathorde") || name.Contains("hordademurcielagos"))
                {
                    return GetIcon("Abilities", "hellsyng_bat_horde.png");
                }
                if (name.Contains("bat") || name.Contains("murcielago"))
                {
                    return GetIcon("Abilities", "hellsyng_bat_form.png");
                }
                // The hunt icon is reached only when none of the mark, ammunition, form or
                // rapid-fire keywords matched.
                if (name.Contains("hunt") || name.Contains("caceria"))
                {
                    return GetIcon("Buffs", "hellsyng_hunt.png");
                }
            }
            // The sneaky test comes first and takes precedence over the rest of this block. Warp
            // guard and warp strike have their own Buffs icons, while shadow mark and knife strike
            // use the same Abilities files as the cooldown table.
            if (character == "nott")
            {
                if (name.Contains("sneaky"))
                {
                    return GetIcon("Buffs", "nott_sneaky.png");
                }
                if (name.Contains("executor") || name.Contains("ejecutor"))
                {
                    return GetIcon("Buffs", "nott_executor.png");
                }
                if (name.Contains("poison") || name.Contains("venen"))
                {
                    return GetIcon("Buffs", "nott_poison_edge.png");
                }
                if (name.Contains("momentum") || name.Contains("hitspeed") || name.Contains("sombrio"))
                {
                    return GetIcon("Buffs", "nott_shadow_momentum.png");
                }
                if (name.Contains("warpguard") || name.Contains("guardiadewarp"))
                {
                    return GetIcon("Buffs", "nott_warp_guard.png");
                }
                if (name.Contains("warpstrike") || name.Contains("golpedewarp"))
                {
                    return GetIcon("Buffs", "nott_warp_strike.png");
                }
                if (name.Contains("shadowmark") || name.Contains("marcadesombra"))
                {
                    return GetIcon("Abilities", "nott_shadow_mark.png");
                }
                // The bare "cuchillo" test already covers "golpedecuchillo", so any normalized
                // name containing that word resolves to the knife strike icon.
                if (name.Contains("knifestrike") || name.Contains("golpedecuchillo") || name.Contains("cuchillo"))
                {
                    return GetIcon("Abilities", "nott_knife_strike.png");
                }
            }
            // The nanocube power terms are tested before plain "nanocube"/"nanocubo", which they
            // contain, so the power buff keeps its own icon. The generic shield test comes after
            // frostnova and slow, so a slowing effect that mentions a shield still shows the slow
            // icon.
            if (character == "seidr")
            {
                if (name.Contains("nanocubedamage") || name.Contains("nanocubepower") || name.Contains("podernanocubo"))
                {
                    return GetIcon("Buffs", "seidr_nanocube_power.png");
                }
                if (name.Contains("nanocube") || name.Contains("nanocubo"))
                {
                    return GetIcon("Abilities", "seidr_nanocube.png");
                }
                if (name.Contains("frostnova") || name.Contains("slow") || name.Contains("ralent"))
                {
                    return GetIcon("Buffs", "seidr_frost_nova_slow.png");
                }
                if (name.Contains("shield") || name.Contains("escudo"))
                {
                    return GetIcon("Abilities", "seidr_elemental_shield.png");
                }
                if (name.Contains("golem"))
                {
                    return GetIcon("Abilities", "seidr_stone_golem.png");
                }
            }
            // bodyguard and dyrnwyn map to helveig_undead_bodyguard.png. That is a different file
            // from the helveig_bodyguard_respawn.png used for the HelveigBodyguardsDeath cooldown.
            if (character == "helveig")
            {
                if (name.Contains("bodyguard") || name.Contains("dyrnwyn"))
                {
                    return GetIcon("Buffs", "helveig_undead_bodyguard.png");
                }
                if (name.Contains("bloodrite"))
                {
                    return GetIcon("Abilities", "helveig_blood_rite.png");
                }
                if (name.Contains("holyheal") || name.Contains("curacionsagrada") || name.Contains("curasagrada"))
                {
                    return GetIcon("Abilities", "helveig_holy_heal.png");
                }
                if (name.Contains("holystrike") || name.Contains("golpesagrado"))
                {
                    return GetIcon("Abilities", "helveig_holy_strike.png");
                }
                if (name.Contains("summonundead") || name.Contains("summonmonster") || name.Contains("invocarmonstruo"))
                {
                    return GetIcon("Abilities", "helveig_summon_monster.png");
                }
            }
            // The arcane and charged tests both return moonvein_charged_shots.png, so
            // arcane-related names end on the same icon as stacked charges. "arcan" alone already
            // covers "arcane".
            if (character == "moonvein")
            {
                if (name.Contains("meteor") || name.Contains("meteoro"))
                {
                    return GetIcon("Abilities", "moonvein_meteor.png");
                }
                if (name.Contains("tornado"))
                {
                    return GetIcon("Abilities", "moonvein_tornado_shot.png");
                }
                if (name.Contains("arcane") || name.Contains("arcan"))
                {
                    return GetIcon("Buffs", "moonvein_charged_shots.png");
                }
                if (name.Contains("charged") || name.Contains("stack") || name.Contains("charge") || name.Contains("disparoscargados"))
                {
                    return GetIcon("Buffs", "moonvein_charged_shots.png");
                }
            }
            // lightningstack goes to the fire ball buff icon, and lightningroot goes to the
            // lightning strike icon ahead of the lightningstrike test. The dashspeed, dashmomentum
            // and impulsodedash terms precede the bare dash test so speed buffs keep their buff
            // icon, and the generic shield test comes last.
            if (character == "frostbrand")
            {
                if (name.Contains("fireball") || name.Contains("boladefuego") || name.Contains("lightningstack"))
                {
                    return GetIcon("Buffs", "frostbrand_fire_ball.png");
                }
                if (name.Contains("recharge") || name.Contains("recarga"))
                {
                    return GetIcon("Buffs", "frostbrand_recharge.png");
                }
                if (name.Contains("burningground") || name.Contains("sueloardiente"))
                {
                    return GetIcon("Buffs", "frostbrand_burning_ground.png");
                }
                if (name.Contains("dashspeed") || name.Contains("dashmomentum") || name.Contains("impulsodedash"))
                {
                    return GetIcon("Buffs", "frostbrand_dash_speed.png");
                }
                if (name.Contains("dash"))
                {
                    return GetIcon("Abilities", "frostbrand_dash.png");
                }
                if (name.Contains("lightningroot") || name.Contains("inmovilizadoporrayo"))
                {
                    return GetIcon("Abilities", "frostbrand_lightning_strike.png");
                }
                if (name.Contains("watersphere") || name.Contains("esferadeagua"))
                {
                    return GetIcon("Abilities", "frostbrand_water_sphere.png");
                }
                if (name.Contains("slash") || name.Contains("tajo"))
                {
                    return GetIcon("Abilities", "frostbrand_slash.png");
                }
                if (name.Contains("lightningstrike") || name.Contains("golpederayo"))
                {
                    return GetIcon("Abilities", "frostbrand_lightning_strike.png");
                }
                if (name.Contains("shield") || name.Contains("escudo"))
                {
                    return GetIcon("Abilities", "frostbrand_elemental_shield.png");
                }
            }

            // Reached for a null or unknown character, and for any name that no keyword in its
            // character's block matched.
            return null;
        }

        /// <summary>
        /// Reads one embedded PNG and wraps it in a Sprite. It returns null when the resource is
        /// absent, when the bytes cannot be decoded, or when any exception occurs.
        /// </summary>
        private static Sprite LoadIcon(string category, string fileName)
        {
            try
            {
                // For example, category Abilities with file nott_warp.png gives
                // Lorvirix.EpicLootRaritySets.AbilityPanelIcons.Abilities.nott_warp.png.
                string resourceName = ResourcePrefix + category + "." + fileName;
                // Resources are looked up in the assembly this class is compiled into, not in the
                // calling assembly.
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // GetManifestResourceStream returns null for an unknown name rather than
                    // throwing; GetIcon then caches that null.
                    if (stream == null)
                    {
                        return null;
                    }

                    // The buffer is sized up front from the length the stream reports.
                    byte[] data = new byte[stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than requested, so the loop continues
                    // until the buffer is full. A zero return ends it early, leaving the rest of
                    // the buffer zeroed for LoadImage to accept or reject.
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }

                    // The 2x2 size is only an initial allocation, because LoadImage resizes the
                    // texture to the PNG's own dimensions. Clamp wrapping keeps bilinear sampling
                    // from blending opposite edges of the icon.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = Path.GetFileNameWithoutExtension(fileName),
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };

                    // Passing true marks the texture non-readable after upload, releasing the
                    // CPU-side copy of its pixels. A false return means the bytes did not decode
                    // as an image.
                    if (!texture.LoadImage(data, true))
                    {
                        return null;
                    }

                    // The sprite covers the whole texture with its pivot at the center, using the
                    // default pixels-per-unit.
                    return Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                // The warning is written only when the plugin logger has been set.
                // GetBaseException reports the innermost cause of the failure.
                if (EpicLootRaritySetsPlugin.Log != null)
                {
                    EpicLootRaritySetsPlugin.Log.LogWarning(
                        "Could not load ability panel icon " + category + "/" + fileName + ". " + ex.GetBaseException().Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Keeps only characters for which char.IsLetterOrDigit holds, then lowercases with the
        /// invariant culture: "SE_Fury-2" becomes "sefury2". Accented letters are kept as they are,
        /// so the Spanish keywords in GetStatusEffectIcon match only unaccented spellings. Null or
        /// empty input returns an empty string, never null.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            char[] chars = value.Where(char.IsLetterOrDigit).ToArray();
            return new string(chars).ToLowerInvariant();
        }
    }
}
