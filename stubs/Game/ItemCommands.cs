// Typed commands for items: the inventory, equipping, Epic Loot's magic items and cheats, tooltips and the language.
using System;
using System.Globalization;
using System.Linq;
using EpicLoot;
using UnityEngine;

namespace StandInGame
{
    internal static class ItemCommands
    {
        /// <summary>The inventory item whose prefab or display name matches, equipped ones last so a second copy is found first.</summary>
        internal static ItemDrop.ItemData FindItem(Player player, string name)
        {
            return player.GetInventory().GetAllItems()
                .Where(item => string.Equals(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.GetDisplayName(), name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.m_equipped)
                .FirstOrDefault();
        }

        private static ItemDrop.ItemData FindOrSay(GameHost host, string[] args)
        {
            string name = string.Join(" ", args);
            if (name.Length == 0)
            {
                throw new Commands.UsageException();
            }

            ItemDrop.ItemData item = FindItem(host.Player, name);
            if (item == null)
            {
                Console.WriteLine("No item " + name + " in the inventory.");
            }

            return item;
        }

        internal static string Describe(ItemDrop.ItemData item)
        {
            string line = item.m_dropPrefab.name + ": " + item.GetDisplayName();
            MagicItem magicItem = item.GetMagicItem();
            if (magicItem != null)
            {
                line += " [" + magicItem.Rarity + (string.IsNullOrEmpty(magicItem.LegendaryID) ? string.Empty : " " + magicItem.LegendaryID)
                    + (string.IsNullOrEmpty(magicItem.SetID) ? string.Empty : ", set " + magicItem.SetID) + "]";
            }

            if (item.m_shared.m_useDurability)
            {
                line += " durability " + item.m_durability.ToString("0.#", CultureInfo.InvariantCulture) + "/" + item.GetMaxDurability().ToString("0.#", CultureInfo.InvariantCulture);
            }

            return line + (item.m_equipped ? " (equipped)" : string.Empty);
        }

        [Command("inventory", "", "lists the player's items")]
        private static void Inventory(GameHost host, string[] args)
        {
            foreach (ItemDrop.ItemData item in host.Player.GetInventory().GetAllItems())
            {
                Console.WriteLine(Describe(item));
            }
        }

        [Command("magicitem", "<rarity> <prefab>", "has Epic Loot roll a magic item of that rarity on that base and gives it")]
        private static void MagicItemCommand(GameHost host, string[] args)
        {
            if (!Enum.TryParse(Commands.Arg(args, 0), true, out ItemRarity rarity))
            {
                throw new Commands.UsageException();
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(Commands.Arg(args, 1));
            if (prefab == null)
            {
                Console.WriteLine("No item prefab " + args[1] + ".");
                return;
            }

            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            MagicItem magicItem = LootRoller.RollMagicItem(rarity, item, 0f, 1f);
            item.SaveMagicItem(magicItem);
            host.Player.GetInventory().AddItem(item);
            Console.WriteLine("Got " + Describe(item));
        }

        [Command("cheatlegendary", "<id>", "forces Epic Loot's next rolls to that legendary or set item id")]
        private static void CheatLegendary(GameHost host, string[] args)
        {
            LootRoller.CheatForceLegendary = Commands.Arg(args, 0);
            Console.WriteLine("Forcing legendary " + LootRoller.CheatForceLegendary + ".");
        }

        [Command("cheatmythic", "<id>", "forces Epic Loot's next rolls to that mythic item id")]
        private static void CheatMythic(GameHost host, string[] args)
        {
            LootRoller.CheatForceMythic = Commands.Arg(args, 0);
            Console.WriteLine("Forcing mythic " + LootRoller.CheatForceMythic + ".");
        }

        [Command("equip", "<item>", "equips an inventory item (prefab or display name)")]
        private static void Equip(GameHost host, string[] args)
        {
            ItemDrop.ItemData item = FindOrSay(host, args);
            if (item != null)
            {
                Console.WriteLine(host.Player.EquipItem(item) ? "Equipped " + item.GetDisplayName() + "." : "Cannot equip " + item.GetDisplayName() + ".");
                host.Frame();
            }
        }

        [Command("unequip", "<item>", "takes an equipped item off")]
        private static void Unequip(GameHost host, string[] args)
        {
            ItemDrop.ItemData item = FindOrSay(host, args);
            if (item != null)
            {
                host.Player.UnequipItem(item);
                Console.WriteLine("Unequipped " + item.GetDisplayName() + ".");
                host.Frame();
            }
        }

        [Command("tooltip", "<item>", "prints an inventory item's tooltip")]
        private static void Tooltip(GameHost host, string[] args)
        {
            ItemDrop.ItemData item = FindOrSay(host, args);
            if (item != null)
            {
                Console.WriteLine(item.GetDisplayName());
                Console.WriteLine(ItemDataExtensions.GetTooltip(item));
            }
        }

        [Command("language", "<name>", "selects the game's language (English, Spanish)")]
        private static void Language(GameHost host, string[] args)
        {
            string language = Commands.Arg(args, 0);
            Console.WriteLine(Localization.instance.SelectLanguage(language) ? "Language: " + language + "." : "Unknown language " + language + ".");
        }

        [StatusPart]
        private static void MagicEffects(GameHost host)
        {
            foreach (IGrouping<string, MagicItemEffect> effect in host.Player.GetAllActiveMagicEffects().GroupBy(e => e.EffectType).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                Console.WriteLine("Magic effect " + effect.Key + ": " + effect.Sum(e => e.EffectValue).ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        [StatusPart]
        private static void StatusEffects(GameHost host)
        {
            foreach (StatusEffect effect in host.Player.GetSEMan().GetStatusEffects())
            {
                string time = effect.GetIconText();
                Console.WriteLine("Status effect " + effect.name + (string.IsNullOrEmpty(time) ? string.Empty : " (" + time + ")")
                    + ": " + (effect.GetTooltipString() ?? string.Empty).Replace("\n", " | "));
            }
        }
    }
}
