// Typed commands for Epic Loot's drops outside loot tables: the adventure feature's item drops.
using System;
using EpicLoot.Adventure.Feature;

namespace StandInGame
{
    internal static class DropCommands
    {
        [Command("adventure", "<item id>", "has Epic Loot's adventure feature create the drop for an item id (as its merchants do) and gives it")]
        private static void Adventure(GameHost host, string[] args)
        {
            string itemId = Commands.Arg(args, 0);
            ItemDrop itemDrop = AdventureFeature.CreateItemDrop(itemId);
            if (itemDrop == null)
            {
                Console.WriteLine("The adventure feature created nothing for " + itemId + ".");
                return;
            }

            ItemDrop.ItemData item = itemDrop.m_itemData;
            UnityEngine.Object.Destroy(itemDrop.gameObject);
            host.Player.GetInventory().AddItem(item);
            Console.WriteLine("Got " + ItemCommands.Describe(item));
        }
    }
}
