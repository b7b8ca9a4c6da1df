using System;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using MegingjordProgression;
using UnityEngine;
using Xunit;

// The stand-ins keep the game's state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MegingjordProgression.Tests
{
    // A fresh game session for each test: its own config folder and log, the loader's way of
    // loading the plugin, and the game's way of loading its prefabs.
    public sealed class Host : IDisposable
    {
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "mp-tests-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Log = new StringWriter();
        public Plugin Plugin;

        public Host(string configText = null)
        {
            Directory.CreateDirectory(ConfigFolder);
            if (configText != null)
                File.WriteAllText(ConfigFile, configText);
            Paths.ConfigPath = ConfigFolder;
            BepInEx.Logging.Logger.Output = Log;
            PrefabManager.Instance = new PrefabManager();
            ItemManager.Instance = new ItemManager();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public string ConfigFile => Path.Combine(ConfigFolder, "renvevan.megingjordprogression.cfg");

        public void LoadGame() => PrefabManager.Instance.LoadVanillaPrefabs(VanillaPrefabs.Create());

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Plugin);
            Directory.Delete(ConfigFolder, true);
        }
    }
}
