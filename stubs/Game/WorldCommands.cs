// Typed commands for the world: creatures, their loot, hits on the player and the pets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EpicLoot;
using UnityEngine;

namespace StandInGame
{
    /// <summary>
    /// Console commands that act on the world's living non-player creatures, found through
    /// Character.GetAllCharacters and ordered by distance from the player. Kill picks the nearest
    /// creature whose name, with "(Clone)" removed, matches the prefab, ignoring case; if there is
    /// none, it spawns one 12 m ahead. It then gives that creature a huge blunt hit and prints the
    /// items that Epic Loot's LootRoller spawns at the creature's last position, including rarity
    /// and set. Hurt reads the player's health only after one host frame has run.
    /// </summary>
    internal static class WorldCommands
    {
        private static string Name(Character character) => character.gameObject.name.Replace("(Clone)", string.Empty);

        private static Character FindCharacter(string prefab) =>
            Character.GetAllCharacters()
                .Where(c => !(c is Player) && !c.IsDead() && string.Equals(Name(c), prefab, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position))
                .FirstOrDefault();

        [Command("spawn", "<prefab> [level]", "places a creature 12 m in front of the player")]
        private static void Spawn(GameHost host, string[] args)
        {
            string prefab = Commands.Arg(args, 0);
            int level = args.Length > 1 ? (int)Commands.ParseFloat(args, 1) : 1;
            Character character = World.Spawn(prefab, level, 12f);
            Console.WriteLine(character == null ? "No creature prefab " + prefab + "." : "Spawned " + prefab + " (level " + level + ").");
        }

        [Command("kill", "<prefab>", "kills the nearest such creature (spawning one if none) and lists Epic Loot's drops")]
        private static void Kill(GameHost host, string[] args)
        {
            string prefab = Commands.Arg(args, 0);
            Character target = FindCharacter(prefab) ?? World.Spawn(prefab, 1, 12f);
            if (target == null)
            {
                Console.WriteLine("No creature prefab " + prefab + ".");
                return;
            }

            Vector3 dropPoint = target.transform.position;
            HitData hit = new HitData();
            // Far more than the creature's health, so no damage reduction (a scaled pet's) can keep it alive.
            hit.m_damage.m_blunt = 1E+10f;
            hit.SetAttacker(host.Player);
            target.Damage(hit);
            Console.WriteLine(prefab + " died.");
            List<GameObject> drops = LootRoller.RollLootTableAndSpawnObjects(prefab, target.GetLevel(), dropPoint);
            foreach (GameObject drop in drops)
            {
                ItemDrop.ItemData item = drop.GetComponent<ItemDrop>().m_itemData;
                MagicItem magicItem = item.GetMagicItem();
                Console.WriteLine("Drop: " + drop.name.Replace("(Clone)", string.Empty) + " " + item.GetDisplayName()
                    + (magicItem == null ? string.Empty : " [" + magicItem.Rarity + (string.IsNullOrEmpty(magicItem.SetID) ? string.Empty : ", set " + magicItem.SetID) + "]"));
            }

            if (drops.Count == 0)
            {
                Console.WriteLine("No drops.");
            }
        }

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
                Console.WriteLine(Name(creature)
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

        [Command("hurt", "<amount>", "the nearest enemy (blockable) or the world hits the player for that much slash damage")]
        private static void Hurt(GameHost host, string[] args)
        {
            float amount = Commands.ParseFloat(args, 0);
            Player player = host.Player;
            Character attacker = Character.GetAllCharacters()
                .Where(c => c != player && !c.IsDead() && BaseAI.IsEnemy(c, player))
                .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position))
                .FirstOrDefault();
            HitData hit = new HitData();
            hit.m_damage.m_slash = amount;
            hit.m_point = player.GetCenterPoint();
            if (attacker != null)
            {
                hit.SetAttacker(attacker);
                hit.m_blockable = true;
            }

            float before = player.GetHealth();
            player.Damage(hit);
            host.Frame();
            Console.WriteLine((attacker != null ? Name(attacker) : "Something") + " hits you for " + amount.ToString("0.#", CultureInfo.InvariantCulture)
                + ": health " + before.ToString("0.#", CultureInfo.InvariantCulture) + " -> " + player.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + ".");
        }

        [Command("pets", "", "lists the tamed creatures with their health, target and follow target")]
        private static void Pets(GameHost host, string[] args)
        {
            List<Character> pets = Character.GetAllCharacters().Where(c => !(c is Player) && !c.IsDead() && c.IsTamed()).ToList();
            foreach (Character pet in pets)
            {
                BaseAI ai = pet.GetComponent<BaseAI>();
                Character target = ai != null ? ai.GetTargetCreature() : null;
                GameObject follow = ai is MonsterAI monsterAI ? monsterAI.GetFollowTarget() : null;
                Console.WriteLine(Name(pet) + " health " + pet.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + "/" + pet.GetMaxHealth().ToString("0.#", CultureInfo.InvariantCulture)
                    + ", target " + (target != null ? Name(target) : "none") + ", following " + (follow != null ? follow.name : "nobody"));
            }

            if (pets.Count == 0)
            {
                Console.WriteLine("No pets.");
            }
        }
    }
}
