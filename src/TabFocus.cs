/*
 * After a tab change, repairs gamepad selection on tabs that hold pin rows. It finds the content
 * by the path Tab{n}/ScrollArea/Viewport/Content. It stops if that path is missing, there is no
 * gamepad manager, or no PinRow (inactive ones included) sits under it.
 */
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;

namespace PinABuildCost
{
    // Keep a still-valid cursor; otherwise select the first usable card.
    [HarmonyPatch(typeof(UITabController), nameof(UITabController.ChangeTab))]
    internal static class TabFocus
    {
        private static void Postfix(UITabController __instance, int tab)
        {
            GamepadManager manager = GamepadManager.Instance;
            Transform content = __instance.transform.Find("Tab" + tab + "/ScrollArea/Viewport/Content");
            if (content == null || manager == null || content.GetComponentInChildren<PinRow>(true) == null) return;
            GameObject current = manager.GetGameObjectToSelect();
            if (current != null && current.activeSelf && current.transform.parent == content &&
                current.GetComponent<Button>()?.IsInteractable() == true) return;

            // Inactive buttons are gathered, but only direct children that are active themselves
            // and interactable qualify. The first one in hierarchy order wins.
            foreach (Button button in content.GetComponentsInChildren<Button>(true))
                if (button.transform.parent == content && button.gameObject.activeSelf && button.IsInteractable())
                {
                    manager.SetGameObjectToSelect(button.gameObject, true);
                    break;
                }
        }
    }
}
