/*
 * Checks how the plugin copies vanilla resistance data onto the higher-tier belts: hauler belts at
 * tiers 3 and 4 get frost resistance, fighter belts also fire, and tier 2 gets none. Tests reshape
 * the vanilla prefab list passed to LoadGame to show which source is read and in what fallback
 * order, that an entry already present is not added twice, and that a missing source only warns.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace MegingjordProgression.Tests
{
    public class ResistanceTests
    {
        private static readonly HitData.DamageModPair Frost = new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant };
        private static readonly HitData.DamageModPair Fire = new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant };

        /// <summary>
        /// Reads the equip or consume effect of a named vanilla prefab so a test can change it
        /// before the plugin copies from it; the prefab must be in the list, or the GetComponent
        /// call throws on null.
        /// </summary>
        private static SE_Stats SourceEffect(List<GameObject> prefabs, string prefabName, bool consume)
        {
            ItemDrop.SharedData shared = prefabs.Find(p => p.name == prefabName).GetComponent<ItemDrop>().m_itemData.m_shared;
            return (SE_Stats)(consume ? shared.m_consumeStatusEffect : shared.m_equipStatusEffect);
        }

        [Fact]
        public void Tier3And4BeltsCopyFrostAndFightersAlsoFire()
        {
            using (var host = new Host())
            {
                host.LoadGame();

                Assert.Equal(new[] { Frost }, Host.Effect("MP_HaulerBeltT4").m_mods);
                // The copied frost entry also brings the ColdResistance attribute with it.
                Assert.Equal(StatusEffect.StatusAttribute.ColdResistance, Host.Effect("MP_HaulerBeltT4").m_attributes);
                Assert.Equal(new[] { Frost, Fire }, Host.Effect("MP_FighterBeltT3").m_mods);
                Assert.Empty(Host.Effect("MP_HaulerBeltT2").m_mods);
                Assert.Empty(Host.Effect("MP_FighterBeltT2").m_mods);
                Assert.Equal(StatusEffect.StatusAttribute.None, Host.Effect("MP_FighterBeltT2").m_attributes);
            }
        }

        [Fact]
        public void FrostFallsBackFromCapeWolfToCapeLoxToMead()
        {
            // VeryResistant sets this entry apart from the vanilla Resistant ones, so the result
            // shows which source was copied.
            var loxFrost = new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.VeryResistant };
            using (var host = new Host())
            {
                host.LoadGame(prefabs =>
                {
                    prefabs.RemoveAll(p => p.name == "CapeWolf");
                    // With CapeWolf gone, CapeLox is the next source for frost.
                    SourceEffect(prefabs, "CapeLox", false).m_mods[0] = loxFrost;
                });
                Assert.Equal(new[] { loxFrost }, Host.Effect("MP_HaulerBeltT3").m_mods);
            }

            using (var host = new Host())
            {
                host.LoadGame(prefabs =>
                {
                    prefabs.RemoveAll(p => p.name == "CapeWolf" || p.name == "CapeLox");
                    SourceEffect(prefabs, "MeadFrostResist", true).m_mods[0] = loxFrost;
                });
                Assert.Equal(new[] { loxFrost }, Host.Effect("MP_HaulerBeltT3").m_mods);
            }
        }

        [Fact]
        public void AnEntryAlreadyHeldIsNotAddedTwice()
        {
            using (var host = new Host())
            {
                // BarleyWine now holds a frost entry as well as its fire one, yet fighter tier 4
                // still ends with one Frost and one Fire.
                host.LoadGame(prefabs => SourceEffect(prefabs, "BarleyWine", true).m_mods.Add(Frost));

                Assert.Equal(new[] { Frost, Fire }, Host.Effect("MP_FighterBeltT4").m_mods);
            }
        }

        [Fact]
        public void AMissingSourceWarnsAndTheBeltStillRegisters()
        {
            using (var host = new Host())
            {
                // Removing every frost and fire source leaves tier 3 with no resistances, but a
                // warning per damage type is logged and its recipe remains.
                host.LoadGame(prefabs => prefabs.RemoveAll(p => p.name == "CapeWolf" || p.name == "CapeLox" || p.name == "MeadFrostResist" || p.name == "BarleyWine"));

                Assert.Contains("Fighter Belt Tier 3: could not locate vanilla Frost resistance data.", host.Log.ToString());
                Assert.Contains("Fighter Belt Tier 3: could not locate vanilla Fire resistance data.", host.Log.ToString());
                Assert.Empty(Host.Effect("MP_FighterBeltT3").m_mods);
                Assert.NotNull(Host.Recipe("MP_FighterBeltT3"));
            }
        }
    }
}
