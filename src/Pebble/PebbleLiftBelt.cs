/*
 * Adds a utility item by cloning the vanilla BeltStrength prefab once Jotunn reports that the
 * vanilla prefabs are available. The clone gets a new name, five quality levels, a weight of 2 and
 * no stacking, and its equip status effect is replaced with a new SE_PebbleBelt. Initialize
 * subscribes the handler, and Shutdown unsubscribes it and clears the flag. After one success the
 * flag makes later events do nothing. A disabled setting, a missing prefab or an exception leaves
 * the flag false, so the next event tries again.
 */
using System;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Utils;
using Jotunn.Configs;

namespace Pebble
{
    public static class PebbleLiftBelt
    {
        public const string PrefabName = "ELVOTIA_PebbleLiftBelt";
        public const string ItemName = "Pebble's Lift-Harness";
        public const string ItemDesc = "An articulated load-bearing exoskeleton harness forged by Pebble. Greatly expands carrying capacity and reduces sprinting fatigue under heavy load.";

        /// <summary>
        /// Set to true only after ItemManager.AddItem has run, as the last step inside the try
        /// block.
        /// </summary>
        private static bool s_registered;

        public static void Initialize()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterBeltItem;
        }

        public static void Shutdown()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterBeltItem;
            s_registered = false;
        }

        private static void RegisterBeltItem()
        {
            // Both settings are read each time the event fires, so an event that arrives after
            // they are switched on can still register the item.
            if (s_registered || !PebbleSettings.Enabled.Value || !PebbleSettings.LiftBeltEnabled.Value) return;

            try
            {
                // Clone Megingjord (BeltStrength)
                GameObject belt = PrefabManager.Instance.GetPrefab("BeltStrength");
                // Falls back to the scene's own prefab table when Jotunn's lookup returns nothing.
                if (belt == null && ZNetScene.instance != null)
                {
                    belt = ZNetScene.instance.GetPrefab("BeltStrength");
                }

                if (belt == null)
                {
                    PebblePlugin.Log.LogWarning("Pebble: could not find BeltStrength (Megingjord) prefab to clone.");
                    return;
                }

                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, belt);
                clone.name = PrefabName;

                ItemDrop itemDrop = clone.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    PebblePlugin.Log.LogError("Pebble: cloned belt missing ItemDrop!");
                    // The half-made clone is destroyed, and the flag stays false.
                    GameObject.Destroy(clone);
                    return;
                }

                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                // SE_PebbleBelt.GetEquippedBelt finds the equipped harness by comparing m_name
                // with ItemName, so this assignment is what lets the weight bonus find the item.
                shared.m_name = ItemName;
                shared.m_description = ItemDesc;
                // The five levels line up with the five weight tiers in
                // SE_PebbleBelt.GetWeightBonusForQuality.
                shared.m_maxQuality = 5;
                shared.m_weight = 2.0f;
                shared.m_maxStackSize = 1;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;

                // Replace the equip status effect with the custom Pebble's Lift-Harness effect
                SE_PebbleBelt beltEffect = ScriptableObject.CreateInstance<SE_PebbleBelt>();
                beltEffect.name = "SE_PebbleBelt";
                beltEffect.m_name = ItemName;
                // Reuses the cloned item's first icon, or none when the icon array is empty.
                beltEffect.m_icon = shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                beltEffect.m_tooltip = ItemDesc;
                // A zero time-to-live sets no timed expiry, so the effect lasts as long as the
                // item applies it through m_equipStatusEffect.
                beltEffect.m_ttl = 0f;
                shared.m_equipStatusEffect = beltEffect;

                // Register with Jotunn ItemManager
                ItemConfig config = new ItemConfig
                {
                    Name = ItemName,
                    Description = ItemDesc,
                    Enabled = true
                };

                CustomItem customItem = new CustomItem(clone, true, config);
                ItemManager.Instance.AddItem(customItem);

                s_registered = true;
                PebblePlugin.Log.LogInfo("Pebble: successfully registered Pebble's Lift-Harness item.");
            }
            catch (Exception ex)
            {
                PebblePlugin.Log.LogError("Pebble: error registering Lift-Harness: " + ex);
            }
        }
    }
}
