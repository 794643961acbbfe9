using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PoltergeistPossession
{
    [HarmonyPatch]
    internal static class GamePatches
    {
        // While a monster is possessed, ownership may only go to the possessing player's client.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(EnemyAI), "ChangeOwnershipOfEnemy")]
        private static bool KeepPossessedOwnership(EnemyAI __instance, ulong newOwnerClientId)
        {
            if (!PossessionNet.TryGetPossessor(__instance, out int pid)) return true;
            PlayerControllerB p = PossessionNet.GetPlayer(pid);
            // Returning false blocks the transfer. Unpossessed monsters, and monsters whose
            // possessor cannot be found, keep the vanilla behaviour.
            return p == null || p.actualClientId == newOwnerClientId;
        }

        // Re-applies the monster voices after the vanilla voice effects.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), "UpdatePlayerVoiceEffects")]
        private static void AfterVoiceEffects()
        {
            // Runs as a postfix so the monster voices win over whatever the vanilla update just
            // set.
            VoiceRouter.Apply(true);
        }
    }
}
