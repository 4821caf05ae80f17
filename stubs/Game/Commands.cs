// The stand-in game's typed commands: one a line, each a thin call into the stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StandInGame
{
    /// <summary>Marks a static method (GameHost host, string[] args) as a typed command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string name, string usage, string help)
        {
            Name = name;
            Usage = usage;
            Help = help;
        }

        public string Name { get; }
        public string Usage { get; }
        public string Help { get; }
    }

    /// <summary>Marks a static method (GameHost host) that adds lines to the status command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class StatusPartAttribute : Attribute
    {
    }

    internal static partial class Commands
    {
        private static readonly Dictionary<string, (CommandAttribute Info, MethodInfo Method)> Known =
            typeof(Commands).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(method => (Info: method.GetCustomAttribute<CommandAttribute>(), Method: method))
                .Where(pair => pair.Info != null)
                .ToDictionary(pair => pair.Info.Name, pair => pair, StringComparer.OrdinalIgnoreCase);

        internal static void Execute(GameHost host, string line)
        {
            string[] words = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            if (!Known.TryGetValue(words[0], out (CommandAttribute Info, MethodInfo Method) command))
            {
                Console.WriteLine("Unknown command: " + words[0] + ". Type help for the list.");
                return;
            }

            try
            {
                command.Method.Invoke(null, new object[] { host, words.Skip(1).ToArray() });
            }
            catch (TargetInvocationException exception) when (exception.InnerException is UsageException)
            {
                Console.WriteLine("Usage: " + command.Info.Name + " " + command.Info.Usage);
            }
        }

        internal sealed class UsageException : Exception
        {
        }

        internal static float ParseFloat(string[] args, int index)
        {
            if (index >= args.Length || !float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                throw new UsageException();
            }

            return value;
        }

        internal static string Arg(string[] args, int index)
        {
            if (index >= args.Length)
            {
                throw new UsageException();
            }

            return args[index];
        }

        [Command("help", "", "lists the commands")]
        private static void Help(GameHost host, string[] args)
        {
            foreach ((CommandAttribute info, MethodInfo _) in Known.Values.OrderBy(pair => pair.Info.Name, StringComparer.Ordinal))
            {
                Console.WriteLine((info.Name + " " + info.Usage).TrimEnd().PadRight(36) + info.Help);
            }
        }

        [Command("wait", "<seconds>", "runs frames for that many seconds")]
        private static void Wait(GameHost host, string[] args)
        {
            host.Wait(ParseFloat(args, 0));
        }

        [Command("quit", "", "leaves the game")]
        private static void Quit(GameHost host, string[] args)
        {
            host.QuitRequested = true;
        }

        [Command("status", "", "prints the player's health, stamina, eitr and status effects")]
        private static void Status(GameHost host, string[] args)
        {
            Player player = host.Player;
            if (player == null)
            {
                Console.WriteLine("No local player.");
                return;
            }

            Console.WriteLine("Health: " + player.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + "/" + player.GetMaxHealth().ToString("0.#", CultureInfo.InvariantCulture));
            Console.WriteLine("Stamina: " + player.GetStamina().ToString("0.#", CultureInfo.InvariantCulture) + "/" + player.GetMaxStamina().ToString("0.#", CultureInfo.InvariantCulture));
            Console.WriteLine("Eitr: " + player.GetEitr().ToString("0.#", CultureInfo.InvariantCulture) + "/" + player.GetMaxEitr().ToString("0.#", CultureInfo.InvariantCulture));
            foreach (MethodInfo part in typeof(Commands).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(method => method.GetCustomAttribute<StatusPartAttribute>() != null))
            {
                part.Invoke(null, new object[] { host });
            }
        }
    }
}
