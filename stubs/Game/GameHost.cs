// The stand-in game's host: prepares the config folder, builds the world, loads the plug-in the
// way BepInEx's chainloader does, spawns the local player and runs typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace StandInGame
{
    public sealed class GameHost : IDisposable
    {
        private const float FrameTime = 0.05f;

        private GameHost(string configPath)
        {
            ConfigPath = configPath;
        }

        /// <summary>The prepared folder that BepInEx's Paths.ConfigPath points at.</summary>
        public string ConfigPath { get; }

        public BaseUnityPlugin Plugin { get; private set; }

        public Player Player => Player.m_localPlayer;

        public bool QuitRequested { get; internal set; }

        /// <summary>What the start printed (the plug-in's load lines among it).</summary>
        public string StartupLog { get; private set; }

        /// <summary>
        /// Copies the shipped config/ files into configPath (a new temporary folder when null),
        /// builds the world, loads the plug-in and spawns the local player.
        /// </summary>
        public static GameHost Start(string configPath = null)
        {
            configPath = configPath ?? Path.Combine(Path.GetTempPath(), "EpicLootRaritySetsGame-" + Guid.NewGuid().ToString("N"));
            PrepareConfig(configPath);
            EngineLoop.Reset();
            Paths.ConfigPath = configPath;

            GameHost host = new GameHost(configPath);
            host.StartupLog = host.Capture(() =>
            {
                World.Build();
                host.Plugin = LoadPlugin();
                World.SpawnPlayer();
                EngineLoop.RunFrame(FrameTime);
            });
            return host;
        }

        private static void PrepareConfig(string configPath)
        {
            string shipped = Path.Combine(AppContext.BaseDirectory, "config");
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(configPath, Path.GetRelativePath(shipped, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>As the chainloader does: finds the BaseUnityPlugin with [BepInPlugin] and adds it to a new GameObject, so Awake runs.</summary>
        private static BaseUnityPlugin LoadPlugin()
        {
            Assembly assembly = Assembly.Load(new AssemblyName("EpicLootRaritySets"));
            Type pluginType = assembly.GetTypes().First(type =>
                typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null);
            GameObject manager = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        /// <summary>Runs one typed command and returns what it printed.</summary>
        public string Run(string line) => Capture(() => Commands.Execute(this, line));

        private string Capture(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }

            return captured.ToString();
        }

        /// <summary>Runs frames for the given number of seconds.</summary>
        public void Wait(float seconds) => EngineLoop.Wait(seconds, FrameTime);

        /// <summary>Runs one frame.</summary>
        public void Frame() => EngineLoop.RunFrame(FrameTime);

        public void Dispose()
        {
            // The player logs out first, while the plug-in's hooks still stand.
            if (Player != null)
            {
                UnityEngine.Object.DestroyImmediate(Player.gameObject);
            }

            if (Plugin != null)
            {
                UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
                Plugin = null;
            }

            EngineLoop.Reset();
        }
    }
}
