/*
 * Registers two lines of four-tier belts, Hauler and Fighter, as clones of the vanilla
 * BeltStrength (Megingjord). Each belt gets its own SE_Stats equip effect, an embedded icon and a
 * forge recipe, and its stats are tuned from BepInEx configuration. Awake binds all settings,
 * hooks the stat settings' change events, applies the assembly's Harmony patches and subscribes
 * RegisterBelts to Jotunn's vanilla-prefabs event. RegisterBelts then builds the tiers lowest
 * first, because each recipe consumes the previous tier's belt. Successful registrations go into
 * two dictionaries keyed by prefab name, which the change handlers later read to rewrite the live
 * effect objects in place, while tier 3 and 4 effects also copy resistance data by reflection from
 * vanilla items.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

namespace MegingjordProgression
{
    /// <summary>
    /// The GUID matches the Harmony ID created in Awake, and the dependency attribute makes BepInEx
    /// load Jotunn before this plugin so its managers can be used here.
    /// </summary>
    [BepInPlugin("renvevan.megingjordprogression", "Renvevan's Megingjord Progression", "0.2.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Internal name of the crafting station that every recipe built here is attached to,
        /// including the debug Megingjord recipe; every one of those recipes uses minimum station
        /// level 1.
        /// </summary>
        private const string BeltCraftingStation = "forge";
        // Master switch. Keep false for shipped/promoted builds.
        private ConfigEntry<bool> DebugMode;

        // DEBUG-ONLY OPTIONS: all of these are ignored unless DebugMode=true.
        private ConfigEntry<bool> EnableFreeMegingjord;
        /// <summary>
        /// When this and DebugMode are both true, Hauler recipes are registered with no
        /// requirements at all, not even the previous tier's belt.
        /// </summary>
        private ConfigEntry<bool> EnableFreeHaulerBelts;
        /// <summary>
        /// Same as the Hauler toggle but read in RegisterFighter; it has no effect on Hauler
        /// recipes or on the free Megingjord recipe.
        /// </summary>
        private ConfigEntry<bool> EnableFreeFighterBelts;
        /// <summary>
        /// The cost helpers lower-case this value, so matching ignores case, and any value other
        /// than easy or hard falls back to the Normal costs.
        /// </summary>
        private ConfigEntry<string> CraftingDifficulty;

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches that were applied under this ID.
        /// </summary>
        private Harmony harmonyInstance;

        /// <summary>
        /// Maps a prefab name to the cloned belt's ItemDrop. An entry is added only after the item
        /// registers successfully, and RefreshFighterEffect uses it to rewrite the item
        /// description.
        /// </summary>
        private readonly Dictionary<string, ItemDrop> registeredBeltItems = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// Maps a prefab name to the SE_Stats object attached as that belt's equip effect. The
        /// refresh methods mutate these objects directly, so a belt with no entry here is skipped
        /// without any message.
        /// </summary>
        private readonly Dictionary<string, SE_Stats> registeredBeltEffects = new Dictionary<string, SE_Stats>();

        /// <summary>
        /// Carry bonuses are added to max carry weight rather than setting a total, and the bound
        /// range is 0 to 1000.
        /// </summary>
        private ConfigEntry<float> HaulerT1CarryBonus;
        private ConfigEntry<float> HaulerT2CarryBonus;
        private ConfigEntry<float> HaulerT3CarryBonus;
        private ConfigEntry<float> HaulerT4CarryBonus;

        /// <summary>
        /// Stored as a percentage and divided by 100 before it reaches m_speedModifier, so 5
        /// becomes 0.05.
        /// </summary>
        private ConfigEntry<float> HaulerT1MovementSpeedPercent;
        private ConfigEntry<float> HaulerT2MovementSpeedPercent;
        private ConfigEntry<float> HaulerT3MovementSpeedPercent;
        private ConfigEntry<float> HaulerT4MovementSpeedPercent;

        /// <summary>
        /// Assigned straight to m_addMaxCarryWeight, both at registration and on every refresh.
        /// </summary>
        private ConfigEntry<float> FighterT1CarryBonus;
        private ConfigEntry<float> FighterT2CarryBonus;
        private ConfigEntry<float> FighterT3CarryBonus;
        private ConfigEntry<float> FighterT4CarryBonus;

        /// <summary>
        /// Flat armour assigned directly to m_addArmor, with a bound range of 0 to 100.
        /// </summary>
        private ConfigEntry<int> FighterT1ArmorBonus;
        private ConfigEntry<int> FighterT2ArmorBonus;
        private ConfigEntry<int> FighterT3ArmorBonus;
        private ConfigEntry<int> FighterT4ArmorBonus;

        /// <summary>
        /// Converted to a multiplier as 1 + percent / 100, so the tier 4 default of 20 gives 1.2.
        /// </summary>
        private ConfigEntry<float> FighterT1HealthRegenPercent;
        private ConfigEntry<float> FighterT2HealthRegenPercent;
        private ConfigEntry<float> FighterT3HealthRegenPercent;
        private ConfigEntry<float> FighterT4HealthRegenPercent;

        /// <summary>
        /// Order matters here: the stat entries must be bound before SubscribeToLiveStatSettings
        /// hooks them, and RegisterBelts is subscribed last, after every setting it reads has been
        /// bound.
        /// </summary>
        private void Awake()
        {
            // Binds the twenty stat entries that the change subscription below needs to exist.
            BindHaulerConfiguration();
            BindFighterConfiguration();

            // Read only when RegisterBelts computes costs and has no change handler, which is why
            // a change needs a restart.
            CraftingDifficulty = Config.Bind(
                "Crafting",
                "CraftingDifficulty",
                "Normal",
                new ConfigDescription(
                    "Crafting difficulty: Easy, Normal, or Hard. Changing this requires a game restart to rebuild recipes.",
                    new AcceptableValueList<string>("Easy", "Normal", "Hard")));

            // From this point any stat change triggers a refresh. Before RegisterBelts has run,
            // the dictionaries are empty and the refresh does nothing.
            SubscribeToLiveStatSettings();

            // PatchAll applies every Harmony patch class found in this assembly under this ID.
            harmonyInstance = new Harmony("renvevan.megingjordprogression");
            harmonyInstance.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            // The debug entries are read later by RegisterBelts and the per-belt registrations,
            // not by any change handler, so edits only take effect on the next start.
            DebugMode = Config.Bind("ZZZ - Debug", "DebugMode", false,
                "MASTER DEBUG SWITCH: Must be true for any debug-only option below to take effect. Requires a full game restart.");

            EnableFreeMegingjord = Config.Bind("ZZZ - Debug", "EnableFreeMegingjord", false,
                "DEBUG ONLY: Adds a free Forge recipe for the vanilla Megingjord. Only works when DebugMode=true. Requires a full game restart to rebuild recipes.");
            EnableFreeHaulerBelts = Config.Bind("ZZZ - Debug", "EnableFreeHaulerBelts", false,
                "DEBUG ONLY: Makes all Hauler belt recipes free for testing. Only works when DebugMode=true. Requires a full game restart to rebuild recipes.");
            EnableFreeFighterBelts = Config.Bind("ZZZ - Debug", "EnableFreeFighterBelts", false,
                "DEBUG ONLY: Makes all Fighter belt recipes free for testing. Only works when DebugMode=true. Requires a full game restart to rebuild recipes.");

            Logger.LogInfo("Megingjord Progression: starting.");
            Logger.LogInfo("Debug mode: " + (DebugMode.Value ? "ENABLED" : "disabled"));

            // Safety: the OFF state is authoritative even if a debug option was stale-on.
            if (!DebugMode.Value)
            {
                // This only warns. The options are actually ignored because every place that uses
                // a free-recipe toggle also checks it against DebugMode.Value.
                if (EnableFreeMegingjord.Value || EnableFreeHaulerBelts.Value || EnableFreeFighterBelts.Value)
                    Logger.LogWarning("One or more free-recipe toggles are true, but DebugMode is false; all debug options are being ignored.");
            }
            Logger.LogInfo("Crafting difficulty: " + CraftingDifficulty.Value);

            // Registration waits for this event because cloning BeltStrength and reading the
            // vanilla resistance items both need the vanilla prefabs to be loaded.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterBelts;
        }

        /// <summary>
        /// Binds Hauler carry and movement-speed entries for tiers 1 to 4. BepInEx binds by section
        /// and key, so renaming a key makes it bind a new entry at its default value.
        /// </summary>
        private void BindHaulerConfiguration()
        {
            HaulerT1CarryBonus = Config.Bind("Hauler Belt", "Tier 1 Carry Weight Bonus", 250f, new ConfigDescription("Additional carry weight while the Hauler Belt is equipped. This is a bonus, not total capacity.", new AcceptableValueRange<float>(0f, 1000f)));
            HaulerT2CarryBonus = Config.Bind("Hauler Belt", "Tier 2 Carry Weight Bonus", 350f, new ConfigDescription("Additional carry weight while Hauler Belt Tier 2 is equipped. This is a bonus, not total capacity.", new AcceptableValueRange<float>(0f, 1000f)));
            HaulerT3CarryBonus = Config.Bind("Hauler Belt", "Tier 3 Carry Weight Bonus", 450f, new ConfigDescription("Additional carry weight while Hauler Belt Tier 3 is equipped. This is a bonus, not total capacity.", new AcceptableValueRange<float>(0f, 1000f)));
            HaulerT4CarryBonus = Config.Bind("Hauler Belt", "Tier 4 Carry Weight Bonus", 600f, new ConfigDescription("Additional carry weight while Hauler Belt Tier 4 is equipped. This is a bonus, not total capacity.", new AcceptableValueRange<float>(0f, 1000f)));

            HaulerT1MovementSpeedPercent = Config.Bind("Hauler Belt", "Tier 1 Movement Speed Bonus Percent", 5f, new ConfigDescription("Movement speed bonus percentage. 5 means +5%, not 5x.", new AcceptableValueRange<float>(0f, 50f)));
            HaulerT2MovementSpeedPercent = Config.Bind("Hauler Belt", "Tier 2 Movement Speed Bonus Percent", 5f, new ConfigDescription("Movement speed bonus percentage. 5 means +5%, not 5x.", new AcceptableValueRange<float>(0f, 50f)));
            HaulerT3MovementSpeedPercent = Config.Bind("Hauler Belt", "Tier 3 Movement Speed Bonus Percent", 10f, new ConfigDescription("Movement speed bonus percentage. 10 means +10%, not 10x.", new AcceptableValueRange<float>(0f, 50f)));
            HaulerT4MovementSpeedPercent = Config.Bind("Hauler Belt", "Tier 4 Movement Speed Bonus Percent", 10f, new ConfigDescription("Movement speed bonus percentage. 10 means +10%, not 10x.", new AcceptableValueRange<float>(0f, 50f)));
        }

        /// <summary>
        /// Binds Fighter carry, armour and regeneration entries for tiers 1 to 4. The tier names in
        /// the descriptions appear only in the config file and are never used as prefab names.
        /// </summary>
        private void BindFighterConfiguration()
        {
            FighterT1CarryBonus = Config.Bind("Fighter Belt", "Tier 1 Carry Weight Bonus", 200f, new ConfigDescription("Additional carry weight while the Iron Fighter Belt is equipped. This is a bonus, not total capacity.", new AcceptableValueRange<float>(0f, 1000f)));
            FighterT2CarryBonus = Config.Bind("Fighter Belt", "Tier 2 Carry Weight Bonus", 250f, new ConfigDescription("Additional carry weight while the Silver Fighter Belt is equipped. This is a bonus, not total capacity.", new AcceptableValueRange<float>(0f, 1000f)));
            FighterT3CarryBonus = Config.Bind("Fighter Belt", "Tier 3 Carry Weight Bonus", 300f, new ConfigDescription("Additional carry weight while the Black Metal Fighter Belt is equipped. This is a bonus, not total capacity.", new AcceptableValueRange<float>(0f, 1000f)));
            FighterT4CarryBonus = Config.Bind("Fighter Belt", "Tier 4 Carry Weight Bonus", 350f, new ConfigDescription("Additional carry weight while the Mistlands Fighter Belt is equipped. This is a bonus, not total capacity.", new AcceptableValueRange<float>(0f, 1000f)));

            FighterT1ArmorBonus = Config.Bind("Fighter Belt", "Tier 1 Armour Bonus", 2, new ConfigDescription("Flat armour added while the Iron Fighter Belt is equipped.", new AcceptableValueRange<int>(0, 100)));
            FighterT2ArmorBonus = Config.Bind("Fighter Belt", "Tier 2 Armour Bonus", 4, new ConfigDescription("Flat armour added while the Silver Fighter Belt is equipped.", new AcceptableValueRange<int>(0, 100)));
            FighterT3ArmorBonus = Config.Bind("Fighter Belt", "Tier 3 Armour Bonus", 6, new ConfigDescription("Flat armour added while the Black Metal Fighter Belt is equipped.", new AcceptableValueRange<int>(0, 100)));
            FighterT4ArmorBonus = Config.Bind("Fighter Belt", "Tier 4 Armour Bonus", 8, new ConfigDescription("Flat armour added while the Mistlands Fighter Belt is equipped.", new AcceptableValueRange<int>(0, 100)));

            FighterT1HealthRegenPercent = Config.Bind("Fighter Belt", "Tier 1 Health Regen Bonus Percent", 5f, new ConfigDescription("Additional health regeneration percentage. 5 means +5%, not 5x.", new AcceptableValueRange<float>(0f, 100f)));
            FighterT2HealthRegenPercent = Config.Bind("Fighter Belt", "Tier 2 Health Regen Bonus Percent", 10f, new ConfigDescription("Additional health regeneration percentage. 10 means +10%, not 10x.", new AcceptableValueRange<float>(0f, 100f)));
            FighterT3HealthRegenPercent = Config.Bind("Fighter Belt", "Tier 3 Health Regen Bonus Percent", 15f, new ConfigDescription("Additional health regeneration percentage. 15 means +15%, not 15x.", new AcceptableValueRange<float>(0f, 100f)));
            FighterT4HealthRegenPercent = Config.Bind("Fighter Belt", "Tier 4 Health Regen Bonus Percent", 20f, new ConfigDescription("Additional health regeneration percentage. 20 means +20%, not 20x.", new AcceptableValueRange<float>(0f, 100f)));
        }

        // Float/int belt settings mutate an existing SE_Stats object already
        // used by the game. Subscribing lets those values update immediately.
        private void SubscribeToLiveStatSettings()
        {
            // Float and int entries all share one handler, so a change to any single entry
            // refreshes all eight belts at once.
            SubscribeToLiveStatSetting(HaulerT1CarryBonus);
            SubscribeToLiveStatSetting(HaulerT2CarryBonus);
            SubscribeToLiveStatSetting(HaulerT3CarryBonus);
            SubscribeToLiveStatSetting(HaulerT4CarryBonus);
            SubscribeToLiveStatSetting(HaulerT1MovementSpeedPercent);
            SubscribeToLiveStatSetting(HaulerT2MovementSpeedPercent);
            SubscribeToLiveStatSetting(HaulerT3MovementSpeedPercent);
            SubscribeToLiveStatSetting(HaulerT4MovementSpeedPercent);
            SubscribeToLiveStatSetting(FighterT1CarryBonus);
            SubscribeToLiveStatSetting(FighterT2CarryBonus);
            SubscribeToLiveStatSetting(FighterT3CarryBonus);
            SubscribeToLiveStatSetting(FighterT4CarryBonus);
            SubscribeToLiveStatSetting(FighterT1ArmorBonus);
            SubscribeToLiveStatSetting(FighterT2ArmorBonus);
            SubscribeToLiveStatSetting(FighterT3ArmorBonus);
            SubscribeToLiveStatSetting(FighterT4ArmorBonus);
            SubscribeToLiveStatSetting(FighterT1HealthRegenPercent);
            SubscribeToLiveStatSetting(FighterT2HealthRegenPercent);
            SubscribeToLiveStatSetting(FighterT3HealthRegenPercent);
            SubscribeToLiveStatSetting(FighterT4HealthRegenPercent);
        }

        /// <summary>
        /// Generic so that float and int entries can share one helper; the handler never checks
        /// which setting fired.
        /// </summary>
        private void SubscribeToLiveStatSetting<T>(ConfigEntry<T> setting)
        {
            setting.SettingChanged += OnLiveStatSettingChanged;
        }

        /// <summary>
        /// Can fire at any time, including before registration has happened. The log line tells the
        /// user to re-equip a belt for an already active effect to pick up the new values.
        /// </summary>
        private void OnLiveStatSettingChanged(object sender, EventArgs args)
        {
            RefreshRegisteredBeltEffects();
            Logger.LogInfo("Belt stats refreshed from Configuration Manager. If a belt was already equipped, unequip and re-equip it to refresh its active effect.");
        }

        /// <summary>
        /// Re-reads all twenty entries and pushes them into the stored effects. The prefab names
        /// must match those used in RegisterBelts, or the lookups miss and nothing changes.
        /// </summary>
        private void RefreshRegisteredBeltEffects()
        {
            RefreshHaulerEffect("MP_HaulerBelt", HaulerT1CarryBonus, HaulerT1MovementSpeedPercent);
            RefreshHaulerEffect("MP_HaulerBeltT2", HaulerT2CarryBonus, HaulerT2MovementSpeedPercent);
            RefreshHaulerEffect("MP_HaulerBeltT3", HaulerT3CarryBonus, HaulerT3MovementSpeedPercent);
            RefreshHaulerEffect("MP_HaulerBeltT4", HaulerT4CarryBonus, HaulerT4MovementSpeedPercent);

            RefreshFighterEffect("MP_FighterBelt", FighterT1CarryBonus, FighterT1ArmorBonus, FighterT1HealthRegenPercent);
            RefreshFighterEffect("MP_FighterBeltT2", FighterT2CarryBonus, FighterT2ArmorBonus, FighterT2HealthRegenPercent);
            RefreshFighterEffect("MP_FighterBeltT3", FighterT3CarryBonus, FighterT3ArmorBonus, FighterT3HealthRegenPercent);
            RefreshFighterEffect("MP_FighterBeltT4", FighterT4CarryBonus, FighterT4ArmorBonus, FighterT4HealthRegenPercent);
        }

        /// <summary>
        /// Updates only carry weight and the speed modifier on the stored effect; the tooltip and
        /// item description built in RegisterHauler are left as they were. For example, a setting
        /// of 15 gives m_speedModifier 0.15.
        /// </summary>
        private void RefreshHaulerEffect(string prefabName, ConfigEntry<float> carry, ConfigEntry<float> movementPercent)
        {
            // A missing key means this tier never finished registering, so there is nothing to
            // update.
            if (!registeredBeltEffects.TryGetValue(prefabName, out SE_Stats effect))
                return;

            effect.m_addMaxCarryWeight = carry.Value;
            effect.m_speedModifier = movementPercent.Value / 100f;
        }

        /// <summary>
        /// Matches the Fighter stat part of RegisterFighter: it rewrites the three stats, rebuilds
        /// the tooltip in the same format, and copies that text into the item description.
        /// </summary>
        private void RefreshFighterEffect(string prefabName, ConfigEntry<float> carry, ConfigEntry<int> armor, ConfigEntry<float> healthRegenPercent)
        {
            if (!registeredBeltEffects.TryGetValue(prefabName, out SE_Stats effect))
                return;

            float carryBonus = carry.Value;
            int armorBonus = armor.Value;
            float regenBonusPercent = healthRegenPercent.Value;

            effect.m_addMaxCarryWeight = carryBonus;
            effect.m_addArmor = armorBonus;
            // For example, a regeneration setting of 15 gives 1 + 0.15 = 1.15.
            effect.m_healthRegenMultiplier = 1f + (regenBonusPercent / 100f);

            // The 0.# format keeps at most one decimal, so 12.5 prints as 12.5 and 20 prints as
            // 20. This text must stay identical to RegisterFighter's so refreshed belts read the
            // same as fresh ones.
            string tooltip = "+" + armorBonus + " Armour, +" + regenBonusPercent.ToString("0.#") +
                             "% Health Regeneration, and +" + carryBonus.ToString("0.#") + " Carry Weight.";
            // The copied resistance data on tiers 3 and 4 is not touched here, so only their
            // tooltip sentence is added back.
            if (prefabName == "MP_FighterBeltT3" || prefabName == "MP_FighterBeltT4")
                tooltip += " Grants Frost and Fire resistance while equipped.";
            effect.m_tooltip = tooltip;

            // Uses the same description prefix as RegisterFighter so the text stays consistent
            // after a refresh.
            if (registeredBeltItems.TryGetValue(prefabName, out ItemDrop itemDrop))
                itemDrop.m_itemData.m_shared.m_description = "A specialist combat belt. " + tooltip;
        }

        // Easy mode halves the cost, rounding up; Hard mode doubles it.
        private int ScaleMistlandsCost(int normalCost)
        {
            // For a normal cost of 8, Easy gives ceil(4.0) = 4 and Hard gives 16. For 1, Easy
            // gives ceil(0.5) = 1, and Math.Max keeps Easy at 1 or more even when the input is 0.
            switch (CraftingDifficulty.Value.ToLowerInvariant())
            {
                case "easy": return Math.Max(1, (int)Math.Ceiling(normalCost / 2f));
                case "hard": return normalCost * 2;
                default: return normalCost;
            }
        }

        /// <summary>
        /// Metal amount used by every Hauler tier and by Fighter tiers 1 to 3: 10, 20 or 40
        /// depending on difficulty.
        /// </summary>
        private int GetMetalCost()
        {
            switch (CraftingDifficulty.Value.ToLowerInvariant())
            {
                case "easy": return 10;
                case "hard": return 40;
                default: return 20;
            }
        }

        /// <summary>
        /// Hide amount used by the same recipes as the metal cost: 5, 10 or 20.
        /// </summary>
        private int GetHideCost()
        {
            switch (CraftingDifficulty.Value.ToLowerInvariant())
            {
                case "easy": return 5;
                case "hard": return 20;
                default: return 10;
            }
        }

        /// <summary>
        /// Reads a PNG embedded in this assembly and turns it into a sprite. On any failure it logs
        /// and returns null, and callers then keep the icons cloned from BeltStrength.
        /// </summary>
        private Sprite LoadIcon(string fileName)
        {
            // The resource name is the assembly's asset prefix plus the file name, and the lookup
            // is case-sensitive.
            string resourcePath = "MegingjordProgression.Assets." + fileName;
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                {
                    Logger.LogError("Could not find embedded icon: " + resourcePath);
                    return null;
                }

                // The buffer is sized from the stream length so the whole resource is read into
                // one array.
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);

                // LoadImage resizes the texture to the PNG's own dimensions, so the initial 2x2
                // size does not limit the icon.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    Logger.LogError("Could not load PNG icon: " + fileName);
                    return null;
                }

                texture.name = fileName;
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = fileName;
                return sprite;
            }
        }

        /// <summary>
        /// Walks up the inheritance chain one class at a time using DeclaredOnly. This finds
        /// private fields declared on a base class, which GetField on the derived type would not
        /// return, and gives null when no class declares the name.
        /// </summary>
        private System.Reflection.FieldInfo FindInstanceField(Type type, string fieldName)
        {
            while (type != null)
            {
                var field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance |
                                                     System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.NonPublic |
                                                     System.Reflection.BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
                type = type.BaseType;
            }
            return null;
        }

        // Copies the resistance data (m_mods entries and m_attributes flags)
        // from a vanilla item's equip or consume status effect onto the belt effect.
        private bool TryCopyVanillaResistanceData(SE_Stats targetEffect, string sourcePrefabName, bool consumeStatusEffect, string resistanceLabel)
        {
            // Returns true only if at least one mod entry or attribute bit was actually added. A
            // missing prefab, ItemDrop or status effect returns false so the caller can try its
            // next source, and any exception is logged as a warning and also returns false.
            try
            {
                GameObject source = PrefabManager.Instance.GetPrefab(sourcePrefabName);
                if (source == null)
                    return false;

                ItemDrop sourceDrop = source.GetComponent<ItemDrop>();
                // consumeStatusEffect chooses between the consume effect, which the mead and wine
                // sources use, and the equip effect, which the cape sources use.
                StatusEffect sourceEffect = sourceDrop != null
                    ? (consumeStatusEffect ? sourceDrop.m_itemData.m_shared.m_consumeStatusEffect : sourceDrop.m_itemData.m_shared.m_equipStatusEffect)
                    : null;
                if (sourceEffect == null)
                    return false;

                // Set only when the target actually gains something, so a target that already
                // holds all of the source data reports false.
                bool changed = false;

                // Add each source entry that the target does not already hold.
                var sourceModsField = FindInstanceField(sourceEffect.GetType(), "m_mods");
                // The fields are found by name through reflection, so their declared visibility
                // does not matter.
                var targetModsField = FindInstanceField(targetEffect.GetType(), "m_mods");
                if (sourceModsField != null && targetModsField != null)
                {
                    var sourceMods = sourceModsField.GetValue(sourceEffect) as IList;
                    var targetMods = targetModsField.GetValue(targetEffect) as IList;
                    if (sourceMods != null)
                    {
                        // If the belt effect has no list yet, a new list of the field's own type
                        // is created and stored before any entries are added.
                        if (targetMods == null)
                        {
                            targetMods = Activator.CreateInstance(targetModsField.FieldType) as IList;
                            if (targetMods != null)
                                targetModsField.SetValue(targetEffect, targetMods);
                        }

                        if (targetMods != null)
                        {
                            foreach (object sourceMod in sourceMods)
                            {
                                bool exists = false;
                                foreach (object targetMod in targetMods)
                                {
                                    // Equals decides what counts as a duplicate, so the same entry
                                    // is never added twice. If the entries are structs, the
                                    // default Equals compares their field values.
                                    if (targetMod.Equals(sourceMod)) { exists = true; break; }
                                }
                                if (!exists)
                                {
                                    targetMods.Add(sourceMod);
                                    changed = true;
                                }
                            }
                        }
                    }
                }

                // The attributes are merged with bitwise OR. For example, source 0b0010 and target
                // 0b0001 give 0b0011, which is written back; if the target already had 0b0010, the
                // merge equals the target and nothing is written.
                var sourceAttributesField = FindInstanceField(sourceEffect.GetType(), "m_attributes");
                var targetAttributesField = FindInstanceField(targetEffect.GetType(), "m_attributes");
                if (sourceAttributesField != null && targetAttributesField != null)
                {
                    object sourceAttributes = sourceAttributesField.GetValue(sourceEffect);
                    object targetAttributes = targetAttributesField.GetValue(targetEffect);
                    if (sourceAttributes != null && targetAttributes != null &&
                        sourceAttributes.GetType().IsEnum)
                    {
                        // Convert.ToInt64 widens any enum's underlying integer to a long so the OR
                        // works whatever the enum's size, and Enum.ToObject converts the result
                        // back to the target field's enum type.
                        long sourceValue = Convert.ToInt64(sourceAttributes);
                        long targetValue = Convert.ToInt64(targetAttributes);
                        long merged = sourceValue | targetValue;
                        if (merged != targetValue)
                        {
                            object mergedValue = Enum.ToObject(targetAttributesField.FieldType, merged);
                            targetAttributesField.SetValue(targetEffect, mergedValue);
                            changed = true;
                        }
                    }
                }

                return changed;
            }
            catch (Exception exception)
            {
                // Only the message is logged. The caller sees false and may go on to its next
                // source.
                Logger.LogWarning("Could not copy vanilla " + resistanceLabel + " resistance data from " + sourcePrefabName + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns whether any source added data, though both callers ignore the result and
        /// register the belt either way.
        /// </summary>
        private bool ApplyVanillaFrostResistance(SE_Stats targetEffect, string beltName)
        {
            // CapeWolf/CapeLox carry frost resistance as an equip effect; MeadFrostResist
            // is consumable and is used as the last fallback.
            bool copied = TryCopyVanillaResistanceData(targetEffect, "CapeWolf", false, "frost") ||
                          TryCopyVanillaResistanceData(targetEffect, "CapeLox", false, "frost") ||
                          TryCopyVanillaResistanceData(targetEffect, "MeadFrostResist", true, "frost");

            // False means none of the three sources added anything, whether the sources were
            // missing or their data was already present.
            if (copied)
            {
                Logger.LogInfo(beltName + ": vanilla Frost resistance data added to belt effect.");
                return true;
            }

            Logger.LogWarning(beltName + ": could not locate vanilla Frost resistance data. Frost resistance may not work; check the prefab names in the log/source version.");
            return false;
        }

        // Copies the fire resistance data of the vanilla Barley Wine consume effect.
        private bool ApplyVanillaFireResistance(SE_Stats targetEffect, string beltName)
        {
            // There is a single source and no fallback, so a false result leaves the belt without
            // fire data while registration continues.
            bool copied = TryCopyVanillaResistanceData(targetEffect, "BarleyWine", true, "fire");
            if (copied)
            {
                Logger.LogInfo(beltName + ": vanilla Fire resistance data added to belt effect.");
                return true;
            }

            Logger.LogWarning(beltName + ": could not locate vanilla Fire resistance data. Fire resistance may not work; check the BarleyWine prefab.");
            return false;
        }

        /// <summary>
        /// Runs when the vanilla prefabs become available. The BeltStrength check guards the whole
        /// batch, because every belt is cloned from it and both tier 1 recipes consume it.
        /// </summary>
        private void RegisterBelts()
        {
            try
            {
                if (PrefabManager.Instance.GetPrefab("BeltStrength") == null)
                {
                    Logger.LogError("Could not find vanilla Megingjord.");
                    return;
                }

                // Costs are computed once here, so every tier in the batch uses the difficulty
                // that is in effect at this moment.
                int metalCost = GetMetalCost();
                int hideCost = GetHideCost();

                // Tiers are registered lowest first, and each recipe names the previous tier's
                // prefab as a requirement. Only tier 3 passes the optional extra material, one
                // Wishbone.
                RegisterHauler("MP_HaulerBelt", "Hauler Belt", HaulerT1CarryBonus.Value, HaulerT1MovementSpeedPercent.Value / 100f, "BeltStrength", "An upgraded belt for carrying heavy loads.", "Iron", metalCost, "DeerHide", hideCost, "HaulerBelt.png");
                RegisterHauler("MP_HaulerBeltT2", "Hauler Belt Tier 2", HaulerT2CarryBonus.Value, HaulerT2MovementSpeedPercent.Value / 100f, "MP_HaulerBelt", "A stronger belt for carrying heavy loads.", "Silver", metalCost, "WolfPelt", hideCost, "HaulerBeltTier2.png");
                RegisterHauler("MP_HaulerBeltT3", "Hauler Belt Tier 3", HaulerT3CarryBonus.Value, HaulerT3MovementSpeedPercent.Value / 100f, "MP_HaulerBeltT2", "A powerful belt for carrying heavy loads.", "BlackMetal", metalCost, "LoxPelt", hideCost, "HaulerBeltTier3.png", "Wishbone", 1);
                RegisterHauler("MP_HaulerBeltT4", "Hauler Belt Tier 4", HaulerT4CarryBonus.Value, HaulerT4MovementSpeedPercent.Value / 100f, "MP_HaulerBeltT3", "The ultimate belt for carrying heavy loads.", "FlametalNew", metalCost, "AskHide", hideCost, "HaulerBeltTier4.png");

                // Fighter tiers 1 to 3 use the same metal and hide costs as the matching Hauler
                // tiers.
                RegisterFighter("MP_FighterBelt", "Fighter Belt", FighterT1CarryBonus.Value, FighterT1ArmorBonus.Value, FighterT1HealthRegenPercent.Value, "BeltStrength", "Iron", metalCost, "DeerHide", hideCost, "FighterBelt.png");
                RegisterFighter("MP_FighterBeltT2", "Fighter Belt Tier 2", FighterT2CarryBonus.Value, FighterT2ArmorBonus.Value, FighterT2HealthRegenPercent.Value, "MP_FighterBelt", "Silver", metalCost, "WolfPelt", hideCost, "FighterBeltTier2.png");
                RegisterFighter("MP_FighterBeltT3", "Fighter Belt Tier 3", FighterT3CarryBonus.Value, FighterT3ArmorBonus.Value, FighterT3HealthRegenPercent.Value, "MP_FighterBeltT2", "BlackMetal", metalCost, "LoxPelt", hideCost, "FighterBeltTier3.png");
                // Tier 4 uses the array overload with three materials scaled by difficulty and no
                // metal or hide cost. For example, Easy turns 8, 10 and 4 into 4, 5 and 2, and
                // Hard turns them into 16, 20 and 8.
                RegisterFighter("MP_FighterBeltT4", "Fighter Belt Tier 4", FighterT4CarryBonus.Value, FighterT4ArmorBonus.Value, FighterT4HealthRegenPercent.Value, "MP_FighterBeltT3",
                    new[] { "Eitr", "BlackMarble", "ScaleHide" },
                    new[] { ScaleMistlandsCost(8), ScaleMistlandsCost(10), ScaleMistlandsCost(4) },
                    "FighterBeltTier4.png");

                // Both flags must be true; otherwise only a log line is written.
                if (DebugMode.Value && EnableFreeMegingjord.Value)
                {
                    Logger.LogWarning("DEBUG MODE ENABLED: registering free vanilla Megingjord recipe.");
                    RegisterFreeMegingjordRecipe();
                }
                else
                {
                    Logger.LogInfo(DebugMode.Value ? "Free Megingjord debug recipe disabled by its individual toggle." : "Debug mode is off; ignoring all debug-only recipe overrides.");
                }
            }
            catch (Exception exception)
            {
                // An exception raised directly in this method stops the remaining registrations,
                // but belts already registered stay in the dictionaries.
                Logger.LogError("Belt registration error: " + exception);
            }
            finally
            {
                // Unsubscribing in finally means this handler runs only once, even after an error
                // or the early return, so a later raise of the event cannot register the belts a
                // second time.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterBelts;
            }
        }

        // Fighter belts: armour + carry + health regeneration.
        // Tier 3/4 add native Frost and Fire resistance, copied from
        // vanilla items.

        private void RegisterFighter(string prefabName, string displayName, float carryBonus, int armorBonus, float healthRegenBonusPercent,
            string previousBelt, string material1, int amount1, string material2, int amount2, string iconFile)
        {
            // Packs the two materials into arrays and forwards them to the array overload.
            RegisterFighter(prefabName, displayName, carryBonus, armorBonus, healthRegenBonusPercent, previousBelt, new[] { material1, material2 }, new[] { amount1, amount2 }, iconFile);
        }

        private void RegisterFighter(string prefabName, string displayName, float carryBonus, int armorBonus, float healthRegenBonusPercent,
            string previousBelt, string material1, int amount1, string material2, int amount2, string material3, int amount3, string iconFile)
        {
            // Packs the three materials into arrays and forwards them to the array overload.
            RegisterFighter(prefabName, displayName, carryBonus, armorBonus, healthRegenBonusPercent, previousBelt, new[] { material1, material2, material3 }, new[] { amount1, amount2, amount3 }, iconFile);
        }

        /// <summary>
        /// Builds one Fighter tier: clone, icon, a new SE_Stats, effect registration, item
        /// registration, then the dictionary entries and the recipe. Each failure logs and returns
        /// before the later steps, so a belt whose effect fails is never added as an item and never
        /// gets a recipe.
        /// </summary>
        private void RegisterFighter(string prefabName, string displayName, float carryBonus, int armorBonus, float healthRegenBonusPercent,
            string previousBelt, string[] materials, int[] materialAmounts, string iconFile)
        {
            try
            {
                GameObject belt = PrefabManager.Instance.CreateClonedPrefab(prefabName, "BeltStrength");
                if (belt == null) { Logger.LogError(displayName + ": failed to clone belt."); return; }

                ItemDrop itemDrop = belt.GetComponent<ItemDrop>();
                if (itemDrop == null) { Logger.LogError(displayName + ": ItemDrop missing."); return; }

                Sprite icon = LoadIcon(iconFile);
                if (icon != null)
                    itemDrop.m_itemData.m_shared.m_icons = new[] { icon };

                // The same prefab-name test decides the resistance copy and tooltip here and the
                // tooltip sentence in RefreshFighterEffect, so renaming tier 3 or 4 means updating
                // both places.
                bool mistlandsElementalBelt = prefabName == "MP_FighterBeltT3" || prefabName == "MP_FighterBeltT4";
                string regenText = healthRegenBonusPercent.ToString("0.#");
                string tooltip = "+" + armorBonus + " Armour, +" + regenText + "% Health Regeneration, and +" + carryBonus.ToString("0.#") + " Carry Weight.";
                if (mistlandsElementalBelt)
                    tooltip += " Grants Frost and Fire resistance while equipped.";

                SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = prefabName + "_Effect";
                effect.m_name = displayName;
                effect.m_tooltip = tooltip;
                // Read after the icon swap, so the effect shows the embedded icon when LoadIcon
                // succeeded and the cloned one otherwise.
                effect.m_icon = itemDrop.m_itemData.GetIcon();

                // Carry weight bonus.
                effect.m_addMaxCarryWeight = carryBonus;

                // Fighter style.
                effect.m_addArmor = armorBonus;
                // With the tier 1 default of 5, this gives 1.05.
                effect.m_healthRegenMultiplier = 1f + (healthRegenBonusPercent / 100f);

                // Tier 3/4 only: expand into a Mistlands-protective belt.
                // Frost and Fire resistance are copied from vanilla items.
                if (mistlandsElementalBelt)
                {
                    // Copied after the base stats are set and before registration, so the
                    // registered effect already holds the resistance data.
                    ApplyVanillaFrostResistance(effect, displayName);
                    ApplyVanillaFireResistance(effect, displayName);
                }

                // The effect is registered before it is attached to the item. On failure the clone
                // is never added as an item and no recipe is made.
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
                {
                    Logger.LogError(displayName + ": status effect registration failed.");
                    return;
                }

                itemDrop.m_itemData.m_shared.m_name = displayName;
                itemDrop.m_itemData.m_shared.m_description = "A specialist combat belt. " + tooltip;
                // Replaces BeltStrength's equip effect on the clone with this belt's own effect.
                itemDrop.m_itemData.m_shared.m_equipStatusEffect = effect;

                if (!ItemManager.Instance.AddItem(new CustomItem(belt, false)))
                {
                    Logger.LogError(displayName + ": item registration failed.");
                    return;
                }

                // These entries are written only after both registrations succeed, and they are
                // what lets the change handlers find and update this belt.
                registeredBeltItems[prefabName] = itemDrop;
                registeredBeltEffects[prefabName] = effect;
                Logger.LogInfo(displayName + " registered. Carry +" + carryBonus + ", armour +" + armorBonus + ", health regen +" + regenText + "%.");
                // Fighter recipes go straight to the array form, using the Fighter debug toggle
                // and station level 1.
                RegisterRecipeWithRequirements(prefabName, displayName, previousBelt, materials, materialAmounts, DebugMode.Value && EnableFreeFighterBelts.Value, 1);
            }
            catch (Exception exception)
            {
                Logger.LogError(displayName + " registration error: " + exception);
            }
        }

        /// <summary>
        /// Follows the same sequence as the Fighter array overload. The effect gets carry weight
        /// and a speed modifier that the caller has already divided by 100, and the final
        /// description serves as both the tooltip and the item description.
        /// </summary>
        private void RegisterHauler(string prefabName, string displayName, float carryBonus, float speedBonus, string previousBelt, string description, string metal, int metalAmount, string hide, int hideAmount, string iconFile, string extraMaterial = "", int extraMaterialAmount = 0)
        {
            try
            {
                GameObject belt = PrefabManager.Instance.CreateClonedPrefab(prefabName, "BeltStrength");
                if (belt == null) { Logger.LogError(displayName + ": failed to clone belt."); return; }

                ItemDrop itemDrop = belt.GetComponent<ItemDrop>();
                if (itemDrop == null) { Logger.LogError(displayName + ": ItemDrop missing."); return; }

                Sprite icon = LoadIcon(iconFile);
                if (icon != null)
                    itemDrop.m_itemData.m_shared.m_icons = new[] { icon };

                // Tiers 3 and 4 get two extra description sentences and, below, copied frost data.
                // Tiers 1 and 2 get empty strings, which leave the description unchanged.
                bool mistlandsFrostBelt = prefabName == "MP_HaulerBeltT3" || prefabName == "MP_HaulerBeltT4";
                string tierWishboneDescription = mistlandsFrostBelt ? " Includes the Wishbone's detection effect for nearby hidden treasures and ore deposits." : string.Empty;
                string elementalResistanceDescription = mistlandsFrostBelt ? " Grants Frost resistance while equipped, preventing Cold and Freezing effects." : string.Empty;
                string finalDescription = description + tierWishboneDescription + elementalResistanceDescription;
                SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = prefabName + "_Effect";
                effect.m_name = displayName;
                effect.m_tooltip = finalDescription;
                effect.m_addMaxCarryWeight = carryBonus;
                // For example, the tier 3 default of 10 percent arrives here as 0.1.
                effect.m_speedModifier = speedBonus;
                // Tier 3 and Tier 4 only: Frost resistance.
                if (mistlandsFrostBelt)
                {
                    ApplyVanillaFrostResistance(effect, displayName);
                }

                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
                {
                    Logger.LogError(displayName + ": status effect registration failed.");
                    return;
                }

                itemDrop.m_itemData.m_shared.m_name = displayName;
                itemDrop.m_itemData.m_shared.m_description = finalDescription;
                itemDrop.m_itemData.m_shared.m_equipStatusEffect = effect;

                if (!ItemManager.Instance.AddItem(new CustomItem(belt, false)))
                {
                    Logger.LogError(displayName + ": item registration failed.");
                    return;
                }

                // As with Fighter belts, RefreshHaulerEffect looks up these entries by prefab
                // name.
                registeredBeltItems[prefabName] = itemDrop;
                registeredBeltEffects[prefabName] = effect;
                Logger.LogInfo(displayName + " registered successfully.");
                // The extra material defaults let tiers without one fall through to the
                // two-material recipe.
                RegisterRecipe(prefabName, displayName, previousBelt, metal, metalAmount, hide, hideAmount, extraMaterial, extraMaterialAmount);
            }
            catch (Exception exception)
            {
                Logger.LogError(displayName + " registration error: " + exception);
            }
        }

        /// <summary>
        /// Adds the extra material only when its name is non-empty and its amount is positive;
        /// every Hauler recipe uses the Hauler debug toggle.
        /// </summary>
        private void RegisterRecipe(string prefabName, string displayName, string previousBelt, string metal, int metalAmount, string hide, int hideAmount, string extraMaterial = "", int extraMaterialAmount = 0)
        {
            if (!string.IsNullOrEmpty(extraMaterial) && extraMaterialAmount > 0)
            {
                RegisterRecipeWithRequirements(prefabName, displayName, previousBelt, new[] { metal, hide, extraMaterial }, new[] { metalAmount, hideAmount, extraMaterialAmount }, DebugMode.Value && EnableFreeHaulerBelts.Value, 1);
                return;
            }

            RegisterRecipeWithRequirements(prefabName, displayName, previousBelt, new[] { metal, hide }, new[] { metalAmount, hideAmount }, DebugMode.Value && EnableFreeHaulerBelts.Value, 1);
        }

        /// <summary>
        /// Builds a forge recipe that produces one item. When freeForTesting is true no requirement
        /// is added, so the belt costs nothing and needs no previous tier. Otherwise materials are
        /// paired with amounts by index, so materialAmounts needs at least as many entries as
        /// materials.
        /// </summary>
        private void RegisterRecipeWithRequirements(string prefabName, string displayName, string previousBelt, string[] materials, int[] materialAmounts, bool freeForTesting, int minStationLevel)
        {
            RecipeConfig recipe = new RecipeConfig();
            // The recipe name is Recipe_ plus the prefab name, so each belt gets a distinct recipe
            // name.
            recipe.Name = "Recipe_" + prefabName;
            recipe.Item = prefabName;
            recipe.Amount = 1;
            recipe.CraftingStation = BeltCraftingStation;
            recipe.MinStationLevel = minStationLevel;

            if (!freeForTesting)
            {
                // Requiring one previous-tier belt chains the tiers; both tier 1 recipes require
                // the vanilla BeltStrength.
                recipe.AddRequirement(previousBelt, 1, 0);
                for (int i = 0; i < materials.Length; i++)
                    recipe.AddRequirement(materials[i], materialAmounts[i], 0);
            }

            if (ItemManager.Instance.AddRecipe(new CustomRecipe(recipe)))
            {
                Logger.LogInfo(displayName + " recipe registered at forge. " +
                    (freeForTesting ? "FREE DEBUG RECIPE." : "Required previous belt: " + previousBelt + "."));
            }
            else
            {
                // A failed recipe does not undo the item and effect that were already registered.
                Logger.LogError(displayName + ": recipe registration failed.");
            }
        }

        /// <summary>
        /// Adds a recipe for the vanilla BeltStrength with no requirements. RegisterBelts calls it
        /// only when both debug flags are true.
        /// </summary>
        private void RegisterFreeMegingjordRecipe()
        {
            RecipeConfig recipe = new RecipeConfig();
            recipe.Name = "Recipe_MP_FreeMegingjord";
            recipe.Item = "BeltStrength";
            recipe.Amount = 1;
            recipe.CraftingStation = BeltCraftingStation;
            recipe.MinStationLevel = 1;

            if (ItemManager.Instance.AddRecipe(new CustomRecipe(recipe)))
                Logger.LogInfo("Free Megingjord debug recipe registered.");
            else
                Logger.LogError("Free Megingjord debug recipe registration failed.");
        }

        /// <summary>
        /// Removes the handler in case the plugin is destroyed before the vanilla prefabs became
        /// available, then undoes the patches applied in Awake.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterBelts;

            if (harmonyInstance != null)
            {
                harmonyInstance.UnpatchSelf();
            }
        }
    }
}
