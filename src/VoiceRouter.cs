using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine;

namespace PoltergeistPossession
{
    // Living players hear a possessing ghost's voice from its monster. The game's own voice update puts every
    // voice back at its player; we move the routed ones after it and follow the monsters every frame.
    internal static class VoiceRouter
    {
        private static Dictionary<PlayerControllerB, EnemyAI> routed = new Dictionary<PlayerControllerB, EnemyAI>();
        private static Dictionary<PlayerControllerB, EnemyAI> next = new Dictionary<PlayerControllerB, EnemyAI>();

        /// <summary>
        /// afterGameUpdate is true right after the game's UpdatePlayerVoiceEffects, which has just reset
        /// every voice, so all routed voices are set up again.
        /// </summary>
        public static void Apply(bool afterGameUpdate)
        {
            StartOfRound round = StartOfRound.Instance;
            next.Clear();
            PlayerControllerB local = round == null ? null : round.localPlayerController;
            if (local != null && !local.isPlayerDead && NetSettings.Active.Voice && PossessionNet.Ready)
            {
                foreach (KeyValuePair<ulong, int> kv in PossessionNet.Possessions)
                {
                    PlayerControllerB p = PossessionNet.GetPlayer(kv.Value);
                    EnemyAI e = PossessionNet.FindEnemy(kv.Key);
                    if (p != null && e != null && p.currentVoiceChatAudioSource != null) next[p] = e;
                }
            }

            bool changed = next.Count != routed.Count, lost = false;
            foreach (PlayerControllerB p in routed.Keys)
                if (!next.ContainsKey(p)) changed = lost = true;
            Dictionary<PlayerControllerB, EnemyAI> swap = routed;
            routed = next;
            next = swap;

            // A voice that is no longer routed goes back to the game, whose update ends in Apply(true).
            if (lost && !afterGameUpdate && round != null)
            {
                round.UpdatePlayerVoiceEffects();
                return;
            }

            foreach (KeyValuePair<PlayerControllerB, EnemyAI> kv in routed)
            {
                AudioSource voice = kv.Key.currentVoiceChatAudioSource;
                voice.transform.position = kv.Value.transform.position;
                if (afterGameUpdate || changed)
                {
                    voice.spatialBlend = 1f;
                    voice.mute = false;
                }
            }
        }
    }
}
