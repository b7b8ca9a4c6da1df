/*
 * Tests that belt settings read from a config file are clamped into their allowed ranges before
 * they reach status effects and recipes. They also check that editing a config entry during play
 * updates effects and descriptions at once. Each test calls LoadGame before reading any prefab and
 * disposes the Host through its using block.
 */
using BepInEx.Configuration;
using Xunit;

namespace MegingjordProgression.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PlayerValuesAreUsedAndKeptInsideTheirRanges()
        {
            // Each value hits a boundary: 300.5 lies in range and must survive unchanged, 5000
            // exceeds the carry limit, and -3 is below the speed minimum.
            string config = "[Hauler Belt]\nTier 1 Carry Weight Bonus = 300.5\nTier 2 Carry Weight Bonus = 5000\nTier 1 Movement Speed Bonus Percent = -3\n" +
                            "[Fighter Belt]\nTier 1 Armour Bonus = 7\n[Crafting]\nCraftingDifficulty = Impossible\n";
            using (var host = new Host(config))
            {
                host.LoadGame();

                Assert.Equal(300.5f, Host.Effect("MP_HaulerBelt").m_addMaxCarryWeight);
                // 5000 is capped at 1000.
                Assert.Equal(1000f, Host.Effect("MP_HaulerBeltT2").m_addMaxCarryWeight);
                // The negative percent is raised to 0, so the belt never slows its wearer.
                Assert.Equal(0f, Host.Effect("MP_HaulerBelt").m_speedModifier);
                Assert.Equal(7f, Host.Effect("MP_FighterBelt").m_addArmor);
                // A difficulty outside the list falls back to Normal.
                Assert.Equal("1 BeltStrength, 20 Iron, 10 DeerHide", Host.Recipe("MP_HaulerBelt"));
                // The clamped value is written back to the config file, so the player sees 1000
                // instead of 5000.
                Assert.Contains("Tier 2 Carry Weight Bonus = 1000", System.IO.File.ReadAllText(host.ConfigFile));
            }
        }

        [Fact]
        public void ChangingAStatWhileTheGameRunsUpdatesTheBelts()
        {
            using (var host = new Host())
            {
                host.LoadGame();
                host.Plugin.Config.TryGetEntry("Hauler Belt", "Tier 3 Movement Speed Bonus Percent", out ConfigEntry<float> speed);
                host.Plugin.Config.TryGetEntry("Fighter Belt", "Tier 4 Armour Bonus", out ConfigEntry<int> armour);
                host.Plugin.Config.TryGetEntry("Fighter Belt", "Tier 4 Health Regen Bonus Percent", out ConfigEntry<float> regen);

                speed.Value = 25f;
                armour.Value = 150;
                regen.Value = 50f;

                // Percent settings are divided by 100, so 25 becomes a 0.25 speed modifier.
                Assert.Equal(0.25f, Host.Effect("MP_HaulerBeltT3").m_speedModifier, 5);
                // 150 is above the armour cap and is held at 100.
                Assert.Equal(100f, Host.Effect("MP_FighterBeltT4").m_addArmor);
                // Regen percent becomes a multiplier: 1 + 50 / 100 = 1.5.
                Assert.Equal(1.5f, Host.Effect("MP_FighterBeltT4").m_healthRegenMultiplier, 5);
                // The description is rebuilt from the clamped values, so it reads +100 Armour
                // rather than +150.
                Assert.Equal("A specialist combat belt. +100 Armour, +50% Health Regeneration, and +350 Carry Weight. Grants Frost and Fire resistance while equipped.",
                    Host.Item("MP_FighterBeltT4").m_itemData.m_shared.m_description);
                Assert.Contains("unequip and re-equip it", host.Log.ToString());
            }
        }
    }
}
