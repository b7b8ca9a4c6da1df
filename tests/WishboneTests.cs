/*
 * Tests that a tier 3 hauler belt adds the game's Wishbone equip effect next to its own effect,
 * and that unequipping removes both. Other belts never get the Wishbone effect. WishboneEffect
 * reads the effect from the Wishbone prefab, so each check compares against that exact object.
 * Destroying the plugin must also remove the equip patch.
 */
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace MegingjordProgression.Tests
{
    public class WishboneTests
    {
        private static ItemDrop.ItemData Belt(string prefabName) => Host.Item(prefabName).m_itemData;

        private static StatusEffect WishboneEffect() =>
            PrefabManager.Instance.GetPrefab("Wishbone").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect;

        [Fact]
        public void Tier3HaulerGivesTheWishboneEffectWhileEquipped()
        {
            using (var host = new Host())
            {
                host.LoadGame();
                // A bare Humanoid starts with no effects, so m_statusEffects holds only what
                // equipping adds.
                Humanoid wearer = new GameObject("Player").AddComponent<Humanoid>();

                wearer.EquipItem(Belt("MP_HaulerBeltT3"));
                Assert.Contains(WishboneEffect(), wearer.m_statusEffects);
                Assert.Contains(Belt("MP_HaulerBeltT3").m_shared.m_equipStatusEffect, wearer.m_statusEffects);

                wearer.UnequipItem(Belt("MP_HaulerBeltT3"));
                // Empty proves that unequipping drops both the Wishbone effect and the belt's own
                // effect.
                Assert.Empty(wearer.m_statusEffects);

                // Lower tiers and fighter belts carry no detection effect.
                wearer.EquipItem(Belt("MP_HaulerBeltT2"));
                wearer.EquipItem(Belt("MP_FighterBeltT4"));
                Assert.DoesNotContain(WishboneEffect(), wearer.m_statusEffects);
            }
        }

        [Fact]
        public void DestroyingThePluginRemovesThePatch()
        {
            using (var host = new Host())
            {
                host.LoadGame();
                Humanoid wearer = new GameObject("Player").AddComponent<Humanoid>();

                // The plugin is destroyed before the equip, so the Wishbone effect must be absent
                // once the patch is gone.
                UnityEngine.Object.Destroy(host.Plugin);
                wearer.EquipItem(Belt("MP_HaulerBeltT3"));

                Assert.DoesNotContain(WishboneEffect(), wearer.m_statusEffects);
            }
        }
    }
}
