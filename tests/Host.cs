using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

        // The game loads its prefabs; a test may first take some away or change them.
        public void LoadGame(Action<List<GameObject>> change = null)
        {
            List<GameObject> prefabs = VanillaPrefabs.Create();
            change?.Invoke(prefabs);
            PrefabManager.Instance.LoadVanillaPrefabs(prefabs);
        }

        public static ItemDrop Item(string prefabName) =>
            ItemManager.Instance.Items.Single(i => i.ItemPrefab.name == prefabName).ItemDrop;

        public static SE_Stats Effect(string prefabName) => (SE_Stats)Item(prefabName).m_itemData.m_shared.m_equipStatusEffect;

        // A recipe's requirements as "1 BeltStrength, 20 Iron, 10 DeerHide", or null when there is none.
        public static string Recipe(string prefabName) =>
            ItemManager.Instance.Recipes.Where(r => r.Recipe.Item == prefabName)
                .Select(r => string.Join(", ", r.Recipe.Requirements.Select(q => q.Amount + " " + q.Item))).SingleOrDefault();

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Plugin);
            Directory.Delete(ConfigFolder, true);
        }
    }
}
