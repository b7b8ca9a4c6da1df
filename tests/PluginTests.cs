/*
 * Drives the plugin through a test host and checks what it registers: the eight belts and their
 * forge recipes, the settings file and log lines written on load, each belt's stats, tooltip and
 * embedded icon, and how crafting difficulty and debug toggles change costs. It also checks that
 * registration waits for the vanilla prefabs, runs once, and copes with a belt whose item cannot
 * be added. Each test builds a Host, optionally seeded with settings text, calls LoadGame to
 * supply the prefabs, and reads back through ItemManager and the Host helpers.
 */
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace MegingjordProgression.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Listed in the order the tests expect registration: hauler tiers 1 to 4, then fighter
        /// tiers 1 to 4; Assert.Equal compares that order too.
        /// </summary>
        private static readonly string[] Belts =
        {
            "MP_HaulerBelt", "MP_HaulerBeltT2", "MP_HaulerBeltT3", "MP_HaulerBeltT4",
            "MP_FighterBelt", "MP_FighterBeltT2", "MP_FighterBeltT3", "MP_FighterBeltT4"
        };

        [Fact]
        public void RegistersAllEightBeltsWithTheirRecipes()
        {
            using (var host = new Host())
            {
                host.LoadGame();

                Assert.Equal(Belts, ItemManager.Instance.Items.Select(i => i.ItemPrefab.name));
                Assert.Equal(Belts.Select(b => "Recipe_" + b), ItemManager.Instance.Recipes.Select(r => r.Recipe.Name));
                Assert.All(ItemManager.Instance.Recipes, r => Assert.Equal("forge", r.Recipe.CraftingStation));
            }
        }

        [Fact]
        public void LoadWritesTheSettingsAndWaitsForThePrefabs()
        {
            using (var host = new Host())
            {
                string config = File.ReadAllText(host.ConfigFile);
                // The section headers come out in ordinal name order, matching the settings stub's
                // Save, so the debug section lands last.
                Assert.Equal(new[] { "[Crafting]", "[Fighter Belt]", "[Hauler Belt]", "[ZZZ - Debug]" },
                    config.Split('\n').Where(l => l.StartsWith("[")).Select(l => l.Trim()));
                Assert.Contains("Tier 1 Carry Weight Bonus = 250", config);
                Assert.Contains("Megingjord Progression: starting.", host.Log.ToString());
                Assert.Contains("Debug mode: disabled", host.Log.ToString());
                Assert.Contains("Crafting difficulty: Normal", host.Log.ToString());
                // Nothing is registered before LoadGame, since the plugin waits for the vanilla
                // prefabs.
                Assert.Empty(ItemManager.Instance.Items);
            }
        }

        [Fact]
        public void HaulerBeltsCarryAndSpeedUpAndUpgradeFromThePreviousTier()
        {
            using (var host = new Host())
            {
                host.LoadGame();

                ItemDrop.SharedData shared = Host.Item("MP_HaulerBelt").m_itemData.m_shared;
                Assert.Equal("Hauler Belt", shared.m_name);
                Assert.Equal("An upgraded belt for carrying heavy loads.", shared.m_description);
                Assert.Equal(250f, Host.Effect("MP_HaulerBelt").m_addMaxCarryWeight);
                Assert.Equal(0.05f, Host.Effect("MP_HaulerBelt").m_speedModifier, 5);
                Assert.Equal("1 BeltStrength, 20 Iron, 10 DeerHide", Host.Recipe("MP_HaulerBelt"));
                // Each tier upgrades from the tier below at 1 each, and tier 3 also takes one
                // Wishbone.
                Assert.Equal("1 MP_HaulerBeltT2, 20 BlackMetal, 10 LoxPelt, 1 Wishbone", Host.Recipe("MP_HaulerBeltT3"));
                Assert.Equal("1 MP_HaulerBeltT3, 20 FlametalNew, 10 AskHide", Host.Recipe("MP_HaulerBeltT4"));
            }
        }

        [Fact]
        public void FighterBeltsDescribeTheirNumbersAndShowTheirIcon()
        {
            using (var host = new Host())
            {
                host.LoadGame();

                SE_Stats effect = Host.Effect("MP_FighterBeltT2");
                Assert.Equal(250f, effect.m_addMaxCarryWeight);
                Assert.Equal(4f, effect.m_addArmor);
                Assert.Equal(1.1f, effect.m_healthRegenMultiplier, 5);
                // A regeneration multiplier of 1.1 is shown as +10% in the tooltip, and the item
                // description is a fixed sentence followed by that same tooltip.
                Assert.Equal("+4 Armour, +10% Health Regeneration, and +250 Carry Weight.", effect.m_tooltip);
                Assert.Equal("A specialist combat belt. " + effect.m_tooltip, Host.Item("MP_FighterBeltT2").m_itemData.m_shared.m_description);
                Assert.Equal("FighterBeltTier2.png", effect.m_icon.name);
                Assert.Equal("1 MP_FighterBeltT3, 8 Eitr, 10 BlackMarble, 4 ScaleHide", Host.Recipe("MP_FighterBeltT4"));
            }
        }

        [Fact]
        public void EachBeltShowsItsOwnEmbeddedIcon()
        {
            using (var host = new Host())
            {
                host.LoadGame();

                Sprite icon = Host.Item("MP_HaulerBeltT4").m_itemData.GetIcon();
                Assert.Equal("HaulerBeltTier4.png", icon.name);
                Assert.Equal(64f, icon.rect.width);
                Assert.Equal(Belts.Length, Belts.Select(b => Host.Item(b).m_itemData.GetIcon().name).Distinct().Count());

                // A missing icon is reported, and the caller then keeps the vanilla icon.
                object missing = typeof(Plugin).GetMethod("LoadIcon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(host.Plugin, new object[] { "Missing.png" });
                // LoadIcon is private, so it is reached by reflection; the logged name carries the
                // MegingjordProgression.Assets prefix before the file name.
                Assert.Null(missing);
                Assert.Contains("[Error:Renvevan's Megingjord Progression] Could not find embedded icon: MegingjordProgression.Assets.Missing.png", host.Log.ToString());
            }
        }

        /// <summary>
        /// Normal costs 20 BlackMetal, 10 LoxPelt for hauler tier 3 and 8 Eitr, 10 BlackMarble, 4
        /// ScaleHide for fighter tier 4; Easy halves these to 10, 5 and 4, 5, 2, Hard doubles them
        /// to 40, 20 and 16, 20, 8, while the Wishbone and the belt being upgraded stay at 1.
        /// </summary>
        [Theory]
        [InlineData("Easy", "1 MP_HaulerBeltT2, 10 BlackMetal, 5 LoxPelt, 1 Wishbone", "1 MP_FighterBeltT3, 4 Eitr, 5 BlackMarble, 2 ScaleHide")]
        [InlineData("Hard", "1 MP_HaulerBeltT2, 40 BlackMetal, 20 LoxPelt, 1 Wishbone", "1 MP_FighterBeltT3, 16 Eitr, 20 BlackMarble, 8 ScaleHide")]
        public void CraftingDifficultyScalesEveryCostButTheWishbone(string difficulty, string haulerT3, string fighterT4)
        {
            // The settings text is in the [Section] and Key = value form the configuration stub
            // reads.
            using (var host = new Host("[Crafting]\nCraftingDifficulty = " + difficulty + "\n"))
            {
                host.LoadGame();

                Assert.Equal(haulerT3, Host.Recipe("MP_HaulerBeltT3"));
                Assert.Equal(fighterT4, Host.Recipe("MP_FighterBeltT4"));
            }
        }

        [Fact]
        public void DebugModeMakesTheRecipesFree()
        {
            // Debug mode with all three free toggles gives every recipe, including one for the
            // Megingjord itself, no requirements, so Host.Recipe returns an empty string.
            using (var host = new Host("[ZZZ - Debug]\nDebugMode = true\nEnableFreeMegingjord = true\nEnableFreeHaulerBelts = true\nEnableFreeFighterBelts = true\n"))
            {
                host.LoadGame();

                Assert.Equal(string.Empty, Host.Recipe("BeltStrength"));
                Assert.All(Belts, b => Assert.Equal(string.Empty, Host.Recipe(b)));
            }
        }

        [Fact]
        public void FreeRecipeTogglesAreIgnoredWithoutDebugMode()
        {
            using (var host = new Host("[ZZZ - Debug]\nEnableFreeMegingjord = true\nEnableFreeHaulerBelts = true\nEnableFreeFighterBelts = true\n"))
            {
                host.LoadGame();

                Assert.Contains("[Warning:Renvevan's Megingjord Progression] One or more free-recipe toggles are true", host.Log.ToString());
                // Without debug mode the toggles only raise a warning: no Megingjord recipe
                // exists, so Host.Recipe returns null, and tier 1 belts keep their normal cost.
                Assert.Null(Host.Recipe("BeltStrength"));
                Assert.Equal("1 BeltStrength, 20 Iron, 10 DeerHide", Host.Recipe("MP_HaulerBelt"));
                Assert.Equal("1 BeltStrength, 20 Iron, 10 DeerHide", Host.Recipe("MP_FighterBelt"));
            }
        }

        [Fact]
        public void RegistrationNeedsTheMegingjordAndRunsOnce()
        {
            using (var host = new Host())
            {
                // Removing BeltStrength from the prefabs makes registration fail before any item
                // or status effect is added.
                host.LoadGame(prefabs => prefabs.RemoveAll(p => p.name == "BeltStrength"));
                Assert.Contains("[Error:Renvevan's Megingjord Progression] Could not find vanilla Megingjord.", host.Log.ToString());
                Assert.Empty(ItemManager.Instance.Items);
                Assert.Empty(ItemManager.Instance.StatusEffects);

                // The failed attempt used up the one registration, so the event raised again does nothing.
                host.LoadGame();
                Assert.Empty(ItemManager.Instance.Items);
            }

            using (var host = new Host())
            {
                host.LoadGame();
                // A second LoadGame on a host that already registered adds nothing, so the success
                // line appears exactly once.
                host.LoadGame();
                Assert.Single(host.Log.ToString().Split('\n'), l => l.Contains("Hauler Belt registered successfully."));
                Assert.DoesNotContain("[Error:", host.Log.ToString());
            }
        }

        [Fact]
        public void UnloadingBeforeThePrefabsRegistersNothing()
        {
            using (var host = new Host())
            {
                // The plugin is destroyed before any prefabs load, and the later LoadGame must
                // then register nothing.
                Object.Destroy(host.Plugin);
                host.LoadGame();

                Assert.Empty(ItemManager.Instance.Items);
            }
        }

        [Fact]
        public void ABeltWhoseItemRegistrationFailsGetsNoRecipeAndNoLiveRefresh()
        {
            using (var host = new Host())
            {
                var taken = new GameObject("MP_HaulerBeltT2");
                taken.AddComponent<ItemDrop>();
                // An item already named MP_HaulerBeltT2 makes the plugin's own tier 2 item fail to
                // register.
                ItemManager.Instance.AddItem(new CustomItem(taken, false));
                host.LoadGame();

                Assert.Contains("Hauler Belt Tier 2: item registration failed.", host.Log.ToString());
                Assert.Null(Host.Recipe("MP_HaulerBeltT2"));
                // Tier 3 still gets its recipe, even though it upgrades from the tier 2 belt that
                // failed.
                Assert.NotNull(Host.Recipe("MP_HaulerBeltT3"));

                host.Plugin.Config.TryGetEntry("Hauler Belt", "Tier 2 Carry Weight Bonus", out BepInEx.Configuration.ConfigEntry<float> carry);
                carry.Value = 900f;
                var orphan = (SE_Stats)ItemManager.Instance.StatusEffects.Single(s => s.StatusEffect.name == "MP_HaulerBeltT2_Effect").StatusEffect;
                // Changing the tier 2 carry setting to 900 leaves the orphaned effect at the 350
                // it was built with, because a belt that failed to register is not refreshed.
                Assert.Equal(350f, orphan.m_addMaxCarryWeight);
            }
        }
    }
}
