/*
 * Supplies the per-monster rules for a possessed enemy: movement speeds, camera height and
 * distance, action labels, whether it may move or turn, an optional forced velocity, and hooks for
 * start, tick, the two actions and end. For matches the enemy's runtime type to a private subclass
 * and falls back to the base defaults when nothing matches. Each subclass reads and writes fields
 * on the enemy it is handed and calls that enemy's own methods. Some subclasses also keep
 * cooldowns or toggles in their own fields, so the per-instance state is only as fresh as the
 * instance For returns, and several of them reset it in OnStart.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace PoltergeistPossession
{
    /// <summary>
    /// Everything that is specific to one monster type.
    /// </summary>
    internal class EnemyProfile
    {
        /// <summary>
        /// The base speeds apply to any monster type without its own profile; several subclasses
        /// return different values depending on the enemy's current behaviour state index.
        /// </summary>
        public virtual float WalkSpeed(EnemyAI e) { return 5f; }
        public virtual float RunSpeed(EnemyAI e) { return 8f; }
        public virtual float CameraHeight => 2.2f;
        public virtual float CameraDistance => 3.5f;

        /// <summary>
        /// A null label, and a null reason, is the base default; subclasses return a string only in
        /// the states where the action or the refusal applies.
        /// </summary>
        public virtual string PrimaryName(EnemyAI e) { return null; }
        public virtual string SecondaryName(EnemyAI e) { return null; }
        public virtual string CannotPossessReason(EnemyAI e) { return null; }

        public virtual bool CanMove(EnemyAI e) { return true; }
        /// <summary>
        /// Rotation follows CanMove unless overridden, so a subclass that blocks movement also
        /// blocks turning unless it overrides CanRotate as well, as Jester does.
        /// </summary>
        public virtual bool CanRotate(EnemyAI e) { return CanMove(e); }

        /// <summary>Return true to force the monster's velocity instead of taking it from input.</summary>
        public virtual bool ForcedVelocity(EnemyAI e, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            return false;
        }

        public virtual void OnStart(EnemyAI e) { }
        public virtual void OnTick(EnemyAI e) { }
        public virtual void OnPrimary(EnemyAI e) { }
        public virtual void OnSecondary(EnemyAI e) { }
        public virtual void OnEnd(EnemyAI e) { }

        /// <summary>
        /// The first matching type check wins. Each call builds a new profile, so cooldown and
        /// toggle fields are never shared between two monsters or two calls.
        /// </summary>
        public static EnemyProfile For(EnemyAI enemy)
        {
            if (enemy is FlowermanAI)     return new Bracken();
            if (enemy is JesterAI)        return new Jester();
            if (enemy is SpringManAI)     return new CoilHead();
            if (enemy is MouthDogAI)      return new EyelessDog();
            if (enemy is CrawlerAI)       return new Thumper();
            if (enemy is NutcrackerEnemyAI) return new Nutcracker();
            if (enemy is HoarderBugAI)    return new HoardingBug();
            if (enemy is PufferAI)        return new SporeLizard();
            if (enemy is CentipedeAI)     return new SnareFlea();
            if (enemy is ButlerEnemyAI)   return new Butler();
            if (enemy is MaskedPlayerEnemy) return new Masked();
            if (enemy is ForestGiantAI)   return new ForestGiant();
            if (enemy is SandSpiderAI)    return new Spider();
            if (enemy is BlobAI)          return new Hygrodere();
            if (enemy is BaboonBirdAI)    return new BaboonHawk();
            if (enemy is CaveDwellerAI)   return new Maneater();
            return new EnemyProfile();
        }

        /// <summary>
        /// Returns null when there is no round instance or no player who is controlled and alive;
        /// otherwise the nearest one by squared distance.
        /// </summary>
        protected static PlayerControllerB ClosestLivingPlayer(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return null;
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                // Squared distance is enough for comparing and avoids a square root; on equal
                // distances the earlier player in the list is kept.
                float d = (p.transform.position - position).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best;
        }

        private class Bracken : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 6f; }
            /// <summary>
            /// Running speeds up from 9 to 12 only in state index 2, the same index that OnPrimary
            /// checks before asking for anger.
            /// </summary>
            public override float RunSpeed(EnemyAI e) { return e.currentBehaviourStateIndex == 2 ? 12f : 9f; }
            public override float CameraHeight => 2.4f;

            public override bool CanMove(EnemyAI e) { return !((FlowermanAI)e).inKillAnimation; }

            public override string PrimaryName(EnemyAI e)
            {
                return ((FlowermanAI)e).carryingPlayerBody ? "Drop body" : "Anger";
            }

            public override void OnPrimary(EnemyAI e)
            {
                FlowermanAI b = (FlowermanAI)e;
                if (b.inKillAnimation) return;
                // A carried body takes priority over anger; anger is requested with 10 only when
                // the state index is not already 2.
                if (b.carryingPlayerBody) b.DropPlayerBodyServerRpc();
                else if (b.currentBehaviourStateIndex != 2) b.EnterAngerModeServerRpc(10f);
            }
        }

        private class Jester : EnemyProfile
        {
            /// <summary>
            /// Upper bound applied to popUpTimer in state index 1; for example a timer at 20 is
            /// lowered to 8 on the next tick, while one at 6 is left alone.
            /// </summary>
            private const float CrankTime = 8f;

            public override float WalkSpeed(EnemyAI e) { return e.currentBehaviourStateIndex == 2 ? 9f : 5f; }
            public override float RunSpeed(EnemyAI e) { return e.currentBehaviourStateIndex == 2 ? 14f : 5f; }
            public override float CameraHeight => 2.4f;

            /// <summary>
            /// Movement is blocked in state index 1, but CanRotate is overridden so the monster can
            /// still turn there, and only a kill animation stops turning.
            /// </summary>
            public override bool CanMove(EnemyAI e) { return e.currentBehaviourStateIndex != 1 && !((JesterAI)e).inKillAnimation; }
            public override bool CanRotate(EnemyAI e) { return !((JesterAI)e).inKillAnimation; }

            public override string PrimaryName(EnemyAI e)
            {
                switch (e.currentBehaviourStateIndex)
                {
                    case 0:  return "Wind crank";
                    case 1:  return "Pop out now";
                    default: return "Back in the box";
                }
            }

            public override void OnPrimary(EnemyAI e)
            {
                JesterAI j = (JesterAI)e;
                if (j.inKillAnimation) return;
                // Each press steps the state index through 0, 1, 2 and back to 0, matching the
                // labels in PrimaryName; any index above 1 goes back to 0.
                switch (e.currentBehaviourStateIndex)
                {
                    case 0:  e.SwitchToBehaviourState(1); break;
                    case 1:  e.SwitchToBehaviourState(2); break;
                    default: e.SwitchToBehaviourState(0); break;
                }
            }

            public override void OnTick(EnemyAI e)
            {
                JesterAI j = (JesterAI)e;
                if (e.currentBehaviourStateIndex == 1 && j.popUpTimer > CrankTime)
                    j.popUpTimer = CrankTime;

                // Holding noPlayersToChaseTimer at 5 on every tick in state index 2 keeps that
                // timer from running down while possessed.
                if (e.currentBehaviourStateIndex == 2)
                    j.noPlayersToChaseTimer = 5f;
            }
        }

        private class CoilHead : EnemyProfile
        {
            /// <summary>
            /// Time of the next allowed check; OnStart sets it to 0 so the first tick checks at
            /// once.
            /// </summary>
            private float nextStateCheck;

            public override float WalkSpeed(EnemyAI e) { return 8f; }
            public override float RunSpeed(EnemyAI e) { return 14f; }
            public override float CameraHeight => 2.8f;

            public override bool CanMove(EnemyAI e) { return !((SpringManAI)e).stoppingMovement && !((SpringManAI)e).inCooldownAnimation; }

            public override void OnStart(EnemyAI e) { nextStateCheck = 0f; }

            public override void OnTick(EnemyAI e)
            {
                SpringManAI s = (SpringManAI)e;
                // Throttles the check to once per second: a tick at time 12.3 sets the next check
                // to 13.3 and ticks before then return early.
                if (Time.time < nextStateCheck) return;
                nextStateCheck = Time.time + 1f;
                // Switches to state index 1 only when not already in it and neither in the
                // cooldown animation nor flagged as on cooldown.
                if (e.currentBehaviourStateIndex != 1 && !s.inCooldownAnimation && !s.setOnCooldown)
                    e.SwitchToBehaviourState(1);
            }
        }

        private class EyelessDog : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 4.5f; }
            public override float RunSpeed(EnemyAI e) { return 13f; }
            public override float CameraHeight => 3f;
            public override float CameraDistance => 4.5f;

            /// <summary>
            /// State index 3 blocks steering, hides the Lunge label and makes ForcedVelocity drive
            /// the monster instead.
            /// </summary>
            public override bool CanMove(EnemyAI e) { return !((MouthDogAI)e).inKillAnimation && e.currentBehaviourStateIndex != 3; }

            public override string PrimaryName(EnemyAI e) { return e.currentBehaviourStateIndex == 3 ? null : "Lunge"; }

            public override void OnPrimary(EnemyAI e)
            {
                MouthDogAI d = (MouthDogAI)e;
                if (d.inKillAnimation || d.inLunge || e.currentBehaviourStateIndex == 3) return;
                // inLunge is set before EnterLunge so that later presses hit the early return
                // above until the flag is cleared.
                d.inLunge = true;
                d.EnterLunge();
            }

            public override bool ForcedVelocity(EnemyAI e, out Vector3 velocity)
            {
                MouthDogAI d = (MouthDogAI)e;
                if (e.currentBehaviourStateIndex == 3 && !d.inKillAnimation && d.agent != null)
                {
                    // Moves straight ahead at the agent's speed limited to 0 through RunSpeed; an
                    // agent speed of 20 gives 13, and a negative speed gives 0.
                    velocity = d.transform.forward * Mathf.Clamp(d.agent.speed, 0f, RunSpeed(e));
                    return true;
                }
                velocity = Vector3.zero;
                return false;
            }
        }

        private class Thumper : EnemyProfile
        {
            /// <summary>
            /// Screech cooldown end time; it starts at 0 on a new instance and OnStart does not
            /// reset it.
            /// </summary>
            private float nextScreech;

            public override float WalkSpeed(EnemyAI e) { return 6f; }
            public override float RunSpeed(EnemyAI e) { return 14f; }
            public override float CameraHeight => 2.6f;
            public override float CameraDistance => 4f;

            public override string PrimaryName(EnemyAI e) { return "Screech"; }

            public override void OnPrimary(EnemyAI e)
            {
                if (Time.time < nextScreech) return;
                // The 1.5 second cooldown is set before the call, so a press at time 4 blocks
                // further screeches until 5.5.
                nextScreech = Time.time + 1.5f;
                ((CrawlerAI)e).MakeScreechNoiseServerRpc();
            }
        }

        private class Nutcracker : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 5.5f; }
            public override float RunSpeed(EnemyAI e) { return 7f; }
            public override float CameraHeight => 2.8f;

            public override string PrimaryName(EnemyAI e)
            {
                // The label disappears while the nutcracker holds no gun, and Ready then also
                // fails, so OnPrimary and OnTick do nothing.
                return ((NutcrackerEnemyAI)e).gun != null ? "Fire shotgun" : null;
            }

            private static bool Ready(NutcrackerEnemyAI n)
            {
                // Ready means holding a gun that is neither reloading nor aiming, with at least
                // 0.75 seconds since the last shot; it does not look at the shell count.
                return n.gun != null && !n.reloadingGun && !n.aimingGun && n.timeSinceFiringGun >= 0.75f;
            }

            public override void OnPrimary(EnemyAI e)
            {
                NutcrackerEnemyAI n = (NutcrackerEnemyAI)e;
                // Firing also needs at least one loaded shell; resetting timeSinceFiringGun to 0
                // blocks the next shot for 0.75 seconds.
                if (!Ready(n) || n.gun.shellsLoaded <= 0) return;
                n.timeSinceFiringGun = 0f;
                n.FireGunServerRpc();
            }

            public override void OnTick(EnemyAI e)
            {
                NutcrackerEnemyAI n = (NutcrackerEnemyAI)e;
                // An empty but otherwise ready gun reloads on its own. Setting reloadingGun before
                // the call makes Ready fail on the following ticks, so the reload is requested
                // only once.
                if (Ready(n) && n.gun.shellsLoaded <= 0)
                {
                    n.reloadingGun = true;
                    n.ReloadGunServerRpc();
                }
            }
        }

        private class HoardingBug : EnemyProfile
        {
            /// <summary>
            /// Tracks the toggle itself rather than reading the bug's state; OnStart clears it.
            /// </summary>
            private bool angry;

            public override float WalkSpeed(EnemyAI e) { return 6f; }
            public override float RunSpeed(EnemyAI e) { return angry ? 12f : 9f; }
            public override float CameraHeight => 1.8f;

            public override string PrimaryName(EnemyAI e) { return angry ? "Calm down" : "Get angry"; }

            public override void OnStart(EnemyAI e) { angry = false; }

            public override void OnPrimary(EnemyAI e)
            {
                HoarderBugAI b = (HoarderBugAI)e;
                angry = !angry;
                if (angry)
                {
                    // The anger target may be null when no living player is found; the timer and
                    // state index 2 are set either way.
                    b.angryAtPlayer = ClosestLivingPlayer(b.transform.position);
                    b.angryTimer = 15f;
                    if (e.currentBehaviourStateIndex != 2)
                        e.SwitchToBehaviourState(2);
                }
                else
                {
                    b.angryTimer = 0f;
                }
            }

            public override void OnTick(EnemyAI e)
            {
                // Refreshing the timer to 15 every tick keeps the bug angry for as long as the
                // toggle is on.
                if (angry) ((HoarderBugAI)e).angryTimer = 15f;
            }

            public override void OnEnd(EnemyAI e)
            {
                // When possession ends while angry, the timer is cut to 3 so the anger runs out
                // shortly afterwards instead of lasting the full 15.
                if (angry) ((HoarderBugAI)e).angryTimer = 3f;
            }
        }

        private class SporeLizard : EnemyProfile
        {
            private float nextAction;

            public override float WalkSpeed(EnemyAI e) { return 4f; }
            public override float RunSpeed(EnemyAI e) { return 8f; }
            public override string PrimaryName(EnemyAI e) { return "Stomp"; }
            public override string SecondaryName(EnemyAI e) { return "Smoke"; }

            /// <summary>
            /// Both actions share this one cooldown, and asking consumes it: a stomp at time 10
            /// also blocks smoke until 11. Nothing happens while the puffing animation plays.
            /// </summary>
            private bool Ready(PufferAI p)
            {
                if (p.inPuffingAnimation || Time.time < nextAction) return false;
                nextAction = Time.time + 1f;
                return true;
            }

            public override void OnPrimary(EnemyAI e)
            {
                PufferAI p = (PufferAI)e;
                if (Ready(p)) p.StompServerRpc();
            }

            public override void OnSecondary(EnemyAI e)
            {
                PufferAI p = (PufferAI)e;
                if (Ready(p)) p.ShakeTailServerRpc();
            }
        }

        private class SnareFlea : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 5.5f; }
            public override float RunSpeed(EnemyAI e) { return 7.5f; }
            public override float CameraHeight => 1.6f;

            private static bool Busy(CentipedeAI c)
            {
                // Clinging to a player, the ceiling or a body, or a special animation, counts as
                // busy; busy blocks movement, hiding on the ceiling and the secondary label.
                return c.clingingToPlayer != null || c.clingingToCeiling || c.clingingToDeadBody || c.inSpecialAnimation;
            }

            public override bool CanMove(EnemyAI e) { return !Busy((CentipedeAI)e); }

            public override string PrimaryName(EnemyAI e)
            {
                CentipedeAI c = (CentipedeAI)e;
                if (e.currentBehaviourStateIndex == 2) return null;
                // Outside state index 2 the label reads Drop down while on the ceiling; the press
                // itself always just asks for state index 2.
                return c.clingingToCeiling ? "Drop down" : "Attack mode";
            }

            public override string SecondaryName(EnemyAI e) { return Busy((CentipedeAI)e) ? null : "Hide on ceiling"; }

            public override void OnPrimary(EnemyAI e)
            {
                CentipedeAI c = (CentipedeAI)e;
                // No state change while clinging to a player, or when state index 2 is already
                // active.
                if (c.clingingToPlayer != null) return;
                if (e.currentBehaviourStateIndex == 2) return;
                e.SwitchToBehaviourState(2);
            }

            public override void OnSecondary(EnemyAI e)
            {
                CentipedeAI c = (CentipedeAI)e;
                if (!Busy(c)) c.RaycastToCeiling();
            }
        }

        private class Butler : EnemyProfile
        {
            /// <summary>
            /// Knife toggle, taken from the state on start: true only when the state index is 2.
            /// </summary>
            private bool knife;
            private float nextStateCheck;

            public override float WalkSpeed(EnemyAI e) { return 3.5f; }
            public override float RunSpeed(EnemyAI e) { return 8f; }
            public override float CameraHeight => 2.4f;

            public override bool CanMove(EnemyAI e) { return !e.inSpecialAnimation; }

            public override string PrimaryName(EnemyAI e) { return knife ? "Put knife away" : "Draw knife"; }

            public override void OnStart(EnemyAI e) { knife = e.currentBehaviourStateIndex == 2; }

            public override void OnPrimary(EnemyAI e)
            {
                if (e.inSpecialAnimation) return;
                knife = !knife;
                // Knife on maps to state index 2 and off to 0. The one second delay stops OnTick
                // from checking again right after the switch.
                e.SwitchToBehaviourState(knife ? 2 : 0);
                nextStateCheck = Time.time + 1f;
            }

            public override void OnTick(EnemyAI e)
            {
                // While the knife is drawn, re-asserts state index 2 at most once per second if
                // the monster left it, skipping special animations.
                if (!knife || e.inSpecialAnimation || Time.time < nextStateCheck) return;
                nextStateCheck = Time.time + 1f;
                if (e.currentBehaviourStateIndex != 2)
                    e.SwitchToBehaviourState(2);
            }
        }

        private class Masked : EnemyProfile
        {
            /// <summary>
            /// Both flags start false in OnStart and mirror what was last sent to the monster.
            /// </summary>
            private bool handsOut;
            private bool crouching;

            public override float WalkSpeed(EnemyAI e) { return 3.8f; }
            public override float RunSpeed(EnemyAI e) { return 7.3f; }
            public override float CameraHeight => 2.4f;

            public override bool CanMove(EnemyAI e) { return !((MaskedPlayerEnemy)e).inKillAnimation; }

            public override string PrimaryName(EnemyAI e) { return handsOut ? "Lower arms" : "Raise arms"; }
            public override string SecondaryName(EnemyAI e) { return crouching ? "Stand" : "Crouch"; }

            public override void OnStart(EnemyAI e) { handsOut = false; crouching = false; }

            /// <summary>
            /// Each press flips the flag and sends the new value.
            /// </summary>
            public override void OnPrimary(EnemyAI e)
            {
                handsOut = !handsOut;
                ((MaskedPlayerEnemy)e).SetHandsOutServerRpc(handsOut);
            }

            public override void OnSecondary(EnemyAI e)
            {
                crouching = !crouching;
                ((MaskedPlayerEnemy)e).SetCrouchingServerRpc(crouching);
            }

            /// <summary>
            /// Sends false only for the poses that are still on, leaving the monster standing with
            /// arms down.
            /// </summary>
            public override void OnEnd(EnemyAI e)
            {
                MaskedPlayerEnemy m = (MaskedPlayerEnemy)e;
                if (handsOut) m.SetHandsOutServerRpc(false);
                if (crouching) m.SetCrouchingServerRpc(false);
            }
        }

        private class ForestGiant : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 5f; }
            public override float RunSpeed(EnemyAI e) { return 8f; }
            /// <summary>
            /// The camera sits far higher and further back than the base 2.2 and 3.5 to suit this
            /// monster's size.
            /// </summary>
            public override float CameraHeight => 7f;
            public override float CameraDistance => 9f;

            public override bool CanMove(EnemyAI e) { return !((ForestGiantAI)e).inEatingPlayerAnimation; }
        }

        private class Spider : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 4.5f; }
            public override float RunSpeed(EnemyAI e) { return 6.5f; }
            public override float CameraHeight => 2f;
            public override float CameraDistance => 4f;
        }

        private class Hygrodere : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 2f; }
            public override float RunSpeed(EnemyAI e) { return 3.5f; }
            public override float CameraHeight => 2f;
            public override float CameraDistance => 4f;
        }

        private class BaboonHawk : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 7f; }
            public override float RunSpeed(EnemyAI e) { return 11f; }
            public override float CameraHeight => 2.6f;

            public override bool CanMove(EnemyAI e) { return !((BaboonBirdAI)e).doingKillAnimation; }
        }

        private class Maneater : EnemyProfile
        {
            public override float WalkSpeed(EnemyAI e) { return 5f; }
            public override float RunSpeed(EnemyAI e) { return 9f; }
            public override float CameraHeight => 2.4f;

            /// <summary>
            /// State index 0 refuses possession with a reason; CanMove also blocks movement in that
            /// state.
            /// </summary>
            public override string CannotPossessReason(EnemyAI e)
            {
                return e.currentBehaviourStateIndex == 0 ? "It's only a baby" : null;
            }

            public override bool CanMove(EnemyAI e) { return e.currentBehaviourStateIndex != 0 && !e.inSpecialAnimation && !((CaveDwellerAI)e).inKillAnimation; }
        }
    }
}
