// Stand-in for Valheim's Localization: the selected language's words, $tokens replaced by them,
// words added at run time, and the language-change event. The game's own words for the stand-in
// world (items, stations, creatures, skills, messages) are built in, in English and Spanish.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)", RegexOptions.Compiled);

    /// <summary>The game's words: key, English, Spanish.</summary>
    private static readonly string[][] BuiltInWords =
    {
        new[] { "item_helmetbronze", "Bronze helmet", "Casco de bronce" },
        new[] { "item_chest_bronze", "Bronze plate cuirass", "Coraza de placas de bronce" },
        new[] { "item_legs_bronze", "Bronze plate leggings", "Grebas de placas de bronce" },
        new[] { "item_cape_deerhide", "Deer hide cape", "Capa de piel de ciervo" },
        new[] { "item_sword_bronze", "Bronze sword", "Espada de bronce" },
        new[] { "item_sledge_iron", "Iron sledge", "Mazo de hierro" },
        new[] { "item_shield_wood", "Wood shield", "Escudo de madera" },
        new[] { "item_quiver_leather", "Leather quiver", "Carcaj de cuero" },
        new[] { "piece_forge", "Forge", "Forja" },
        new[] { "piece_workbench", "Workbench", "Banco de trabajo" },
        new[] { "enemy_boar", "Boar", "Jabalí" },
        new[] { "enemy_troll", "Troll", "Trol" },
        new[] { "enemy_eikthyr", "Eikthyr", "Eikthyr" },
        new[] { "enemy_ent", "Ent", "Ent" },
        new[] { "enemy_abomination", "Abomination", "Abominación" },
        new[] { "enemy_elakingmole", "Elaking Mole", "Topo Elaking" },
        new[] { "enemy_fallenvalkyrie", "Fallen Valkyrie", "Valquiria caída" },
        new[] { "enemy_charred_dyrnwyn", "Charred Dyrnwyn", "Dyrnwyn calcinado" },
        new[] { "skill_swords", "Swords", "Espadas" },
        new[] { "skill_knives", "Knives", "Cuchillos" },
        new[] { "skill_clubs", "Clubs", "Mazas" },
        new[] { "skill_polearms", "Polearms", "Armas de asta" },
        new[] { "skill_spears", "Spears", "Lanzas" },
        new[] { "skill_blocking", "Blocking", "Bloqueo" },
        new[] { "skill_axes", "Axes", "Hachas" },
        new[] { "skill_bows", "Bows", "Arcos" },
        new[] { "skill_elementalmagic", "Elemental magic", "Magia elemental" },
        new[] { "skill_bloodmagic", "Blood magic", "Magia de sangre" },
        new[] { "skill_unarmed", "Unarmed", "Desarmado" },
        new[] { "skill_pickaxes", "Pickaxes", "Picos" },
        new[] { "skill_woodcutting", "Wood cutting", "Talar" },
        new[] { "skill_crossbows", "Crossbows", "Ballestas" },
        new[] { "skill_jump", "Jump", "Salto" },
        new[] { "skill_sneak", "Sneak", "Sigilo" },
        new[] { "skill_run", "Run", "Correr" },
        new[] { "skill_swim", "Swim", "Nadar" },
        new[] { "msg_skillup", "Skill increased", "Habilidad mejorada" },
        new[] { "msg_repaired", "Repaired", "Reparado" },
        new[] { "msg_youdied", "You died", "Has muerto" },
        new[] { "msg_outofrange", "Out of range", "Fuera de alcance" },
        new[] { "lore_start_topic", "The journey begins", "Comienza el viaje" },
        new[] { "lore_start_text", "You wake in the meadows with nothing but your wits.", "Despiertas en las praderas sin nada más que tu ingenio." },
    };

    /// <summary>
    /// This stub knows only English and Spanish, each drawn from the table above. The game loads
    /// its words from its own translation data and offers many more languages.
    /// </summary>
    private static readonly string[] Languages = { "English", "Spanish" };

    private static Localization m_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_selectedLanguage = "English";

    private Localization()
    {
    }

    /// <summary>Raised after the selected language changed.</summary>
    public static event Action OnLanguageChange;

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                Initialize();
            }

            return m_instance;
        }
    }

    /// <summary>Starts a fresh instance in English.</summary>
    public static void Initialize()
    {
        m_instance = new Localization();
        m_instance.SetupLanguage("English");
    }

    public string GetSelectedLanguage() => m_selectedLanguage;

    /// <summary>Switches to a known language (loading its words) and raises OnLanguageChange; false for an unknown one.</summary>
    public bool SelectLanguage(string language)
    {
        int index = Array.FindIndex(Languages, name => string.Equals(name, language, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        SetupLanguage(Languages[index]);
        OnLanguageChange?.Invoke();
        return true;
    }

    /// <summary>Adds or replaces a word of the selected language (key without the $).</summary>
    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    /// <summary>Replaces every $token that has a word; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        return Token.Replace(text, match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }

    private void SetupLanguage(string language)
    {
        int column = Array.IndexOf(Languages, language) + 1;
        m_selectedLanguage = language;
        m_translations.Clear();
        foreach (string[] word in BuiltInWords)
        {
            m_translations[word[0]] = word[column];
        }
    }
}
