using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MegingjordProgression
{
    /// <summary>
    /// Tier 3 and Tier 4 Hauler Belts promise the Wishbone's detection effect. The belt's own equip
    /// effect is its SE_Stats, so the Wishbone's equip effect is added beside it while the belt is
    /// worn. Plugin.Awake applies this class through PatchAll and OnDestroy removes it again.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid))]
    internal static class WishboneDetectionPatch
    {
        private static bool missingWishboneWarned;

        [HarmonyPostfix]
        [HarmonyPatch(nameof(Humanoid.EquipItem))]
        private static void EquipItemPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (__result && IsWishboneHaulerBelt(item))
                __instance.AddStatusEffect(GetWishboneEffect());
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(Humanoid.UnequipItem))]
        private static void UnequipItemPostfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (IsWishboneHaulerBelt(item))
                __instance.RemoveStatusEffect(GetWishboneEffect());
        }

        // These are the same prefab names that RegisterHauler gives the Wishbone description to.
        private static bool IsWishboneHaulerBelt(ItemDrop.ItemData item)
        {
            string prefabName = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return prefabName == "MP_HaulerBeltT3" || prefabName == "MP_HaulerBeltT4";
        }

        // The effect is read from the vanilla Wishbone, as the resistance copy reads the capes, so
        // the belt detects exactly what the Wishbone does.
        private static StatusEffect GetWishboneEffect()
        {
            GameObject wishbone = PrefabManager.Instance.GetPrefab("Wishbone");
            ItemDrop wishboneDrop = wishbone != null ? wishbone.GetComponent<ItemDrop>() : null;
            StatusEffect effect = wishboneDrop != null ? wishboneDrop.m_itemData.m_shared.m_equipStatusEffect : null;
            if (effect == null && !missingWishboneWarned)
            {
                missingWishboneWarned = true;
                BepInEx.Logging.Logger.CreateLogSource("Renvevan's Megingjord Progression").LogWarning("Could not find the vanilla Wishbone's equip effect; Tier 3/4 Hauler Belts will not detect treasure.");
            }
            return effect;
        }
    }
}
