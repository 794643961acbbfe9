/*
 * Checks the rules the plug-in rests on one at a time, not through full play: the host's order of
 * checks on a request, NetSettings' wire format and blacklist matching, and the EnemyProfile
 * objects that keep cooldowns and toggles. Profile tests build bare monsters with Monster, call
 * OnStart, OnPrimary, OnSecondary, OnTick and OnEnd directly, and read the fields those change.
 * Host-side tests spawn through StandInHost and read the messaging manager's outbox.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace PoltergeistPossession.Tests
{
    // The rules the jobs rest on: the host's checks, its settings on the wire, and the profiles that hold state.
    public class RuleTests
    {
        /// <summary>
        /// Creates an unspawned component on a new GameObject named after the type. enemyName stays
        /// null unless given, so the blacklist test can match on the class name alone.
        /// </summary>
        private static T Monster<T>(string enemyName = null) where T : EnemyAI, new()
        {
            T e = new GameObject(typeof(T).Name).AddComponent<T>();
            e.enemyType = new EnemyType { enemyName = enemyName };
            return e;
        }

        [Fact]
        public void Host_checks_a_request_in_order()
        {
            World.Host(configure: cfg => cfg.Blacklist.Value = "Jester");
            foreach (ulong id in new ulong[] { 2, 3, 4 }) NetworkManager.Singleton.ConnectClient(id);
            StandInHost.AddPlayer(2, Vector3.zero, dead: true);
            StandInHost.AddPlayer(3, Vector3.zero, dead: false);
            StandInHost.AddPlayer(4, Vector3.zero, dead: true);
            EnemyAI jester = StandInHost.SpawnEnemy("JesterAI", Vector3.zero);
            EnemyAI maneater = StandInHost.SpawnEnemy("CaveDwellerAI", Vector3.zero);
            EnemyAI bracken = StandInHost.SpawnEnemy("FlowermanAI", Vector3.zero);
            EnemyAI dead = StandInHost.SpawnEnemy("FlowermanAI", Vector3.zero);
            dead.isEnemyDead = true;

            // Player 2 is dead, yet the dead monster is refused as "it is gone".
            World.Request(2, dead);
            Assert.Equal("it is gone", World.Denial(2));
            // Living player 3 is refused before the Jester's blacklist is looked at, so the living
            // check comes first.
            World.Request(3, jester);
            Assert.Equal("only the dead can possess", World.Denial(3));
            World.Request(2, jester);
            Assert.Equal("not allowed by the host", World.Denial(2));
            World.Request(2, maneater);
            Assert.Equal("It's only a baby", World.Denial(2));

            // At state 1 the maneater is granted to player 2. Setting it back to 0 shows player 4
            // "already possessed" rather than the baby reason, so that check comes before the baby
            // check.
            maneater.currentBehaviourStateIndex = 1;
            World.Request(2, maneater);
            Assert.Single(World.Sent(2, "confirm"));
            maneater.currentBehaviourStateIndex = 0;
            World.Request(4, maneater);
            Assert.Equal("already possessed", World.Denial(4));

            // A new possession replaces the player's earlier one, and everyone hears of it.
            World.Request(2, bracken);
            Assert.True(PossessionNet.TryGetPossessor(bracken, out int player) && player == 1);
            Assert.False(PossessionNet.TryGetPossessor(maneater, out _));
            // Reads the last possessions message sent to player 4; its payload starts with an int
            // count and then the ulong enemy id.
            FastBufferReader r = World.Read(NetworkManager.Singleton.CustomMessagingManager.Outbox
                .Last(m => m.To == 4 && m.Name == Plugin.GUID + ".possessions").Payload);
            r.ReadValueSafe(out int count);
            r.ReadValueSafe(out ulong enemyId);
            Assert.Equal((1, bracken.NetworkObjectId), (count, enemyId));
        }

        [Fact]
        public void NetSettings_travel_whole_and_match_the_blacklist_loosely()
        {
            NetSettings s = new NetSettings { Drain = 2.5f, MinPower = 7f, Range = 4f, Speed = 1.5f, Abilities = false, Voice = false, Blacklist = "A,B" };
            // The round trip keeps every field.
            byte[] data = s.Serialize();
            NetSettings t = NetSettings.Deserialize(data);
            Assert.Equal((2.5f, 7f, 4f, 1.5f, false, false, "A,B"), (t.Drain, t.MinPower, t.Range, t.Speed, t.Abilities, t.Voice, t.Blacklist));
            // 17 bytes is too short, so reading throws EndOfStreamException instead of returning
            // partial settings.
            Assert.Throws<EndOfStreamException>(() => NetSettings.Deserialize(data.Take(17).ToArray()));

            // Entries are trimmed and compared ignoring case, and empty entries are skipped.
            // Either the class name or the enemy name may match, but only as a whole name:
            // "flowermanai" matches FlowermanAI by class, " jester" matches by enemy name, and a
            // JesterAI named Jack matches nothing.
            NetSettings b = new NetSettings { Blacklist = " flowermanai, ,Jester " };
            Assert.True(b.IsBlacklisted(Monster<FlowermanAI>()));
            Assert.True(b.IsBlacklisted(Monster<JesterAI>(" jester")));
            Assert.False(b.IsBlacklisted(Monster<JesterAI>("Jack")));
            Assert.False(b.IsBlacklisted(Monster<CrawlerAI>("Thumper")));
        }

        [Fact]
        public void Nutcracker_fires_when_ready_and_reloads_once_empty()
        {
            NutcrackerEnemyAI n = Monster<NutcrackerEnemyAI>();
            EnemyProfile p = EnemyProfile.For(n);
            // Only one of two back-to-back primaries fires, leaving 1 of the 2 shells, until
            // timeSinceFiringGun is raised.
            p.OnPrimary(n);
            p.OnPrimary(n);
            Assert.Equal(1, n.gun.shellsLoaded);
            n.timeSinceFiringGun = 1f;
            p.OnPrimary(n);
            Assert.Equal(0, n.gun.shellsLoaded);
            n.timeSinceFiringGun = 1f;
            // OnTick reloads only when the gun is empty and not already reloading. Once
            // reloadingGun is cleared, a tick loads 2 shells and leaves it false.
            n.reloadingGun = true;
            p.OnTick(n);
            Assert.Equal(0, n.gun.shellsLoaded);
            n.reloadingGun = false;
            p.OnTick(n);
            Assert.Equal((2, false), (n.gun.shellsLoaded, n.reloadingGun));
        }

        [Fact]
        public void Cooldowns_let_one_action_through_until_they_pass()
        {
            World.Host();
            CrawlerAI thumper = Monster<CrawlerAI>();
            EnemyProfile screech = EnemyProfile.For(thumper);
            PufferAI lizard = Monster<PufferAI>();
            EnemyProfile puff = EnemyProfile.For(lizard);
            // The second screech is held by its cooldown, and so is the lizard's secondary right
            // after its primary, so those two share one cooldown. After 1.6 s both go through.
            // Lines starting with "[" are dropped so only ability lines are compared.
            string log = World.Capture(() =>
            {
                screech.OnPrimary(thumper);
                screech.OnPrimary(thumper);
                puff.OnPrimary(lizard);
                puff.OnSecondary(lizard);
                World.Run(1.6f);
                screech.OnPrimary(thumper);
                puff.OnSecondary(lizard);
            });
            Assert.Equal(new[] { "CrawlerAI: screech", "PufferAI: stomp", "CrawlerAI: screech", "PufferAI: shake tail" },
                         log.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("[")).ToArray());
        }

        [Fact]
        public void Toggles_follow_their_own_flag_and_are_undone_at_the_end()
        {
            World.Host();
            PlayerControllerB living = StandInHost.AddPlayer(1, new Vector3(1f, 0f, 0f), dead: false);
            HoarderBugAI bug = Monster<HoarderBugAI>();
            EnemyProfile p = EnemyProfile.For(bug);
            // The first primary angers the bug at the only living player: angryTimer 15, state 2,
            // run speed 12, and the next action is named "Calm down".
            p.OnStart(bug);
            p.OnPrimary(bug);
            Assert.Equal((15f, 2, living, 12f, "Calm down"), (bug.angryTimer, bug.currentBehaviourStateIndex, bug.angryAtPlayer, p.RunSpeed(bug), p.PrimaryName(bug)));
            // The second primary calms it: timer 0 and speed back to 9.
            p.OnPrimary(bug);
            Assert.Equal((0f, 9f), (bug.angryTimer, p.RunSpeed(bug)));
            // OnEnd while angry cuts angryTimer to 3.
            p.OnPrimary(bug);
            p.OnEnd(bug);
            Assert.Equal(3f, bug.angryTimer);

            MaskedPlayerEnemy masked = Monster<MaskedPlayerEnemy>();
            p = EnemyProfile.For(masked);
            p.OnStart(masked);
            // Primary and secondary each toggle their own flag, and each name then offers the way
            // back. OnEnd clears both.
            p.OnPrimary(masked);
            p.OnSecondary(masked);
            Assert.Equal((true, true, "Lower arms", "Stand"), (masked.handsOut, masked.crouching, p.PrimaryName(masked), p.SecondaryName(masked)));
            p.OnEnd(masked);
            Assert.Equal((false, false), (masked.handsOut, masked.crouching));
        }
    }
}
