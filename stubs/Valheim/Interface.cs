// Stand-in for Valheim's interface and game singletons: Hud, InventoryGui (with the game's repair
// rule), TextsDialog, MessageHud, Chat, Menu, Minimap, TextInput, GameCamera, Terminal, Game and
// ZInput (named buttons over the Input stand-in). Own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Flashes the eitr bar (not enough eitr); nothing is drawn in the stand-in.</summary>
    public void EitrBarEmptyFlash()
    {
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public TextsDialog m_textsDialog;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }

    /// <summary>
    /// The game's rule: a damaged, repairable item whose recipe names the local player's current
    /// station as its crafting station, usable and at the recipe's level or higher.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || !item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied)
        {
            return false;
        }

        if (item.m_durability >= item.GetMaxDurability())
        {
            return false;
        }

        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }

        CraftingStation station = player.GetCurrentCraftingStation();
        if (station == null || !station.m_canRepair || !station.CheckUsable(player, false) || ObjectDB.instance == null)
        {
            return false;
        }

        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        CraftingStation recipeStation = recipe != null ? recipe.m_craftingStation : null;
        if (recipeStation == null || recipeStation.m_name != station.m_name)
        {
            return false;
        }

        return station.GetLevel() >= recipe.m_minStationLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }

        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        return worn.Any(CanRepair);
    }

    /// <summary>Repairs every worn item CanRepair allows to full durability; returns them.</summary>
    public List<ItemDrop.ItemData> RepairAll()
    {
        List<ItemDrop.ItemData> repaired = new List<ItemDrop.ItemData>();
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return repaired;
        }

        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        foreach (ItemDrop.ItemData item in worn)
        {
            if (!CanRepair(item))
            {
                continue;
            }

            item.m_durability = item.GetMaxDurability();
            repaired.Add(item);
            player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
        }

        return repaired;
    }
}

public partial class TextsDialog : MonoBehaviour
{
    private List<TextInfo> m_texts = new List<TextInfo>();

    /// <summary>Rebuilds the topic list from the texts the local player knows, by topic.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            foreach (KeyValuePair<string, string> text in player.GetKnownTexts())
            {
                m_texts.Add(new TextInfo(text.Key, text.Value));
            }
        }

        m_texts.Sort((a, b) => string.Compare(Localize(a.m_topic), Localize(b.m_topic), StringComparison.CurrentCulture));
    }

    /// <summary>Stand-in only: the topics as last built.</summary>
    public IReadOnlyList<TextInfo> GetTexts() => m_texts;

    private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    public partial class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

/// <summary>The stand-in world has no chat input, so chat never has focus.</summary>
public partial class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => false;
}

/// <summary>The stand-in world never opens the game menu.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu instance;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => false;
}

/// <summary>The stand-in world never opens the large map.</summary>
public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsOpen() => false;
}

/// <summary>The stand-in world never shows the text input box.</summary>
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => false;
}

/// <summary>Looks from the local player's eyes the way the player faces.</summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            transform.position = player.GetEyePoint();
            transform.rotation = player.transform.rotation;
        }
    }
}

public partial class Terminal : MonoBehaviour
{
    /// <summary>Writes a line to the console, printed as "[Terminal] text".</summary>
    public static void Log(object obj)
    {
        Console.WriteLine("[Terminal] " + obj);
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>The world's difficulty level; items remember the level they were made at.</summary>
    public static int m_worldLevel;

    /// <summary>A new world starts at world level 0.</summary>
    private void Awake()
    {
        instance = this;
        m_worldLevel = 0;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>Named buttons: Attack is the left mouse button, SecondaryAttack the middle one, Block the right one.</summary>
public static partial class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse2 },
        { "Block", KeyCode.Mouse1 },
    };

    public static bool GetButton(string name) => Buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);

    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}
