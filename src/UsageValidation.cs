/*
 * Lets the server tell a revive paid for with a held tear item apart from a bare replenish. When
 * the server runs the use-consumable command for that item and the inventory holds it, the time is
 * stored in Main.SelfRevive. ValidateReplenish accepts that record for 1.5 seconds. On the client,
 * pressing the death prompt's tear button first sends the use-consumable command for the held
 * tear, then lets the button's own handler run.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace HardAntiCheat
{
    [HarmonyPatch]
    public static class ItemUsageValidationPatch
    {

        [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.UserCode_Cmd_UseConsumable__ItemData))]
        [HarmonyPrefix]
        public static void GrantTokenOnTearUsage(PlayerInventory __instance, ItemData _itemData)
        {
            if (!NetworkServer.active) return;
            // The timestamp is stored only when an item of that name is actually held.
            if (_itemData != null && _itemData._itemName == "Angela's Tear" && HoldsItem(__instance, _itemData._itemName))
            {

                Main.SelfRevive[__instance.netId] = UnityEngine.Time.time;
            }
        }

        private static bool HoldsItem(PlayerInventory inventory, string itemName)
        {
            if (inventory._heldItems == null) return false;
            foreach (var item in inventory._heldItems)
            {
                if (item != null && item._itemName == itemName) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.UI.Button), "Press")]
    public static class ButtonPressValidationPatch
    {

        private static DeathPromptManager _deathPromptManagerInstance = null;

        public static bool Prefix(Button __instance)
        {

            // The manager is cached; in Unity a destroyed object compares equal to null, so it is
            // looked up again.
            if (_deathPromptManagerInstance == null)
            {
                _deathPromptManagerInstance = Object.FindObjectOfType<DeathPromptManager>();
                if (_deathPromptManagerInstance == null)
                {
                    return true;
                }
            }

            // The button field is private, so it is read through Traverse.
            Button useTearButton = Traverse.Create(_deathPromptManagerInstance).Field<Button>("_useTearButton").Value;

            bool isUseTearButtonPressed = useTearButton != null && __instance == useTearButton && Player._mainPlayer != null;
            PlayerInventory playerInventory;
            
            if (isUseTearButtonPressed)
            {
                playerInventory = Player._mainPlayer.GetComponent<PlayerInventory>();
                isUseTearButtonPressed &= (playerInventory != null);
            }
            else
            {
                playerInventory = null;
            }

            if (isUseTearButtonPressed)
            {
                // Only the first matching held item is used.
                foreach (var item in playerInventory._heldItems)
                {
                    if (item != null && item._itemName == "Angela's Tear")
                    {
                        playerInventory.Cmd_UseConsumable(item);
                        // Returns true in every case, so the original press runs after the command
                        // has been sent.
                        return true;
                    }
                }
            }

            return true;
        }
    }
}
