/*
 * Supplies the harness's status effect. It adds carry weight based on the equipped item's quality,
 * and when inventory weight is above 250 it scales sprint and jump stamina cost down by a
 * configured fraction. GetCurrentBonus finds the equipped harness by display name through
 * GetEquippedBelt and maps its quality through GetWeightBonusForQuality, and the tooltip reads the
 * same values. Setup records the most recently set-up effect in the static Instance.
 */
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Utils;
using Jotunn.Configs;

namespace Pebble
{
    public class SE_PebbleBelt : SE_Stats
    {
        /// <summary>
        /// Each Setup overwrites this, so it holds only the latest instance.
        /// </summary>
        public static SE_PebbleBelt Instance { get; private set; }

        public override void Setup(Character character)
        {
            base.Setup(character);
            Instance = this;
        }

        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
        {
            // The bonus is added to whatever the limit already holds, so it stacks with other
            // modifiers.
            limit += GetCurrentBonus();
        }

        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        {
            // Reduce stamina drain when heavily laden (power assist)
            if (m_character != null)
            {
                Player player = m_character as Player;
                if (player != null && player.GetInventory() != null)
                {
                    float weight = player.GetInventory().GetTotalWeight();
                    // The comparison is strict, so exactly 250 gets no reduction.
                    if (weight > 250f)
                    {
                        // With a reduction of 0.3, drain is multiplied by 0.7. A value of 1.5
                        // clamps to 0 and removes the drain, and -0.2 clamps to 1 and leaves it
                        // unchanged.
                        drain *= Mathf.Clamp01(1f - PebbleSettings.BeltStaminaReduction.Value);
                    }
                }
            }
        }

        public override void ModifyJumpStaminaUsage(float baseUsage, ref float usage)
        {
            if (m_character != null)
            {
                Player player = m_character as Player;
                if (player != null && player.GetInventory() != null)
                {
                    float weight = player.GetInventory().GetTotalWeight();
                    if (weight > 250f)
                    {
                        // Same threshold and clamped factor as the sprint drain above.
                        usage *= Mathf.Clamp01(1f - PebbleSettings.BeltStaminaReduction.Value);
                    }
                }
            }
        }

        public override string GetTooltipString()
        {
            float weightBonus = GetCurrentBonus();
            // A reduction of 0.3 shows as 30, and the same threshold and factor apply to jumps.
            int staminaPct = Mathf.RoundToInt(PebbleSettings.BeltStaminaReduction.Value * 100f);
            return $"<color=orange>Pebble's Lift-Harness</color>\n"
                + $"<color=#40C8FF>+{(int)weightBonus} kg</color> Carry Weight\n"
                + $"<color=#60E070>-{staminaPct}%</color> Sprint/Jump Stamina Drain when laden (>250kg)";
        }

        public float GetCurrentBonus()
        {
            Player player = m_character as Player;
            if (player != null)
            {
                ItemDrop.ItemData item = GetEquippedBelt(player);
                if (item != null)
                {
                    return GetWeightBonusForQuality(item.m_quality);
                }
            }
            // With no player, or no equipped harness, the first-tier value is returned, so such a
            // tooltip shows tier 1.
            return PebbleSettings.BeltWeightT1.Value;
        }

        public static float GetWeightBonusForQuality(int quality)
        {
            switch (quality)
            {
                case 1: return PebbleSettings.BeltWeightT1.Value;
                case 2: return PebbleSettings.BeltWeightT2.Value;
                case 3: return PebbleSettings.BeltWeightT3.Value;
                case 4: return PebbleSettings.BeltWeightT4.Value;
                case 5: return PebbleSettings.BeltWeightT5.Value;
                // The default branch only sees qualities outside 1 to 5, so 6 or more gives tier 5
                // and 0 or less gives tier 1.
                default: return quality >= 5 ? PebbleSettings.BeltWeightT5.Value : PebbleSettings.BeltWeightT1.Value;
            }
        }

        /// <summary>
        /// Matches on the display name, PebbleLiftBelt.ItemName. The first
        /// equipped match wins, and a missing player or inventory gives null.
        /// </summary>
        public static ItemDrop.ItemData GetEquippedBelt(Player player)
        {
            if (player == null) return null;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return null;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_equipped && item.m_shared.m_name == PebbleLiftBelt.ItemName)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
