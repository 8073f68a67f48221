using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HardAntiCheat
{
  [HarmonyPatch(typeof(Button), "Press")]
  public static class ButtonPressValidationPatch
  {
    private static DeathPromptManager _deathPromptManagerInstance;

    public static bool Prefix(Button __instance)
    {
      bool shouldContinue = true;

      if (_deathPromptManagerInstance == null)
      {
        _deathPromptManagerInstance = UnityEngine.Object.FindObjectOfType<DeathPromptManager>();
        if (_deathPromptManagerInstance == null)
        {
          return true;
        }
      }

      Button useTearButton = Traverse.Create(_deathPromptManagerInstance).Field<Button>("_useTearButton").Value;
      
      if (useTearButton != null && __instance == useTearButton && Player._mainPlayer != null)
      {
        var mainPlayerInventory = Player._mainPlayer.GetComponent<PlayerInventory>();
        if (mainPlayerInventory != null)
        {
          foreach (var item in mainPlayerInventory._heldItems)
          {
            if (item != null && item._itemName == "Angela's Tear")
            {
              mainPlayerInventory.Cmd_UseConsumable(item);
              break;
            }
          }
        }
      }

      return shouldContinue;
    }
  }
}
