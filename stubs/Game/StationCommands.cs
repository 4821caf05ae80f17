// Typed commands for crafting stations and networked objects: standing at a station, repairing
// worn gear there, and the network scene's instance table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StandInGame
{
    internal static class StationCommands
    {
        private static readonly FieldInfo InstancesField = typeof(ZNetScene).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic);

        private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

        [Command("station", "<name> <level>", "builds that crafting station (forge, piece_workbench) beside the player at that level and uses it")]
        private static void Station(GameHost host, string[] args)
        {
            string name = Commands.Arg(args, 0);
            int level = (int)Commands.ParseFloat(args, 1);
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null || prefab.GetComponent<CraftingStation>() == null)
            {
                Console.WriteLine("No crafting station " + name + ".");
                return;
            }

            Player player = host.Player;
            CraftingStation previous = player.GetCurrentCraftingStation();
            if (previous != null)
            {
                ZNetScene.instance.Destroy(previous.gameObject);
            }

            GameObject built = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.right * 2f, player.transform.rotation);
            CraftingStation station = built.GetComponent<CraftingStation>();
            station.SetLevel(level);
            player.SetCraftingStation(station);
            Console.WriteLine("At " + Localize(station.m_name) + " level " + station.GetLevel() + ".");
        }

        [Command("repair", "", "repairs every worn item the current crafting station can repair")]
        private static void Repair(GameHost host, string[] args)
        {
            InventoryGui gui = InventoryGui.instance;
            CraftingStation station = host.Player.GetCurrentCraftingStation();
            if (!gui.HaveRepairableItems())
            {
                Console.WriteLine(station == null
                    ? "Nothing repaired: you are at no crafting station."
                    : "Nothing can be repaired at " + Localize(station.m_name) + " level " + station.GetLevel() + ".");
                return;
            }

            foreach (ItemDrop.ItemData item in gui.RepairAll())
            {
                Console.WriteLine("Repaired " + ItemCommands.Describe(item));
            }
        }

        [Command("scene", "", "counts the network scene's instances, its stale entries (destroyed views) and the live ZDOs")]
        private static void Scene(GameHost host, string[] args)
        {
            Dictionary<ZDO, ZNetView> instances = (Dictionary<ZDO, ZNetView>)InstancesField.GetValue(ZNetScene.instance);
            int stale = instances.Count(pair => pair.Value == null || pair.Value.GetZDO() == null);
            Console.WriteLine("Networked instances: " + instances.Count + ", stale entries: " + stale + ", ZDOs: " + ZDOMan.instance.GetObjectCount() + ".");
        }
    }
}
