using HarmonyLib;
using UnityEngine;

namespace Pebble
{
    /// <summary>
    /// Patches for input & UI multiplexing so that we can simultaneously chat with Pebble and trade
    /// items in the unified inventory view.
    /// </summary>
    [HarmonyPatch]
    public static class PebblePatches
    {
        // 1. Allow opening inventory while in companion chat.
        // When the vanilla InventoryGui visibility is being computed, force return true
        // if PebbleGUI is open.
        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
        [HarmonyPostfix]
        public static void InInventoryEtc_Postfix(ref bool __result)
        {
            // Reports true whenever PebbleGUI is open, whatever the game computed.
            if (PebbleGUI.IsOpen)
            {
                __result = true;
            }
        }

        // 2. Allow opening Haldor trading store while in companion chat.
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
        [HarmonyPostfix]
        public static void StoreGui_IsVisible_Postfix(ref bool __result)
        {
            if (PebbleGUI.IsOpen)
            {
                // The store reports itself visible for as long as the chat is open.
                __result = true;
            }
        }

        // 3. Ghost color and validity tinting in Hammer placement mode.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        public static void UpdatePlacementGhost_Postfix(GameObject ___m_placementGhost)
        {
            if (___m_placementGhost == null) return;

            // StartsWith rather than equality, since the ghost's name can carry a suffix after the
            // prefab name. Only this mod's workshop ghost is touched.
            if (!___m_placementGhost.name.StartsWith(PebblePiece.PrefabName)) return;

            PebbleCompanion pebble = ___m_placementGhost.GetComponent<PebbleCompanion>();
            // A ghost without an active, enabled PebbleCompanion counts as invalid.
            bool valid = pebble != null && pebble.isActiveAndEnabled;

            // Apply both placement geometry and validity color tint.
            PebbleCompanion.ApplyPlacement(___m_placementGhost.transform, !valid);
        }
    }
}
