using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Poltergeist;
using Patches = Poltergeist.Patches; // HarmonyLib has a Patches class too
using TMPro;

namespace PoltergeistPossession
{
    // Lets the ghost from Poltergeist's spectator camera take over a living monster and drive it.
    // The possession runs through a small state machine (Phase):
    //   Idle    -> pressing the interact key while the ghost cam is active sends a request to the host;
    //   Pending -> wait for the confirm, the denial, or a timeout;
    //   Active  -> possessed: we take ownership of the monster, hold off its AI, move it from player
    //              input and orbit the ghost camera around it while ghost power drains.
    public class PossessionController : MonoBehaviour
    {
        public static PossessionController Instance { get; private set; }

        // Poltergeist's ghost power; drained while driving a monster.
        private static readonly AccessTools.FieldRef<SpectatorCamController, float> PowerRef =
            AccessTools.FieldRefAccess<SpectatorCamController, float>("power");
        private static readonly AccessTools.FieldRef<SpectatorCamController, float> MaxPowerRef =
            AccessTools.FieldRefAccess<SpectatorCamController, float>("maxPower");

        private enum Phase
        {
            Idle,
            Pending,     // waiting for the host's answer
            Active
        }

        private Phase phase = Phase.Idle;
        private EnemyAI enemy;
        private EnemyProfile profile;
        private string enemyName = "";
        private float pendingDeadline;
        private bool hasControl;     // we're driving the monster's NavMeshAgent this frame (owner-local)
        private bool savedState;     // did we disable things we will need to restore?
        private float ownerWait;
        private float nextOwnerRequest;
        private bool savedUpdateRotation;
        private float savedPositionThreshold;
        private float nextPositionSync;
        private float yaw, pitch;

        // Scan cache - checking for a target every frame is far more expensive than once or twice
        private EnemyAI candidate;
        private EnemyProfile candidateProfile;
        private string candidateBlocked;
        private float nextScan;
        private readonly Dictionary<EnemyAI, Collider[]> colliderCache = new Dictionary<EnemyAI, Collider[]>();
        private bool abilityErrorLogged;  // log a throwing ability/profile hook only once per possession

        public bool IsPossessing { get { return phase == Phase.Active; } }
        public bool IsBusy { get { return phase != Phase.Idle; } }

        void Awake()
        {
            Instance = this;
        }

        private static PlayerControllerB LocalPlayer
        {
            get { return StartOfRound.Instance == null ? null : StartOfRound.Instance.localPlayerController; }
        }

        // Possession only works through Poltergeist's ghost cam; if it closes mid-possession we leave.
        private static bool GhostCamActive
        {
            get
            {
                var cam = SpectatorCamController.instance;
                return cam != null && cam.enabled && !Patches.vanillaMode;
            }
        }

        private static bool InputPaused(PlayerControllerB player)
        {
            return player == null || player.isTypingChat ||
                   (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen);
        }

        public bool HandleInteractPressed()
        {
            var player = LocalPlayer;
            // When paused or the net is not ready, the key passes through, even during a
            // possession.
            if (InputPaused(player) || !PossessionNet.Ready)
                return false;

            // A second press while Pending or Active cancels or releases.
            if (phase != Phase.Idle)
            {
                Release();
                return true;
            }

            if (!GhostCamActive || candidate == null)
                return false; // fall through to whatever else uses this key

            var cam = SpectatorCamController.instance;
            if (candidateBlocked != null)
            {
                HUDManager.Instance.DisplayTip("Can't possess", candidateBlocked, true, false, "LC_Tip1");
                return true;
            }
            if (cam.Power < NetSettings.Active.MinPower)
            {
                HUDManager.Instance.DisplayTip("Can't possess",
                    "Not enough power (" + NetSettings.Active.MinPower.ToString("F0") + " needed).",
                    true, false, "LC_Tip1");
                return true;
            }

            enemy = candidate;
            enemyName = NameOf(enemy);
            phase = Phase.Pending;
            // Unscaled, so the 3 s answer window ignores time scale.
            pendingDeadline = Time.unscaledTime + 3f;
            PossessionNet.ClientRequest(enemy);
            return true;
        }

        private static string NameOf(EnemyAI e)
        {
            return (e != null && e.enemyType != null && !string.IsNullOrEmpty(e.enemyType.enemyName)) ? e.enemyType.enemyName : "monster";
        }

        // --- called by PossessionNet ---
        internal void OnConfirmed(EnemyAI confirmed)
        {
            if (phase != Phase.Pending || confirmed == null)
            {
                // A late confirm while already Active is ignored. Releasing here would end the
                // possession that is running.
                if (phase != Phase.Active)
                    PossessionNet.ClientRelease(); // the request is no longer wanted - don't leave it behind
                return;
            }
            enemy = confirmed;
            enemyName = NameOf(enemy);
            profile = EnemyProfile.For(enemy);
            phase = Phase.Active;
            hasControl = false;
            savedState = false;
            ownerWait = 0f;
            // The first ownership request waits at least 1 s after the confirm.
            nextOwnerRequest = Time.unscaledTime + 1f;
            abilityErrorLogged = false;
            // Start the look angle from where Poltergeist's cam is already pointing, so we don't snap.
            var cam = SpectatorCamController.instance;
            // Falls back to the monster's facing when there is no ghost cam.
            yaw = cam != null ? cam.transform.eulerAngles.y : enemy.transform.eulerAngles.y;
            pitch = 15f;
            candidate = null;
            Plugin.Debug("Possessing " + enemy.name);
        }

        internal void OnDenied(string reason)
        {
            if (phase == Phase.Pending)
            {
                phase = Phase.Idle;
                enemy = null;
            }
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Can't possess", reason, true, false, "LC_Tip1");
        }

        // The server ended our possession (round change, disconnect and the like).
        internal void OnServerEnded(ulong? enemyId = null)
        {
            if (phase == Phase.Idle) return;
            // An end message for a different enemy than the one we hold now must not clobber it.
            if (enemyId.HasValue && enemy != null && enemy.IsSpawned && enemy.NetworkObjectId != enemyId.Value)
                return;
            CleanupLocal();
        }

        public void Release(string tip = null)
        {
            // When idle, no release message is sent.
            if (phase == Phase.Idle) return;
            CleanupLocal();
            PossessionNet.ClientRelease();
            if (tip != null && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Possession ended", tip);
        }

        private void CleanupLocal()
        {
            var e = enemy;
            // Read before the fields are cleared below. Only a possession that reached TakeControl
            // has saved values to restore; one that never gained ownership skips the restore and
            // the profile exit.
            var wasActive = savedState;
            var prof = profile;

            phase = Phase.Idle;   // set first - every call below must see "not possessing"
            enemy = null;
            profile = null;
            hasControl = false;
            savedState = false;
            nextScan = 0f;

            if (e == null || !wasActive) return;

            // Only run the profile's exit if we still own a living, spawned enemy; guarded because
            // the enemy may be going away right now.
            try
            {
                // The profile was captured above, because profile is already null here.
                if (!e.isEnemyDead && e.IsSpawned && e.IsOwner) prof.OnEnd(e);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Error while leaving " + e.name + ": " + ex.Message); }

            if (e.agent != null) e.agent.updateRotation = savedUpdateRotation;
            e.updatePositionThreshold = savedPositionThreshold;
            e.updateDestinationInterval = 0f; // let the real AI think again at once

            // Put the monster back where it is now, so it doesn't slide back
            if (e.IsSpawned && e.IsOwner && !e.isEnemyDead)
                e.SyncPositionToClients();
        }

        private void Update()
        {
            // Ticked every frame, even when idle.
            PossessionNet.Tick();

            if (phase == Phase.Idle) return;

            // Anything that makes driving impossible ends the possession for us
            if (enemy == null || !enemy.IsSpawned || enemy.isEnemyDead)
            {
                // Only an Active possession shows a tip. A pending request for a vanished enemy
                // ends quietly.
                Release(phase == Phase.Active ? "The " + enemyName + " is no more." : null);
                return;
            }
            if (!GhostCamActive) // the ghost left spectating
            {
                Release();
                return;
            }

            if (phase == Phase.Pending)
            {
                if (Time.unscaledTime > pendingDeadline)
                    Release("The host did not answer. Does everyone have Poltergeist-Possession installed?");
                return;
            }

            // Owner-local control
            if (!enemy.IsOwner)
            {
                hasControl = false;
                ownerWait += Time.unscaledDeltaTime;
                // ownerWait counts unscaled time without ownership and is zeroed whenever we own
                // the monster. Past 5 s we give up. Requests repeat every 0.75 s until then.
                if (ownerWait > 5f)
                {
                    Release("Lost control of the " + enemyName + ".");
                    return;
                }
                if (Time.unscaledTime >= nextOwnerRequest)
                {
                    nextOwnerRequest = Time.unscaledTime + 0.75f;
                    enemy.ChangeEnemyOwnerServerRpc(NetworkManager.Singleton.LocalClientId);
                }
                return;
            }
            ownerWait = 0f;
            if (!hasControl) TakeControl();

            var paused = InputPaused(LocalPlayer);

            SuppressAI();
            RunAbilities(paused);
            MoveEnemy(paused);

            // Keep the network position fresh, but cheaply
            if (Time.unscaledTime >= nextPositionSync)
            {
                // At most one sync about every 0.08 s, roughly 12 a second.
                nextPositionSync = Time.unscaledTime + 0.08f;
                enemy.SyncPositionToClients();
            }
        }

        private void TakeControl()
        {
            hasControl = true;
            // Zero forces a position sync on the first controlled frame.
            nextPositionSync = 0f;
            // Ownership can drop and come back while possessed. Saving again then would record the
            // possessed values (updateRotation false, threshold at most 0.2) as the ones to
            // restore.
            if (!savedState)
            {
                savedState = true;
                var agent = enemy.agent;
                // With no agent, true is saved, which is the value the restore would put back.
                savedUpdateRotation = agent == null || agent.updateRotation;
                savedPositionThreshold = enemy.updatePositionThreshold;

                // Many enemies only sync their position in chunks, which would make driving
                // horribly jumpy for everyone else - sync much more often while possessed.
                enemy.updatePositionThreshold = Mathf.Min(savedPositionThreshold, 0.2f);

                // They may already be searching for the player we just left, way over there
                if (enemy.currentSearch != null && enemy.currentSearch.inProgress)
                    enemy.StopSearch(enemy.currentSearch);

                try { profile.OnStart(enemy); }
                catch (Exception ex) { Plugin.Log.LogWarning("Error while entering " + enemy.name + ": " + ex.Message); }
            }
        }

        // Keep the enemy's own AI from steering: pin its interval timer and drop any path it set.
        private void SuppressAI()
        {
            // Rewritten every frame so the AI timer never runs out while possessed. CleanupLocal
            // sets it to 0 instead.
            enemy.updateDestinationInterval = 1f;
            enemy.movingTowardsTargetPlayer = false;
            enemy.moveTowardsDestination = false;

            var agent = enemy.agent;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // We own the body's facing while possessed.
                agent.updateRotation = false;
                if (agent.hasPath) agent.ResetPath();
            }
        }

        private void RunAbilities(bool paused)
        {
            // A throwing profile/ability hook runs every Update while possessed: log the first one,
            // then go quiet.
            try
            {
                profile.OnTick(enemy);
                // OnTick runs before this check, so it still runs while paused, stunned or with
                // abilities off.
                if (paused || !NetSettings.Active.Abilities || enemy.stunNormalizedTimer > 0f) return;
                var mouse = Mouse.current;
                var pad = Gamepad.current;
                bool primary = (mouse != null && mouse.leftButton.wasPressedThisFrame) ||
                               (pad != null && pad.rightTrigger.wasPressedThisFrame);
                bool secondary = (mouse != null && mouse.rightButton.wasPressedThisFrame) ||
                                 (pad != null && pad.leftTrigger.wasPressedThisFrame);
                // An ability fires only when the profile gives it a name. The HUD uses the same
                // null test.
                if (primary && profile.PrimaryName(enemy) != null) profile.OnPrimary(enemy);
                if (secondary && profile.SecondaryName(enemy) != null) profile.OnSecondary(enemy);
            }
            catch (Exception ex)
            {
                if (!abilityErrorLogged)
                {
                    abilityErrorLogged = true;
                    Plugin.Log.LogWarning("Ability error on " + enemy.name + ": " + ex);
                }
            }
        }

        private void MoveEnemy(bool paused)
        {
            var agent = enemy.agent;
            bool canDrive = agent != null && agent.enabled && agent.isOnNavMesh;
            bool free = !enemy.inSpecialAnimation && enemy.stunNormalizedTimer <= 0f;
            // Movement uses scaled frame time, while the timers in this class use unscaled time.
            var dt = Time.deltaTime;

            // Forced movement runs regardless of the pause
            if (free && canDrive && profile.ForcedVelocity(enemy, out var forced))
            {
                agent.Move(forced * dt);
                return;
            }
            if (paused || !free) return;

            if (profile.CanRotate(enemy))
            {
                var goal = Quaternion.Euler(0f, yaw, 0f);
                // Clamp01 keeps the factor at 1 or less. At 60 fps it is about 0.2 per frame, and
                // any frame longer than about 0.083 s snaps straight to the goal.
                enemy.transform.rotation = Quaternion.Slerp(enemy.transform.rotation, goal, Mathf.Clamp01(12f * dt));
            }
            if (!canDrive || !profile.CanMove(enemy)) return;

            var move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move", false).ReadValue<Vector2>();
            // 0.01 squared is 0.1 of stick or key length, a dead zone.
            if (move.sqrMagnitude < 0.01f) return;

            bool sprinting = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Sprint", false).ReadValue<float>() > 0.3f;
            float speed = (sprinting ? profile.RunSpeed(enemy) : profile.WalkSpeed(enemy)) * NetSettings.Active.Speed;
            // Input is turned by the camera yaw, so forward is where the camera looks.
            var forward = Quaternion.Euler(0f, yaw, 0f) * new Vector3(move.x, 0f, move.y);
            // The clamp stops diagonals moving faster. Example: (1,1) has length 1.41 and is cut
            // to 1.
            agent.Move(Vector3.ClampMagnitude(forward, 1f) * speed * dt);
        }

        void LateUpdate()
        {
            VoiceRouter.Apply(false);
        }

        // Runs after the ghost camera's own update: drains power while possessing, otherwise shows
        // the possession prompt for the nearest candidate.
        internal void AfterGhostCamUpdate(SpectatorCamController cam, float powerBefore)
        {
            var player = LocalPlayer;
            if (player == null || Patches.vanillaMode)
                return;

            if (phase == Phase.Active && enemy != null)
            {
                DrainPower(cam, powerBefore);
                // DrainPower can call Release, which sets Idle and clears enemy and profile, so
                // the camera and HUD must not run after it.
                if (phase != Phase.Active)
                    return;

                UpdateCamera(cam, player);
                ShowActiveHud(player);
            }
            else if (phase == Phase.Pending)
            {
                player.cursorTip.text = "Possessing...";
            }
            else if (!InputPaused(player))
            {
                ScanForCandidate(cam);

                // With no candidate the cursor tip is left as it is.
                if (candidate == null)
                    return;

                string name = NameOf(candidate);
                if (candidateBlocked != null)
                    player.cursorTip.text = "Can't possess " + name + " (" + candidateBlocked + ")";
                else if (cam.Power < NetSettings.Active.MinPower)
                    player.cursorTip.text = "Possess " + name + " : Not Enough Power (" + NetSettings.Active.MinPower.ToString("F0") + ")";
                else
                    player.cursorTip.text = "Possess " + name + " : [" + PoltergeistCustomInputs.GetInteractString() +
                                            "] (" + NetSettings.Active.Drain.ToString("0.#") + "/sec)";
            }
        }

        private void DrainPower(SpectatorCamController cam, float powerBefore)
        {
            // Counted from the power before the ghost cam's own update, overwriting whatever that
            // update did to it. Example: 50 before, Drain 10, frame 0.02 s gives 49.8. Never below
            // 0.
            float power = Mathf.Max(0f, powerBefore - NetSettings.Active.Drain * Time.deltaTime);
            PowerRef(cam) = power;
            HUDManager.Instance.spectatingPlayerText.text =
                "Power: " + power.ToString("F0") + " / " + MaxPowerRef(cam).ToString("F0");
            // A Drain of 0 means unlimited time, so reaching 0 power ends nothing.
            if (power <= 0f && NetSettings.Active.Drain > 0f)
                Release("You ran out of power.");
        }

        // A simple third-person orbit camera around the monster, kept from clipping through walls
        private void UpdateCamera(SpectatorCamController cam, PlayerControllerB player)
        {
            if (!InputPaused(player))
            {
                Vector2 look = player.playerActions.Movement.Look.ReadValue<Vector2>() *
                               0.008f * IngamePlayerSettings.Instance.settings.lookSensitivity;
                // Flipped unless inverted, so pushing the mouse up lowers pitch and tilts the view
                // up.
                if (!IngamePlayerSettings.Instance.settings.invertYAxis) look.y *= -1f;
                yaw += look.x;
                // Pitch stays between 60 degrees up and 80 degrees down.
                pitch = Mathf.Clamp(pitch + look.y, -60f, 80f);
            }

            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            var pivot = enemy.transform.position + Vector3.up * profile.CameraHeight;
            // The camera sits behind the pivot along the look rotation.
            var dir = rotation * Vector3.back;

            // The profile distance is scaled by the player's config multiplier.
            float distance = profile.CameraDistance * Plugin.Cfg.CameraDistance.Value;
            if (Physics.SphereCast(pivot, 0.25f, dir, out var hit, distance,
                                   StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(hit.distance - 0.05f, 0.3f);

            cam.transform.SetPositionAndRotation(pivot + dir * distance, rotation);
        }

        private void ShowActiveHud(PlayerControllerB player)
        {
            string tip = "Possessing " + enemyName + " : Release [" + PoltergeistCustomInputs.GetInteractString() + "]";
            if (!hasControl)
                tip += "\nTaking control...";
            else if (NetSettings.Active.Abilities)
            {
                string primary = profile.PrimaryName(enemy), secondary = profile.SecondaryName(enemy);
                if (primary != null || secondary != null)
                {
                    tip += "\n";
                    if (primary != null) tip += primary + " [LMB]";
                    if (primary != null && secondary != null) tip += "   ";
                    if (secondary != null) tip += secondary + " [RMB]";
                }
            }
            player.cursorTip.text = tip;
        }

        private void ScanForCandidate(SpectatorCamController cam)
        {
            // Between scans only a dead or despawned candidate is dropped. candidateBlocked keeps
            // its last value.
            if (Time.unscaledTime < nextScan)
            {
                if (candidate != null && (candidate.isEnemyDead || !candidate.IsSpawned))
                    candidate = null;
                return;
            }
            nextScan = Time.unscaledTime + 0.15f;

            candidate = null;
            candidateBlocked = null;

            var round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null || !PossessionNet.Ready) return;

            if (round.SpawnedEnemies.Count == 0)
            {
                // This is the only place the collider cache is emptied.
                colliderCache.Clear();
                return;
            }

            var cfg = NetSettings.Active;
            Vector3 camPos = cam.transform.position;
            // best starts at Range, so only enemies closer than Range can be picked.
            float best = cfg.Range;
            // This is a coarse squared test on the centre, with 15 extra so large bodies whose
            // colliders reach into range still get measured. Example: Range 10 lets centres within
            // 25 through (625 squared).
            float rangeLimit = (cfg.Range + 15f) * (cfg.Range + 15f);

            foreach (var e in round.SpawnedEnemies)
            {
                // Enemies still coming out of a vent are skipped.
                if (e == null || e.isEnemyDead || !e.IsSpawned || !e.ventAnimationFinished)
                    continue;
                var aiPos = e.transform.position;
                if ((aiPos - camPos).sqrMagnitude > rangeLimit)
                    continue;
                if (cfg.IsBlacklisted(e))
                    continue;

                float d = DistanceTo(e, camPos);
                if (d < best)
                {
                    best = d;
                    candidate = e;
                }
            }

            if (candidate == null)
                return;

            candidateProfile = EnemyProfile.For(candidate);
            // Being possessed by someone else takes precedence over the profile's own reason.
            if (PossessionNet.TryGetPossessor(candidate, out _))
                candidateBlocked = "already possessed";
            else
                candidateBlocked = candidateProfile.CannotPossessReason(candidate);
        }

        // Measured from the aiming point to the enemy's colliders where it has them, so large bodies
        // can be picked without pointing at their middle
        private float DistanceTo(EnemyAI e, Vector3 point)
        {
            // The result is never more than the centre distance, and an enemy with no collision
            // colliders is measured from its origin.
            float dist = Vector3.Distance(e.transform.position, point);

            if (!colliderCache.TryGetValue(e, out var cols))
            {
                var detects = e.GetComponentsInChildren<EnemyAICollisionDetect>();
                var list = new List<Collider>();
                foreach (var d in detects)
                {
                    var c = d.GetComponent<Collider>();
                    if (c != null) list.Add(c);
                }
                cols = list.ToArray();
                colliderCache[e] = cols;
            }

            foreach (var c in cols)
            {
                // Destroyed or disabled colliders are skipped but stay cached.
                if (c == null || !c.enabled) continue;
                // Uses the axis-aligned bounds, so a point inside them gives 0.
                var d = Vector3.Distance(c.bounds.ClosestPoint(point), point);
                if (d < dist) dist = d;
            }
            return dist;
        }
    }
}
