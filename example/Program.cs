// The host's part, standing in for the game with the loader in it: it loads the plugin, loads the
// game's prefabs, prints what the plugin registered and unloads the plugin.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using MegingjordProgression;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        // The first argument, when given, replaces the settings folder; otherwise BepInEx/config
        // is used, relative to the working directory.
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        PrefabManager.Instance.LoadVanillaPrefabs(VanillaPrefabs.Create());

        Console.WriteLine();
        foreach (var item in ItemManager.Instance.Items)
        {
            ItemDrop.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // The cast assumes every registered item's equip effect is an SE_Stats; any other type
            // throws here.
            var effect = (SE_Stats)shared.m_equipStatusEffect;
            Sprite icon = item.ItemDrop.m_itemData.GetIcon();
            Console.WriteLine(item.ItemPrefab.name + ": " + shared.m_name);
            Console.WriteLine("  " + shared.m_description);
            Console.WriteLine("  carry +" + effect.m_addMaxCarryWeight + ", speed +" + effect.m_speedModifier + ", armour +" + effect.m_addArmor +
                              ", health regen x" + effect.m_healthRegenMultiplier);
            Console.WriteLine("  resistances: [" + string.Join(", ", effect.m_mods) + "], attributes: " + effect.m_attributes +
                              "; icon " + icon.name + " " + icon.rect.width + "x" + icon.rect.height);
        }
        foreach (var recipe in ItemManager.Instance.Recipes.Select(r => r.Recipe))
        {
            string requirements = string.Join(", ", recipe.Requirements.Select(r => r.Amount + " " + r.Item));
            Console.WriteLine(recipe.Name + " at " + recipe.CraftingStation + " level " + recipe.MinStationLevel + ": " +
                              (requirements.Length > 0 ? requirements : "free"));
        }
        Console.WriteLine();

        UnityEngine.Object.Destroy(plugin);
    }
}
