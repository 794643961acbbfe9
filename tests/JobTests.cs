/*
 * Drives the plug-in end to end through World and StandInHost. Each test starts a host or client,
 * optionally changing config. It spawns monsters at set distances along +z, advances simulated
 * time with World.Run, then checks the cursor tip, tips, ownership, transforms or recorded network
 * messages. Spawn, Possessed and Click build the common starting states, so each test only sets up
 * what differs. Some tests call World.Host again partway through to check a second configuration.
 * Outgoing traffic is read back with World.Sent, and incoming traffic is fed in with World.Receive
 * or the messaging manager.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Poltergeist;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PoltergeistPossession.Tests
{
    // One test a job of the plug-in, run from its start in the stand-in host as a player would use it.
    public class JobTests
    {
        /// <summary>
        /// Read afresh on every use, so the load test can compare it with a reference taken before
        /// later World.Host calls.
        /// </summary>
        private static PossessionController Controller { get { return PossessionController.Instance; } }

        /// <summary>
        /// Puts the monster at (0, 0, z), server-owned by default. Tests pass different z values to
        /// order several monsters by distance, for example 1.5, 2, 2.5 and 3.2 in the aim prompt
        /// test.
        /// </summary>
        private static EnemyAI Spawn(string className, float z = 2f, ulong owner = NetworkManager.ServerClientId)
        {
            return StandInHost.SpawnEnemy(className, new Vector3(0f, 0f, z), owner);
        }

        // A monster in front of the ghost cam, possessed by the local player and under its control.
        private static EnemyAI Possessed(string className)
        {
            EnemyAI e = Spawn(className);
            // 0.2 s lets the aim settle on the monster first; every test that reads the aim prompt
            // waits the same time before reading it.
            World.Run(0.2f);
            World.Interact(World.Step);
            // A possession that did not start fails here, in the helper, instead of at a later and
            // less clear assert.
            Assert.True(Controller.IsPossessing);
            return e;
        }

        private static void Click()
        {
            // The left button is the primary ability, shown as [LMB] in the cursor tip; one step
            // lets the press be read.
            Mouse.current.leftButton.Press();
            World.Run(World.Step);
        }

        [Fact]
        public void Load_makes_the_kept_controller_and_applies_every_patch()
        {
            // LoadLog holds the plug-in's start-up output, so this checks the load message and
            // version string as printed.
            Assert.Contains("Poltergeist-Possession 1.0.0 loaded", World.LoadLog);
            PossessionController c = Controller;
            // HideAndDontSave keeps the controller out of the hierarchy and out of anything saved.
            Assert.Equal(HideFlags.HideAndDontSave, c.gameObject.hideFlags);
            // The net-ready line is logged only when DebugLogs is on, so a plain World.Host prints
            // none of it.
            Assert.DoesNotContain("Possession net ready", World.Capture(() => World.Host()));
            Assert.Contains("Possession net ready as host", World.Capture(() => World.Host(configure: cfg => cfg.DebugLogs.Value = true)));
            // Both hosting calls leave the same controller instance that was read before them.
            Assert.True(c != null && Controller == c);

            // Collects every method Harmony has patched with this plug-in's GUID among the owners,
            // named Type.Method and sorted, so the comparison below does not depend on patch
            // order.
            string[] patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            // Exactly these five methods; a new patch, or one that failed to apply, changes this
            // list.
            Assert.Equal(new[] { "EnemyAI.ChangeOwnershipOfEnemy", "SpectatorCamController.DoInteract", "SpectatorCamController.LateUpdate",
                                 "SpectatorCamController.SwitchLight", "StartOfRound.UpdatePlayerVoiceEffects" }, patched);
        }

        [Fact]
        public void Host_settings_reach_a_joining_client()
        {
            // The blacklist " jester ," has spaces and a trailing comma; the client must still
            // match JesterAI after receiving it.
            World.Host(configure: cfg => { cfg.DrainPerSecond.Value = 7f; cfg.Blacklist.Value = " jester ,"; });
            // The host applies its own config immediately.
            Assert.Equal(7f, NetSettings.Active.Drain);
            // Connecting client 3 makes the host send it exactly one settings message; the payload
            // is kept to replay on the client.
            NetworkManager.Singleton.ConnectClient(3);
            byte[] settings = World.Sent(3, "settings").Single();

            World.Client(3);
            // A client uses the default drain of 1 until the host's settings arrive.
            Assert.Equal(1f, NetSettings.Active.Drain);
            NetworkManager.Singleton.CustomMessagingManager.Receive(NetworkManager.ServerClientId, Plugin.GUID + ".settings", settings);
            Assert.Equal(7f, NetSettings.Active.Drain);
            Assert.True(NetSettings.Active.IsBlacklisted(Spawn("JesterAI")));

            // After shutdown and one step the client is back at the default drain of 1, so a
            // host's settings do not outlive its session.
            NetworkManager.Singleton.Shutdown();
            World.Run(World.Step);
            Assert.Equal(1f, NetSettings.Active.Drain);
        }

        [Fact]
        public void Aim_prompt_offers_the_nearest_possessable_monster()
        {
            World.Host(configure: cfg => cfg.Blacklist.Value = "Jester");
            // The Jester at 1.5 is blacklisted and the Crawler at 2 is still in its vent
            // animation. The prompt skips both and names the Flowerman at 2.5, the nearest
            // possessable monster, ahead of the spider at 3.2.
            Spawn("JesterAI", 1.5f);
            Spawn("CrawlerAI", 2f).ventAnimationFinished = false;
            EnemyAI bracken = Spawn("FlowermanAI", 2.5f);
            Spawn("SandSpiderAI", 3.2f);
            World.Run(0.2f);
            // The name in the tip is the class name without "AI", and 1/sec matches the default
            // drain of 1.
            Assert.Equal("Possess Flowerman : [E] (1/sec)", World.CursorTip);

            NetworkManager.Singleton.ConnectClient(2);
            StandInHost.AddPlayer(2, new Vector3(5f, 0f, 0f), dead: true);
            // Dead player 2 takes the bracken first, so the prompt turns into a reason and
            // Interact only shows a tip.
            World.Request(2, bracken);
            World.Run(0.2f);
            Assert.Equal("Can't possess Flowerman (already possessed)", World.CursorTip);
            World.Interact();
            Assert.Equal("Can't possess: already possessed", World.Tip);
            Assert.False(Controller.IsBusy);

            // Power 2 is below the 5 that the tips below name as the cost.
            World.Host(power: 2f);
            EnemyAI maneater = Spawn("CaveDwellerAI");
            World.Run(0.2f);
            // Behaviour state 0 counts as a baby, which is refused outright.
            Assert.Equal("Can't possess CaveDweller (It's only a baby)", World.CursorTip);
            // At state 1 the baby rule no longer applies, so the prompt offers the possession but
            // names the missing power.
            maneater.currentBehaviourStateIndex = 1;
            World.Run(0.2f);
            Assert.Equal("Possess CaveDweller : Not Enough Power (5)", World.CursorTip);
            World.Interact();
            Assert.Equal("Can't possess: Not enough power (5 needed).", World.Tip);
            Assert.False(Controller.IsBusy);
        }

        [Fact]
        public void A_confirmed_possession_takes_the_monster_and_drives_it()
        {
            World.Host();
            NetworkManager.Singleton.ConnectClient(1);
            StandInHost.AddPlayer(1, new Vector3(4f, 0f, 0f), dead: false);
            // The monster starts owned by living client 1, so the host must take ownership before
            // it can be driven.
            EnemyAI bracken = Spawn("FlowermanAI", owner: 1);
            World.Run(0.2f);
            World.Interact();
            Assert.True(Controller.IsPossessing);
            // "Taking control..." shows while ownership is still being moved.
            Assert.Equal("Possessing Flowerman : Release [E]\nTaking control...", World.CursorTip);

            // After 1.1 s the server (id 0) owns the monster, and the ability hint replaces the
            // waiting line.
            World.Run(1.1f);
            Assert.Equal(0UL, bracken.OwnerClientId);
            // Handing the monster back to client 1 leaves the owner at 0 while it is possessed;
            // ChangeOwnershipOfEnemy is one of the patched methods.
            bracken.ChangeOwnershipOfEnemy(1);
            Assert.Equal(0UL, bracken.OwnerClientId);
            Assert.Equal("Possessing Flowerman : Release [E]\nAnger [LMB]", World.CursorTip);

            // Turn the camera a quarter to the right, then walk forward for a second.
            InputAction look = StartOfRound.Instance.localPlayerController.playerActions.Movement.Look;
            // A look input of 90 / 0.08 = 1125 for one step gives the quarter turn asserted below,
            // so one unit of look turns 0.08 degrees.
            look.value = new Vector2(90f / 0.08f, 0f);
            World.Run(World.Step);
            look.value = new Vector2(0f, 0f);
            InputAction move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
            move.value = new Vector2(0f, 1f);
            // With yaw 90 in Unity's y-up, left-handed frame, forward points to +x. One second of
            // walking takes x from 0 to about 6, so the speed is about 6 units per second, while z
            // stays at the spawn's 2.
            World.Run(1f);
            move.value = new Vector2(0f, 0f);
            Vector3 p = bracken.transform.position;
            Assert.InRange(p.x, 5.8f, 6.2f);
            Assert.InRange(p.z, 1.99f, 2.01f);
            Assert.InRange(bracken.transform.eulerAngles.y, 89f, 91f);

            Transform cam = SpectatorCamController.instance.transform;
            // With nothing in the way, the camera trails more than 3 units behind the monster.
            Assert.True(cam.position.x < p.x - 3f);
            // The wall is 0.2 thick and centred 1.5 behind the monster, so its near face is at p.x
            // - 1.4. On the next step the camera must sit between that face and the monster.
            StandInHost.AddWall(new Vector3(p.x - 1.5f, 0f, p.z), new Vector3(0.2f, 20f, 20f));
            World.Run(World.Step);
            Assert.InRange(cam.position.x, p.x - 1.4f, p.x);
        }

        [Fact]
        public void A_client_sees_the_host_deny_or_not_answer()
        {
            World.Client(5);
            Spawn("FlowermanAI");
            World.Run(0.2f);
            World.Interact();
            // A client only sends one request and shows "Possessing..." until the host answers.
            Assert.Equal("Possessing...", World.CursorTip);
            Assert.Single(World.Sent(NetworkManager.ServerClientId, "request"));
            // The deny payload is the reason string, shown after "Can't possess: ".
            World.Receive(NetworkManager.ServerClientId, "deny", w => w.WriteValueSafe("only the dead can possess"));
            Assert.Equal("Can't possess: only the dead can possess", World.Tip);
            Assert.False(Controller.IsBusy);

            World.Interact();
            // No answer arrives this time, so the wait for one is under 3.1 s. The client then
            // gives up with the install hint and sends a release for the unanswered request. The
            // denied first try sent none, so exactly one release is on record.
            World.Run(3.1f);
            Assert.Equal("Possession ended: The host did not answer. Does everyone have Poltergeist-Possession installed?", World.Tip);
            Assert.False(Controller.IsBusy);
            Assert.Single(World.Sent(NetworkManager.ServerClientId, "release"));
        }

        [Fact]
        public void Power_drains_without_regenerating_and_runs_out()
        {
            // Starts with 10 power and a drain of 4 per second.
            World.Host(power: 10f, configure: cfg => cfg.DrainPerSecond.Value = 4f);
            Possessed("FlowermanAI");
            SpectatorCamController cam = SpectatorCamController.instance;
            // Measured after the possession started, so only the drain over the next second is
            // compared.
            float before = cam.Power;
            World.Run(1f);
            Assert.Equal(before - 4f, cam.Power, 0.01f);
            // The spectating text shows power rounded with F0, out of 100.
            Assert.Equal("Power: " + cam.Power.ToString("F0") + " / 100", HUDManager.Instance.spectatingPlayerText.text);
            // At most 6 power is left and two more seconds need 8, so the possession ends with the
            // out-of-power tip.
            World.Run(2f);
            Assert.False(Controller.IsPossessing);
            Assert.Equal("Possession ended: You ran out of power.", World.Tip);

            // With no drain and no minimum, possessing from 0 power works and power stays exactly
            // equal: nothing regenerates.
            World.Host(power: 0f, configure: cfg => { cfg.DrainPerSecond.Value = 0f; cfg.MinPowerToPossess.Value = 0f; });
            Possessed("FlowermanAI");
            before = SpectatorCamController.instance.Power;
            World.Run(1f);
            Assert.True(Controller.IsPossessing);
            Assert.Equal(before, SpectatorCamController.instance.Power);
        }

        [Fact]
        public void Abilities_run_the_profile_only_when_allowed_and_not_stunned()
        {
            World.Host();
            EnemyAI jester = Possessed("JesterAI");
            Click();
            // One click moves the Jester from state 0 to 1.
            Assert.Equal(1, jester.currentBehaviourStateIndex);
            // A gamepad right trigger, pressed for one step, also triggers the primary and takes
            // it to 2. The gamepad is cleared afterwards so later steps read the mouse only.
            Gamepad.current = new Gamepad();
            Gamepad.current.rightTrigger.Press();
            World.Run(World.Step);
            Gamepad.current = null;
            Assert.Equal(2, jester.currentBehaviourStateIndex);
            Click();
            // The next click wraps to 0, so the states cycle 0, 1, 2, 0.
            Assert.Equal(0, jester.currentBehaviourStateIndex);
            // With stunNormalizedTimer at 1 the click leaves the state at 0.
            jester.stunNormalizedTimer = 1f;
            Click();
            Assert.Equal(0, jester.currentBehaviourStateIndex);

            // With AllowAbilities off, a click changes nothing and the tip drops the ability hint.
            World.Host(configure: cfg => cfg.AllowAbilities.Value = false);
            jester = Possessed("JesterAI");
            Click();
            Assert.Equal(0, jester.currentBehaviourStateIndex);
            Assert.Equal("Possessing Jester : Release [E]", World.CursorTip);
        }

        [Fact]
        public void Ending_gives_the_monster_back_its_own_settings()
        {
            // Each entry ends a possession a different way, paired with the tip expected
            // afterwards. Only death or despawn shows a tip; the others leave it empty.
            var ends = new (Action<EnemyAI> end, string tip)[]
            {
                (e => World.Interact(), ""),
                (e => SpectatorCamController.instance.enabled = false, ""),
                (e => e.isEnemyDead = true, "Possession ended: The Flowerman is no more."),
                (e => e.Despawn(), "Possession ended: The Flowerman is no more."),
                (e => StartOfRound.Instance.localPlayerController.isPlayerDead = false, ""),
                (e => NetworkManager.Singleton.Shutdown(), ""),
            };
            foreach (var (end, tip) in ends)
            {
                World.Host();
                EnemyAI e = Possessed("FlowermanAI");
                World.Run(0.1f);
                // While possessed, agent rotation is off and updatePositionThreshold is 0.2.
                Assert.False(e.agent.updateRotation);
                Assert.Equal(0.2f, e.updatePositionThreshold);
                // Moving the monster before the end lets the last check see that this position is
                // carried into serverPosition.
                e.transform.position = new Vector3(1f, 0f, 4f);
                end(e);
                World.Run(2 * World.Step);
                Assert.False(Controller.IsBusy);
                Assert.Equal(tip, World.Tip);
                // After any kind of end, the values an unpossessed Flowerman has here are back:
                // rotation on, threshold 1, destination interval 0.
                Assert.True(e.agent.updateRotation);
                Assert.Equal(1f, e.updatePositionThreshold);
                Assert.Equal(0f, e.updateDestinationInterval);
                // Only a monster still spawned and alive is checked. Positions are compared as F2
                // strings, so float differences below 0.005 do not fail the test.
                if (e.IsSpawned && !e.isEnemyDead)
                    Assert.Equal(new Vector3(1f, 0f, 4f).ToString(), e.serverPosition.ToString());
            }
        }

        [Fact]
        public void Host_ends_another_players_possession_that_no_longer_stands()
        {
            World.Host();
            NetworkManager.Singleton.ConnectClient(2);
            PlayerControllerB ghost = StandInHost.AddPlayer(2, new Vector3(5f, 0f, 0f), dead: true);
            EnemyAI e = Spawn("FlowermanAI");
            World.Request(2, e);
            // Player 2's request is granted with one confirm.
            Assert.Single(World.Sent(2, "confirm"));

            // Once the ghost is alive again, within one step the host sends "ended" with the
            // enemy's NetworkObjectId and forgets the possessor.
            ghost.isPlayerDead = false;
            World.Run(World.Step);
            World.Read(World.Sent(2, "ended").Single()).ReadValueSafe(out ulong ended);
            Assert.Equal(e.NetworkObjectId, ended);
            Assert.False(PossessionNet.TryGetPossessor(e, out _));

            ghost.isPlayerDead = true;
            World.Request(2, e);
            e.Despawn();
            World.Run(World.Step);
            Assert.Single(World.Sent(2, "ended"));

            e = Spawn("FlowermanAI");
            World.Request(2, e);
            // Disconnecting client 2 drops its possession within one step.
            NetworkManager.Singleton.DisconnectClient(2);
            World.Run(World.Step);
            Assert.False(PossessionNet.TryGetPossessor(e, out _));
        }

        [Fact]
        public void Voice_of_a_possessing_ghost_comes_from_its_monster()
        {
            // The local host is alive here, which is the case where a dead player's voice starts
            // muted.
            World.Host(localDead: false);
            NetworkManager.Singleton.ConnectClient(2);
            PlayerControllerB ghost = StandInHost.AddPlayer(2, new Vector3(5f, 0f, 0f), dead: true);
            AudioSource voice = ghost.currentVoiceChatAudioSource;
            Assert.True(voice.mute);
            EnemyAI e = Spawn("FlowermanAI");
            World.Request(2, e);
            // While the ghost possesses the monster, its voice source follows the monster's
            // position, is unmuted and fully 3D (spatialBlend 1).
            e.transform.position = new Vector3(1f, 0f, 7f);
            World.Run(World.Step);
            Assert.Equal(e.transform.position.ToString(), voice.transform.position.ToString());
            Assert.False(voice.mute);
            Assert.Equal(1f, voice.spatialBlend);

            // Calling UpdatePlayerVoiceEffects, one of the patched methods, leaves the voice
            // unmuted.
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
            Assert.False(voice.mute);

            // A release from the ghost returns the voice to the ghost's own position and mutes it
            // again.
            World.Receive(2, "release");
            World.Run(World.Step);
            Assert.Equal(ghost.transform.position.ToString(), voice.transform.position.ToString());
            Assert.True(voice.mute);
        }

        [Fact]
        public void Ghost_cam_keys_go_to_Poltergeist_unless_the_possession_takes_them()
        {
            World.Host();
            // Without a possession, interact reaches Poltergeist.
            Assert.Contains("Poltergeist: interact", World.Capture(() => World.Interact()));
            Possessed("FlowermanAI");
            // While possessing, the light key is held back, and interact releases the possession
            // instead of reaching Poltergeist.
            Assert.DoesNotContain("Poltergeist: light", World.Capture(() =>
            {
                PoltergeistCustomInputs.LightButton.Press();
                World.Run(World.Step);
            }));
            Assert.DoesNotContain("Poltergeist: interact", World.Capture(() => World.Interact()));
            Assert.False(Controller.IsPossessing);
            // After the release, the light key reaches Poltergeist again.
            Assert.Contains("Poltergeist: light", World.Capture(() =>
            {
                PoltergeistCustomInputs.LightButton.Press();
                World.Run(World.Step);
            }));
        }
    }
}
