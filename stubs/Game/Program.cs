// The stand-in game program: starts the world with the plug-in, then reads typed commands
// from standard input, one a line, until quit or the end of input.
using System;
using System.IO;

namespace StandInGame
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string configPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            using GameHost host = GameHost.Start(configPath);
            Console.Write(host.StartupLog);
            Console.WriteLine("Stand-in game ready. Config folder: " + host.ConfigPath + ". Type help for the commands.");
            string line;
            while (!host.QuitRequested && (line = Console.ReadLine()) != null)
            {
                Console.Write(host.Run(line));
            }

            return 0;
        }
    }
}
