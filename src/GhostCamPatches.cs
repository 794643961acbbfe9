using HarmonyLib;
using Poltergeist; // SpectatorCamController

namespace PoltergeistPossession
{
    /// <summary>
    /// Hooks Poltergeist's SpectatorCamController so the possession controller can act
    /// after the camera's LateUpdate and take over its input while possessing.
    /// </summary>
    [HarmonyPatch(typeof(SpectatorCamController))]
    internal static class GhostCamPatches
    {
        private static readonly AccessTools.FieldRef<SpectatorCamController, float> PowerRef =
            AccessTools.FieldRefAccess<SpectatorCamController, float>("power");

        [HarmonyPrefix]
        [HarmonyPatch("LateUpdate")]
        private static void BeforeCamUpdate(SpectatorCamController __instance, out float __state)
        {
            // Captures power before the camera's own LateUpdate runs, so the postfix receives both
            // the old value and the updated one.
            __state = PowerRef.Invoke(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("LateUpdate")]
        private static void AfterCamUpdate(SpectatorCamController __instance, float __state)
        {
            PossessionController c = PossessionController.Instance;
            if (c != null) c.AfterGhostCamUpdate(__instance, __state);
        }

        /// <summary>Lets the possession controller take the interact press.</summary>
        [HarmonyPrefix]
        [HarmonyPatch("DoInteract")]
        private static bool OnInteract()
        {
            PossessionController c = PossessionController.Instance;
            // Returning false skips the original DoInteract. It only runs when there is no
            // controller or the controller did not take the press.
            return c == null || !c.HandleInteractPressed();
        }

        [HarmonyPrefix]
        [HarmonyPatch("SwitchLight")]
        private static bool OnSwitchLight()
        {
            PossessionController c = PossessionController.Instance;
            // The light toggle is suppressed for as long as a possession is active.
            return c == null || !c.IsPossessing;
        }
    }
}
