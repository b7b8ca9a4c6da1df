// Stand-in for the game: item drops with their shared data, status effects, the stat effect that
// belts use, a humanoid that wears items, and the vanilla prefabs that the plugin reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    protected internal override UnityEngine.Object Copy()
    {
        var copy = (ItemDrop)base.Copy();
        copy.m_itemData = m_itemData.Copy();
        return copy;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>
        /// Always the first icon in this stub, whereas the game picks the icon by the item's
        /// variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons[0];

        internal ItemData Copy()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_shared = m_shared.Copy();
            return copy;
        }
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = string.Empty;
        public string m_description = string.Empty;
        public Sprite[] m_icons = new Sprite[0];
        public StatusEffect m_equipStatusEffect;
        public StatusEffect m_consumeStatusEffect;

        /// <summary>
        /// A shallow clone: the copy shares the icon array with the original, whereas Unity's
        /// Instantiate gives the copy its own array; status effect objects are shared in both.
        /// </summary>
        internal SharedData Copy() => (SharedData)MemberwiseClone();
    }
}

public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        ColdResistance = 1
    }

    public string m_name = string.Empty;
    public string m_tooltip = string.Empty;
    public Sprite m_icon;
    public StatusAttribute m_attributes;
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_addArmor;
    public float m_healthRegenMultiplier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class HitData
{
    public enum DamageType
    {
        Fire,
        Frost
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        VeryResistant
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;

        public override string ToString() => m_type + " " + m_modifier;
    }
}

// A character that wears items: equipping one adds its equip effect, unequipping removes it. Both
// are kept out of line so that Harmony patches reach every call.
public class Humanoid : MonoBehaviour
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item)
    {
        AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item)
    {
        RemoveStatusEffect(item.m_shared.m_equipStatusEffect);
    }

    public void AddStatusEffect(StatusEffect effect)
    {
        if (effect != null && !m_statusEffects.Contains(effect))
            m_statusEffects.Add(effect);
    }

    public void RemoveStatusEffect(StatusEffect effect) => m_statusEffects.Remove(effect);
}

// The game's own prefabs that the plugin clones or reads resistance data from.
public static class VanillaPrefabs
{
    public static List<GameObject> Create()
    {
        var frost = new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant };
        var fire = new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant };
        return new List<GameObject>
        {
            Item("BeltStrength", "Megingjord", Effect("SE_BeltStrength", carry: 150f), null),
            Item("CapeWolf", "Wolf fur cape", Effect("SE_CapeWolf", frost), null),
            Item("CapeLox", "Lox cape", Effect("SE_CapeLox", frost), null),
            Item("MeadFrostResist", "Frost resistance mead", null, Effect("SE_MeadFrostResist", frost)),
            Item("BarleyWine", "Fire resistance barley wine", null, Effect("SE_BarleyWine", fire)),
            Item("Wishbone", "Wishbone", new StatusEffect { name = "SE_Wishbone", m_name = "Wishbone" }, null)
        };
    }

    private static SE_Stats Effect(string name, HitData.DamageModPair? mod = null, float carry = 0f)
    {
        var effect = new SE_Stats { name = name, m_name = name, m_addMaxCarryWeight = carry };
        if (mod != null)
        {
            effect.m_mods.Add(mod.Value);
            if (mod.Value.m_type == HitData.DamageType.Frost)
                effect.m_attributes = StatusEffect.StatusAttribute.ColdResistance;
        }
        return effect;
    }

    private static GameObject Item(string prefabName, string displayName, StatusEffect equip, StatusEffect consume)
    {
        var prefab = new GameObject(prefabName);
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        item.m_itemData.m_dropPrefab = prefab;
        item.m_itemData.m_shared.m_name = displayName;
        item.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f) };
        item.m_itemData.m_shared.m_equipStatusEffect = equip;
        item.m_itemData.m_shared.m_consumeStatusEffect = consume;
        return prefab;
    }
}
