// Does BepInEx's part and no more: lays out a BepInEx folder, loads the other plugins found in
// its plugins/ folder, adds Plugin to a GameObject so Awake runs, steps a few frames and exits.
// What it prints is the plugin's log.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace DungeonSizeLimiter.Example
{
    public static class Loader
    {
        /// <summary>Points BepInEx at root/BepInEx, creating config/ and plugins/.</summary>
        public static void LayOut(string root)
        {
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
        }

        /// <summary>
        /// Loads every assembly in plugins/ and starts the BepInEx plugins among them, then
        /// starts this plugin, as BepInEx does once its soft dependencies are loaded.
        /// </summary>
        public static Plugin Start()
        {
            // BepInEx keeps its plugins on one object that survives scene loads.
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly asm = Assembly.LoadFrom(dll);
                foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    manager.AddComponent(t);
                }
            }
            return manager.AddComponent<Plugin>();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "dsl-example-" + Guid.NewGuid().ToString("N"));
            Loader.LayOut(root);
            Console.WriteLine($"BepInEx folder: {Paths.BepInExRootPath}");
            Loader.Start();
            for (int i = 0; i < 10; i++) EngineLoop.Step();
            return 0;
        }
    }
}
