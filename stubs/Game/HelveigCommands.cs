// The stand-in game's look around: the creatures in the world with their health, so a hit on one can be seen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace StandInGame
{
    internal static class HelveigCommands
    {
        [Command("creatures", "", "lists the living creatures with their health and distance")]
        private static void Creatures(GameHost host, string[] args)
        {
            Player player = host.Player;
            List<Character> creatures = Character.GetAllCharacters()
                .Where(c => !(c is Player) && !c.IsDead())
                .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position))
                .ToList();
            foreach (Character creature in creatures)
            {
                Console.WriteLine(creature.gameObject.name.Replace("(Clone)", string.Empty)
                    + " health " + creature.GetHealth().ToString("0.#", CultureInfo.InvariantCulture)
                    + "/" + creature.GetMaxHealth().ToString("0.#", CultureInfo.InvariantCulture)
                    + ", " + Vector3.Distance(creature.transform.position, player.transform.position).ToString("0.#", CultureInfo.InvariantCulture) + " m"
                    + (creature.IsTamed() ? ", tamed" : string.Empty));
            }

            if (creatures.Count == 0)
            {
                Console.WriteLine("No creatures.");
            }
        }
    }
}
