// Typed command for the inventory window, whose visibility lets the ability panel be dragged.
using System;

namespace StandInGame
{
    internal static class PanelCommands
    {
        [Command("inventorygui", "open|close", "opens or closes the inventory window (the ability panel can be dragged while it is open)")]
        private static void InventoryGuiCommand(GameHost host, string[] args)
        {
            if (InventoryGui.instance == null)
            {
                Console.WriteLine("No inventory window.");
                return;
            }

            string action = Commands.Arg(args, 0);
            if (string.Equals(action, "open", StringComparison.OrdinalIgnoreCase))
            {
                InventoryGui.instance.Show();
            }
            else if (string.Equals(action, "close", StringComparison.OrdinalIgnoreCase))
            {
                InventoryGui.instance.Hide();
            }
            else
            {
                throw new Commands.UsageException();
            }

            host.Frame();
            Console.WriteLine(InventoryGui.IsVisible() ? "Inventory open." : "Inventory closed.");
        }
    }
}
