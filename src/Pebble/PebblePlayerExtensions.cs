using HarmonyLib;

namespace Pebble
{
    public static class PebblePlayerExtensions
    {
        /// <summary>
        /// Sets the player's inventory to the given number of rows through the inventory's own
        /// height field. The width and the items are left as they are.
        /// </summary>
        public static void SetInventorySize(this Player player, int rows)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null) return;
            Traverse.Create(inventory).Field("m_height").SetValue(rows);
        }
    }
}
