// Stand-in for the Jotunn modding library: recipe configs, the custom entities that wrap what a mod
// adds, the prefab manager that holds the game's prefabs and their clones, and the item manager that
// keeps what was added so that the host can read it back.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
    }

    public class RecipeConfig
    {
        public string Name;
        public string Item;
        public int Amount;
        public string CraftingStation;
        public int MinStationLevel;
        public List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(string item, int amount, int amountPerLevel)
        {
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = amountPerLevel });
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab?.GetComponent<ItemDrop>();
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Recipe = recipeConfig;
        }

        public RecipeConfig Recipe { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        // The host makes a new one for each game session.
        public static PrefabManager Instance { get; set; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Host side: the game has loaded its prefabs.
        public void LoadVanillaPrefabs(IEnumerable<GameObject> vanillaPrefabs)
        {
            foreach (GameObject prefab in vanillaPrefabs)
                prefabs[prefab.name] = prefab;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
                return null;
            GameObject clone = UnityEngine.Object.Instantiate(basePrefab);
            clone.name = name;
            prefabs[name] = clone;
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; set; } = new ItemManager();

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();
        public List<CustomRecipe> Recipes { get; } = new List<CustomRecipe>();

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect) =>
            Add(StatusEffects, customStatusEffect, customStatusEffect?.StatusEffect?.name, s => s.StatusEffect.name);

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemDrop == null || !Add(Items, customItem, customItem.ItemPrefab.name, i => i.ItemPrefab.name))
                return false;
            // As the game's item database does, the item data points at the prefab it drops as.
            customItem.ItemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe) =>
            Add(Recipes, customRecipe, customRecipe?.Recipe?.Name, r => r.Recipe.Name);

        // A null entry, an entry without a name, or a name already added is refused.
        private static bool Add<T>(List<T> list, T entry, string name, Func<T, string> nameOf)
        {
            if (entry == null || string.IsNullOrEmpty(name) || list.Any(e => nameOf(e) == name))
                return false;
            list.Add(entry);
            return true;
        }
    }
}
